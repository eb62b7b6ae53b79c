/*
 * Receives the restore reply: result codes, the license file and its hash, current and latest map
 * versions, term strings, OZK data with its hash, and integer flags, all mapped by Newtonsoft JSON
 * names. OzkByte and TermExtendedBool convert stored values the same way as in InfoResponse.
 */
namespace mapUpdate.Json
{
    //=================================================================================
    //リストア応答データ
    //=================================================================================
    using System;
    using Newtonsoft.Json;

    public class RestoreResponse
    {
        //=================================================================================
        //レスポンスコード
        //=================================================================================
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        //=================================================================================
        //レスポンス詳細
        //=================================================================================
        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        //=================================================================================
        //ライセンスファイル
        //=================================================================================
        [JsonProperty("vlf")]
        public string Vlf { get; set; }

        //=================================================================================
        //ライセンスファイルハッシュ
        //=================================================================================
        [JsonProperty("hash")]
        public string Hash { get; set; }

        //=================================================================================
        //地図バージョン
        //=================================================================================
        [JsonProperty("map_ver")]
        public string MapVersion { get; set; }

        //=================================================================================
        //地図更新期限
        //=================================================================================
        [JsonProperty("map_update_term")]
        public string UpdateTerm { get; set; }

        //=================================================================================
        //地図ダウンロード期限
        //=================================================================================
        [JsonProperty("map_download_term")]
        public string DownloadTerm { get; set; }

        /// <summary>
        /// Bound to latest_map_ver, a key separate from map_ver; InfoResponse has no such field.
        /// </summary>
        [JsonProperty("latest_map_ver")]
        public string LatestMapVer { get; set; }

        /// <summary>
        /// The start date stays the raw string from the reply; no date parsing is done in this
        /// class.
        /// </summary>
        [JsonProperty("start_date")]
        public string StartDate { get; set; }

        /// <summary>
        /// Both update terms are kept as strings, exactly as received.
        /// </summary>
        [JsonProperty("map_all_update_term")]
        public string MapAllUpdateTerm { get; set; }

        [JsonProperty("map_diff_update_term")]
        public string MapDiffUpdateTerm { get; set; }

        /// <summary>
        /// Base64 text; OzkByte gives the bytes.
        /// </summary>
        [JsonProperty("ozk")]
        public string Ozk { get; set; }

        /// <summary>
        /// OzkHash is stored as received and is not checked against Ozk here.
        /// </summary>
        [JsonProperty("ozkhash")]
        public string OzkHash { get; set; }

        /// <summary>
        /// OZKのbyteをかえします。
        /// </summary>
        /// <returns></returns>
        public byte[] OzkByte()
        {
            // Throws ArgumentNullException when ozk was absent from the reply and FormatException
            // on invalid Base64.
            var result = Convert.FromBase64String(Ozk);
            return result;
        }

        /// <summary>
        /// LmgApplied stays an int; unlike TermExtended it has no bool helper.
        /// </summary>
        [JsonProperty("lmg_applied")]
        public int LmgApplied { get; set; }

        [JsonProperty("term_extended")]
        public int TermExtended { get; set; }

        /// <summary>
        /// TermExtendedプロパティをBool型で返します
        /// </summary>
        /// <returns></returns>
        public bool TermExtendedBool()
        {
            // Only zero gives false; any other value, such as 1 or 2, gives true.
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
