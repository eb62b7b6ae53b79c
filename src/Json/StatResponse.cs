/*
 * Receives the status reply. connectivity_api_running is kept as a string, not a bool, so callers
 * compare its text; stage and the connectivity message are also raw strings.
 */
namespace mapUpdate.Json
{
    //=================================================================================
    //状態応答データ
    //=================================================================================
    using Newtonsoft.Json;

    public class StatResponse
    {
        //応答コード
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        //応答詳細コード
        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        //コネクティビティAPIの稼働状態
        [JsonProperty("connectivity_api_running")]
        public string ConnectivityApiRunning { get; set; }

        //コネクティビティAPIからのメッセージ
        [JsonProperty("connectivity_api_info")]
        public string ConnectivityApiInfo { get; set; }

        //設定データ
        [JsonProperty("stage")]
        public string Stage { get; set; }
    }
}
