/*
 * Builds the authentication request body, using the JSON key names set by the Newtonsoft
 * attributes. The two-argument constructor Base64-encodes the license file and stores its MD5 as
 * lowercase hex. It then makes a fresh 16-character random salt, hashes the salt bytes followed by
 * the CID bytes into CidHash, and sends the salt as Base64. The four-argument constructor runs
 * that first, then sets Dealer and, when OZK bytes are given, their Base64 text and MD5 hex.
 */
namespace mapUpdate.Json
{

    //=================================================================================
    //認証要求データ
    //=================================================================================
    using System;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web.Security;
    using Newtonsoft.Json;

    public class AuthRequest
    {
        //=================================================================================
        //暗証番号CIDのMD5
        //byte::Copy(Salt + CID)->MD5->HEXString化
        //=================================================================================
        [JsonProperty("cid_hash")]
        public string CidHash { get; set; }

        //=================================================================================
        //ライセンスファイル
        //=================================================================================
        [JsonProperty("lcf")]
        public string Lcf { get; set; }

        //=================================================================================
        //ライセンスファイルHash
        //=================================================================================
        [JsonProperty("hash")]
        public string Hash { get; set; }

        //=================================================================================
        //ソルト
        //ソルトをランダム生成する
        //=================================================================================
        [JsonProperty("cid_salt")]
        public string Salt { get; set; }

        //=================================================================================
        //追加更新ファイルOZK
        //App1.2.11以降
        //=================================================================================
        [JsonProperty("ozk")]
        public string Ozk { get; set; }

        //=================================================================================
        //追加更新ファイルハッシュ
        //App1.2.11以降
        //=================================================================================
        [JsonProperty("ozkhash")]
        public string OzkHash { get; set; }

        /// <summary>
        /// 販売都道府県ID（案内センター）
        /// </summary>
        [JsonProperty("dealer")]
        public string Dealer { get; set; }


        //コンストラクタ
        public AuthRequest(byte[] lcf, byte[] cid)
        {
            // lcf must not be null, because Convert.ToBase64String and ComputeHash both throw on
            // null.
            Lcf = Convert.ToBase64String(lcf);

            //MD5.Createはハードウェアに依存しないインスタンス化方法
            var md5 = MD5.Create();
            var md5hash = md5.ComputeHash(lcf);

            var hashSB = new StringBuilder();
            foreach (var b in md5hash)
            {
                // "x2" writes each byte as two lowercase hex digits, so the 16-byte MD5 becomes a
                // 32-character string; a byte 0x0A gives "0a".
                hashSB.Append(b.ToString("x2"));
            }
            //HEX.toString化
            Hash = hashSB.ToString();

            //ソルトの生成
            //システム標準（4.0以降）のランダム文字列生成関数とする。
            var salt = System.Web.Security.Membership.GeneratePassword(16, 0);

            // The generated salt is ASCII text, so this gives one byte per character, 16 bytes in
            // all.
            byte[] byteSalt = Encoding.ASCII.GetBytes(salt);

            //CIDとソルトを結合
            byte[] cidCalc = new byte[byteSalt.Length + cid.Length];
            // Salt goes first and CID after it: with a 4-byte cid the buffer is 20 bytes, with
            // salt at 0 to 15 and cid at 16 to 19.
            System.Array.Copy(byteSalt, 0, cidCalc, 0, byteSalt.Length);
            System.Array.Copy(cid, 0, cidCalc, byteSalt.Length, cid.Length);
            //サーバー側が2秒未満？１バイトのNULLゴミが計算結果に含まれていないと解析できないらしい
            cidCalc[cidCalc.Length - 1] = 0x00;

            // The buffer is hashed after its last byte, which is the last CID byte when cid is not
            // empty, has been set to zero; dropping that step changes every CidHash.
            md5hash = md5.ComputeHash(cidCalc);
            // Resetting the length reuses the builder; without it the CID hash would be appended
            // after the license hash.
            hashSB.Length = 0;
            foreach (var b in md5hash)
            {
                hashSB.Append(b.ToString("x2"));
            }
            //HEX.toString化
            CidHash = hashSB.ToString();

            // Salt carries the same bytes that went into CidHash, as Base64 rather than as the raw
            // text.
            Salt = Convert.ToBase64String(byteSalt);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="lcf"></param>
        /// <param name="cid"></param>
        /// <param name="ozk"></param>
        /// <param name="senderType"></param>
        public AuthRequest(byte[] lcf, byte[] cid, byte[] ozk, int senderType)
            : this(lcf, cid)
        {
            // The chained constructor has already filled Lcf, Hash, Salt and CidHash before this
            // line runs.
            this.Dealer = senderType.ToString();

            if (ozk == null)
            {
                // OZKなかったら、応答を解析するときにちゃんとOZKに入る感じにしたらいいと思う
                // それ以外の場合はnullだからOK

                this.Ozk = null;
                this.OzkHash = null;
            }
            else
            {
                // そもそもバイト列ですから

                this.Ozk = Convert.ToBase64String(ozk);

                //MD5.Createはハードウェアに依存しないインスタンス化方法
                var md5 = MD5.Create();
                // OzkHash uses the same lowercase two-digit hex form as Hash.
                var md5hash = md5.ComputeHash(ozk);

                var hashSB = new StringBuilder(md5hash.Length);
                foreach (var b in md5hash)
                {
                    hashSB.Append(b.ToString("x2"));
                }

                //HEX.toString化
                this.OzkHash = hashSB.ToString();
            }
        }
    }
}
