/*
 * Talks to a remote map-update service and turns every reply into a string result code. Most
 * methods build a list of header name/value pairs, send it with a URL constant through
 * common.GetResponseString, pass the sentinel strings "E001" and "E999" straight back, and
 * otherwise parse the reply as XML and return the text of its CODE element. Only when CODE is "0"
 * do some methods copy more elements into ref parameters or into shared fields on common (sum, Mi)
 * and a file. Exceptions are caught, logged and stored in common.Trace, and become "E999". GetCid
 * reads a card ID through a native call, and ErrorInfo posts a JSON body whose reply it ignores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace mapUpdate
{
    public static class Api
    {
        [DllImport("7-zip32.dll", CharSet = CharSet.Ansi)]
        private static extern int SevenZip(IntPtr hwnd, string szCmdLine, StringBuilder szOutput, int dwSize);

        /// <summary>
        /// 最新バージョン取得
        /// </summary>
        /// <param name="toolVersion">ツールバージョン</param>
        /// <returns>請求処理結果コード</returns>
        public static string GetLatestVersion(ref string toolVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "最新バージョン取得");

            // Only one header, the OS version under "ov", goes with this request.
            List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
            headerList.Add(new KeyValuePair<string, string>("ov", common.GetOsVersion()));

            try
            {
                string response = common.GetResponseString(common.URL_TOOL_VER, headerList);
                // The two sentinel strings are checked before parsing so they come back unchanged;
                // handed to XmlDocument.Load they would throw and also end up as "E999".
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                // SelectSingleNode returns null for a missing element, so a reply without CODE
                // throws NullReferenceException on InnerText, and the catch below turns that into
                // "E999".
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                // toolVersion is written only on code "0"; on any other code the caller's value is
                // left as it was.
                if (resultCD == "0")
                {
                    toolVersion = xml.DocumentElement.SelectSingleNode("TOOLS/FOR_USER_7G/VERSION").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "LatestVer:" + toolVersion);

                    // SUM is also required on success: if it is missing, toolVersion has already
                    // been overwritten through ref, yet the method returns "E999".
                    string sum = xml.DocumentElement.SelectSingleNode("SUM").InnerText;
                    // The checksum is kept in shared state on common rather than returned, so it
                    // holds the value from the latest successful call.
                    common.sum = sum;

                }
                return resultCD;
            }
            catch (Exception e)
            {
                // common.Trace keeps only the most recent stack trace and is overwritten by each
                // failing call in this class.
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                // "E999" covers both failures reported by GetResponseString and any parse or I/O
                // exception here, so callers cannot tell them apart from the code alone.
                return "E999";
            }
            finally
            {
                // The finally block logs the end marker on every path, including the early
                // sentinel returns.
                common.writeLog(common.ErrorLevel.Level3, "最新バージョン取得 End");
            }
        }
        /// <summary>
        /// Value type filled through ref by GetUserInfo and RegistUserInfo; its fields change only
        /// when the server answers with code "0".
        /// </summary>
        public struct _userInfo
        {
            public string firstRegistYear;
            public string mapVersion;
            public string updateLimit;
        }

        /// <summary>
        /// ユーザ情報取得
        /// </summary>
        /// <param name="cid">CID</param>
        /// <param name="userInfo">ユーザ情報</param>
        /// <returns>請求処理結果コード</returns>
        public static string GetUserInfo(string cid, ref _userInfo userInfo)
        {
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報取得");
            try
            {
                // Sends the user's cid plus the OS version; RegistUserInfo below does not send
                // "ov".
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                headerList.Add(new KeyValuePair<string, string>("cid", cid));
                headerList.Add(new KeyValuePair<string, string>("ov", common.GetOsVersion()));

                string response = common.GetResponseString(common.URL_GET_USER_DATA, headerList);
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                if (resultCD == "0")
                {
                    // The three assignments write straight into the caller's struct through ref,
                    // so if a later element is missing the earlier fields are already overwritten
                    // when the exception turns the result into "E999".
                    userInfo.firstRegistYear = xml.DocumentElement.SelectSingleNode("FIRST_REGIST_YEAR").InnerText;
                    userInfo.mapVersion = xml.DocumentElement.SelectSingleNode("MAP_VERSION").InnerText;
                    userInfo.updateLimit = xml.DocumentElement.SelectSingleNode("UPDATE_LIMIT").InnerText;
                    // Logs all three values on one line for tracing.
                    common.writeLog(common.ErrorLevel.Level3, "初期登録年度:" + userInfo.firstRegistYear + ",現地図バージョン:" + userInfo.mapVersion + ",更新期限:" + userInfo.updateLimit);
                }
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報取得 END");
            }
        }

        /// <summary>
        /// ユーザ情報登録
        /// </summary>
        /// <param name="cid">ユーザCID</param>
        /// <param name="vin">車体番号</param>
        /// <param name="mapVersion">地図バージョン</param>
        /// <param name="userInfo">ユーザ情報</param>
        /// <returns>請求処理結果コード</returns>
        public static string RegistUserInfo(string cid, int vin, string mapVersion, ref _userInfo userInfo)
        {
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報登録");
            try
            {
                // vin is sent as its decimal string, e.g. 12345 becomes "12345", and mapVersion is
                // passed on as given.
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                headerList.Add(new KeyValuePair<string, string>("cid", cid));
                headerList.Add(new KeyValuePair<string, string>("vin", vin.ToString()));
                headerList.Add(new KeyValuePair<string, string>("mapVersion", mapVersion));

                string response = common.GetResponseString(common.URL_REG_USER_DATA, headerList);
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                // The reply is read the same way as in GetUserInfo, with the same partial-update
                // risk on missing elements.
                if (resultCD == "0")
                {
                    userInfo.firstRegistYear = xml.DocumentElement.SelectSingleNode("FIRST_REGIST_YEAR").InnerText;
                    userInfo.mapVersion = xml.DocumentElement.SelectSingleNode("MAP_VERSION").InnerText;
                    userInfo.updateLimit = xml.DocumentElement.SelectSingleNode("UPDATE_LIMIT").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "初期登録年度:" + userInfo.firstRegistYear + ",現地図バージョン:" + userInfo.mapVersion + ",更新期限:" + userInfo.updateLimit);
                }
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報登録 END");
            }
        }

        /// <summary>
        /// ユーザ情報更新
        /// </summary>
        /// <param name="cid">ユーザCID</param>
        /// <param name="mapVersion">地図バージョン</param>
        /// <param name="cmuVersion">CMUソフトバージョン</param>
        /// <returns>請求処理結果コード</returns>
        public static string UpdateUserInfo(string cid, string mapVersion, string cmuVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新");
            try
            {
                // The mapVersion argument goes out under the header name "updateMapVersion", not
                // "mapVersion".
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                headerList.Add(new KeyValuePair<string, string>("cid", cid));
                headerList.Add(new KeyValuePair<string, string>("updateMapVersion", mapVersion));
                headerList.Add(new KeyValuePair<string, string>("cmuVersion", cmuVersion));

                string response = common.GetResponseString(common.URL_UPD_USER_DATA, headerList);
                if (response == "E001" || response == "E999")
                    return response;


                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                // Only CODE is read; any other content in the reply is ignored.
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新 END");
            }
        }

        /// <summary>
        /// 更新開始通知
        /// </summary>
        /// <param name="cid">ユーザCID</param>
        /// <param name="mapVersion">地図バージョン</param>
        /// <param name="cmuVersion">CMUソフトバージョン</param>
        /// <returns>請求処理結果コード</returns>
        public static string StartDataUpdate(string cid, string mapVersion, string cmuVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新開始通知");
            try
            {
                // Besides the caller's values, the store and dealer codes come from the shared
                // fields common.CompanyCD and common.DealerCD, so these must be set before
                // calling.
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                headerList.Add(new KeyValuePair<string, string>("cid", cid));
                headerList.Add(new KeyValuePair<string, string>("storeCode", common.CompanyCD));
                headerList.Add(new KeyValuePair<string, string>("dealerCode", common.DealerCD));
                headerList.Add(new KeyValuePair<string, string>("mapVersion", mapVersion));
                headerList.Add(new KeyValuePair<string, string>("cmuVersion", cmuVersion));

                string response = common.GetResponseString(common.URL_START_DATA_UPD, headerList);
                if (response == "E001" || response == "E999")
                    return response;


                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                // Only the result code matters to callers; nothing else is taken from the reply.
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "更新開始通知 END");
            }
        }

        /// <summary>
        /// 転送開始通知
        /// </summary>
        /// <param name="cid">ユーザCID</param>
        /// <returns>請求処理結果コード</returns>
        public static string StartDataDownload(string cid)
        {
            common.writeLog(common.ErrorLevel.Level3, "転送開始通知");
            try
            {
                // Only the cid goes with this notification.
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                headerList.Add(new KeyValuePair<string, string>("cid", cid));

                string response = common.GetResponseString(common.URL_START_DATA_DL, headerList);
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "転送開始通知 END");
            }
        }

        /// <summary>
        /// 地図データ更新開始通知
        /// </summary>
        /// <param name="cid">ユーザCID</param>
        /// <returns>請求処理結果コード</returns>
        public static string StartMapUpdate(string cid)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始通知");
            try
            {
                // Same shape as StartDataDownload; only the URL constant and log text differ.
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                headerList.Add(new KeyValuePair<string, string>("cid", cid));

                string response = common.GetResponseString(common.URL_START_MAP_UPD, headerList);
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始通知 END");
            }
        }

        /// <summary>
        /// 地図更新情報取得(地図バージョン複数対応)
        /// </summary>
        /// <returns>請求処理結果コード</returns>
        public static string GetMapInfo()
        {
            common.writeLog(common.ErrorLevel.Level3, "地図更新情報取得");
            try
            {
                // The headers depend on common.Is7G and on the map version recorded for the
                // current drive, common.SdDrive.
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();

                if (common.Is7G)
                {
                    string mapVersion = string.Empty;
                    // TryGetValue sets mapVersion to null on a miss, but that branch sends empty
                    // headers and never uses it.
                    if (common.DriveMapVersion.TryGetValue(common.SdDrive, out mapVersion))
                    {
                        // The stored value may hold two versions joined by '@'. For "A@B" the
                        // split gives ["A","B"], so mapVersion is "A" and mapVersionAll is "B";
                        // "A" alone gives one part and an empty mapVersionAll.
                        string[] mapVersions = mapVersion.Split('@');
                        if (mapVersions.Length == 2)
                        {
                            headerList.Add(new KeyValuePair<string, string>("mapVersion", mapVersions[0]));
                            headerList.Add(new KeyValuePair<string, string>("mapVersionAll", mapVersions[1]));
                        }
                        else if (mapVersions.Length == 1)
                        {
                            headerList.Add(new KeyValuePair<string, string>("mapVersion", mapVersions[0]));
                            headerList.Add(new KeyValuePair<string, string>("mapVersionAll", ""));
                        }
                        else
                        {
                            headerList.Add(new KeyValuePair<string, string>("mapVersion", ""));
                            headerList.Add(new KeyValuePair<string, string>("mapVersionAll", ""));
                        }
                    }
                    else
                    {
                        headerList.Add(new KeyValuePair<string, string>("mapVersion", ""));
                        headerList.Add(new KeyValuePair<string, string>("mapVersionAll", ""));
                    }
                }
                else
                {
                    string mapVersion = string.Empty;
                    // For non-7G the stored string is sent unsplit, including any '@' it contains.
                    if (common.DriveMapVersion.TryGetValue(common.SdDrive, out mapVersion))
                    {
                        headerList.Add(new KeyValuePair<string, string>("mapVersion", mapVersion));
                    }
                    else
                    {
                        headerList.Add(new KeyValuePair<string, string>("mapVersion", ""));
                    }
                }

                string response = common.GetResponseString(common.URL_GET_MAP_INFO, headerList);
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                if (resultCD == "0")
                {
                    common.writeLog(common.ErrorLevel.Level3, "更新情報XML上書き:" + common.FILE_PATH_MAP_INFO);
                    // common.Mi gets the raw reply before the file is written, so if the write
                    // throws, the method returns "E999" while common.Mi already holds the new
                    // reply.
                    common.Mi = response;
                    // append is false, so the file is truncated and replaced with the full reply
                    // in UTF-8.
                    using (StreamWriter file = new StreamWriter(common.FILE_PATH_MAP_INFO, false, Encoding.UTF8))
                    {
                        file.Write(response);
                    }
                }
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図更新情報取得 END");
            }
        }

        /// <summary>
        /// CID取得処理
        /// </summary>
        /// <param name="pDriveLetter">ドライブレター</param>
        /// <param name="pCid">CID</param>
        /// <returns>true：正常 false：異常</returns>
        public static bool GetCid(char pDriveLetter, ref byte[] pCid)
        {
            // Unlike the service calls, this method has no try/catch, so exceptions reach the
            // caller.
            common.writeLog(common.ErrorLevel.Level3, "CID取得処理　driveletter:" + pDriveLetter.ToString());
            // Maps a drive letter to a 1-based number, case-insensitively: 'c' (99) becomes 3, and
            // 'C' (67) also becomes 3.
            uint driveno = pDriveLetter;
            if (driveno > 96)
                driveno -= 96;
            else
                driveno -= 64;

            // Anything that is not A–Z or a–z falls outside 1..26: '@' gives 0, '[' gives 27, '`'
            // gives 32, and a digit such as '1' (49) wraps the unsigned subtraction to a huge
            // value. All of these return false.
            if (driveno < 1 || driveno > 26)
                return false;

            // Output buffers for the native reader, sized 128, 1 and 32; only buf is used
            // afterwards.
            byte[] buf = new byte[128];
            uint[] pSheetsCnt = new uint[1];
            byte[] pRealName = new byte[32];

            // Only a return value of exactly 1 counts as success; any other value returns false
            // and leaves pCid untouched.
            if (1 == RdCIDinfoW.RdCIDinfo(driveno, buf, pSheetsCnt, pRealName))
            {
                // Copies the first 16 bytes into the caller's existing array, which must already
                // hold at least 16 bytes; a shorter or null array makes Array.Copy throw.
                Array.Copy(buf, pCid, 16);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 解凍開始通知
        /// </summary>
        /// <param name="cid">ユーザCID</param>
        /// <returns>請求処理結果コード</returns>
        public static string StartDataExtract(string cid)
        {
            common.writeLog(common.ErrorLevel.Level3, "解凍開始通知");
            try
            {
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                // Only the cid goes with this notification.
                headerList.Add(new KeyValuePair<string, string>("cid", cid));

                string response = common.GetResponseString(common.URL_START_DATA_EXTRACT, headerList);
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument xml = new XmlDocument();
                xml.Load(new StringReader(response));
                // Same parsing as the other notifications; only CODE is returned.
                string resultCD = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "解凍開始通知 END");
            }
        }

        /// <summary>
        /// エラー情報送信
        /// </summary>
        /// <param name="cid">対象CID</param>
        /// <param name="info">エラー情報</param>
        public static void ErrorInfo(string cid, string info)
        {
            try
            {
                // The list stays empty; all data goes in the JSON body.
                List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                // A null or empty cid is replaced with a fixed 32-character string of '0's so the
                // request always carries a cid.
                if (string.IsNullOrEmpty(cid))
                {
                    cid = "00000000000000000000000000000000";
                }
                // The sender type defaults to the 6.5G constant and switches to the 7G one when
                // common.Is7G is set.
                int senderType = common.SENDER_TYPE2_65G_WIN;
                if (common.Is7G)
                {
                    senderType = common.SENDER_TYPE2_7G_WIN;
                }

                // The request is built from info, cid, the literal "0" and the sender type as a
                // string, then serialized with Json.NET.
                mapUpdate.Json.ErrorInfoRequest infoRequest =
                    new mapUpdate.Json.ErrorInfoRequest(info, cid, "0", senderType.ToString());
                string json = JsonConvert.SerializeObject(infoRequest);

                // The reply is stored but never read; the method returns nothing, so callers get
                // no sign of whether the post succeeded.
                string strResult = common.PostRequest(common.URL_ERROR_INFO, json, headerList);
                return;
            }
            catch (Exception e)
            {
                // Failures are only logged and recorded in common.Trace; nothing is rethrown, so
                // sending error information cannot itself interrupt the caller.
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return;
            }
            finally
            {
            }
        }

    }
}
