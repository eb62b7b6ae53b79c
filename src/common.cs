/*
 * Holds the tool's shared static state and helpers. These cover a logger that appends to a daily
 * file and keeps recent lines in memory, server URLs built from settings, GET/POST wrappers that
 * turn failures into "E001" or "E999", a lazily parsed map information XML, update flags, progress
 * lookup and error dialogs. Most methods log a start and END line, catch every exception, store
 * its stack trace in Trace, and return a code or false instead of throwing. ckMapInfoXml ties
 * these together: it validates the cached XML, fetches it again when it is invalid, and reports
 * any failure to the user and the server.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using mapUpdate.ErrorInfo;

namespace mapUpdate
{
    /// <summary>
    /// 共通処理（ログ、定数、サーバ通信、地図更新情報XML、更新フラグ、進捗状態、エラー処理）
    /// SDカードの状態と操作は commonSd.cs に記述する。
    /// </summary>
    internal static partial class common
    {
        #region ログ・診断情報

        /// <summary>
        /// ログレベル（Level1：例外・重要情報、Level3：処理トレース）
        /// </summary>
        public enum ErrorLevel
        {
            /// <summary>
            /// The member name itself, such as "Level3", is what writeLog puts into each log line.
            /// </summary>
            Level1,
            Level2,
            Level3
        }

        /// <summary>
        /// ログ行の退避キュー（エラー情報送信時に AppInfo が取り出す）
        /// </summary>
        public static Queue<string> logfile = new Queue<string>();

        /// <summary>
        /// 最後に記録したスタックトレース（エラー情報送信用）
        /// </summary>
        public static volatile string Trace = string.Empty;

        /// <summary>
        /// 最後のダウンロードエラー
        /// </summary>
        public static volatile Exception ex = null;

        /// <summary>
        /// アプリ終了フラグ（リトライ待ちを打ち切る）
        /// </summary>
        public static volatile bool flagAppExit = false;

        // ログキューの上限行数
        private const int LOG_QUEUE_MAX = 1000;
        // ログ書き込みの排他用
        private static readonly object logLock = new object();
        // 作成済みのログ出力先フォルダ
        private static string logDirCreated = null;

        /// <summary>
        /// ログ出力
        /// 一時ファイル保存先（未設定時はマイドキュメント）\exe名\mapUpdate_yyyyMMdd.log に追記し、
        /// 同じ行を logfile に退避する。例外は外に出さない。
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="msg">メッセージ</param>
        public static void writeLog(ErrorLevel level, string msg)
        {
            // There are two try levels. The inner one keeps the line in the queue even when the
            // file write fails. The outer one stops any logging problem from reaching the caller.
            try
            {
                // The time is read once, so the line text and the daily file name always use the
                // same date, even across midnight.
                DateTime now = DateTime.Now;
                // The line format is a millisecond timestamp, the level name, then the message,
                // separated by single spaces.
                string line = now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + level.ToString() + " " + msg;

                // The lock makes concurrent callers update the queue and append to the file one at
                // a time, so lines keep the same order in both and are not interleaved.
                lock (logLock)
                {
                    // エラー情報送信用に退避（上限を超えたら古い行から捨てる）
                    logfile.Enqueue(line);
                    // Keeps only the newest 1000 lines. With 1001 lines queued, a single Dequeue
                    // drops the oldest one.
                    while (logfile.Count > LOG_QUEUE_MAX)
                    {
                        logfile.Dequeue();
                    }

                    try
                    {
                        string logDir = getLogDir();
                        // The folder is created only when the resolved path differs from the last
                        // one created. A TempFolder change therefore costs one CreateDirectory
                        // call, not one per line.
                        if (logDir != logDirCreated)
                        {
                            Directory.CreateDirectory(logDir);
                            logDirCreated = logDir;
                        }
                        // A new file starts each calendar day because the file name uses this
                        // line's date.
                        string logPath = Path.Combine(logDir, "mapUpdate_" + now.ToString("yyyyMMdd") + ".log");
                        File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
                    }
                    catch (Exception)
                    {
                        // ログファイルに書けない場合もキューには残す
                    }
                }
            }
            catch (Exception)
            {
                // ログ出力で処理を止めない
            }
        }

        /// <summary>
        /// ログ出力先フォルダ取得
        /// </summary>
        private static string getLogDir()
        {
            // An empty TempFolder falls back to the Documents folder. For example, TempFolder
            // C:\tmp and mapUpdate.exe give the log folder C:\tmp\mapUpdate.
            string tempFolder = Properties.Settings.Default.TempFolder;
            if (string.IsNullOrEmpty(tempFolder))
            {
                tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            // GetEntryAssembly can return null when there is no managed entry point, so the
            // executing assembly is used in that case.
            Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string appName = Path.GetFileNameWithoutExtension(asm.Location);
            return Path.Combine(tempFolder, appName);
        }

        #endregion

        #region 定数・設定

        /// <summary>ツールバージョン</summary>
        public const string CURRENT_VERSION = "1.2.11";
        /// <summary>サーバ状態確認APIのステージ</summary>
        public const string STAGE = "prod";
        /// <summary>送信元区分（PC）</summary>
        public const int SENDER_TYPE = 2;
        /// <summary>エラー情報送信元区分２（5G/6.5G Windows）</summary>
        public const int SENDER_TYPE2_65G_WIN = 2;
        /// <summary>エラー情報送信元区分２（7G Windows）</summary>
        public const int SENDER_TYPE2_7G_WIN = 3;

        /// <summary>地図更新情報XMLの保存先</summary>
        public static readonly string FILE_PATH_MAP_INFO = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapInfo.xml");
        /// <summary>7-Zip 実行ファイル</summary>
        public const string FILE_7ZIP = "7z.exe";

        // XML API（CnSv）
        public static readonly string URL_TOOL_VER = getCnSv() + "GetToolVersion";
        /// <summary>
        /// Each URL is the CnSv base with the endpoint name appended directly. The setting must
        /// therefore end with a path separator such as "/". With an empty setting, the URL is just
        /// the endpoint name.
        /// </summary>
        public static readonly string URL_GET_USER_DATA = getCnSv() + "GetUserData";
        public static readonly string URL_REG_USER_DATA = getCnSv() + "RegUserData";
        public static readonly string URL_UPD_USER_DATA = getCnSv() + "UpdUserData";
        public static readonly string URL_START_DATA_UPD = getCnSv() + "StartDataUpdate";
        public static readonly string URL_START_DATA_DL = getCnSv() + "StartDataDownload";
        public static readonly string URL_START_DATA_EXTRACT = getCnSv() + "StartDataExtract";
        public static readonly string URL_START_MAP_UPD = getCnSv() + "StartMapUpdate";
        public static readonly string URL_ERROR_INFO = getCnSv() + "ErrorInfo";
        public static readonly string URL_GET_MAP_INFO = getCnSv() + "GetMapInfo";

        // 7G コネクティビティAPI（TcnSv）
        public static readonly string URL_AUTH = getTcnSv() + "auth";
        /// <summary>
        /// Built the same way as the URLs above, but from the TcnSv base.
        /// </summary>
        public static readonly string URL_INFO = getTcnSv() + "info";
        public static readonly string URL_DIFF = getTcnSv() + "diff";
        public static readonly string URL_SV_STAT = getTcnSv() + "svstat";
        public static readonly string URL_RE = getTcnSv() + "restore";
        public static readonly string URL_VLF = getTcnSv() + "vlf";
        public static readonly string URL_CONFIRM = getTcnSv() + "confirm";

        /// <summary>TAG_* 配列の添字</summary>
        public static int TagIndex = 0;

        // 地図更新情報XMLのタグ名
        public static readonly string[] TAG_CHECK_SUM = { "CHECK_SUM" };
        /// <summary>
        /// Each tag array holds a single entry, so TagIndex must stay 0 for an index into these
        /// arrays to be in range.
        /// </summary>
        public static readonly string[] TAG_FILE_NAME = { "FILE_NAME" };
        public static readonly string[] TAG_CHECK_SUM_VALUE = { "CHECK_SUM_VALUE" };
        public static readonly string[] TAG_ALTERNATE_CHECK_SUM_VALUE = { "ALTERNATE_CHECK_SUM_VALUE" };
        public static readonly string[] TAG_SIZE = { "SIZE" };
        public static readonly string[] TAG_ALTERNATE_SIZE = { "ALTERNATE_SIZE" };
        public static readonly string[] TAG_ARCHIVE_CHECK_SUM = { "ARCHIVE_CHECK_SUM" };

        /// <summary>
        /// XML API のベースURL（設定 CnSv）
        /// </summary>
        private static string getCnSv()
        {
            try
            {
                // The ?? operator turns a null setting into an empty string, so the URL fields
                // built from this method never hold null.
                return Properties.Settings.Default.CnSv ?? "";
            }
            catch (Exception)
            {
                // 設定が読めない場合は空（通信時に E001/E999 となる）
                return "";
            }
        }

        /// <summary>
        /// 7G API のベースURL（設定 TcnSv）
        /// </summary>
        private static string getTcnSv()
        {
            try
            {
                return Properties.Settings.Default.TcnSv ?? "";
            }
            catch (Exception)
            {
                // As with getCnSv, a setting that cannot be read leaves only the endpoint names in
                // the URLs.
                return "";
            }
        }

        #endregion

        #region サーバ通信

        /// <summary>7G トークン</summary>
        public static string Token = string.Empty;
        /// <summary>直前の7G API の result_code</summary>
        public static string ApiResultCode = string.Empty;
        /// <summary>コネクティビティAPI停止時の情報</summary>
        public static string ConnectivityApiInfo = string.Empty;
        /// <summary>販売店コード</summary>
        public static string CompanyCD = string.Empty;
        /// <summary>ディーラーコード</summary>
        public static string DealerCD = string.Empty;
        /// <summary>解凍パスワードのキー（最新バージョン取得の SUM）</summary>
        public static string sum = string.Empty;

        /// <summary>
        /// GET送信し応答文字列を取得
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="param">クエリパラメータ（値はここでエンコードする）</param>
        /// <returns>応答本文、接続不可・HTTPエラー時 "E001"、例外時 "E999"</returns>
        public static string GetResponseString(string url, List<KeyValuePair<string, string>> param)
        {
            // Returns the raw body on success. Callers recognise failures only by the "E001" and
            // "E999" strings.
            writeLog(ErrorLevel.Level3, "GET応答取得 URL:" + url);
            try
            {
                HttpConnect con = new HttpConnect();
                // A new HttpConnect is created for each call. The using block disposes the
                // response after readResponse has read the body.
                using (HttpWebResponse res = con.Get(url, encodeParam(param)))
                {
                    return readResponse(con, res);
                }
            }
            catch (Exception e)
            {
                // Any exception, whether from parameter encoding or the connection, becomes
                // "E999". The finally block still writes the END line.
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "GET応答取得 END");
            }
        }

        /// <summary>
        /// JSONをPOST送信し応答文字列を取得
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="json">送信JSON</param>
        /// <param name="param">クエリパラメータ（値はここでエンコードする）</param>
        /// <returns>応答本文、HTTPエラー時 "E001"、接続不可（要求本文の送信で例外）・その他の例外時 "E999"</returns>
        public static string PostRequest(string url, string json, List<KeyValuePair<string, string>> param)
        {
            writeLog(ErrorLevel.Level3, "POST応答取得 URL:" + url);
            try
            {
                HttpConnect con = new HttpConnect();
                // Same flow as GetResponseString, with json sent as the request body.
                using (HttpWebResponse res = con.PostJson(url, json, encodeParam(param)))
                {
                    return readResponse(con, res);
                }
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "POST応答取得 END");
            }
        }

        /// <summary>
        /// 応答の読み取り（200以外は "E001"）
        /// </summary>
        private static string readResponse(HttpConnect con, HttpWebResponse res)
        {
            // A null response means no response came back at all; con.GetErr supplies the reason
            // for the log.
            if (res == null)
            {
                writeLog(ErrorLevel.Level1, "接続エラー:" + con.GetErr());
                return "E001";
            }
            // Only 200 counts as success. Any other status that arrives here returns "E001", even
            // if a body came with it.
            if (res.StatusCode != HttpStatusCode.OK)
            {
                writeLog(ErrorLevel.Level1, "HTTPエラー:" + (int)res.StatusCode + " " + res.StatusDescription);
                return "E001";
            }
            string body = con.GetResponseString(res);
            // Only the status and the body length are logged, not the body itself.
            writeLog(ErrorLevel.Level3, "HTTP応答:" + (int)res.StatusCode + " 長さ:" + body.Length);
            return body;
        }

        /// <summary>
        /// クエリパラメータの値をURLエンコードした複製を作る
        /// </summary>
        private static List<KeyValuePair<string, string>> encodeParam(List<KeyValuePair<string, string>> param)
        {
            // A null list stays null. Otherwise a new list is built, and the caller's list is left
            // unchanged.
            if (param == null)
            {
                return null;
            }
            List<KeyValuePair<string, string>> encoded = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> kv in param)
            {
                // Only values are escaped; keys pass through as given. A null value becomes an
                // empty string, and "a b&c" becomes "a%20b%26c".
                encoded.Add(new KeyValuePair<string, string>(kv.Key, Uri.EscapeDataString(kv.Value ?? "")));
            }
            return encoded;
        }

        /// <summary>
        /// APIキー取得（構成ファイルの appSettings "ApiKey"）
        /// </summary>
        public static string getKey()
        {
            try
            {
                // An absent ApiKey entry yields an empty string rather than null.
                return ConfigurationManager.AppSettings["ApiKey"] ?? "";
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// OSバージョン取得
        /// </summary>
        public static string GetOsVersion()
        {
            // Returns only the dotted numeric OS version, without the platform name or service
            // pack text.
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// ブラウザでURLを開く
        /// Windows は Process.Start(URL)（既定のブラウザ）。Mono（Linux）の Process.Start(URL) はブラウザを
        /// 起動できず例外となるため、xdg-open にURLを渡す。
        /// </summary>
        /// <param name="url">URL</param>
        public static void openBrowser(string url)
        {
            writeLog(ErrorLevel.Level3, "ブラウザ起動:" + url);
            // Mono on Linux reports PlatformID.Unix, which selects the xdg-open branch.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
            else
            {
                System.Diagnostics.Process.Start(url);
            }
        }

        /// <summary>
        /// バイト列のエンコード（キーを繰り返して XOR、キーが空なら複製）
        /// </summary>
        /// <param name="data">元データ</param>
        /// <param name="key">キー</param>
        public static byte[] EncodeByte(byte[] data, byte[] key)
        {
            // The result has the same length as data; an empty data array gives an empty result.
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // The key repeats by position. With a 3-byte key, data index 4 uses key[4 % 3],
                // which is key[1]. XOR is its own inverse, so a second call with the same key
                // restores the input.
                result[i] = (key == null || key.Length == 0) ? data[i] : (byte)(data[i] ^ key[i % key.Length]);
            }
            return result;
        }

        #endregion

        #region 地図更新情報XML

        // 地図更新情報XMLの排他用
        private static readonly object miLock = new object();
        // 地図更新情報（文字列）
        private static string mi = null;
        // 地図更新情報XML（Mi またはファイルから生成）
        private static XmlDocument miXml = null;

        /// <summary>
        /// 地図更新情報（サーバ応答そのまま）。設定すると MiXml を作り直す。
        /// </summary>
        public static string Mi
        {
            get
            {
                // Mi and MiXml share miLock, so a reader never pairs new text with an old parsed
                // document.
                lock (miLock)
                {
                    return mi;
                }
            }
            set
            {
                lock (miLock)
                {
                    mi = value;
                    // Clearing the parsed document forces the next MiXml read to parse the new
                    // text.
                    miXml = null;
                }
            }
        }

        /// <summary>
        /// 地図更新情報XML。未生成なら Mi、なければ FILE_PATH_MAP_INFO から読み込む（どちらもなければ null）。
        /// </summary>
        public static XmlDocument MiXml
        {
            get
            {
                lock (miLock)
                {
                    // The document is built once for each Mi value. A failed load returns null and
                    // leaves the cache empty, so every later read tries the load again.
                    if (miXml == null)
                    {
                        miXml = loadMiXml();
                    }
                    return miXml;
                }
            }
        }

        /// <summary>
        /// 7GK 用地図更新情報XML（MiXml と同じ文書）
        /// </summary>
        public static XmlDocument KMiXml
        {
            get
            {
                // Returns the same instance as MiXml; there is no separate document for 7GK.
                return MiXml;
            }
        }

        /// <summary>
        /// 地図更新情報XML生成（miLock 内で呼ぶ）
        /// </summary>
        private static XmlDocument loadMiXml()
        {
            try
            {
                // The saved file is read only when no text is held. Its content is stored back
                // into mi, so later loads skip the file.
                if (string.IsNullOrEmpty(mi))
                {
                    if (!File.Exists(FILE_PATH_MAP_INFO))
                    {
                        writeLog(ErrorLevel.Level3, "地図更新情報XMLなし");
                        return null;
                    }
                    writeLog(ErrorLevel.Level3, "地図更新情報XMLファイル読込:" + FILE_PATH_MAP_INFO);
                    mi = File.ReadAllText(FILE_PATH_MAP_INFO, Encoding.UTF8);
                }
                XmlDocument doc = new XmlDocument();
                // The XML is parsed from the text already in memory. Malformed XML throws, and the
                // catch below turns that into a null result.
                doc.Load(new StringReader(mi));
                writeLog(ErrorLevel.Level3, "地図更新情報XML生成");
                return doc;
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// 地図更新情報XMLが正常か（CODE が "0"）
        /// </summary>
        private static bool isValidMapInfo(XmlDocument doc)
        {
            // A null document or a document without a root element is invalid.
            if (doc == null || doc.DocumentElement == null)
            {
                return false;
            }
            // CODE must be a direct child of the root, and its text must be exactly "0". A value
            // such as " 0", or no CODE node at all, is invalid.
            XmlNode code = doc.DocumentElement.SelectSingleNode("CODE");
            return code != null && code.InnerText == "0";
        }

        /// <summary>
        /// 地図更新情報取得（常にサーバから取得し直す）
        /// </summary>
        /// <param name="screenId">画面ID</param>
        /// <returns>true：正常 false：異常（エラーダイアログ表示済み）</returns>
        public static bool getMapInfo(string screenId)
        {
            // Unlike ckMapInfoXml, this always calls the server. It reports errors through
            // serverErrorProc and does not send error information.
            writeLog(ErrorLevel.Level3, "地図更新情報取得処理");
            try
            {
                string rtn = Api.GetMapInfo();
                writeLog(ErrorLevel.Level3, "地図更新情報取得結果:" + rtn);
                // A non-"0" result goes to serverErrorProc. That shows the maintenance screen for
                // E023 and the message for the code in every other case.
                if (rtn != "0")
                {
                    // サーバエラーの場合
                    serverErrorProc(rtn, screenId, false);
                    return false;
                }
                // A "0" from the server is still rejected unless the document read through MiXml
                // parses and carries CODE 0. That case is shown as E999.
                if (!isValidMapInfo(MiXml))
                {
                    writeLog(ErrorLevel.Level1, "地図更新情報XML生成NG");
                    serverErrorProc("E999", screenId, false);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                serverErrorProc("E999", screenId, false);
                return false;
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "地図更新情報取得処理 END");
            }
        }

        /// <summary>
        /// 地図更新情報XMLチェック
        /// 読込済みでなければファイル、次にサーバから取得する。解凍パスワードのキー（sum）がなければ最新バージョン取得も行う。
        /// 取得できない場合は E999 を表示する。
        /// </summary>
        /// <param name="screenId">画面ID</param>
        /// <returns>true：正常 false：異常（エラーダイアログ表示済み）</returns>
        public static bool ckMapInfoXml(string screenId)
        {
            // Returns true only when the map XML is valid and sum is non-empty. Either failure
            // shows the E999 dialog and sends an error report through showMapInfoError.
            writeLog(ErrorLevel.Level3, "地図更新情報XMLチェック");
            try
            {
                // MiXml は Mi、なければファイルから読み込まれる
                if (!isValidMapInfo(MiXml))
                {
                    // The server is asked only when the cached or saved document is absent or
                    // invalid, and its answer must pass the same check afterwards.
                    writeLog(ErrorLevel.Level3, "地図更新情報XML再取得");
                    string rtn = Api.GetMapInfo();
                    writeLog(ErrorLevel.Level3, "地図更新情報取得結果:" + rtn);
                    if (rtn != "0" || !isValidMapInfo(MiXml))
                    {
                        writeLog(ErrorLevel.Level1, "地図更新情報XML取得NG");
                        showMapInfoError(screenId);
                        return false;
                    }
                }

                // 解凍パスワードのキーが未取得の場合
                if (string.IsNullOrEmpty(sum))
                {
                    // This runs after the XML check, so a failed XML fetch never reaches
                    // GetLatestVersion. Success needs both a "0" result and a non-empty sum.
                    writeLog(ErrorLevel.Level3, "SUM未取得のため最新バージョン取得");
                    string toolVersion = "";
                    string rtn = Api.GetLatestVersion(ref toolVersion);
                    if (rtn != "0" || string.IsNullOrEmpty(sum))
                    {
                        writeLog(ErrorLevel.Level1, "SUM取得NG:" + rtn);
                        showMapInfoError(screenId);
                        return false;
                    }
                }
                writeLog(ErrorLevel.Level3, "地図更新情報XML OK");
                return true;
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                showMapInfoError(screenId);
                return false;
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "地図更新情報XMLチェック END");
            }
        }

        /// <summary>
        /// 地図更新情報XMLチェックのエラー表示とエラー情報送信
        /// </summary>
        private static void showMapInfoError(string screenId)
        {
            // In the E999 message, %1 becomes the screen ID and %2 becomes the SD state text
            // picked by the numeric value of SDState.
            string strRep = messages.getMsg("E999").Replace("%1", screenId).Replace("%2", strSDState[(int)SDState]);
            dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
            dlg1.ShowDialog();
            dlg1.Dispose();

            // After the dialog closes, the last stored Trace is added to the AppInfo report, which
            // is sent with the current Cid.
            AppInfo appinfo = AppInfo.GetInstance();
            appinfo.Update(Trace);
            Api.ErrorInfo(Cid, appinfo.ToString());
        }

        /// <summary>
        /// CMUバージョン名（サーバのフォルダ名）取得
        /// </summary>
        /// <param name="cmuRange">表示中のCMU範囲（CMU@range）</param>
        /// <param name="cmuVersionName">CMU@version</param>
        /// <returns>"0"：正常 "E999"：該当なし・異常</returns>
        public static string getCmuVersionName(string cmuRange, out string cmuVersionName)
        {
            writeLog(ErrorLevel.Level3, "CMUバージョン名取得 range:" + cmuRange);
            // The output is cleared first, so every failure path returns it empty.
            cmuVersionName = "";
            try
            {
                XmlDocument doc = MiXml;
                if (doc == null || doc.DocumentElement == null)
                {
                    writeLog(ErrorLevel.Level1, "地図更新情報XMLなし");
                    return "E999";
                }
                // 7G は GEN[@model='7.0'] 配下
                string xpath = Is7G ? "GEN[@model='7.0']/CMU" : "CMU";
                // The XPath is relative to the root, and Is7G (set by sdInsertCK) selects the GEN
                // model 7.0 subtree. For example, a CMU element with range="A" and version="B"
                // yields "B" when cmuRange is "A".
                foreach (XmlNode cmu in doc.DocumentElement.SelectNodes(xpath))
                {
                    XmlAttribute range = cmu.Attributes["range"];
                    XmlAttribute version = cmu.Attributes["version"];
                    // The first CMU with an exact range match and a non-empty version wins; any
                    // later duplicates are ignored.
                    if (range != null && range.Value == cmuRange && version != null && version.Value != "")
                    {
                        cmuVersionName = version.Value;
                        writeLog(ErrorLevel.Level3, "CMUバージョン名:" + cmuVersionName);
                        return "0";
                    }
                }
                writeLog(ErrorLevel.Level1, "CMUバージョン名なし range:" + cmuRange);
                return "E999";
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "CMUバージョン名取得 END");
            }
        }

        #endregion

        #region 更新フラグ・差分リスト

        /// <summary>SD内の地図が破損している</summary>
        public static bool IsCorruptedCurrentMap = false;
        /// <summary>差分のみ更新が選択された</summary>
        public static bool SelectedUpdateOnlyDiff = false;
        /// <summary>差分のみ更新が可能</summary>
        public static bool ShouldUpdateOnlyDiff = false;
        /// <summary>全更新</summary>
        public static bool isAllUpdate = false;
        /// <summary>SDの地図が配信中より新しい</summary>
        public static bool isMapBackWard = false;
        /// <summary>7GK 更新可能</summary>
        public static bool is7GKUpdate = false;
        /// <summary>7GK 更新可能となる年度</summary>
        public static int year7GKUpdate = 0;
        /// <summary>差分ZIP一覧（キー：名前の先頭15文字）</summary>
        public static Dictionary<string, mapUpdate.Util.DiffZip> dicDiffZip = new Dictionary<string, mapUpdate.Util.DiffZip>();
        /// <summary>SDの MAP フォルダへ書き込む差分ZIP名</summary>
        public static HashSet<string> dicDiffFilename = new HashSet<string>();

        #endregion

        #region 進捗状態

        /// <summary>
        /// 地図更新の進捗状態
        /// </summary>
        public enum _progState
        {
            /// <summary>
            /// getProgState maps the recorded state strings onto these values. NoData covers four
            /// cases: no card ID, no record, an unknown string, or an exception.
            /// </summary>
            NoData,
            Backup,
            Download,
            Extract,
            ExtractRe,
            Update
        }

        /// <summary>
        /// 進捗状態取得（現在の Cid の記録を読む）
        /// </summary>
        /// <param name="recordedState">記録された状態（記録なしは ""）</param>
        /// <param name="saveDir">記録された一時ファイル保存先（記録なしは ""）</param>
        /// <returns>進捗状態</returns>
        public static _progState getProgState(ref string recordedState, ref string saveDir)
        {
            // Both outputs are cleared first, so they stay empty on every path except a recognised
            // recorded state.
            writeLog(ErrorLevel.Level3, "進捗状態取得");
            recordedState = "";
            saveDir = "";
            try
            {
                // Without a card ID there is nothing to look up, so the progress record is never
                // read.
                if (string.IsNullOrEmpty(Cid))
                {
                    writeLog(ErrorLevel.Level3, "CIDなし");
                    return _progState.NoData;
                }

                string state;
                string tempFolder;
                // A false result means no record exists for this Cid, and the ref outputs stay
                // empty.
                if (!progFile.getState(Cid, out state, out tempFolder))
                {
                    writeLog(ErrorLevel.Level3, "進捗記録なし");
                    return _progState.NoData;
                }
                recordedState = state ?? "";
                saveDir = tempFolder ?? "";
                writeLog(ErrorLevel.Level3, "進捗状態:" + recordedState + " 保存先:" + saveDir);

                // For example, "1-2" returns Extract. "2" and "3" both return Update, so callers
                // that need the difference must read recordedState.
                switch (recordedState)
                {
                    case "0":
                        return _progState.Backup;
                    case "1-1":
                        return _progState.Download;
                    case "1-2":
                        return _progState.Extract;
                    case "1-3":
                        return _progState.ExtractRe;
                    case "2":
                    case "3":
                        // 書き換え・検証中はどちらも更新中
                        return _progState.Update;
                    default:
                        writeLog(ErrorLevel.Level1, "不明な進捗状態:" + recordedState);
                        // Clearing both outputs keeps them consistent with the NoData result.
                        recordedState = "";
                        saveDir = "";
                        return _progState.NoData;
                }
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                recordedState = "";
                saveDir = "";
                return _progState.NoData;
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "進捗状態取得 END");
            }
        }

        #endregion

        #region SD状態

        /// <summary>
        /// SD状態
        /// </summary>
        public enum eSdState
        {
            /// <summary>
            /// The order matters because strSDState is indexed by the numeric value. PreWrite 0,
            /// Writing 1 and MultiWindows78 2 must line up with its three strings.
            /// </summary>
            PreWrite,
            Writing,
            MultiWindows78
        }

        /// <summary>SD状態（初期値：書き換え前）</summary>
        public static volatile eSdState SDState = eSdState.PreWrite;

        /// <summary>SD状態の表示文字列（eSdState の順）</summary>
        public static readonly string[] strSDState = { "書き換え前", "書き換え中", "複数ドライブ(Windows7/8)" };

        #endregion

        #region エラー処理

        /// <summary>
        /// サーバエラー処理（エラーダイアログ表示）
        /// </summary>
        /// <param name="errCd">エラーコード</param>
        /// <param name="screenId">画面ID</param>
        /// <param name="flag">呼び出し元はすべて false</param>
        public static void serverErrorProc(string errCd, string screenId, bool flag)
        {
            // Failures inside this method are only logged, so the caller always continues after it
            // returns.
            writeLog(ErrorLevel.Level3, "サーバエラー処理 errCd:" + errCd);
            try
            {
                // E023 shows the maintenance form instead of a message dialog.
                if (errCd == "E023")
                {
                    // サーバメンテナンス中
                    frm018Maintenance frm018 = new frm018Maintenance();
                    frm018.ShowDialog();
                    frm018.Dispose();
                }
                else
                {
                    string strRep;
                    if (errCd == "E999")
                    {
                        // Only E999 gets the screen ID and SD state substituted; every other code
                        // uses its message text unchanged.
                        strRep = messages.getMsg("E999").Replace("%1", screenId).Replace("%2", strSDState[(int)SDState]);
                    }
                    else
                    {
                        strRep = messages.getMsg(errCd);
                    }
                    dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                    dlg1.ShowDialog();
                    dlg1.Dispose();
                }
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "サーバエラー処理 END");
            }
        }

        #endregion
    }
}
