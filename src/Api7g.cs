/*
 * Wraps calls to a map-update web service as static methods that each return a string result code
 * ("0" on success, otherwise an "E" code) and pass parsed values back through ref and out
 * parameters. Each method sends its request through common.PostRequest or
 * common.GetResponseString. A reply equal to one of a few code strings is treated as a connection
 * error; any other reply is deserialized with Newtonsoft.Json into a response type from
 * mapUpdate.Json, and a non-zero ResultCode is turned into an error code specific to that method.
 * After a connection error, PostAuth, GetInfo, GetVlf and PostConfirm call GetServerStat to ask
 * whether the service is running, and store the outcome in the shared common.ConnectivityApiInfo.
 * Exceptions are logged, their stack text is kept in common.Trace, and they become E999, except in
 * GetDiffMapVerLatest, which reports problems through Api.ErrorInfo and then returns "0".
 */
using mapUpdate.ErrorInfo;
using mapUpdate.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace mapUpdate
{
    /// <summary>
    /// Keeps no state of its own; callers read common.ConnectivityApiInfo, common.ApiResultCode and
    /// common.Trace after a call to learn more than the returned code.
    /// </summary>
    public static class Api7g
    {
        /// <summary>
        /// 認証のAPI
        /// </summary>
        /// <param name="json">API向けパラメータ（json）</param>
        /// <param name="authResponse"></param>
        /// <returns>resultCD </returns>
        public static string PostAuth(string json, ref Json.AuthResponse authResponse)
        {
            // Posts the auth JSON and returns "0" on success, E018 for a non-zero ResultCode, E023
            // when the status check confirms a problem, and E001 or E999 otherwise. authResponse
            // is overwritten whenever the reply is not one of the connection codes, even when it
            // deserializes to null.
            common.writeLog(common.ErrorLevel.Level3, "認証API");
            // Cleared first so that a status text left by an earlier call is not read as this
            // call's result.
            common.ConnectivityApiInfo = string.Empty;

            // Left empty, so this request carries only the JSON body.
            List<KeyValuePair<string, string>> headValue = new List<KeyValuePair<string, string>>();

            try
            {
                // PostRequest returns either the response body or a code string, and the two are
                // told apart only by comparing the whole string.
                var resultStringAuth = common.PostRequest(common.URL_AUTH, json, headValue);
                // Only E001 and E999 start the status check here. The result, title and detail
                // locals receive GetServerStat's ConnectivityApiInfo, ConnectivityApiRunning and
                // ResultDetail, in that order.
                if (resultStringAuth == "E001" || resultStringAuth == "E999")
                {
                    var result = string.Empty;
                    var title = string.Empty;
                    var detail = string.Empty;
                    // A status result other than "0" means the status itself could not be read, so
                    // the outcome is recorded as unknown (不明) and the call returns E023.
                    if (GetServerStat(common.STAGE, ref result, ref title, ref detail) != "0")
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:不明");
                        common.ConnectivityApiInfo = "不明";
                        resultStringAuth = "E023";
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:" + title + ":" + result);
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答詳細:" + detail);

                        // A running flag of "1" keeps the original E001 or E999 as the result. Any
                        // other value stores the server's info text in common.ConnectivityApiInfo
                        // and changes the code to E023.
                        if (!title.Equals("1"))
                        {
                            common.ConnectivityApiInfo = result;
                            resultStringAuth = "E023";
                        }
                    }
                    return resultStringAuth;
                }

                // An empty body deserializes to null, which gives E999 below. Text that is not
                // valid JSON throws and is caught as E999.
                authResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Json.AuthResponse>(resultStringAuth);
                var resultCD = "0";

                if (authResponse != null)
                {
                    resultCD = authResponse.ResultCode.ToString();
                    // The raw server code is kept in common.ApiResultCode before it is collapsed,
                    // so a server code of 3 is still visible here when the method returns E018.
                    common.ApiResultCode = authResponse.ResultCode.ToString();
                    //共通化
                    if (!resultCD.Equals("0"))
                    {
                        resultCD = "E018";
                    }
                }
                else
                {
                    resultCD = "E999";
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception ex)
            {
                // Stack text is saved for callers before both message and stack are logged at
                // Level1.
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "認証API End");
            }
        }

        /// <summary>
        /// Value type holding three strings; assigning it copies all three fields.
        /// </summary>
        public struct _userInfo
        {
            public string firstRegistYear;
            public string mapVersion;
            public string updateLimit;
        }

        /// <summary>
        /// 車両同期API実行
        /// </summary>
        /// <param name="token"></param>
        /// <param name="serviceTerm"></param>
        /// <param name="updateTerm"></param>
        /// <param name="downloadTerm"></param>
        /// <param name="ozk"></param>
        /// <param name="isTermExtended"></param>
        /// <returns>resultCD</returns>
        public static string GetInfo(string token, ref string serviceTerm, ref string updateTerm, ref string downloadTerm, out byte[] ozk, out bool isTermExtended)
        {
            // Fetches vehicle information with a GET that carries the token and the v2.1 version
            // header. On ResultCode 0 it fills the three term parameters and rewrites updateTerm
            // and downloadTerm into a shifted form. ozk and isTermExtended are reset first, so
            // they have a value on every return path.
            common.writeLog(common.ErrorLevel.Level3, "車両情報取得");
            common.ConnectivityApiInfo = string.Empty;
            // Also reset here, so that after a connection error it is empty instead of holding a
            // stale code.
            common.ApiResultCode = string.Empty;

            ozk = null;
            isTermExtended = false;

            try
            {
                List<KeyValuePair<string, string>> headValue = new List<KeyValuePair<string, string>>();
                headValue.Add(new KeyValuePair<string, string>("token", token));
                headValue.Add(new KeyValuePair<string, string>("ver", "v2.1"));

                // Unlike PostAuth, an E019 from the transport also starts the status check here.
                var resultStringInfo = common.GetResponseString(common.URL_INFO, headValue);

                //接続エラー時
                if (resultStringInfo == "E001" ||
                    (resultStringInfo == "E019") ||
                    resultStringInfo == "E999")
                {
                    var result = string.Empty;
                    var title = string.Empty;
                    var detail = string.Empty;
                    if (GetServerStat(common.STAGE, ref result, ref title, ref detail) != "0")
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:不明");
                        common.ConnectivityApiInfo = "不明";
                        resultStringInfo = "E023";
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:" + title + ":" + result);
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答詳細:" + detail);

                        // Same rule as in PostAuth: only a running flag of "1" keeps the transport
                        // code.
                        if (!title.Equals("1"))
                        {
                            common.ConnectivityApiInfo = result;
                            resultStringInfo = "E023";
                        }
                    }
                    return resultStringInfo;
                }

                // Empty or null text yields a null object and E019; invalid JSON throws and
                // becomes E999.
                var infoResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Json.InfoResponse>(resultStringInfo);
                var resultCD = "0";

                if (infoResponse != null)
                {
                    resultCD = infoResponse.ResultCode.ToString();
                    common.ApiResultCode = resultCD;

                    // The term parameters change only when ResultCode is 0. For any other code the
                    // caller's values stay as passed in, and the method returns E019.
                    if (resultCD == "0")
                    {
                        serviceTerm = infoResponse.ServiceTerm;
                        common.writeLog(common.ErrorLevel.Level3, "更新期限:" + serviceTerm);

                        updateTerm = infoResponse.UpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "更新可能期限:" + updateTerm);

                        downloadTerm = infoResponse.DownloadTerm;
                        common.writeLog(common.ErrorLevel.Level3, "DL可能期限:" + downloadTerm);

                        // Both v2.1 terms are logged, but only MapAllUpdateTerm is used further:
                        // it replaces updateTerm when it is not empty.
                        string allUpdateTerm = infoResponse.MapAllUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1更新可能期限:" + allUpdateTerm);
                        string diffUpdateTerm = infoResponse.MapDiffUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分DL可能期限:" + diffUpdateTerm);

                        // TermExtendedBool is the response type's own conversion of its
                        // TermExtended field.
                        isTermExtended = infoResponse.TermExtendedBool();
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分 LMG適用 (0:未適用, 1:適用済) :" + infoResponse.LmgApplied);
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分 利用期限の延長(0:未適用, 1:適用済)可能期限:" + infoResponse.TermExtended);

                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分 登録時地図バージョン:" + infoResponse.InitialMapVer);

                        // Applied after updateTerm was logged, so the log above still shows the
                        // plain UpdateTerm value.
                        if (!string.IsNullOrEmpty(allUpdateTerm))
                        {
                            updateTerm = allUpdateTerm;
                        }

                        // ozk stays null when the reply has no Ozk text.
                        if (!string.IsNullOrEmpty(infoResponse.Ozk))
                        {
                            ozk = infoResponse.OzkByte();
                        }

                        // Both terms must be present. If either is empty the result is E019 even
                        // though ResultCode was 0, and the parameters then hold the unshifted
                        // server strings.
                        if (string.IsNullOrEmpty(updateTerm) || string.IsNullOrEmpty(downloadTerm))
                        {
                            resultCD = "E019";
                        }
                        else
                        {
                            DateTime dt;
                            // ParseExact with a null provider uses the current culture. 'T' and
                            // 'Z' are matched as literal characters, so no UTC offset is applied.
                            // Text of any other shape throws FormatException, which is caught as
                            // E999 with some parameters already overwritten.
                            dt = DateTime.ParseExact(updateTerm, "yyyy-MM-ddTHH:mm:ss.fffZ", null);

                            // Together the two shifts move a parsed 12:00:00.000 to 02:59:00, and
                            // 08:30:00.000 to 23:29:00 of the previous day.
                            dt = dt.AddHours(-9);       //UTCへ変換時の時刻補正
                            dt = dt.AddMinutes(-1);     //1分前を許容するため
                            DateTime dt2;
                            dt2 = DateTime.ParseExact(downloadTerm, "yyyy-MM-ddTHH:mm:ss.fffZ", null);
                            dt2 = dt2.AddHours(-9);     //UTCへ変換時の時刻補正
                            dt2 = dt2.AddMinutes(-1);   //1分前を許容するため

                            // Output has seven fractional digits and a literal Z, so 12:00:00.000
                            // comes back as 02:59:00.0000000Z. Callers receive this shifted text,
                            // not the server's.
                            updateTerm = dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
                            downloadTerm = dt2.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

                            common.writeLog(common.ErrorLevel.Level3, "更新可能期限-1Day:" + updateTerm);
                            common.writeLog(common.ErrorLevel.Level3, "DL可能期限-1Day:" + downloadTerm);
                        }
                    }
                    else
                    {
                        resultCD = "E019";
                    }
                }
                else
                {
                    resultCD = "E019";
                }

                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                // Logged on every exit, including the early return after the status check and the
                // catch path.
                common.writeLog(common.ErrorLevel.Level3, "車両情報取得 END");
            }
        }

        /// <summary>
        /// 動作情報取得のAPI
        /// </summary>
        /// <param name="connectivityApiInfo"></param>
        /// <param name="connectivityApiRunning"></param>
        /// <param name="resultDetail"></param>
        /// <returns>resultCD</returns>
        public static string GetServerStat(string stage, ref string connectivityApiInfo, ref string connectivityApiRunning, ref string resultDetail)
        {
            // Asks the status endpoint, with the stage sent as a header, whether the service is
            // running. On ResultCode 0 it copies ConnectivityApiInfo, ConnectivityApiRunning and
            // ResultDetail into the ref parameters and returns "0". A non-zero code or a null body
            // returns E019 and leaves them unchanged. It writes no common status field except
            // Trace, so each caller decides what to store.
            common.writeLog(common.ErrorLevel.Level3, "動作情報取得");
            try
            {
                List<KeyValuePair<string, string>> headValue = new List<KeyValuePair<string, string>>();
                headValue.Add(new KeyValuePair<string, string>("stage", stage));
                var resultStringStat = common.GetResponseString(common.URL_SV_STAT, headValue);
                //接続エラー時
                if (resultStringStat == "E001" || (resultStringStat == "E019") || resultStringStat == "E999")
                {
                    // Transport codes are returned unchanged. Callers treat any result other than
                    // "0" as an unknown status.
                    return resultStringStat;
                }

                var statResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Json.StatResponse>(resultStringStat);
                var resultCD = "0";

                if (statResponse != null)
                {
                    resultCD = statResponse.ResultCode.ToString();
                    // Only this branch writes the ref parameters, so a caller's empty defaults
                    // survive every failure.
                    if (resultCD == "0")
                    {
                        connectivityApiInfo = statResponse.ConnectivityApiInfo;
                        common.writeLog(common.ErrorLevel.Level3, "ConnectivityApiInfo:" + connectivityApiInfo);

                        connectivityApiRunning = statResponse.ConnectivityApiRunning;
                        common.writeLog(common.ErrorLevel.Level3, "ConnectivityApiRunning:" + connectivityApiRunning);

                        resultDetail = statResponse.ResultDetail;
                        common.writeLog(common.ErrorLevel.Level3, "ResultDetail:" + resultDetail);
                    }
                    else
                    {
                        //共通化
                        if (!resultCD.Equals("0"))
                        {
                            resultCD = "E019";
                        }
                    }
                }
                else
                {
                    resultCD = "E019";
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "動作情報取得 END");
            }
        }

        /// <summary>
        /// 配信中地図バージョン情報取得のAPI
        /// </summary>
        /// <param name="token"></param>
        /// <param name="cid"></param>
        /// <param name="mapVer"></param>
        /// <returns>resultCD</returns>
        public static string GetDiffMapVerLatest(string token, out string cid, out string mapVer)
        {
            // Looks up the map version currently being delivered for the token. Each failure it
            // checks for (a transport code, a non-zero ResultCode, a null body or an exception) is
            // logged and reported through Api.ErrorInfo, and the method then returns "0". Callers
            // should therefore test cid and mapVer, not the returned code, to learn whether a
            // version was obtained.
            common.writeLog(common.ErrorLevel.Level3, "配信中地図バージョン情報取得");

            // Both out values start empty, not null, so failure paths hand back empty strings.
            mapVer = string.Empty;
            cid = string.Empty;
            mapVer = string.Empty;

            try
            {
                List<KeyValuePair<string, string>> headValue = new List<KeyValuePair<string, string>>();
                headValue.Add(new KeyValuePair<string, string>("token", token));

                var resultStringDiffMapVer = common.GetResponseString(common.URL_DIFF, headValue);

                //接続エラー時
                if (resultStringDiffMapVer == "E001" || (resultStringDiffMapVer == "E019") || resultStringDiffMapVer == "E999")
                {
                    common.writeLog(common.ErrorLevel.Level3, "配信中地図バージョン情報エラー:" + resultStringDiffMapVer);
                    // Update runs before ToString, and the resulting text is sent with common.Cid
                    // to Api.ErrorInfo. The same three steps repeat at each failure site below.
                    AppInfo appInfo = AppInfo.GetInstance();
                    appInfo.Update();
                    Api.ErrorInfo(common.Cid, appInfo.ToString());
                    return "0";
                }

                // An empty body gives null here and takes the reporting branch further down.
                var diffMapVerResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Json.DiffMapVerResponse>(resultStringDiffMapVer);
                var resultCD = "0";

                if (diffMapVerResponse != null)
                {
                    resultCD = diffMapVerResponse.ResultCode.ToString();
                    if (resultCD == "0")
                    {
                        cid = diffMapVerResponse.Cid;
                        common.writeLog(common.ErrorLevel.Level3, "Cid:" + cid);

                        mapVer = diffMapVerResponse.MapVer;
                        common.writeLog(common.ErrorLevel.Level3, "MapVer:" + mapVer);
                    }
                    else
                    {
                        //共通化
                        if (!resultCD.Equals("0"))
                        {
                            // The non-zero server code appears only in this log line; the value
                            // returned to the caller is reset to "0".
                            common.writeLog(common.ErrorLevel.Level3, "配信中地図バージョン情報エラー:diffMapVerResponse ResultCode" + resultCD);
                            AppInfo appInfo = AppInfo.GetInstance();
                            appInfo.Update();
                            Api.ErrorInfo(common.Cid, appInfo.ToString());
                            resultCD = "0";
                        }
                    }
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3, "配信中地図バージョン情報エラー:diffMapVerResponse is null");
                    AppInfo appInfo = AppInfo.GetInstance();
                    appInfo.Update();
                    Api.ErrorInfo(common.Cid, appInfo.ToString());
                    resultCD = "0";
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                AppInfo appInfo = AppInfo.GetInstance();
                // This path passes the stack trace to Update, while the other reporting sites call
                // it with no argument.
                appInfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appInfo.ToString());
                return "0";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "配信中地図バージョン情報取得 END");
            }
        }

        /// <summary>
        /// リストアのAPI
        /// </summary>
        /// <param name="json">API向けパラメータ（json）</param>
        /// <param name="vlf"></param>
        /// <param name="hash"></param>
        /// <param name="mapVer"></param>
        /// <param name="mapUpdateTerm"></param>
        /// <param name="mapDownloadTerm"></param>
        /// <returns>resultCD</returns>
        public static string PostRestore(string json, out byte[] vlf, out string hash,
            out string mapVer, out string mapUpdateTerm, out string mapDownloadTerm,
            out byte[] ozk, out string ozkHash, out string latestMapVer, out bool isTermExtended)
        {
            // Posts the restore JSON with only the v2.1 version header. On ResultCode 0 it returns
            // the Vlf bytes, the hash, the map version and both terms through out parameters,
            // shifting the terms as GetInfo does. All ten outs are set to null or false first, so
            // every early return leaves them defined. Server failures become E024, transport codes
            // return unchanged without a status check, and exceptions become E999.
            common.writeLog(common.ErrorLevel.Level3, "リストア情報");
            common.ConnectivityApiInfo = string.Empty;
            common.ApiResultCode = string.Empty;

            vlf = null;
            hash = null;
            mapVer = null;
            mapUpdateTerm = null;
            mapDownloadTerm = null;
            ozk = null;
            ozkHash = null;
            latestMapVer = null;
            isTermExtended = false;

            try
            {
                //Cidは16進数の文字列60桁をbase64に変換したもの
                var cidList = new List<byte>();
                // Each pair of hex characters becomes one byte. Integer division drops an odd
                // trailing character, and a non-hex pair throws FormatException, which is caught
                // as E999. A 60-character Cid gives 30 bytes.
                for (int index = 0; index < common.Cid.Length / 2; index++)
                {
                    cidList.Add(Convert.ToByte(common.Cid.Substring(index * 2, 2), 16));
                }
                // An empty Cid leaves this array empty, so the next step's index of -1 throws and
                // the call ends in E999 before any request is sent.
                var cidByte = cidList.ToArray();
                //末尾のデータをNullにして、base64変換時の末尾の"="を削除
                cidByte[cidByte.Length - 1] = 0x00;
                // For 30 bytes, a multiple of 3, the base64 text is exactly 40 characters with no
                // padding.
                var cidbase64 = Convert.ToBase64String(cidByte);

                //POST
                var headValue = new List<KeyValuePair<string, string>>();

                headValue.Add(new KeyValuePair<string, string>("ver", "v2.1"));

                var resultStringInfo = common.PostRequest(common.URL_RE, json, headValue);

                //接続エラー時
                if (resultStringInfo == "E001" || (resultStringInfo == "E019") || resultStringInfo == "E999")
                {
                    return resultStringInfo;
                }

                // As in GetInfo, empty text yields null, which here becomes E024.
                var infoResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Json.RestoreResponse>(resultStringInfo);
                var resultCD = "0";

                if (infoResponse != null)
                {
                    resultCD = infoResponse.ResultCode.ToString();
                    // Recorded before any mapping, so the raw code survives when the method
                    // returns E024.
                    common.ApiResultCode = resultCD;

                    // Convert.FromBase64String throws on a missing or malformed Vlf, so such a
                    // reply ends in E999 with the later outs still null.
                    if (resultCD == "0")
                    {
                        //vlf
                        vlf = Convert.FromBase64String(infoResponse.Vlf);
                        //hash(Sec-Hash)
                        hash = infoResponse.Hash;
                        common.writeLog(common.ErrorLevel.Level3, "hash:" + hash);
                        //地図Ver
                        mapVer = infoResponse.MapVersion;
                        common.writeLog(common.ErrorLevel.Level3, "mapVer:" + mapVer);
                        //更新期限
                        mapUpdateTerm = infoResponse.UpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "mapUpdateTerm:" + mapUpdateTerm);
                        //DL期限
                        mapDownloadTerm = infoResponse.DownloadTerm;
                        common.writeLog(common.ErrorLevel.Level3, "mapDownloadTerm:" + mapDownloadTerm);

                        string allUpdateTerm = infoResponse.MapAllUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1更新可能期限:" + allUpdateTerm);
                        string diffUpdateTerm = infoResponse.MapDiffUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分DL可能期限:" + diffUpdateTerm);

                        isTermExtended = infoResponse.TermExtendedBool();
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分 LMG適用 (0:未適用, 1:適用済) :" + infoResponse.LmgApplied);
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分 利用期限の延長(0:未適用, 1:適用済)可能期限:" + infoResponse.TermExtended);

                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分 登録時地図バージョン:" + infoResponse.InitialMapVer);

                        // MapAllUpdateTerm, when present, replaces the plain UpdateTerm before the
                        // terms are checked and shifted.
                        if (!string.IsNullOrEmpty(allUpdateTerm))
                        {
                            mapUpdateTerm = allUpdateTerm;
                        }

                        // ozk and ozkHash are set together, and only when Ozk is non-empty.
                        // latestMapVer likewise stays null when the reply has none.
                        if (!string.IsNullOrEmpty(infoResponse.Ozk))
                        {
                            ozk = infoResponse.OzkByte();
                            ozkHash = infoResponse.OzkHash;
                        }
                        if(!string.IsNullOrEmpty(infoResponse.LatestMapVer))
                        {
                            latestMapVer = infoResponse.LatestMapVer;
                        }

                        // Same presence check as in GetInfo, reported here as E024.
                        if (string.IsNullOrEmpty(mapUpdateTerm) || string.IsNullOrEmpty(mapDownloadTerm))
                        {
                            resultCD = "E024";
                        }
                        else
                        {
                            DateTime dt;
                            // Same two shifts as in GetInfo: 12:00:00.000 is returned as
                            // 02:59:00.0000000Z after formatting.
                            dt = DateTime.ParseExact(mapUpdateTerm, "yyyy-MM-ddTHH:mm:ss.fffZ", null);

                            dt = dt.AddHours(-9);       //UTCへ変換時の時刻補正
                            dt = dt.AddMinutes(-1);     //1分前を許容するため

                            DateTime dt2;
                            dt2 = DateTime.ParseExact(mapDownloadTerm, "yyyy-MM-ddTHH:mm:ss.fffZ", null);
                            dt2 = dt2.AddHours(-9);     //UTCへ変換時の時刻補正
                            dt2 = dt2.AddMinutes(-1);   //1分前を許容するため

                            mapUpdateTerm = dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
                            mapDownloadTerm = dt2.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

                            common.writeLog(common.ErrorLevel.Level3, "更新可能期限-1Day:" + mapUpdateTerm);
                            common.writeLog(common.ErrorLevel.Level3, "DL可能期限-1Day:" + mapDownloadTerm);
                        }
                    }
                    else
                    {
                        resultCD = "E024";
                    }
                }
                else
                {
                    resultCD = "E024";
                }

                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "動作情報取得 END");
            }
        }

        /// <summary>
        /// VLF取得API
        /// </summary>
        /// <param name="token"></param>
        /// <param name="mapVersion"></param>
        /// <param name="vlfResponse"></param>
        /// <returns>resultCD</returns>
        public static string GetVlf(string token, string mapVersion, ref VlfResponse vlfResponse)
        {
            // Fetches Vlf data for a map version using the token and map_ver headers. vlfResponse
            // is replaced by the deserialized reply whenever a body arrives, even when its
            // ResultCode is non-zero and the method returns E019, so callers should check the
            // returned code before using it. After a connection error it keeps the caller's value.
            common.writeLog(common.ErrorLevel.Level3, "VLF取得");
            common.ConnectivityApiInfo = string.Empty;
            common.ApiResultCode = string.Empty;

            try
            {
                List<KeyValuePair<string, string>> headValue = new List<KeyValuePair<string, string>>();
                headValue.Add(new KeyValuePair<string, string>("token", token));
                headValue.Add(new KeyValuePair<string, string>("map_ver", mapVersion));

                // As in PostAuth, only E001 and E999 start the status check. Any other reply, E019
                // included, goes on to deserialization.
                var resultStringVlf = common.GetResponseString(common.URL_VLF, headValue);

                //接続エラー時
                if (resultStringVlf == "E001" || resultStringVlf == "E999")
                {
                    var result = string.Empty;
                    var title = string.Empty;
                    var detail = string.Empty;
                    if (GetServerStat(common.STAGE, ref result, ref title, ref detail) != "0")
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:不明");
                        common.ConnectivityApiInfo = "不明";
                        resultStringVlf = "E023";
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:" + title + ":" + result);
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答詳細:" + detail);

                        if (!title.Equals("1"))
                        {
                            common.ConnectivityApiInfo = result;
                            resultStringVlf = "E023";
                        }
                    }
                    return resultStringVlf;
                }

                vlfResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Json.VlfResponse>(resultStringVlf);
                var resultCD = "0";

                if (vlfResponse != null)
                {
                    resultCD = vlfResponse.ResultCode.ToString();
                    // Kept raw before non-zero codes collapse to E019.
                    common.ApiResultCode = vlfResponse.ResultCode.ToString();
                    //共通化
                    if (!resultCD.Equals("0"))
                    {
                        resultCD = "E019";
                    }
                }
                else
                {
                    resultCD = "E019";
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "VLF取得 END");
            }
        }

        /// <summary>
        /// セキュリティ情報確認のAPI
        /// </summary>
        /// <param name="token"></param>
        /// <param name="json">API向けパラメータ（json）</param>
        /// <returns>resultCD</returns>
        public static string PostConfirm(string token, string json)
        {
            // Posts the JSON to the confirm endpoint with an empty header list. Connection errors
            // go through the same status check as in PostAuth, and a null body gives E999.
            common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認API");
            common.ConnectivityApiInfo = string.Empty;
            common.ApiResultCode = string.Empty;

            List<KeyValuePair<string, string>> headValue = new List<KeyValuePair<string, string>>();
            ConfirmResponse confirmResponse = null;

            try
            {
                var resultStringAuth = common.PostRequest(common.URL_CONFIRM, json, headValue);

                if (resultStringAuth == "E001" || resultStringAuth == "E999")
                {
                    var result = string.Empty;
                    var title = string.Empty;
                    var detail = string.Empty;
                    if (GetServerStat(common.STAGE, ref result, ref title, ref detail) != "0")
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:不明");
                        common.ConnectivityApiInfo = "不明";
                        resultStringAuth = "E023";
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答:" + title + ":" + result);
                        common.writeLog(common.ErrorLevel.Level3, "サーバ応答詳細:" + detail);

                        if (!title.Equals("1"))
                        {
                            common.ConnectivityApiInfo = result;
                            resultStringAuth = "E023";
                        }
                    }
                    return resultStringAuth;
                }

                // Invalid JSON throws here and returns E999 from the catch block.
                confirmResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Json.ConfirmResponse>(resultStringAuth);
                var resultCD = "0";

                if (confirmResponse != null)
                {
                    // Unlike the other methods, a non-zero server code is returned unchanged, so a
                    // code of 2 comes back as "2", and callers must handle these values as well as
                    // the E codes.
                    resultCD = confirmResponse.ResultCode.ToString();
                    common.ApiResultCode = confirmResponse.ResultCode.ToString();
                }
                else
                {
                    resultCD = "E999";
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認API End");
            }
        }
    }
}
