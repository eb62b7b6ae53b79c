/*
 * Sends synchronous HTTP requests and turns their responses into strings or saved files. Get and
 * PostJson append the given key/value pairs to the URL as a query string. PostFile gzip-compresses
 * a text payload and uploads it as a single multipart file part. All three set the same
 * certificate callback, user agent and optional x-api-key header, then call GetResponse and return
 * the response or null. Each also records a message that GetErr reads back, so GetErr must be
 * called before the next request on the same instance. The caller passes the response to
 * GetResponseString or SaveDlFile to consume its body.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using mapUpdate;
using System.IO.Compression;

namespace mapUpdate
{
    class HttpConnect
    {
        /// <summary>
        /// Returns the message from the latest Get, PostJson or PostFile call. The message is set
        /// only for an empty URL or a failure that is not a WebException. A null response with an
        /// empty message therefore means a WebException with no HTTP response, such as a connection
        /// failure.
        /// </summary>
        public string GetErr()
        {
            return errMsg;
        }
        public HttpWebResponse Get(string pUrl, List<KeyValuePair<string, string>> pParam) {

            common.writeLog(common.ErrorLevel.Level3, "GET送信");
            errMsg = "";

            if (pUrl == "")
            {
                errMsg = "URLが指定されていません。";
                return null;
            }
            if (pParam != null)
            {
                // Pairs are joined as Key=Value with '&' and are not URL encoded, so values must
                // already be encoded. For [(a,1),(b,2)] the URL becomes pUrl?a=1&b=2. An empty but
                // non-null list still appends a bare '?'.
                string paramString = "";
                for (int i = 0; i < pParam.Count; i++)
                {
                    if (i > 0) paramString += "&";
                    paramString += pParam[i].Key + "=" + pParam[i].Value;
                }
                pUrl = pUrl + "?" + paramString;
            }
            common.writeLog(common.ErrorLevel.Level3, "URL:" + pUrl);

            // This is a static setting for the whole process, so it also applies to every other
            // request the process makes.
            ServicePointManager.ServerCertificateValidationCallback = OnRemoteCertificateValidationCallback;
            HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(pUrl);
            httpReq.ContentType = "application/x-www-form-urlencoded";
            httpReq.AutomaticDecompression = DecompressionMethods.GZip;

            // The key header is added only when common.Is7G is set. The key is fetched from
            // common.getKey on every call.
            if (common.Is7G)
            {
                httpReq.Headers.Add("x-api-key", common.getKey());
            }
            httpReq.UserAgent = "map-update";


            HttpWebResponse httpRes = null;
            try
            {
                httpRes = (HttpWebResponse)httpReq.GetResponse();
            }
            catch (WebException exWeb)
            {
                common.writeLog(common.ErrorLevel.Level1, exWeb.Message);
                common.writeLog(common.ErrorLevel.Level1, exWeb.StackTrace);
                // An HTTP error status such as 404 or 500 arrives as a WebException, and its
                // Response is still returned so the caller can inspect the status. When the
                // failure carries no response, this is null.
                httpRes = (HttpWebResponse)exWeb.Response;
            }
            catch (System.Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                errMsg = ex.Message;
                httpRes = null;
            }
            return httpRes;
        }

        public HttpWebResponse PostJson(string pUrl, string json, List<KeyValuePair<string, string>> pParam) {

            common.writeLog(common.ErrorLevel.Level3, "Post送信");
            errMsg = "";

            if (pUrl == "")
            {
                errMsg = "URLが指定されていません。";
                return null;
            }
            if (pParam != null)
            {
                // Builds the query the same way as Get, with the same lack of URL encoding.
                var urlBuilder = new StringBuilder();
                urlBuilder.Append(pUrl);
                urlBuilder.Append("?");
                for (int i = 0; i < pParam.Count; i++)
                {
                    if (i > 0)
                    {
                        urlBuilder.Append("&");
                    }
                    urlBuilder.Append(pParam[i].Key).Append("=").Append(pParam[i].Value);
                }
                pUrl = urlBuilder.ToString();
            }
            common.writeLog(common.ErrorLevel.Level3, "URL:" + pUrl);

            ServicePointManager.ServerCertificateValidationCallback = OnRemoteCertificateValidationCallback;
            HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(pUrl);
            httpReq.ContentType = "application/json";
            httpReq.Method = "POST";

            if (common.Is7G)
            {
                httpReq.Headers.Add("x-api-key", common.getKey());
            }
            httpReq.UserAgent = "map-update";

            // The JSON body is written and the request stream is closed before GetResponse. This
            // happens outside the try block, so a connection failure here throws to the caller
            // instead of being logged and returned as null.
            using (var sw = new StreamWriter(httpReq.GetRequestStream()))
            {
                sw.Write(json);
            }

            HttpWebResponse httpRes = null;
            try
            {
                httpRes = (HttpWebResponse)httpReq.GetResponse();
            }
            catch (WebException exWeb)
            {
                common.writeLog(common.ErrorLevel.Level1, exWeb.Message);
                common.writeLog(common.ErrorLevel.Level1, exWeb.StackTrace);
                httpRes = (HttpWebResponse)exWeb.Response;
            }
            catch (System.Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                errMsg = ex.Message;
                httpRes = null;
            }
            return httpRes;
        }

        public HttpWebResponse PostFile(string pUrl, List<KeyValuePair<string, string>> param, string info) {

            common.writeLog(common.ErrorLevel.Level3, "Post送信");
            errMsg = "";

            // The boundary is the current tick count as text, for example 123456789. It must match
            // in the Content-Type, the part header and the trailer.
            string bound = System.Environment.TickCount.ToString();
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");

            if (pUrl == "")
            {
                errMsg = "URLが指定されていません。";
                return null;
            }
            common.writeLog(common.ErrorLevel.Level3, "URL:" + pUrl);

            ServicePointManager.ServerCertificateValidationCallback = OnRemoteCertificateValidationCallback;
            HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(pUrl);
            // The limit is 60,000 ms, so the synchronous request waits at most 60 seconds.
            httpReq.Timeout = 60000;
            httpReq.ContentType = "multipart/form-data; boundary=\"" + bound + "\"";
            httpReq.Method = "POST";
            httpReq.UserAgent = "map-update";
            if (common.Is7G)
            {
                httpReq.Headers.Add("x-api-key", common.getKey());
            }

            var builder = new StringBuilder();
            builder.Append("--");
            builder.Append(bound);
            builder.Append("\r\n");
            // The file name is built as Cid_yyyyMMddHHmmss.txt.gzip from the local clock. For
            // example, Cid A1 gives A1_, then 14 digits of time, then .txt.gzip.
            builder.Append("Content-Disposition: form-data; name=\"file\"; filename=\"");
            builder.Append(common.Cid);
            builder.Append("_");
            builder.Append(System.DateTime.Now.ToString("yyyyMMddHHmmss"));
            builder.Append(".txt.gzip\"\r\n");
            builder.Append("Content-Type: application/octet-stream\r\n");
            builder.Append("Content-Transfer-Encoding: binary\r\n\r\n");
            byte[] headBin = enc.GetBytes(builder.ToString());
            var trailer = "\r\n--" + bound + "--\r\n";
            byte[] trailerBin = enc.GetBytes(trailer);
            // The payload is encoded as UTF-8 and compressed into memory first, so the exact body
            // length is known before any byte is sent.
            byte[] buffer = enc.GetBytes(info);
            using (var outStream = new MemoryStream()) {
                // leaveOpen is true, so closing the GZipStream flushes the last compressed block
                // without disposing outStream. The data is then read back from position 0.
                var gzip = new System.IO.Compression.GZipStream(outStream, System.IO.Compression.CompressionMode.Compress, true);
                gzip.Write(buffer, 0, buffer.Length);
                gzip.Close();
                outStream.Seek(0, SeekOrigin.Begin);

                // This must equal the bytes written below: the header, then the compressed
                // payload, then the trailer. With a 120-byte header, 500 compressed bytes and a
                // 30-byte trailer it is 650.
                httpReq.ContentLength = headBin.Length + trailerBin.Length + outStream.Length;

                using (var stream = httpReq.GetRequestStream()) {
                    stream.Write(headBin, 0, headBin.Length);

                    byte[] data = new byte[4096];
                    int readSize = 0;
                    int sumReadSize = 0;
                    while (true) {
                        readSize = outStream.Read(data, 0, data.Length);
                        if (readSize == 0) {
                            break;
                        }
                        sumReadSize += readSize;
                        stream.Write(data, 0, readSize);
                    }

                    stream.Write(trailerBin, 0, trailerBin.Length);
                    stream.Close();
                }//以下ではネットワーク送信中
            }

            // The body was written outside this try block, so errors while sending it reach the
            // caller. Only the response phase is turned into a response or null.
            HttpWebResponse httpRes = null;
            try {
                httpRes = (HttpWebResponse)httpReq.GetResponse();
            } catch (WebException exWeb) {
                common.writeLog(common.ErrorLevel.Level1, exWeb.Message);
                common.writeLog(common.ErrorLevel.Level1, exWeb.StackTrace);
                httpRes = (HttpWebResponse)exWeb.Response;
            } catch (System.Exception ex) {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                errMsg = ex.Message;
                httpRes = null;
            }
            return httpRes;
        }

        /// <summary>
        /// Reads the whole body as UTF-8 text. Disposing the reader also closes the response
        /// stream, so the same response cannot afterwards go to SaveDlFile.
        /// </summary>
        public string GetResponseString(HttpWebResponse pRes)
        {
            string str = "";
            Stream resStream=pRes.GetResponseStream();
            using (StreamReader stReader = new StreamReader(resStream, Encoding.GetEncoding("UTF-8"))) {
                common.writeLog(common.ErrorLevel.Level3, "応答データ取得");
                str = stReader.ReadToEnd();
            }
            return str;
        }

        /// <summary>
        /// Copies the body to pFilePath in 4096-byte chunks until Read returns 0. The file is
        /// created, or overwritten if it already exists.
        /// </summary>
        public void SaveDlFile(HttpWebResponse pRes,string pFilePath)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル保存　保存先:" + pFilePath);
            using (Stream resStream = pRes.GetResponseStream()) {
                using (FileStream stFileStream = new FileStream(pFilePath, FileMode.Create,
                    FileAccess.Write)) {
                    byte[] resBytes = new byte[4096];
                    int sizeReadResBytes = 0;
                    while (true) {
                        sizeReadResBytes = resStream.Read(resBytes, 0, resBytes.Length);
                        if (sizeReadResBytes == 0) {
                            break;
                        }
                        stFileStream.Write(resBytes, 0, sizeReadResBytes);
                    }
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル保存 END");
        }

        /// <summary>
        /// Returns true only for SslPolicyErrors.None, so a name mismatch or an untrusted chain
        /// makes the request fail.
        /// </summary>
        private bool OnRemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private string errMsg = "";
    }
}
