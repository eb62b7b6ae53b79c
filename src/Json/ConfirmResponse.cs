/*
 * Receives the confirmation reply, mapping result_code to an int and result_detail to a string; no
 * other fields of the reply are bound.
 */
namespace mapUpdate.Json
{
    //=================================================================================
    //データ確認応答データ
    //本クラスはUP処理で使用するが実装したデータ以外は使用しない
    //=================================================================================
    using Newtonsoft.Json;

    public class ConfirmResponse
    {
        //応答コード
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        //応答詳細コード
        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }
    }
}
