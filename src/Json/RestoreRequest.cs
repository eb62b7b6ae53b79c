/*
 * Builds the restore request body. The constructor turns a hex CID string into bytes, zeroes the
 * last byte and sends the result as Base64. When license bytes are given, it sends them as Base64
 * along with their MD5 in uppercase hex. MapVersion is set only when it is not empty, and the
 * sender type becomes the dealer string.
 */
namespace mapUpdate.Json
{
    //=================================================================================
    //リストア要求データ
    //=================================================================================
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;

    public class RestoreRequest
    {

        //=================================================================================
        //暗証番号
        //=================================================================================
        [JsonProperty("cid")]
        public string Cid { get; set; }

        //=================================================================================
        //ライセンスファイル
        //=================================================================================
        [JsonProperty("vlf")]
        public string Vlf { get; set; }

        //=================================================================================
        //ライセンスファイルHash
        //=================================================================================
        [JsonProperty("hash")]
        public string Hash { get; set; }

        //=================================================================================
        //地図バージョン
        //=================================================================================
        [JsonProperty("map_ver")]
        public string MapVersion { get; set; }

        /// <summary>
        /// DL区分
        /// </summary>
        [JsonProperty("dealer")]
        public string Dealer { get; set; }




        //=================================================================================
        //コンストラクタ
        //VLFハッシュはクラス内部で生成する
        //=================================================================================
        public RestoreRequest(byte[] vlf, string mapVersion, string cid, int senderType)
        {
            // With null vlf, both Vlf and Hash stay null.
            if (vlf != null)
            {
                Vlf = Convert.ToBase64String(vlf);
            }

            Encoding enc = System.Text.Encoding.UTF8;

            //Cid.ToIenumerableは存在しない
            //各文字を順次byteに変換するよう、鬼コーディング
            var cidByte = new List<byte>();
            // Two hex digits make one byte; with an odd length the last digit is dropped, so
            // "0A1B2" gives two bytes. Convert.ToByte throws FormatException on a non-hex pair.
            for (int i = 0; i < cid.Length / 2; i++)
            {
                cidByte.Add(Convert.ToByte(cid.Substring(i * 2, 2), 16));
            }
            // cid needs at least two hex digits; with fewer the array is empty, and writing its
            // last element throws IndexOutOfRangeException.
            var cidHash = cidByte.ToArray();
            //サーバー側が2秒未満？１バイトのNULLゴミが計算結果に含まれていないと解析できないらしい
            cidHash[cidHash.Length - 1] = 0x00;

            // Example: cid "0A1B" gives bytes 0A 1B, the last is zeroed to give 0A 00, and Cid
            // becomes "CgA=".
            Cid = Convert.ToBase64String(cidHash);

            if (vlf != null)
            {
                // Hash is uppercase hex, unlike the lowercase hashes in AuthRequest; a byte 0x0A
                // becomes "0A".
                StringBuilder hashSB = new StringBuilder();
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // byte->hashbyteに変換
                var md5hash = md5.ComputeHash(vlf);

                //hashbyteをstringにして保存
                foreach (var b in md5hash)
                {
                    //string配列に変換する鬼な変換処理
                    hashSB.Append(b.ToString("X2"));
                }
                //string配列を1つのstringにする
                Hash = hashSB.ToString();
            }
            // A null or empty mapVersion leaves MapVersion null.
            if (!string.IsNullOrEmpty(mapVersion))
            {
                MapVersion = mapVersion;
            }

            this.Dealer = senderType.ToString();
        }
    }
}
