/*
 * Receives the notification reply: result codes, term and start dates as strings, OZK data with
 * its hash, and integer flags. OzkByte decodes the Base64 OZK text, and TermExtendedBool turns the
 * integer flag into a bool.
 */
namespace mapUpdate.Json
{
    //=================================================================================
    //通知応答データ
    //=================================================================================
    using Newtonsoft.Json;
    using System;

    public class InfoResponse
    {
        // 応答コード
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        // 応答詳細コード
        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        // サービス期限
        [JsonProperty("service_term")]
        public string ServiceTerm { get; set; }

        // 地図の期限
        [JsonProperty("map_update_term")]
        public string UpdateTerm { get; set; }

        // ダウンロードの期限
        [JsonProperty("map_download_term")]
        public string DownloadTerm { get; set; }

        // 有効開始日
        [JsonProperty("start_date")]
        public string StartDate { get; set; }

        /// <summary>
        /// The update terms stay as the raw strings from the reply; nothing here parses them as
        /// dates.
        /// </summary>
        [JsonProperty("map_all_update_term")]
        public string MapAllUpdateTerm { get; set; }

        [JsonProperty("map_diff_update_term")]
        public string MapDiffUpdateTerm { get; set; }

        /// <summary>
        /// Base64 text as received; OzkByte gives the decoded bytes.
        /// </summary>
        [JsonProperty("ozk")]
        public string Ozk { get; set; }

        [JsonProperty("ozkhash")]
        public string OzkHash { get; set; }

        /// <summary>
        /// OZKのbyteをかえします。
        /// </summary>
        /// <returns></returns>
        public byte[] OzkByte()
        {
            // Throws ArgumentNullException when the reply had no ozk and FormatException when the
            // text is not valid Base64.
            var result = Convert.FromBase64String(Ozk);
            return result;
        }

        [JsonProperty("lmg_applied")]
        public int LmgApplied { get; set; }

        [JsonProperty("term_extended")]
        public int TermExtended { get; set; }


        public bool TermExtendedBool()
        {
            // Only zero maps to false; any other value, such as 2 or -1, gives true.
            if (this.TermExtended == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 初年度地図バージョン
        /// 17.10.0から必要になった
        /// </summary>
        [JsonProperty("initial_map_ver")]
        public string InitialMapVer { get; set; }
    }
}
