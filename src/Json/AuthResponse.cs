namespace mapUpdate.Json
{
    //=================================================================================
    //認証応答データ
    //=================================================================================
    using Newtonsoft.Json;

    //通知応答データ
    public class AuthResponse
    {
        //応答コード
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        //応答詳細コード
        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        //トークン
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
