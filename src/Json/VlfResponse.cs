/*
 * Receives the license file check reply, which holds the license file as Base64 text with its
 * hash; VlfByte decodes that text to bytes.
 */
namespace mapUpdate.Json
{
    //=================================================================================
    //バージョンライセンスファイル確認応答データ
    //=================================================================================
    using System;
    using Newtonsoft.Json;

    public class VlfResponse
    {
        //応答コード
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        //応答詳細
        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        //ライセンスファイル
        [JsonProperty("vlf")]
        public string Vlf { get; set; }

        //ライセンスファイルハッシュ
        [JsonProperty("hash")]
        public string Hash { get; set; }

        public byte[] VlfByte()
        {
            // Throws ArgumentNullException when vlf was absent and FormatException on invalid
            // Base64; Hash is not compared here.
            var result = Convert.FromBase64String(Vlf);
            return result;
        }
    }
}
