/*
 * Packs an error report for sending as JSON: the text is UTF-8 encoded, gzip-compressed and
 * Base64-encoded into ErrorInfo, while the CID value and both sender types are copied unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace mapUpdate.Json
{
    public class ErrorInfoRequest
    {
        // CIDのハッシュ値
        [JsonProperty("cid")]
        public string CidHash { get; set; }

        /// <summary>
        /// DL区分
        /// DL機器を示す
        /// 1:ナビ
        /// 2:PC
        /// 3:タブレット
        /// </summary>
        [JsonProperty("senderType")]
        public string SenderType { get; set; }

        /// <summary>
        /// Holds Base64 of gzip data, not plain text; a reader must decode and then decompress it.
        /// </summary>
        [JsonProperty("errorInfo")]
        public string ErrorInfo { get; set; }

        /// <summary>
        /// DL区分
        /// 管理配信データ種別、画面フロー①（案内センター→SDIU）と②（コネセクAPI→SDIU）に分かれるため。暫定仕様。
        /// 1：参照試作データ（案内センター初年度既存データ）
        /// 2：定期・随時DLデータ（案内センター次年度以降データ）
        /// 3：宛先登録参照データ（コネセクAPIデータ）
        /// </summary>
        [JsonProperty("senderType2")]
        public string SenderType2 { get; set; }





        public ErrorInfoRequest(string errorInfo, string cid, string senderType, string senderType2)
        {
            // cid is stored as given; no hash is computed here.
            this.CidHash = cid;
            this.SenderType = senderType;
            this.SenderType2 = senderType2;

            byte[] raw = Encoding.UTF8.GetBytes(errorInfo);

            byte[] gzip;
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    gz.Write(raw, 0, raw.Length);
                    // Closing the gzip stream writes its remaining compressed bytes and trailer
                    // into ms, so ToArray must come after it; ToArray still works once the
                    // MemoryStream is closed.
                    gz.Close();

                    gzip = ms.ToArray();
                }
            }
            this.ErrorInfo = Convert.ToBase64String(gzip);
        }
    }
}
