namespace mapUpdate.Json
{
    using Newtonsoft.Json;

    //=================================================================================
    //差分地図バージョン応答データ
    //=================================================================================
    internal class DiffMapVerResponse
    {
        //応答コード
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        //応答詳細コード
        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        //CID
        [JsonProperty("cid")]
        public string Cid { get; set; }

        //地図バージョン
        [JsonProperty("map_ver")]
        public string MapVer { get; set; }
    }
}
