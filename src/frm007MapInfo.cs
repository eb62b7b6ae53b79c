/*
 * Shows the map data held on an inserted SD card and decides whether, and how, a map update may
 * start. Show registers for shell change notifications and calls sdCK, which works out whether no
 * card, one card or several cards are present. When exactly one card is found and the card state
 * or drive letter has changed, getDispInfo reads the card. From there a Pid starting with "m7g"
 * takes the 7G path: it authenticates through Api7g, falls back to a restore request if that
 * fails, and reads the delivery XML (getDispInfo7G, getDispInfo7G2). Any other Pid reads and
 * registers user data through Api and goes through getDispInfo2. Both paths keep their results in
 * many string fields and in statics on common, then afterCmuSelectProc picks the target version,
 * deletes temp folders for other versions and fills the labels. The update button repeats the
 * gating checks, writes updateInfo.csv and opens frm010MapUpdate; a resumed run reads that CSV
 * back through getUpdateData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using mapUpdate.Json;
using mapUpdate.Util;
using mapUpdate.ErrorInfo;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;


namespace mapUpdate
{
    /// <summary>
    /// The instance is passed as the previous screen to frm010MapUpdate and frm014MapRestoration,
    /// and its public getters expose the chosen versions and limits. Most fields are plain strings,
    /// with an empty string meaning "not known yet", so methods below test string.Empty or
    /// IsNullOrEmpty before parsing.
    /// </summary>
    public class frm007MapInfo : Form
    {
        /// <summary>
        /// 現行CMUバージョン
        /// </summary>
        public string currentCmuVersion;

        /// <summary>
        /// 展開フォルダ名
        /// </summary>
        private const string DIR_EXTRACT = "ext";

        /// <summary>
        /// 前画面
        /// </summary>
        private Form frmPrev = null;

        /// <summary>
        /// 初回コール判定
        /// </summary>
        private bool isFirstCall = true;

        /// <summary>
        /// 地図更新可能リスト
        /// </summary>
        public List<string> lstCmuVersion = new List<string>();

        /// <summary>
        /// 現行地図バージョン
        /// </summary>
        private string currentMapVersion = "";

        /// <summary>
        /// 更新対象地図バージョン
        /// </summary>
        private string updateMapVersion = "";

        /// <summary>
        /// デバイスの追加同期に必要なID
        /// </summary>
        private uint notifyId = 0;

        /// <summary>
        /// デバイスホットプラグ情報取得可否
        /// </summary>
        private bool IsDeviceCheckAvail = true;

        /// <summary>
        /// 選択中CMU
        /// </summary>
        public string selectedCmuDisp = "";

        /// <summary>
        /// 初回登録年度
        /// </summary>
        private string firstRegistYear = "";
        /// <summary>
        /// MAP更新期限（年度）
        /// </summary>
        private string updateLimitYear = "";
        /// <summary>
        /// 地図更新地図情報
        /// </summary>
        private string updateMapInfo = "";
        /// <summary>
        /// 現行地図バージョン年度
        /// </summary>
        private string currentMapVersionYear = "";
        /// <summary>
        /// 更新後地図バージョン年度
        /// </summary>
        private string updateMapVersionYear = "";
        /// <summary>
        /// MAP更新期限（月)
        /// </summary>
        private string updateLimitMonth = "";
        /// <summary>
        /// MAP更新期限（日）
        /// </summary>
        private string updateLimitDate = "";
        /// <summary>
        /// 現行地図バージョン月
        /// </summary>
        private string currentMapVersionMonth = "";
        /// <summary>
        /// 初回登録年月（月）
        /// </summary>
        private string firstRegistMonth = "";
        /// <summary>
        /// 更新後地図バージョン月
        /// </summary>
        private string updateMapVersionMonth = "";
        /// <summary>
        /// 現行地図全データバージョン年度
        /// </summary>
        private string currentAllMapVersionYear = "";
        /// <summary>
        /// 更新後地図全バージョン年度
        /// </summary>
        private string updateMapAllVersionYear = "";
        /// <summary>
        /// 更新地図バージョンNo
        /// </summary>
        private string updateMapVersionNo = "";
        /// <summary>
        /// ダウンロード期限（年度）
        /// </summary>
        private string downloadLimitYear = "";
        /// <summary>
        /// ダウンロード期限（月)
        /// </summary>
        private string downloadLimitMonth = "";
        /// <summary>
        /// ダウンロード期限（日）
        /// </summary>
        private string downloadLimitDate = "";
        /// <summary>
        /// 更新後地図全バージョン年月
        /// </summary>
        private string updateMapAllVersion = "";
        /// <summary>
        /// 復旧判定
        /// </summary>
        private bool isRestore = false;
        /// <summary>
        /// 地図情報リストア判定
        /// </summary>
        private bool isRestoreVersion = false;
        /// <summary>
        /// 現行地図差分ZIPファイルバージョン年月
        /// </summary>
        private string latestDiffZipYearMonth = "なし";
        /// <summary>
        /// 更新地図差分ZIPファイルバージョン年月
        /// </summary>
        private string updateDiffZipYearMonth = "なし";
        /// <summary>
        /// 現行地図差分ZIPファイル名一覧
        /// </summary>
        private string[] currentDiffZip = new string[0];
        /// <summary>
        /// 取得したDIFF_MAP_VER
        /// </summary>
        private string updateDiffMapVer = String.Empty;
        /// <summary>
        /// 最新更新したDIFF_MAP_VER
        /// </summary>
        private string latestDiffMapVer = String.Empty;
        /// <summary>
        /// 地図年度内の差分反映状態
        /// </summary>
        private bool isDiffVersion = false;
        /// <summary>
        /// 最新差分年度
        /// </summary>
        private string currentDiffLatestYear = String.Empty;
        /// <summary>
        /// 最新差分月
        /// </summary>
        private string currentDiffLatestMonth = String.Empty;
        /// <summary>
        /// 更新対象年度
        /// </summary>
        private string diffLatestYear = String.Empty;
        /// <summary>
        /// 更新対象月
        /// </summary>
        private string diffLatestMonth = String.Empty;
        /// <summary>
        /// 使用年数延長判定
        /// </summary>
        private bool isExtendLimit = false;
        /// <summary>
        /// 地図SD挿入状態
        /// </summary>
        private _deviceState deviceState = _deviceState.Non;

        /// <summary>
        /// Card presence as seen by sdCK: Non means no usable card, Single means exactly one card
        /// (the only state in which info is loaded and updating is allowed), and Multiple comes
        /// from the "E003" result of common.sdInsertCK. Several checks below return early, or
        /// return true, whenever the state is not Single.
        /// </summary>
        private enum _deviceState { Non, Single, Multiple };
        /// <summary>
        /// SD状態判定フラグ(二重起動防止)
        /// </summary>
        private bool isSDChk = false;
        /// <summary>
        /// Shown together with btnSDReload whenever setItemVisible(false) runs, and hidden once
        /// sdCK gets any result other than "E002".
        /// </summary>
        private System.Windows.Forms.Label lblSDInsertMsg;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lblUpdMapInfo;
        private System.Windows.Forms.Label lblCapMapVersion;
        private System.Windows.Forms.Label lblCapUpdExists;
        private System.Windows.Forms.Label lblCapMapVersionAft;
        private System.Windows.Forms.Label label9;
        /// <summary>
        /// Read-only box holding the temp root folder. getTempCidDir, ckFreeSpace, getUpdateData
        /// and saveUpdateData all build their paths from its text, so changing it moves where
        /// progress and updateInfo.csv are looked for. Only init, the constructor fallback and
        /// btnFileRef_Click write it.
        /// </summary>
        private System.Windows.Forms.TextBox txtTmpFilePath;
        private System.Windows.Forms.Button btnFileRef;
        private System.Windows.Forms.Button btnEnd;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.LinkLabel lnkManual;
        private System.Windows.Forms.LinkLabel lnkLicense;
        private System.Windows.Forms.Label lblCmuVersion;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label lblUpdLimit;
        private System.Windows.Forms.Label lblMapVersion;
        private System.Windows.Forms.Label lblUpdExists;
        private System.Windows.Forms.Label lblMapVersionAft;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        /// <summary>
        /// Lets the user force sdCK again; its handler also sends an error report every time it is
        /// clicked.
        /// </summary>
        private System.Windows.Forms.Button btnSDReload;
        /// <summary>
        /// Designer container; Dispose releases it only when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        #region プロパティ

        /// <summary>
        /// Update limit packed as a yyyymmdd number from the three limit strings. For example,
        /// "2025", "03" and "31" give 2025*10000 + 3*100 + 31 = 20250331. getUpdMapInfo passes it
        /// to getLatestReleasedMapNode7G as the latest allowed release date.
        /// </summary>
        private int updateLimit
        {
            get
            {
                // With no year yet, the result is 0 and the month and day parts are not parsed.
                if (String.IsNullOrEmpty(updateLimitYear))
                {
                    return 0;
                }
                return Int32.Parse(updateLimitYear) * 10000 + Int32.Parse(updateLimitMonth) * 100 + Int32.Parse(updateLimitDate);
            }
            set
            {

            }
        }

        /// <summary>
        /// Current map year and month packed as yyyymm; for example "2024" and "07" give 202407,
        /// and an empty year gives 0.
        /// </summary>
        private int currentMapDate
        {
            get
            {
                if (String.IsNullOrEmpty(currentMapVersionYear))
                {
                    return 0;
                }
                return Int32.Parse(currentMapVersionYear) * 100 + Int32.Parse(currentMapVersionMonth);
            }
            set
            {

            }
        }

        /// <summary>
        /// 更新対象地図バージョン取得
        /// </summary>
        public string getUpdateMapVersion()
        {
            return updateMapVersion;
        }

        /// <summary>
        /// ダウンロード期限取得(YYYYMMDD)
        /// </summary>
        public int getDlLimitDate()
        {
            // Needs all three download-limit parts to be numeric. They are filled only in
            // getDispInfo7G from the split download date, and before that Int32.Parse throws on
            // the empty strings. Example: "2026", "09", "30" give 20260930.
            int limit = Int32.Parse(downloadLimitYear) * 10000 + Int32.Parse(downloadLimitMonth) * 100 + Int32.Parse(downloadLimitDate);
            return limit;
        }

        /// <summary>
        /// 地図更新期限取得(YYYYMMDD)
        /// </summary>
        public int getMapLimitDate()
        {
            // Same packing as the updateLimit property but without the empty check.
            // getUpdateMapVersion7G relies on it to query MapInfoXml, so the limit fields must
            // already be set there.
            int limit = Int32.Parse(updateLimitYear) * 10000 + Int32.Parse(updateLimitMonth) * 100 + Int32.Parse(updateLimitDate);
            return limit;
        }

        /// <summary>
        /// 更新後地図全バージョン取得
        /// </summary>
        public string getUpdateMapAllVersion()
        {
            return updateMapAllVersion;
        }

        /// <summary>
        /// 更新後地図バージョン年度取得
        /// </summary>
        public string getUpdateMapVersionYear()
        {
            return updateMapVersionYear;
        }

        /// <summary>
        /// 更新後地図バージョン月取得
        /// </summary>
        public string getUpdateMapVersionMonth()
        {
            return updateMapVersionMonth;
        }

        /// <summary>
        /// 現行地図バージョン取得
        /// </summary>
        public string getCurrentMapVersion()
        {
            return currentMapVersion;
        }

        #endregion

        #region 標準関数
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public frm007MapInfo()
        {
            // The designer controls must exist before init and the temp-path checks below touch
            // them.
            InitializeComponent();
            common.writeLog(common.ErrorLevel.Level3, "画面007(地図情報表示画面)作成");

            // Fixed-size window with no maximize or minimize; the close box is handled separately
            // in CreateParams.
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            //画面起動時にタイトルにバージョン情報を表示する
            this.Text = "地図更新ツール アドバンス(v" + common.CURRENT_VERSION + ") 007";

            //画面初期化
            init();

            //一時ファイル保存先
            if (!System.IO.Directory.Exists(this.txtTmpFilePath.Text))
            {
                // Fallback when the folder from settings (or init) does not exist: the user's
                // Personal folder.
                this.txtTmpFilePath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            //ログファイル、エラー情報XMLの出力先を指定
            AppInfo appinfo = AppInfo.GetInstance();
            // Points logs and the error XML at <temp root>\<exe name> so they sit beside the
            // progress data that getTempCidDir places one level deeper.
            appinfo.SetTempPath(this.getTempAppDir(this.txtTmpFilePath.Text));
        }

        /// <summary>
        /// 前画面を引数に受けるコンストラクタ
        /// </summary>
        /// <param name="pFrmPrev"></param>
        public frm007MapInfo(Form pFrmPrev)
            : this()
        {
            // Keeps the screen that opened this one.
            frmPrev = pFrmPrev;
        }
        /// <summary>
        /// 画面表示
        /// </summary>
        private void frm007MapInfo_Shown(object sender, EventArgs e)
        {
            // Routes the first display through the overriding Show below, so registration and the
            // card check also run when the form first appears.
            this.Show();
        }

        /// <summary>
        /// 表示
        /// </summary>
        public new void Show()
        {
            // This Show hides Form.Show with new, so only calls made through an frm007MapInfo
            // reference run the steps below; a call through a plain Form reference runs base.Show
            // alone.
            base.Show();

            // Resetting to Non makes any card now found count as a change in sdCK, so the info is
            // reloaded each time this screen is shown again.
            this.deviceState = _deviceState.Non;
            // Clears any diff-only choice left over from an earlier pass through the update
            // dialogs.
            common.SelectedUpdateOnlyDiff = false;
            // SD挿しっぱなしでその他画面から再来した場合に非検知となるため、念のため登録を行う。
            if (this.notifyId == 0)
            {
                // Registers only when no registration is held; sdCK unregisters and registers
                // again around every check, so notifyId is 0 only between those two steps or
                // before the first registration.
                this.notifyId = win32Api.RegisterChangeNotify(this.Handle);
            }

            // Runs the card check once now rather than waiting for a media event.
            sdCK();
        }

        /// <summary>
        /// 非表示
        /// </summary>
        public new void Hide()
        {
            base.Hide();
        }

        /// <summary>
        /// 画面初期化
        /// </summary>
        private void init()
        {
            // ボタン活性化制御
            this.setItemVisible(false);

            // Starts with no card assumed, so the first sdCK that finds one card sees a change.
            this.deviceState = _deviceState.Non;

            this.selectedCmuDisp = "";

            // Taken from settings, or the Personal folder if the setting is empty; the constructor
            // then checks that the folder exists.
            this.txtTmpFilePath.Text = this.getTempDir();

        }

        /// <summary>
        /// SDカード状態確認
        /// </summary>
        private void sdCK()
        {
            // Media events that arrive while another screen is in front are ignored here; Show
            // runs the check again when this form comes back.
            if (!(this.Visible))
            {
                return;
            }
            // IsDeviceCheckAvail is turned off while resumeConfirm and backupConf show their
            // dialogs, so a card event cannot reload the screen in the middle of them.
            if (!(IsDeviceCheckAvail))
            {
                return;
            }
            // Snapshot of state and drive letter, compared at the end to decide whether the
            // display must be rebuilt.
            _deviceState tmpDeviceState = deviceState;
            string tmpSdDrive = common.SdDrive;
            // 通知スキップ
            win32Api.SHChangeNotifyUnregister(notifyId);
            notifyId = 0;

            isSDChk = true;

            string rtn = "0";

            // ドライブが準備済みの場合はSD挿入チェックをスキップ
            Boolean isExistDl = false;
            // No known drive letter means the card has to be searched for by sdInsertCK.
            if (string.IsNullOrEmpty(common.SdDrive))
            {
                isExistDl = false;
            }
            else
            {
                // A known drive letter that is still listed and ready skips the probe, leaving rtn
                // at "0" so the state becomes Single.
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo di in drives)
                {
                    if (di.Name == common.SdDrive)
                    {
                        if (di.IsReady)
                        {
                            isExistDl = true;
                            break;
                        }
                    }
                }
            }

            if (!isExistDl)
            {
                // Probe for screen "007". The results tested below are "0" (one card), "E002"
                // (none) and "E003" (several); any other value leaves deviceState unchanged but
                // still hides the insert message.
                rtn = common.sdInsertCK("007", false);
            }

            // 通知再開
            notifyId = win32Api.RegisterChangeNotify(this.Handle);
            isSDChk = false;

            // With no card the labels are hidden and the state is cleared before the change test
            // below.
            if (rtn == "E002")
            {
                this.setItemVisible(false);
                deviceState = _deviceState.Non;
            }
            else
            {
                if (rtn == "0")
                {
                    // One card found; the display is rebuilt only if this differs from the
                    // snapshot.
                    this.deviceState = _deviceState.Single;
                }
                else if (rtn == "E003")
                {
                    // Several cards found: the labels stay hidden, and because the state is not
                    // Single no info is loaded.
                    this.setItemVisible(false);
                    this.deviceState = _deviceState.Multiple;
                }

                // 一台接続状態になれば、「SD挿入してください」のメッセージを消す
                this.lblSDInsertMsg.Visible = false;
                btnSDReload.Visible = false;

                AppInfo appinfo = AppInfo.GetInstance();
                // Lets AppInfo refresh its drive details for error reports.
                appinfo.UpdateDriveInfoStart();
            }
            // Repeated notifications for the same card and drive letter do nothing; a change to
            // Single, or a new drive letter while Single, reloads through getDispInfo.
            if (deviceState != tmpDeviceState || tmpSdDrive != common.SdDrive)
            {
                // SD状態が変化し、1枚挿入状態の場合は表示情報を取得する
                if (deviceState == _deviceState.Single)
                {
                    getDispInfo();
                }
            }
        }
        /// <summary>
        /// メッセージ処理
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // Two message sources lead to the same card check: shell notifications carry the event
            // code in LParam, and device-change messages carry it in WParam.
            switch ((win32Api.WM)m.Msg)
            {
                case win32Api.WM.WM_SHNOTIFY:
                    // Only media inserted and removed events matter; other shell events fall
                    // through to the base handler.
                    switch ((win32Api.SHCNE)(int)m.LParam)
                    {
                        case win32Api.SHCNE.SHCNE_MEDIAINSERTED:
                        case win32Api.SHCNE.SHCNE_MEDIAREMOVED:
                            // Skipped while sdCK or a modal card dialog has isSDChk set, so a
                            // check never re-enters itself.
                            if (!isSDChk)
                            {
                                sdCK();
                            }
                            break;
                    }
                    break;

                case win32Api.WM.WM_DEVICECHANGE:
                    // Only arrival and remove-complete device events trigger a check.
                    switch ((win32Api.DBT)m.WParam.ToInt32())
                    {
                        case win32Api.DBT.DBT_DEVICEARRIVAL:
                        case win32Api.DBT.DBT_DEVICEREMOVECOMPLETE:
                            if (!isSDChk)
                            {
                                sdCK();
                            }
                            break;
                    }
                    break;
            }
            // Every message, handled or not, still reaches the base window procedure.
            base.WndProc(ref m);
        }

        /// <summary>
        /// 表示情報取得
        /// </summary>
        private void getDispInfo()
        {

            // SD情報取得
            bool isVinExist = false;
            // Reads the map version string and VIN presence from the card. A false result (drive
            // gone, or an exception already shown as E999) stops the load with the labels left as
            // they were.
            if (!getSDInfo(ref currentMapVersion, ref isVinExist))
            {
                return;
            }

            // The first three characters of Pid select the 7G flow; every other Pid uses the
            // user-info flow below.
            if (common.Pid.Substring(0, 3).Equals("m7g"))
            {
                // [OEM向け]
                getDispInfo7G();
            }
            else
            {
                // それ以外

                // ユーザ情報取得・車両データ登録
                Api._userInfo userInfo = new Api._userInfo();

                // Codes other than "0" and "E001-001" have already been shown by getUserInfo.
                string rtn = this.getUserInfo(ref userInfo);

                if (rtn != "0" && rtn != "E001-001")
                {
                    // サーバエラーの場合
                    return;
                }

                //DBと地図バージョンが異なる場合、地図バージョンが古い方を使用。
                if (String.IsNullOrEmpty(currentMapVersion))
                {
                    if (String.IsNullOrEmpty(userInfo.mapVersion))
                    {
                        //何もしない
                    }
                    else
                    {
                        currentMapVersion = userInfo.mapVersion;
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(userInfo.mapVersion))
                    {
                        // String.CompareTo compares by culture, so version strings must compare in
                        // the same order their characters suggest.
                        int chk = currentMapVersion.CompareTo(userInfo.mapVersion);

                        if (0 < chk)
                        {
                            currentMapVersion = userInfo.mapVersion;
                        }
                    }
                }

                // Any accepted code other than "0" (that is, "E001-001") leads to registering the
                // user below.
                if (rtn != "0")
                {
                    // 取得地図バージョンが取得出来ない、かつSD上の地図バージョンが空の場合データ不正
                    if (String.IsNullOrEmpty(currentMapVersion))
                    {
                        // Neither the card nor the server gave a version, so the current map is
                        // marked corrupt, an error report is sent and E021 is shown before loading
                        // stops.
                        common.IsCorruptedCurrentMap = true;
                        dlg1Buttons dlg1 = new dlg1Buttons(messages.getMsg("E021"), "017");

                        AppInfo appinfo = AppInfo.GetInstance();
                        appinfo.Update();
                        Api.ErrorInfo(common.Cid, appinfo.ToString());
                        dlg1.ShowDialog();
                        dlg1.Dispose();
                        return;
                    }

                    // registUserInfo shows its own server error; a false result stops here with
                    // nothing displayed.
                    if (!registUserInfo(isVinExist, currentMapVersion, ref userInfo))
                    {
                        // 0以外の場合は処理終了
                        return;
                    }
                }

                // 画面情報検索、画面表示
                this.updateLimitYear = userInfo.updateLimit;
                // The limit year and first-use year from the server drive getUpdMapInfo and the
                // limit checks later on.
                this.firstRegistYear = userInfo.firstRegistYear;

                //進捗確認
                common._progState progState = this.confProgState();
                if (progState != common._progState.Update && progState != common._progState.ExtractRe)
                {
                    // 再開、も新規更新を受けて、遷移にconfimrがあるので、ここで取得しない。
                    getDispInfo2();
                }
            }
        }

        /// <summary>
        /// 表示情報取得２
        /// </summary>
        private void getDispInfo2()
        {
            // Loads the delivery XML into common.MiXml; false means the error has already been
            // handled.
            if (!common.getMapInfo("007"))
            {
                // NIエラーの場合
                return;
            }
            // SD情報から取得する地図情報を分析したものをフラグとしてもつ。

            // 現行地図確認
            if (chkMapData(currentMapVersion))
            {
                common.IsCorruptedCurrentMap = false;
            }
            else
            {
                // A mismatch marks the map corrupt and shows I007, but the load still continues so
                // that an update can repair the card.
                common.IsCorruptedCurrentMap = true;
                dlg1Buttons dlg1 = new dlg1Buttons(messages.getMsg("I007"), "017");

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update();
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                dlg1.ShowDialog();
                dlg1.Dispose();
            }


            // CMUバージョンリスト作成
            currentCmuVersion = "";
            // Also sets currentCmuVersion and currentMapVersionYear when a MAP_VERSION matches.
            // With no match both stay empty, and getUpdateMapVersion then returns an empty target.
            lstCmuVersion = getCmuVersionList(currentMapVersion, ref currentCmuVersion, ref currentMapVersionYear);

            // 現行配信CMUバージョン選択
            selectedCmuDisp = currentCmuVersion;
            common.writeLog(common.ErrorLevel.Level3, "対象CMU:" + selectedCmuDisp);

            // getCmuVersionList returns an empty list on error rather than null.
            if (lstCmuVersion == null)
            {
                return;
            }
            // 以下共通処理

            // update地図情報取得
            afterCmuSelectProc();
        }

        /// <summary>
        /// 表示情報取得(7G向け)
        /// </summary>
        private void getDispInfo7G()
        {
            // Api取得系
            string rtn = null;

            string nowDate = null;

            // Separators for server timestamps. A value such as "2025-03-31T00:00:00" splits into
            // "2025", "03", "31", …, and only the first three parts are used.
            char[] sep = new char[] { '-', 'T', ':', '.' };

            // 更新期限
            string serviceDateLimit = null;

            // ダウンロード期限
            string updateDateLimit = null;

            // 認証成功フラグ(ozk、vlfのみを取得できるサーバもある)
            bool validate = false;

            // Both restore flags start clear on each load; getRe and the fallback below set them.
            isRestore = false;
            isRestoreVersion = false;
            // OZK
            byte[] ozk = null;

            // Each LCF stored for this drive is tried in turn until one authenticates.
            if (common.DriveLcf.ContainsKey(common.SdDrive))
            {
                foreach (byte[] lcf in common.DriveLcf[common.SdDrive])
                {
                    common.writeLog(common.ErrorLevel.Level3, "認証：ドライブ" + common.SdDrive);
                    common.writeLog(common.ErrorLevel.Level3, "認証：lcf" + lcf.ToString());
                    // OZK is optional; when none is stored, null is sent and the serializer
                    // setting below leaves it out of the JSON.
                    if (common.DriveOzk.TryGetValue(common.SdDrive, out ozk))
                    {
                        common.writeLog(common.ErrorLevel.Level3, "認証：ozk" + ozk.ToString());
                    }
                    else
                    {
                        ozk = null;
                    }
                    // OZK、転送区分あり
                    AuthRequest req = new AuthRequest(lcf, common.CidBytes, ozk, common.SENDER_TYPE);
                    string json = JsonConvert.SerializeObject(req, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    // Auth
                    rtn = postAuth(json);

                    // E023 ends the whole load at once, and the fallback restore is not attempted.
                    if (rtn.Equals("E023"))
                    {
                        // パラメーターから取得したlcfで通信できないのは異常動作のため、
                        // 他情報取得処理では解除する
                        common.writeLog(common.ErrorLevel.Level3, "認証不可 サーバー応答エラー:" + common.ConnectivityApiInfo);
                        common.serverErrorProc(rtn, "007", false);
                        deviceState = _deviceState.Non;
                        return;
                    }

                    // Other failures move on to the next LCF; validate only ends true if a later
                    // one succeeds.
                    if (rtn != "0" && rtn != "E001-001")
                    {
                        common.writeLog(common.ErrorLevel.Level3, "認証不可:" + common.ApiResultCode);
                        validate = false;
                    }
                    else
                    {
                        // currentMapVersion has the form "NOW_DATA version@VERLIST text". An empty
                        // first part means the card lacks the version, so getRe asks the server to
                        // restore it.
                        validate = true;
                        string[] sdMapVer = currentMapVersion.Split('@');
                        if (String.IsNullOrEmpty(sdMapVer[0]))
                        {
                            // vlfが無くても地図バージョンを取得できるサーバーもある。 
                            string rowServiceDateLimit = string.Empty;
                            string rowUpdateDateLimit = string.Empty;

                            // VLF
                            List<byte[]> vlfLst = null;
                            // VLF(SD取得データ)
                            common.DriveVlf.TryGetValue(common.SdDrive, out vlfLst);
                            byte[] vlf = null;
                            if (vlfLst != null)
                            {
                                if (vlfLst.Count > 0)
                                {
                                    // Only the first VLF stored for the drive is sent.
                                    vlf = vlfLst[0];
                                }
                            }

                            // The two date strings go to locals that are thrown away. The call
                            // still sets updateDiffMapVer, isExtendLimit and the outer ozk, and
                            // may rewrite currentMapVersion.
                            rtn = getRe(sdMapVer[0], vlf, ref rowServiceDateLimit, ref rowUpdateDateLimit, out vlf, out ozk, out updateDiffMapVer, out isExtendLimit);
                        }
                        // The first LCF that authenticates ends the loop.
                        break;
                    }
                }
            }

            // Fallback when no LCF worked: a restore request with the card's VLF and the first
            // part of its cached version.
            if (!validate)
            {
                // VLF
                List<byte[]> vlfLst;
                common.DriveVlf.TryGetValue(common.SdDrive, out vlfLst);
                byte[] vlf = null;
                byte[] revlf = null;
                if (vlfLst != null)
                {
                    if (vlfLst.Count > 0)
                    {
                        vlf = vlfLst[0];
                    }
                }

                string mapVer = null;
                common.DriveMapVersion.TryGetValue(common.SdDrive, out mapVer);
                if (mapVer != null)
                {
                    // Only the NOW_DATA part is sent.
                    mapVer = mapVer.Split('@')[0];
                }
                rtn = getRe(mapVer, vlf, ref serviceDateLimit, ref updateDateLimit, out revlf, out ozk, out updateDiffMapVer, out isExtendLimit);
                // Only an exact "0" counts here; the returned VLF is kept for later writing and
                // the load continues in restore mode.
                if (rtn.Equals("0"))
                {
                    common.Vlf = revlf;
                    isRestore = true;
                    validate = true;
                }
            }

            if (!validate)
            {
                // Neither authentication nor restore succeeded, so the server error is shown and
                // the card is treated as absent.
                common.serverErrorProc(rtn, "007", false);
                deviceState = _deviceState.Non;
            }
            else
            {
                // 各API正常終了時処理
                if (!isRestore)
                {
                    // 更新用のデータ取得
                    rtn = getInfo(common.Token, ref nowDate, ref serviceDateLimit, ref updateDateLimit, out ozk, out isExtendLimit);
                    // Normal path: getInfo returns the limits and any OZK, and shows its own
                    // server error.
                    if (rtn != "0" && rtn != "E001-001")
                    {
                        // サーバエラーの場合
                        deviceState = _deviceState.Non;
                        return;
                    }

                    string mapVer = string.Empty;

                    // Collects the delivered diff version into updateDiffMapVer for the chain
                    // walks below.
                    rtn = getDiffMapVer(common.Token, out mapVer, out updateDiffMapVer);
                    if (rtn != "0" && rtn != "E001-001")
                    {
                        // サーバエラーの場合
                        deviceState = _deviceState.Non;
                        return;
                    }
                }

                // OZKあれば書き込み
                if (ozk != null)
                {
                    // An OZK from auth, restore or info is written back to the card before the
                    // dates are used.
                    common.writeLog(common.ErrorLevel.Level3, "OZK書き込み");
                    common.writeOzk(ozk);
                }

                // 使用年月
                string[] updateLims = serviceDateLimit.Split(sep);
                // A date split into at least three parts is required; each index is a fixed
                // position (year, month, day).
                updateLimitYear = updateLims[0];
                updateLimitMonth = updateLims[1];
                updateLimitDate = updateLims[2];
                // ダウンロード期限
                string[] downloadLims = updateDateLimit.Split(sep);
                // The download limit feeds isUpdateAvailLimit7G and the limit label.
                downloadLimitYear = downloadLims[0];
                downloadLimitMonth = downloadLims[1];
                downloadLimitDate = downloadLims[2];

                // 初回登録年月
                firstRegistYear = Convert.ToString(Int32.Parse(updateLimitYear) - 4); // みなし年度
                // The first-use year above is taken as limit year minus 4 (limit 2029 gives 2025);
                // the month is copied straight from the limit.
                firstRegistMonth = updateLims[1];

                // rtn holds the last API code. "E001-001" passes the earlier checks but lands
                // here: the state becomes Non, and the load stops only if no current version is
                // known.
                if (rtn != "0")
                {
                    // 状態不正
                    deviceState = _deviceState.Non;

                    // 取得地図バージョンが取得出来ない、かつSD上の地図バージョンが空の場合データ不正
                    if (String.IsNullOrEmpty(currentMapVersion))
                    {
                        common.IsCorruptedCurrentMap = true;
                        dlg1Buttons dlg1 = new dlg1Buttons(messages.getMsg("E021"), "017");

                        AppInfo appinfo = AppInfo.GetInstance();
                        appinfo.Update();
                        Api.ErrorInfo(common.Cid, appinfo.ToString());
                        dlg1.ShowDialog();
                        dlg1.Dispose();
                        return;
                    }
                }

                // 進捗確認
                common._progState progState = this.confProgState();
                // Same gate as the non-7G flow: when backupConf has been offered, getDispInfo7G2
                // does not run.
                if (progState != common._progState.Update && progState != common._progState.ExtractRe)
                {
                    // 再開、も新規更新を受けて、遷移にconfimrがあるので、ここで取得しない。
                    getDispInfo7G2();
                }
            }
        }

        /// <summary>
        /// 表示情報取得２(7G向け)
        /// </summary>
        private void getDispInfo7G2()
        {
            // Api取得系
            string rtn = null;

            // VLF取得状態用
            bool vlfUpd = false;
            // 地図バージョン(SD取得データ)
            string[] mapVersion = common.DriveMapVersion[common.SdDrive].Split('@');
            // SDのVLF(SD取得データ)
            byte[] sdVlf = null;
            // SDのVLF文字列(SD取得データ)
            string sdHash = null;

            // In restore mode a card with a missing part is checked against [updateMapVersion,
            // ""], where updateMapVersion is the model getRe returned.
            if (isRestore)
            {
                // 復旧時はデータ破損→地図バージョンが取れてない事があるので、対応済みであるがバージョン情報でサーバーに聞きに行かないように対策
                if (String.IsNullOrEmpty(mapVersion[0]) || String.IsNullOrEmpty(mapVersion[1]))
                {
                    mapVersion = new string[2];
                    mapVersion[0] = updateMapVersion;
                    mapVersion[1] = "";
                }
            }
            // CMUバージョンリスト作成
            if (!common.getMapInfo("007"))
            {
                // NIエラーの場合
                return;
            }
            // The VLF is read from MAP\m7g.vlf, and its bytes, MD5 hex and NOW_DATA version are
            // sent for confirmation. Only a "0" result lets chkMapData7G treat the card as intact.
            if (System.IO.File.Exists(common.SdDrive + @"MAP\m7g.vlf"))
            {
                getSDVlf(common.SdDrive + @"MAP\m7g.vlf", ref sdVlf, ref sdHash);
                if (sdVlf != null)
                {
                    // VLF認証
                    ConfirmRequest confRequest = new ConfirmRequest(sdVlf, sdHash, mapVersion[0]);
                    string json = JsonConvert.SerializeObject(confRequest);
                    rtn = postConfirm(common.Token, json);
                    if (rtn == "0")
                    {
                        vlfUpd = true;
                    }
                    else
                    {
                        // A failed confirmation is logged and reported, and vlfUpd stays false, so
                        // the card is later marked corrupt.
                        common.writeLog(common.ErrorLevel.Level3, "vlf認証エラー："
                            + sdVlf.ToString() + "、地図バージョン:" + mapVersion[0]);
                        // エラーログの追加用
                        AppInfo appinfo = AppInfo.GetInstance();
                        appinfo.Update();
                        Api.ErrorInfo(common.Cid, appinfo.ToString());
                    }
                }
            }

            // 情報取得地図バージョンリスト作成
            string selCmu = null;
            string wkCurrentMapNo = null;
            string wkCurrentAllVer = null;
            string wkCurrentAllMapNo = null;
            // Reset to null, not empty. getCmuVersionList7G sets them to empty only when the card
            // supplied the matching part, which is what the error test below looks for.
            currentAllMapVersionYear = null;    // 現行地図年度
            currentMapVersionYear = null;       // 現行地図年月

            // Fills the current year, month and map number from the matching MONTH/MAP entry, and
            // the all-data year from the matching MAP_VERSION_ALL entry.
            getCmuVersionList7G(currentMapVersion, ref selCmu, ref currentMapVersionYear, ref currentMapVersionMonth, ref wkCurrentMapNo, ref wkCurrentAllVer, ref currentAllMapVersionYear, ref wkCurrentAllMapNo);

            // 更新対象地図情報取得
            string latestYearMonth = getUpdateMapVersion7G(selCmu, updateLimitYear, updateLimitMonth, updateLimitDate,
                ref updateMapVersionYear, ref updateMapVersionMonth, ref updateMapVersionNo,
                out updateMapAllVersion, out updateMapAllVersionYear);

            // 更新期限内で更新対象地図または現行地図が特定できない場合はエラー
            if (String.IsNullOrEmpty(latestYearMonth) || currentAllMapVersionYear == string.Empty || currentMapVersionYear == string.Empty)
            {
                // The missing-target error applies only while the download limit is still valid.
                // After the limit, the flow continues with empty values and the update shows as
                // not available.
                if (isUpdateAvailLimit7G())
                {
                    common.serverErrorProc("E999", "007", false);
                    deviceState = _deviceState.Non;

                    AppInfo appinfo = AppInfo.GetInstance();
                    appinfo.Update();
                    Api.ErrorInfo(common.Cid, appinfo.ToString());
                    return;
                }
            }

            // Both flags are recomputed here on every load; isLatestMapVersion and the diff
            // methods read them.
            common.isAllUpdate = false;
            common.isMapBackWard = false;
            // 最新地図情報との比較。
            if (String.IsNullOrEmpty(currentAllMapVersionYear))
            {
                // No known all-data year on the card forces a full update.
                common.isAllUpdate = true;
            }
            // 現行全データ年度が最新全データ年度より古い、SDの年月日(差分ファイル）が最新の年月日(差分ファイル）より古い。
            else if (currentAllMapVersionYear.CompareTo(updateMapAllVersionYear) < 0)
            {
                // Example: a card all-data year of "2024" against a target of "2025" compares
                // below zero, so a full update is needed.
                common.isAllUpdate = true;
            }
            // 全データ年度内の月日が古く、日付が一緒の場合ダウングレード（最新に追いつくだけの場合差分ファイルのみダウンロード優先）
            else if (mapVersion[0].CompareTo(latestYearMonth) < 0)
            {
                // The card's NOW_DATA version is behind the target. If the target year and month
                // equal the card's own, only diffs are missing and the full download is not
                // needed.
                if (updateMapVersionYear == currentMapVersionYear && updateMapVersionMonth == currentMapVersionMonth)
                {
                    common.isAllUpdate = false;
                }
                else
                {
                    common.isAllUpdate = true;
                }
            }
            // SD内が最新の地図より進んでいる場合は更新不可
            else if (mapVersion[0].CompareTo(latestYearMonth) > 0)
            {
                // A card version that sorts after the newest delivered version is marked backward;
                // isLatestMapVersion then shows W001_3 instead of W001.
                common.isMapBackWard = true;
            }

            /////  地図ダウンロードリスト作成

            // 差分地図バージョンリスト作成
            getDiffVersionList7G(currentMapVersion, latestYearMonth, currentDiffZip, out latestDiffZipYearMonth, common.isAllUpdate);

            // 更新対象差分地図情報取得
            updateDiffZipYearMonth = getDiffVersionLatest7G(currentMapVersion, updateDiffMapVer);

            // 使用期限以内
            if (isUpdateAvailLimit7G())
            {
                // VLF取得
                rtn = getVlf(common.Token, latestYearMonth, ref common.Vlf, ref common.VlfCheckSum);
                // A new VLF is fetched only while the download limit holds, and a server error
                // stops the load with no card state.
                if (rtn != "0" && rtn != "E001-001")
                {
                    // サーバエラーの場合
                    deviceState = _deviceState.Non;
                    return;
                }
            }

            // 更新有無判断は復元動作も行うため、常時行う。
            // SDの地図確認
            if (chkMapData7G(mapVersion, vlfUpd))
            {
                // Runs even when no update exists, because a damaged card must still be reported
                // and offered repair.
                common.IsCorruptedCurrentMap = false;
            }
            else
            {
                common.IsCorruptedCurrentMap = true;
                // エラーログの追加用
                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update();
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                dlg1Buttons dlg1 = new dlg1Buttons(messages.getMsg("I007"), "017");
                dlg1.ShowDialog();
                dlg1.Dispose();
            }


            // 現行配信CMUバージョン選択
            selectedCmuDisp = selCmu;
            // selCmu stays null if the card version matched no CMU entry.
            common.writeLog(common.ErrorLevel.Level3, "対象CMU:" + selectedCmuDisp);

            if (lstCmuVersion == null)
            {
                // lstCmuVersion is still the list built at field setup or by getDispInfo2, not
                // anything from this method.
                return;
            }

            // 以下共通処理
            // update地図情報取得
            afterCmuSelectProc();
        }
        /// <summary>
        /// Shared tail of both flows: builds the yearly delivery text, fixes the target version,
        /// deletes temp data for any other target and fills the labels, stopping at the first step
        /// that fails.
        /// </summary>
        private void afterCmuSelectProc()
        {
            // 地図更新情報取得
            updateMapInfo = this.getUpdMapInfo(selectedCmuDisp);
            // An empty string comes only from the exception path of getUpdMapInfo, which has
            // already shown E999.
            if (updateMapInfo == "")
            {
                return;
            }


            if (common.Is7G)
            {
                // These locals hide the fields of the same name, so this second call refreshes
                // updateMapVersionYear and the all-data fields, while the month and number fields
                // keep the values from getDispInfo7G2.
                string updateMapVersionMonth = null;
                string updateMapVersionNo = null;
                updateMapVersion = this.getUpdateMapVersion7G(selectedCmuDisp, updateLimitYear, updateLimitMonth, updateLimitDate, ref updateMapVersionYear, ref updateMapVersionMonth, ref updateMapVersionNo, out updateMapAllVersion, out updateMapAllVersionYear);
            }
            else
            {
                // 更新対象地図特定
                updateMapVersion = this.getUpdateMapVersion(selectedCmuDisp, currentMapVersionYear, updateLimitYear, ref updateMapVersionYear);
            }

            // 別地図データは削除
            if (!deleteOhterMapVersionData(updateMapVersion, common.Cid))
            {
                return;
            }


            // 更新対象の地図情報表示
            this.showMapInfo();

        }

        #endregion

        #region ユーザー定義関数

        /// <summary>
        /// 一時ファイル保存先ディレクトリ取得
        /// </summary>
        /// <returns></returns>
        private string getTempDir()
        {
            // An empty setting falls back to the Personal folder; any other value is returned
            // without checking that it exists.
            string tempFolder = mapUpdate.Properties.Settings.Default.TempFolder;
            common.writeLog(common.ErrorLevel.Level3, "tempFolder=" + tempFolder);
            if (tempFolder=="")
			return 	System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            else
		return tempFolder;
        }

        /// <summary>
        /// ユーザー情報取得
        /// </summary>
        private string getUserInfo(ref Api._userInfo pUserInfo)
        {
            // Both "0" and "E001-001" are accepted; getDispInfo treats the second as a cue to
            // register the user.
            string rtn = Api.GetUserInfo(common.Cid, ref pUserInfo);

            if (rtn != "0" && rtn != "E001-001")
            {
                // サーバエラーの場合
                common.serverErrorProc(rtn, "007", false);
            }

            return rtn;
        }

        /// <summary>
        /// ユーザー情報登録
        /// </summary>
        /// <param name="pUserInfo"></param>
        /// <returns></returns>
        private bool registUserInfo(bool pExistsVin, string pMapVersion, ref Api._userInfo pUserInfo)
        {

            string rtn = "";

            // 新規登録処理

            // VIN取得 vinが未取得の場合はその旨をサーバに通知する
            int vinSts = 0;
            // Reads the card again to turn VIN presence into the 0/1/2 status sent to the server.
            bool result = this.getSDVinInfo(ref vinSts);

            // The server may fill in pUserInfo; any code other than "0" is shown as a server error
            // and ends the load.
            rtn = Api.RegistUserInfo(common.Cid, vinSts, pMapVersion, ref pUserInfo);

            if (rtn != "0")
            {
                // サーバエラーの場合
                common.serverErrorProc(rtn, "007", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 進捗確認
        /// </summary>
        /// <returns></returns>
        private common._progState confProgState()
        {
            //進捗確認
            string stateCode = "";
            string saveDir = "";

            // Reads the saved state code and temp root from the progress file; an empty stateCode
            // means there is no saved progress.
            common._progState progState = common.getProgState(ref stateCode, ref saveDir);

            // Dialogs and the settings write happen only on the first call for this form instance;
            // later calls only react to the Update and ExtractRe states.
            if (this.isFirstCall)
            {

                this.isFirstCall = false;

                // T-1544_007画面でmapフォルダが見つからない、フリーズ通知対策
                if (stateCode.Length > 0)
                {
                    // Progress that points to a missing <root>\<exe>\<CidHash> folder is treated
                    // as NoData, so no resume dialog opens.
                    string tempCidDir = this.getTempCidDir(saveDir);
                    if (!System.IO.Directory.Exists(tempCidDir))
                    {
                        // mapフォルダが見つからない、フリーズ通知
                        progState = common._progState.NoData;
                    }
                    else
                    {
                        // 地図更新進捗状態別の遷移
                        mapUpdate.Properties.Settings.Default.TempFolder = saveDir;
                        // The saved root becomes the configured temp folder, so later paths
                        // resolve to where the data actually is.
                        mapUpdate.Properties.Settings.Default.Save();

                        switch (progState)
                        {
                            case common._progState.Backup:
                            case common._progState.Download:
                            case common._progState.Extract:

                                // Interrupted before the card was touched: ask whether to resume,
                                // and delete the temp data if the user declines.
                                this.resumeConfirm(saveDir);
                                break;

                            case common._progState.Update:
                            case common._progState.ExtractRe:

                                // Interrupted while writing the card: offer to run the update
                                // again or restore the backup.
                                this.backupConf();
                                break;
                        }
                    }

                }
                // Backup, Download and Extract are returned as they are, and getDispInfo then
                // loads the normal info.
                return progState;
            }

            if (progState == common._progState.Update || progState == common._progState.ExtractRe)
            {

                this.backupConf();
                return progState;
            }

            // On later calls any other state is reported as NoData.
            return common._progState.NoData;
        }

        /// <summary>
        /// cmuバージョンリスト作成
        /// </summary>
        private List<string> getCmuVersionList(string pMapVersion, ref string pCurrentVer, ref string pCurrentYear)
        {
            List<string> crrListRet = new List<string>();

            common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得");

            try
            {
                XmlDocument xmldoc = common.MiXml;

                // Non-7G XML has CMU elements directly under the root; each range attribute
                // becomes a list entry in document order.
                XmlNodeList cmunodelist = xmldoc.DocumentElement.SelectNodes("CMU");

                for (int icmu = 0; icmu < cmunodelist.Count; icmu++)
                {
                    crrListRet.Add(cmunodelist[icmu].Attributes["range"].Value);
                    common.writeLog(common.ErrorLevel.Level3, "追加cmuVer:" + crrListRet[crrListRet.Count - 1]);
                    // Path is CMU/YEAR/MAP/MAP_VERSION, so the grandparent of a match is the YEAR
                    // element whose yyyy is the current map year.
                    XmlNodeList mapidlist = cmunodelist[icmu].SelectNodes("YEAR/MAP/MAP_VERSION");

                    for (int iyear = 0; iyear < mapidlist.Count; iyear++)
                    {
                        if (mapidlist[iyear].InnerText == pMapVersion)
                        {
                            pCurrentVer = crrListRet[crrListRet.Count - 1];
                            pCurrentYear = mapidlist[iyear].ParentNode.ParentNode.Attributes["yyyy"].Value;
                            common.writeLog(common.ErrorLevel.Level3, "現行cmuVer:" + pCurrentVer);
                            common.writeLog(common.ErrorLevel.Level3, "現行地図年度:" + pCurrentYear);
                            // Only the inner loop stops; a later CMU listing the same version
                            // overwrites the result, so the last match wins.
                            break;
                        }
                    }
                }
                return crrListRet;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                return new List<string>();
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得 END");
            }
        }
        /// <summary>
        /// cmuバージョンリスト作成(7G向け)
        /// </summary>
        private List<string> getCmuVersionList7G(string pMapVersion, ref string pCurrentVer, ref string pCurrentYear, ref string pCurrentMonth, ref string pCurrentMapNo, ref string pCurrentAllVer, ref string pCurrentAllYear, ref string pCurrentAllMapNo)
        {
            List<string> crrListRet = new List<string>();

            // Expects the '@' form built by getSDInfo or getRe; without an '@', index 1 does not
            // exist.
            string[] sdMapVer = pMapVersion.Split('@');
            // SDから地図バージョンが取得できている場合は年度を初期化する
            if (sdMapVer[0] != string.Empty)
            {
                // Cleared only when the card supplied that part. An unmatched version then leaves
                // string.Empty, which getDispInfo7G2 reports as an error, while a part missing
                // from the card keeps the caller's null.
                pCurrentYear = string.Empty;
            }
            if (sdMapVer[1] != string.Empty)
            {
                pCurrentAllYear = string.Empty;
            }

            common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得");
            try
            {
                XmlDocument xmldoc = common.MiXml;

                // OEM向けのため、GENタグからmodelで「7.0」の要素を指定、Cmuを取得。
                XmlNodeList cmunodelist = xmldoc.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU");

                for (int icmu = 0; icmu < cmunodelist.Count; icmu++)
                {
                    crrListRet.Add(cmunodelist[icmu].Attributes["range"].Value);
                    common.writeLog(common.ErrorLevel.Level3, "追加cmuVer:" + crrListRet[crrListRet.Count - 1]);
                    // 年月単位で地図バージョンを比較する。
                    XmlNodeList mapidlist = cmunodelist[icmu].SelectNodes("YEAR/MONTH/MAP/MAP_VERSION");

                    for (int iyear = 0; iyear < mapidlist.Count; iyear++)
                    {
                        if ((mapidlist[iyear].InnerText == sdMapVer[0]))
                        {
                            pCurrentVer = crrListRet[crrListRet.Count - 1];
                            pCurrentYear = mapidlist[iyear].ParentNode.ParentNode.ParentNode.Attributes["yyyy"].Value;
                            pCurrentMonth = mapidlist[iyear].ParentNode.ParentNode.Attributes["mm"].Value;
                            pCurrentMapNo = mapidlist[iyear].ParentNode.Attributes["no"].Value;

                            common.writeLog(common.ErrorLevel.Level3, "現行cmuVer:" + pCurrentVer);
                            common.writeLog(common.ErrorLevel.Level3, "現行地図年月:" + pCurrentYear + pCurrentMonth);
                            common.writeLog(common.ErrorLevel.Level3, "地図No:" + pCurrentMapNo);
                            break;
                        }
                    }

                    // VERLIST.TXTの全データバージョンと比較する。
                    XmlNodeList mapidlistAll = cmunodelist[icmu].SelectNodes("YEAR/MAP/MAP_VERSION_ALL");
                    // All-data versions live at YEAR/MAP/MAP_VERSION_ALL, one level higher, so
                    // their grandparent is the YEAR element.
                    for (int iyear = 0; iyear < mapidlistAll.Count; iyear++)
                    {
                        if ((mapidlistAll[iyear].InnerText == sdMapVer[1]))
                        {
                            pCurrentAllVer = crrListRet[crrListRet.Count - 1];
                            pCurrentAllYear = mapidlistAll[iyear].ParentNode.ParentNode.Attributes["yyyy"].Value;
                            pCurrentAllMapNo = mapidlistAll[iyear].ParentNode.Attributes["no"].Value;

                            common.writeLog(common.ErrorLevel.Level3, "現行地図全データ年度:" + pCurrentAllYear);
                            common.writeLog(common.ErrorLevel.Level3, "地図No:" + pCurrentAllMapNo);
                            break;
                        }
                    }
                }
                return crrListRet;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                return new List<string>();
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得 END");
            }
        }
        /// <summary>
        /// 7G向け差分update用地図バージョンリスト作成
        /// </summary>
        /// <param name="currentMapVersion">現行地図バージョン</param>
        /// <param name="mapVersionLatest">最新地図バージョン</param>
        /// <param name="diffZipFile">SD上の差分ZIPファイル名一覧</param>
        /// <param name="latestDiffZipFileYearMonth">反映済み差分ZIPの年月表示</param>
        /// <param name="isAllUpdate">全データ更新判定</param>
        private void getDiffVersionList7G(string currentMapVersion, string mapVersionLatest, string[] diffZipFile, out string latestDiffZipFileYearMonth, bool isAllUpdate)
        {
            common.writeLog(common.ErrorLevel.Level3, "差分ZIPファイルバージョン年月取得");
            // "なし" is the label shown when no delivered diff is found on the card.
            latestDiffZipFileYearMonth = "なし";
            currentDiffLatestYear = String.Empty;
            currentDiffLatestMonth = String.Empty;

            // The diff chain starts from the card's NOW_DATA version.
            latestDiffMapVer = currentMapVersion.Split('@')[0];


            // The shared flag is tested here; for a full update the start is replaced with the
            // latest version in the finally block.
            if (common.isAllUpdate)
            {
                //何もしない。
            }
            else if (latestDiffMapVer.CompareTo(mapVersionLatest) < 0)
            {
                // SDのバージョン < 新地図情報
                if (updateMapVersionYear == currentMapVersionYear && updateMapVersionMonth == currentMapVersionMonth)
                {
                    // 差分地図MAP_VERはSDのバージョンのまま
                }
                else
                {
                    latestDiffMapVer = mapVersionLatest;
                }
            }

            Dictionary<string, Tuple<string, string, long>> beforSDDiffList = new Dictionary<string, Tuple<string, string, long>>(); // 差分チェック用SD情報
            try
            {
                foreach (string fileName in diffZipFile)
                {
                    // ファイル毎の処理
                    string md5sum;
                    string name;
                    long size;

                    // Collects the name, MD5 and size of each diff zip found on the card, for
                    // comparison with the XML entries.
                    FileUtil.GetFileInfo(System.IO.Path.Combine(common.SdDrive, @"MAP\"), fileName, out name, out md5sum, out size);

                    // vlfの比較用にタプルに格納
                    Tuple<string, string, long> sdInfo = new Tuple<string, string, long>(name, md5sum, size);
                    // Keys are file names from one folder listing, so they are unique.
                    beforSDDiffList.Add(name, sdInfo);
                }

                XmlDocument xmldoc = common.MiXml;

                XmlNodeList cmunodelist = xmldoc.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU");

                for (int icmu = 0; icmu < cmunodelist.Count; icmu++)
                {
                    // Each MAP_D_DIFF names one zip and gives its MD5, size, year, month and the
                    // version reached after applying it.
                    XmlNodeList mapVerlist = cmunodelist[icmu].SelectNodes("MAP_D_DIFFS/MAP_D_DIFF");

                    // Card zips are visited in sorted name order, which is the order the chain
                    // test below expects.
                    for (int imap = 0; imap < diffZipFile.Length; imap++)
                    {
                        // 現行地図ZIP分
                        for (int iver2 = 0; iver2 < mapVerlist.Count; iver2++)
                        {
                            if (mapVerlist[iver2].Attributes["name"].Value == diffZipFile[imap])
                            {
                                // 既に現行地図が含まれている配信リストのファイルが見つかった
                                // 安全な差分地図更新処理のため、更新結果ファイル(13桁) -> 更新される元ファイル(15桁)の順を基準に確認する

                                Tuple<string, string, long> sdInfo;
                                if (beforSDDiffList.TryGetValue(diffZipFile[imap], out sdInfo))
                                {
                                    // A zip whose MD5 or size differs from the delivery entry ends
                                    // the scan. The year and month keep the last zip that matched,
                                    // and the finally block still runs.
                                    if (sdInfo.Item2 != mapVerlist[iver2].Attributes["md5sum"].Value
                                        || sdInfo.Item3 != long.Parse(mapVerlist[iver2].Attributes["size"].Value))
                                    {
                                        // SD上にあるが、vlfが現行地図の差分ZIPと異なる
                                        return;
                                    }
                                    else
                                    {
                                        // Each zip's first 15 characters must equal the version
                                        // the chain has reached. The chain then moves on to that
                                        // entry's ver, so zips must link one after another.
                                        if (diffZipFile[imap].Substring(0, 15) == latestDiffMapVer)
                                        {
                                            // ダウンロードした差分ファイルの地図バージョン = 更新される元となるファイル名の地図バージョン は矛盾なし
                                            latestDiffMapVer = mapVerlist[iver2].Attributes["ver"].Value;
                                        }
                                        else
                                        {
                                            //SD上にあるが、vlfの地図バージョンが異なる
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    // SD上のファイル名がない場合、更新結果ファイルを検出する処理だが見つからない
                                    return;
                                }

                                // The last zip accepted sets the "applied up to" year and month
                                // that showMapInfo displays.
                                currentDiffLatestYear = mapVerlist[iver2].Attributes["yyyy"].Value;
                                currentDiffLatestMonth = mapVerlist[iver2].Attributes["mm"].Value;
                                latestDiffZipFileYearMonth = currentDiffLatestYear + "年" + currentDiffLatestMonth + "月度版まで同梱";

                                common.writeLog(common.ErrorLevel.Level3, "差分地図ファイル:" + diffZipFile[imap]);
                                common.writeLog(common.ErrorLevel.Level3, "差分地図年月:" + currentDiffLatestYear + currentDiffLatestMonth);

                                // A name can match only one delivery entry per CMU.
                                break;
                            }
                        }
                    }
                }
                // The finally block below still runs after any of these returns.
                return;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                // Shown as E999 with the screen number and SD state; the chain keeps whatever was
                // reached before the error.
                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());

                return;
            }
            finally
            {
                // 差分地図ver取得
                if (common.isAllUpdate)
                {
                    // A full update restarts the chain from the latest full version regardless of
                    // the zips already on the card.
                    latestDiffMapVer = mapVersionLatest;
                }
                common.writeLog(common.ErrorLevel.Level3, "差分ZIPファイルバージョン年月取得 END");
            }

        }
        /// <summary>
        /// 7G向け更新予定地図バージョン作成
        /// </summary>
        private string getDiffVersionLatest7G(string currentMapVersion, string mapVer)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新可能差分ZIPバージョン年月取得");
            String retVal = "なし";
            // Both results are cleared first, so an early return means diffs alone cannot reach
            // the target.
            common.ShouldUpdateOnlyDiff = false;
            isDiffVersion = false;

            try
            {
                XmlDocument xmldoc = common.MiXml;

                // OEM向け、CMU別に地図バージョンを取得するよう変更。
                XmlNodeList cmunodelist = xmldoc.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU");


                for (int icmu = 0; icmu < cmunodelist.Count; icmu++)
                {
                    string currentDiffVer = null;

                    // Rebuilt for each CMU from that CMU's own diff entries.
                    XmlNodeList mapNodeDiffList = cmunodelist[icmu].SelectNodes("MAP_D_DIFFS/MAP_D_DIFF");
                    Dictionary<string, DiffZip> releaseDiffList = new Dictionary<string, DiffZip>();
                    HashSet<string> downloadList = new HashSet<string>();

                    for (int fcnt = 0; fcnt < mapNodeDiffList.Count; fcnt++)
                    {
                        DiffZip uDiff = new DiffZip();
                        uDiff.Name = mapNodeDiffList[fcnt].Attributes["name"].Value;
                        uDiff.Md5sum = mapNodeDiffList[fcnt].Attributes["md5sum"].Value;
                        uDiff.Path = mapNodeDiffList[fcnt].Attributes["path"].Value;
                        uDiff.Yyyy = mapNodeDiffList[fcnt].Attributes["yyyy"].Value;
                        uDiff.Mm = mapNodeDiffList[fcnt].Attributes["mm"].Value;
                        uDiff.Ver = mapNodeDiffList[fcnt].Attributes["ver"].Value;
                        uDiff.Size = long.Parse(mapNodeDiffList[fcnt].Attributes["size"].Value);

                        // Keyed by the first 15 characters of the zip name, which is the version
                        // the zip starts from. Two entries with the same start make Add throw, and
                        // the catch below handles it.
                        releaseDiffList.Add(uDiff.Name.Substring(0, 15), uDiff);
                    }


                    // Uses the start left by getDiffVersionList7G or by getUpdateData, so one of
                    // them must run first.
                    currentDiffVer = latestDiffMapVer;
                    // Follows start-version links until the target is reached or a link is
                    // missing. Example: start A, entry A with ver B, entry B with ver C equal to
                    // mapVer, so two steps and isDiffVersion is true.
                    while (true)
                    {
                        DiffZip nextDiff;
                        if (!releaseDiffList.TryGetValue(currentDiffVer, out nextDiff))
                        {
                            // 取得不可は最新版まで来ていないため、最新地図を使用する。
                            break;
                        }
                        currentDiffVer = nextDiff.Ver;
                        nextDiff.isDownload = true;
                        downloadList.Add(nextDiff.Name);
                        if (currentDiffVer == mapVer)
                        {
                            isDiffVersion = true;
                            break;
                        }
                    }

                    // If the first CMU's chain does not reach the target, the method returns
                    // without trying the other CMU elements.
                    if (!isDiffVersion)
                    {
                        // 差分で更新対象に到達しない場合は処理終了
                        return retVal;
                    }

                    for (int imap = 0; imap < mapNodeDiffList.Count; imap++)
                    {
                        // 地図バージョン年度(下2桁)取得
                        if (mapNodeDiffList[imap].Attributes["ver"].Value == mapVer)
                        {
                            diffLatestYear = mapNodeDiffList[imap].Attributes["yyyy"].Value;
                            diffLatestMonth = mapNodeDiffList[imap].Attributes["mm"].Value;
                            retVal = getDiffUpdateInfoString(diffLatestYear, diffLatestMonth);
                            common.writeLog(common.ErrorLevel.Level3, "差分地図Ver:" + mapVer);
                            common.writeLog(common.ErrorLevel.Level3, "差分地図年月:" + diffLatestYear + diffLatestMonth);

                            int diffYear;
                            int.TryParse(diffLatestYear, out diffYear);
                            int diffMonth;
                            int.TryParse(diffLatestMonth, out diffMonth);

                            // Example: "2025" and "06" give 202506. Parse failures give 0, so a
                            // missing year compares as oldest.
                            int diffVersion = diffYear * 100 + diffMonth;


                            #region 差分update情報の計算方法

                            // 全体更新の場合

                            // 現在の全体情報
                            int currentAllYear;
                            int.TryParse(currentMapVersionYear, out currentAllYear);
                            int currentAllMonth;
                            int.TryParse(currentMapVersionMonth, out currentAllMonth);
                            int currentVersion = currentAllYear * 100 + currentAllMonth;

                            // 差分更新の場合

                            // 現在の差分情報
                            int currentDiffYear;
                            int.TryParse(currentDiffLatestYear, out currentDiffYear);
                            int currentDiffMonth;
                            int.TryParse(currentDiffLatestMonth, out currentDiffMonth);
                            int diffCurrentVersion = currentDiffYear * 100 + currentDiffMonth;

                            // 最新の全体情報
                            int latestAllYear;
                            int.TryParse(updateMapVersionYear, out latestAllYear);
                            int latestAllMonth;
                            int.TryParse(updateMapVersionMonth, out latestAllMonth);
                            int latestVersion = latestAllYear * 100 + latestAllMonth;

                            // 地図バージョンYEAR
                            int currentAllMapYear;
                            int.TryParse(currentAllMapVersionYear, out currentAllMapYear);

                            // 地図MAP_VERSION_ALLに格納されている年度
                            int latestAllMapYear;
                            int.TryParse(updateMapAllVersionYear, out latestAllMapYear);
                            #endregion

                            // No diff applied on the card yet: the newest full version known is
                            // used as its diff level, either the target if the card is behind or
                            // the card's own version.
                            if (diffCurrentVersion == 0)
                            {
                                // 差分情報が付いていない場合
                                if (currentVersion < latestVersion || currentAllMapYear < latestAllMapYear)
                                {
                                    diffCurrentVersion = latestVersion;
                                }
                                else
                                {
                                    diffCurrentVersion = currentVersion;
                                }
                            }



                            // Only a diff newer than both the full target and the card's diff
                            // level counts as diff-only material.
                            if (latestVersion < diffVersion && diffCurrentVersion < diffVersion)
                            {
                                common.writeLog(common.ErrorLevel.Level3, string.Format("差分ZIP更新：現{0}、差{1}、更{2}、配差{3}", currentVersion, diffCurrentVersion, latestVersion, diffVersion));
                                // Example: current and target 202504, all-data years both 2025,
                                // card diff level 0 (so 202504) and diff 202506. Only the diff is
                                // new, so ShouldUpdateOnlyDiff becomes true.
                                if (currentVersion >= latestVersion && currentAllMapYear >= latestAllMapYear)
                                {
                                    // 最新地図で、MAP_VERSION_ALLの年度が最新なら、差分ファイルのみダウンロード可能

                                    common.ShouldUpdateOnlyDiff = true;
                                    common.writeLog(common.ErrorLevel.Level3,
                                        string.Format("差分ZIPのみ更新：{0}->{1}、{2}->{3}", latestAllMapYear, updateMapAllVersionYear, currentVersion, latestVersion));
                                }
                            }
                            // The first entry matching the target ends the search across all CMU
                            // elements.
                            return retVal;
                        }
                    }
                }
                return retVal;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());

                return retVal;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "更新可能差分ZIPバージョン年月取得 END");
            }
        }

        /// <summary>
        /// 差分更新情報の表示文字列作成
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <returns></returns>
        private string getDiffUpdateInfoString(string year, string month)
        {
            // Example: "2025" and "06" give "2025年06月度版まで同梱".
            return year + "年" + month + "月度版まで同梱";
        }

        /// <summary>
        /// CMU更新情報取得
        /// </summary>
        /// <param name="pSelectedCmuVersion"></param>
        /// <returns></returns>
        private string getUpdMapInfo(string pSelectedCmuVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新地図情報取得");
            try
            {
                XmlDocument xmldoc = common.MiXml;

                string setPath = "CONSIDER_YEAR";

                // OEM向けは月までみなし年度を対応する必要がある。
                if (common.Is7G)
                {
                    // For 7G the value is a year and month (yyyymm) that caps release dates in
                    // getLatestReleasedMapNode7G; for others it is a plain year.
                    setPath = "GEN[@model='7.0']/CONSIDER_YEAR_MONTH";
                }

                string consYear = xmldoc.DocumentElement.SelectSingleNode(setPath).InnerText;
                int considerYear = Int32.Parse(consYear);

                // Rows are counted from the first-use year, which comes from the server record or
                // from limit year minus 4 in the 7G flow.
                string usedYear = firstRegistYear;

                // 表示する年度数
                int range = 4;

                if (common.Is7G)
                {

                    int year7g = Int32.Parse(firstRegistYear);

                    int year7gToSpecialConsider = year7g;
                    // SDの地図年度
                    int tempallMapVersionYear;
                    if (Int32.TryParse(currentAllMapVersionYear, out tempallMapVersionYear))
                    {
                        year7gToSpecialConsider = tempallMapVersionYear;
                    }


                    // An extended usage period adds one row, so five years are listed.
                    if (isExtendLimit)
                    {
                        range++;
                    }
                    // 7GK lists only two rows, set below to the first-use year and that year plus
                    // 3.
                    if (common.Is7GK)
                    {
                        // 7GK向けは最新と年度が一つ古いものくらい取得しないと冗長になる。
                        range = 2;
                    }
                }

                string[] usedYears = new string[range];
                string[] updYears = new string[range];
                for (int ii = 0; ii < usedYears.Length; ii++)
                {
                    // Rows run from usedYear - range + 4 up to usedYear + 3. Example: usedYear
                    // 2021 and range 4 give 2021 to 2024; range 5 gives 2020 to 2024.
                    usedYears[ii] = (Int32.Parse(usedYear) - (usedYears.Length - ii) + 1 + 3).ToString(); // みなし年度を初使用地図年度からの加算に基づき更新期限を指定。
                    updYears[ii] = "";
                }
                if (common.Is7GK)
                {
                    // For 7GK this overwrites the computed rows; for 2021 they become 2021 and
                    // 2024.
                    usedYears[0] = usedYear;
                    usedYears[1] = (Int32.Parse(usedYear) + 3).ToString();
                }

                //CMUノード指定
                string path = "";
                if (common.Is7G)
                {
                    // The selected CMU range is quoted straight into the XPath, so it must match
                    // the range attribute exactly.
                    path = "GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR";
                }
                else
                {
                    path = "CMU[@range='" + pSelectedCmuVersion + "']/YEAR";
                }
                XmlNodeList cmunode = xmldoc.DocumentElement.SelectNodes(path);


                common.writeLog(common.ErrorLevel.Level3, "各年度の最新配信年月取得");
                for (int icmu = 0; icmu < cmunode.Count; icmu++)
                {

                    for (int ii = 0; ii < usedYears.Length; ii++)
                    {
                        // The yyyy text must equal the row year string exactly, for example
                        // "2023".
                        if (cmunode[icmu].Attributes["yyyy"].Value == usedYears[ii])
                        {

                            try
                            {

                                if (common.Is7G)
                                {
                                    int currentRelease = considerYear;
                                    // The newest MAP in this year released no later than the
                                    // consider year-month and the update limit date; null means
                                    // nothing qualifies yet.
                                    XmlNode mapNode = getLatestReleasedMapNode7G(cmunode[icmu], currentRelease, updateLimit);
                                    if (mapNode == null)
                                    {
                                        updYears[ii] = "";
                                    }
                                    else
                                    {
                                        updYears[ii] = mapNode.SelectSingleNode("MAP_DELIVERY_DATE").InnerText;
                                    }
                                }
                                else
                                {
                                    // Non-7G uses the MAP with the largest MAP_VERSION in the
                                    // year.
                                    updYears[ii] = getLatestMapNode(cmunode[icmu]).SelectSingleNode("MAP_DELIVERY_DATE").InnerText;
                                }
                            }
                            catch (Exception ex)
                            {
                                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                                // A single space keeps a failed row blank instead of showing
                                // "未配信".
                                updYears[ii] = " ";
                            }
                        }
                    }
                }
                common.writeLog(common.ErrorLevel.Level3, "各年度の最新配信年月取得 END");

                string tmpStr = "";
                for (int ii = 0; ii < usedYears.Length; ii++)
                {
                    // Rows with no matching YEAR, or with no qualifying release, show "未配信".
                    if (updYears[ii] == "") updYears[ii] = "未配信";

                    if (ii == 0)
                    {
                        // The first row is always labelled "使用開始", whatever was found for it.
                        updYears[ii] = "使用開始";
                    }
                    if (ii > 0)
                    {
                        tmpStr = tmpStr + "\r\n\r\n";
                    }
                    // One row per year: "<year>年度版", nine ideographic spaces and the status, with
                    // rows separated by a blank line.
                    tmpStr = tmpStr + usedYears[ii] + "年度版\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000  " + updYears[ii];
                }
                return tmpStr;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());

                // The empty result tells afterCmuSelectProc to stop.
                return "";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "更新地図情報取得 END");
            }
        }

        /// <summary>
        /// 更新期限判定
        /// </summary>
        private bool isUpdateAvailLimit()
        {
            bool isAvail = false;

            common.writeLog(common.ErrorLevel.Level3, "みなし年度と更新期限チェック START");
            // With no single card this check does not block; the missing card is reported by the
            // caller's own state check.
            if (deviceState != _deviceState.Single)
            {
                // SDが1枚挿入状態でない場合
                return true;
            }
            try
            {
                XmlDocument xmldoc = common.MiXml;

                // OEM向けは月までみなし年度を対応する必要がある。
                string setPath = "CONSIDER_YEAR";
                if (common.Is7G)
                {
                    setPath = "GEN[@model='7.0']/CONSIDER_YEAR_MONTH";
                }

                string consYear = xmldoc.DocumentElement.SelectSingleNode(setPath).InnerText;
                // For 7G this value is parsed but not compared; the 7G test uses the download
                // limit instead.
                int considerYear = Int32.Parse(consYear);

                int UpdateLimit = 0;

                if (common.Is7G)
                {
                    // ダウンロード期限と比較
                    isAvail = isUpdateAvailLimit7G();
                }
                else
                {
                    // Example: limit year 2026 against consider year 2025 gives true. An empty or
                    // non-numeric limit leaves isAvail false.
                    if (Int32.TryParse(updateLimitYear, out UpdateLimit))
                    {
                        // 更新期限 >= みなし年度
                        if (UpdateLimit >= considerYear)
                        {
                            isAvail = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                isAvail = false;

            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "みなし年度と更新期限チェック END[" + isAvail.ToString() + "]");
            }
            return isAvail;
        }

        /// <summary>
        /// 更新期限判定(7G向け)
        /// </summary>
        private bool isUpdateAvailLimit7G()
        {
            bool isAvail = false;

            common.writeLog(common.ErrorLevel.Level3, "7Gみなし年度と更新期限チェック START");
            if (deviceState != _deviceState.Single)
            {
                // SDが1枚挿入状態でない場合
                return true;
            }
            try
            {
                XmlDocument xmldoc = common.MiXml;

                // NOW_DATE in the delivery XML is the reference date, in the yyyymmdd form
                // compared below.
                string setPath = "NOW_DATE";
                string consYear = xmldoc.DocumentElement.SelectSingleNode(setPath).InnerText;
                int consYearMonth = Int32.Parse(consYear);

                // ダウンロード期限と現在日付を比較
                int downloadLimitNum = 0;
                int downloadLimitNumMon = 0;
                int downloadLimitNumDay = 0;
                if (Int32.TryParse(downloadLimitYear, out downloadLimitNum))
                {
                    if (Int32.TryParse(downloadLimitMonth, out downloadLimitNumMon))
                    {
                        if (Int32.TryParse(downloadLimitDate, out downloadLimitNumDay))
                        {
                            // Example: 2025, 3, 31 gives 20250331, which is not less than a
                            // NOW_DATE of 20250301, so the update is allowed. Any unparsable part
                            // leaves false.
                            int downloadLimit = downloadLimitNum * 10000 + downloadLimitNumMon * 100 + downloadLimitNumDay;
                            // ダウンロード期限 >= 現在日付
                            if (downloadLimit >= consYearMonth)
                            {
                                isAvail = true;
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                isAvail = false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7Gみなし年度と更新期限チェック END[" + isAvail.ToString() + "]");
            }
            return isAvail;
        }

        /// <summary>
        /// 更新対象地図バージョン取得メソッド(7G以外)
        /// </summary>
        /// <param name="pSelectedCmuVersion"></param>
        /// <param name="pCurrentYear"></param>
        /// <param name="pUpdateLimit"></param>
        /// <param name="pUpdateYear"></param>
        /// <returns></returns>
        private string getUpdateMapVersion(string pSelectedCmuVersion, string pCurrentYear, string pUpdateLimit, ref string pUpdateYear)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新対象地図データ特定");
            string rtnMapVer = "";
            // Cleared first, so an early return leaves no target year.
            pUpdateYear = string.Empty;

            // Without the current map year there is no lower bound, so no target is chosen.
            if (currentMapVersionYear == string.Empty)
                return string.Empty;

            try
            {
                XmlDocument xmldoc = common.MiXml;


                // Past the limit: an empty target, which showMapInfo displays as no update.
                if (!isUpdateAvailLimit())
                {
                    // みなし年度>更新期限
                    return string.Empty;
                }

                //CMUノード指定
                XmlNodeList cmunode = xmldoc.DocumentElement.SelectNodes("CMU[@range='" + pSelectedCmuVersion + "']/YEAR");

                //地図バージョン差異
                XmlNode mapVerNode;
                string nodeYear;
                int currentMapYear = Int32.Parse(currentMapVersionYear);
                // Keeps the newest YEAR between the current year and the limit year. Example:
                // current 2022, limit 2024, years 2021 to 2025 give 2024.
                for (int icmu = 0; icmu < cmunode.Count; icmu++)
                {
                    nodeYear = cmunode[icmu].Attributes["yyyy"].Value;

                    if (Int32.Parse(nodeYear) < currentMapYear)
                    {
                        //現行地図年度未満 処理無し
                        continue;
                    }
                    if (Int32.Parse(nodeYear) > Int32.Parse(pUpdateLimit))
                    {
                        //地図更新期限超過 処理無し
                        continue;
                    }
                    // Guards against an out-of-order XML where a later YEAR is older than one
                    // already chosen.
                    if (pUpdateYear != string.Empty && Int32.Parse(pUpdateYear) >= Int32.Parse(nodeYear))
                    {
                        // 既に特定済みの更新対象年度以下の場合は対象外
                        continue;
                    }

                    //年度地図
                    mapVerNode = this.getLatestMapNode(cmunode[icmu]);
                    // The newest MAP in that year gives the version string, which names the temp
                    // subfolder and is sent to the server.
                    rtnMapVer = mapVerNode.SelectSingleNode("MAP_VERSION").InnerText;
                    pUpdateYear = nodeYear;
                }

                return rtnMapVer;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                return "";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "更新対象地図データ特定 END");
            }
        }

        /// <summary>
        /// 更新対象地図、7G向け
        /// </summary>
        /// <param name="pSelectedCmuVersion">更新対象CMU</param>
        /// <param name="pUpdateLimitYear">更新期限年</param>
        /// <param name="pUpdateLimitMonth">更新期限月</param>
        /// <param name="pUpdateLimitDate">更新期限日</param>
        /// <param name="pUpdateYear">更新対象年度</param>
        /// <param name="pUpdateMonth">更新対象配信月</param>
        /// <param name="pUpdateNo">更新対象配信No</param>
        /// <param name="updateMapAllVersion">更新対象全データバージョン</param>
        /// <param name="updateMapAllVersionYear">更新対象全データ年度</param>
        /// <returns>更新地図地図バージョン</returns>
        private string getUpdateMapVersion7G(string pSelectedCmuVersion, string pUpdateLimitYear, string pUpdateLimitMonth, string pUpdateLimitDate,
            ref string pUpdateYear, ref string pUpdateMonth, ref string pUpdateNo,
            out string updateMapAllVersion, out string updateMapAllVersionYear)
        {
            common.writeLog(common.ErrorLevel.Level3, "7G向け更新対象地図データ特定");
            string rtnMapVer = "";
            // All outputs are cleared first, so a failure leaves them empty.
            pUpdateYear = string.Empty;
            pUpdateMonth = string.Empty;
            pUpdateNo = string.Empty;
            updateMapAllVersion = string.Empty;
            updateMapAllVersionYear = string.Empty;

            // The limit parts must be numeric here, because this parse sits outside the try block.
            int tUpdateLimit = Int32.Parse(pUpdateLimitYear) * 10000 + Int32.Parse(pUpdateLimitMonth) * 100 + Int32.Parse(pUpdateLimitDate);

            // An unmatched card version leaves no target.
            if (currentMapVersionYear == string.Empty)
                return string.Empty;
            try
            {
                // 期限内の地図全部から取得する。
                XmlNode updMapNode = MapInfoXml.getNewOrLimitDateMapNode7G(common.MiXml, pSelectedCmuVersion, getMapLimitDate());

                if (!isUpdateAvailLimit7G())
                {
                    // みなし年度>更新期限
                    return string.Empty;
                }

                // MAP_VERSION等取得
                rtnMapVer = updMapNode.SelectSingleNode("MAP_VERSION").InnerText;
                // MAP is inside MONTH, which is inside YEAR, so the parent nodes give the target
                // month and year.
                XmlNode currentMonthNode = updMapNode.ParentNode;
                XmlNode currentYearNode = currentMonthNode.ParentNode;
                // ユーザ向け
                pUpdateYear = currentYearNode.Attributes["yyyy"].Value;
                pUpdateMonth = currentMonthNode.Attributes["mm"].Value;
                pUpdateNo = updMapNode.Attributes["no"].Value;

                // 期限内の全データ地図から取得する。
                updMapNode = MapInfoXml.getNewOrLimitDateALLMapNode7G(common.MiXml, pSelectedCmuVersion, getMapLimitDate());

                // MAP_VERSION_ALL等取得
                updateMapAllVersion = updMapNode.SelectSingleNode("MAP_VERSION_ALL").InnerText;
                // All-data MAP nodes sit directly under YEAR, so one parent gives its year.
                updateMapAllVersionYear = updMapNode.ParentNode.Attributes["yyyy"].Value;

                // This version string is what getDispInfo7G2 compares against the card's NOW_DATA
                // version.
                return rtnMapVer;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                return "";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G向け更新対象地図データ特定 END");
            }
        }

        /// <summary>
        /// 別地図バージョンデータ削除
        /// </summary>
        /// <param name="pUpdateVersion"></param>
        /// <param name="pCid"></param>
        /// <returns></returns>
        private bool deleteOhterMapVersionData(string pUpdateVersion, string pCid)
        {
            common.writeLog(common.ErrorLevel.Level3, "別地図バージョンデータ削除");
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "一時ファイル保存先取得");
                String rtnState = "";
                String rtncid = "";
                // The second output is the temp root saved in the progress file; empty means there
                // is no interrupted run.
                common.getProgState(ref rtnState, ref rtncid);
                if (rtncid == "")
                {
                    common.writeLog(common.ErrorLevel.Level3, "中断データなし");
                    return true;
                }

                // Progress data lives in <root>\<exe name>\<CidHash>.
                rtncid = this.getTempCidDir(rtncid);
                if (!System.IO.Directory.Exists(rtncid))
                {
                    return true;
                }

                //地図バージョン別フォルダ削除
                string[] dirMapVersions = System.IO.Directory.GetDirectories(rtncid);

                // Each subfolder is named after a target version. Any folder other than the
                // current target is deleted permanently and the progress record is dropped.
                // Example: folders V1 and V2 with target V2 delete only V1.
                for (int i = 0; i < dirMapVersions.Length; i++)
                {
                    if (System.IO.Path.GetFileName(dirMapVersions[i]) != pUpdateVersion)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "フォルダ削除:" + dirMapVersions[i]);
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                            dirMapVersions[i],
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently,
                            Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing
                            );

                        //進捗ファイル削除
                        progFile.deleteState(pCid);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                // False stops afterCmuSelectProc before the labels are filled.
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "別地図バージョンデータ削除 END");
            }
        }

        /// <summary>
        /// 地図情報表示
        /// </summary>
        private void showMapInfo()
        {
            // The labels are made visible before they are filled, so they show even if filling
            // throws.
            this.setItemVisible(true);
            try
            {
                lblCmuVersion.Text = selectedCmuDisp;
                if (updateLimitYear == string.Empty)
                {
                    lblUpdLimit.Text = string.Empty;
                }
                else
                {
                    if (common.Is7G)
                    {
                        // 7G shows the full download limit date; other builds show the limit year
                        // only.
                        lblUpdLimit.Text = downloadLimitYear + "年" + downloadLimitMonth + "月" + downloadLimitDate + "日";
                    }
                    else
                    {
                        lblUpdLimit.Text = updateLimitYear + "年度";
                    }
                }

                lblUpdMapInfo.Text = updateMapInfo;

                if (currentMapVersionYear == string.Empty)
                {
                    lblMapVersion.Text = string.Empty;
                }
                else
                {
                    if (common.Is7G)
                    {
                        // A missing part, or a version that came from a restore, is shown as
                        // unknown instead of a made-up version.
                        if (String.IsNullOrEmpty(currentMapVersionYear) || String.IsNullOrEmpty(currentMapVersionMonth) || String.IsNullOrEmpty(currentAllMapVersionYear) || isRestoreVersion)
                        {
                            lblMapVersion.Text = "データ破損のため不明";
                        }
                        else
                        {
                            // Example: "2025年版+2025年4月度版差分地図", then a new line with "差分更新データ："
                            // followed by latestDiffZipYearMonth.
                            lblMapVersion.Text = currentAllMapVersionYear + "年版+" + currentMapVersionYear + "年" + currentMapVersionMonth + "月度版差分地図" + "\r\n差分更新データ：" + latestDiffZipYearMonth;
                        }
                    }
                    else
                    {
                        lblMapVersion.Text = currentMapVersionYear + "年度版";
                    }
                }

                if (common.Is7G)
                {
                    if (updateMapVersion != string.Empty)
                    {
                        // The year and month must be numeric here; otherwise the catch shows E999.
                        int updateMapversionYM = Int32.Parse(updateMapVersionYear) * 100 + Int32.Parse(updateMapVersionMonth);
                        int currentMapversionYM = Int32.Parse(currentMapVersionYear) * 100 + Int32.Parse(currentMapVersionMonth);
                        int updateAllMapVersionY;
                        Int32.TryParse(updateMapAllVersionYear, out updateAllMapVersionY);
                        int currentAllMapVersionY;
                        Int32.TryParse(currentAllMapVersionYear, out currentAllMapVersionY);

                        // SD内が最新以上の場合は更新有無「なし」とする
                        if (!(updateMapversionYM <= currentMapversionYM && updateAllMapVersionY <= currentAllMapVersionY && !isRestoreVersion) || isDiffVersion)
                        {
                            lblUpdExists.Text = "有り";
                            lblMapVersionAft.Text = updateMapAllVersionYear + "年版+" + updateMapVersionYear + "年" + updateMapVersionMonth + "月度版差分地図" + "\r\n差分更新データ：" + updateDiffZipYearMonth;
                        }
                        else
                        {
                            lblUpdExists.Text = "なし";
                            lblMapVersionAft.Text = "-";
                        }
                    }
                    else
                    {
                        lblUpdExists.Text = "なし";
                        lblMapVersionAft.Text = "-";
                    }
                }
                else
                {
                    // Non-7G offers an update only for a strictly newer year.
                    if (updateMapVersion != string.Empty && Int32.Parse(updateMapVersionYear) > Int32.Parse(currentMapVersionYear))
                    {
                        lblUpdExists.Text = "有り";
                        lblMapVersionAft.Text = updateMapVersionYear + "年度版";
                    }
                    else
                    {
                        lblUpdExists.Text = "なし";
                        lblMapVersionAft.Text = "-";
                    }
                }
            }

            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
            }
        }

        /// <summary>
        /// 再実行確認メッセージ
        /// </summary>
        /// <param name="pSaveDir"></param>
        private void resumeConfirm(string pSaveDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新再開確認画面表示");
            // Card events are ignored while the dialog is open.
            IsDeviceCheckAvail = false;
            dlgResumptionConf frmResumpt = new dlgResumptionConf();
            DialogResult rtnRes = frmResumpt.ShowDialog();
            frmResumpt.Close();

            // Declining deletes the temp CID folder and the progress record, so the next run
            // starts clean; accepting keeps both.
            if (rtnRes == DialogResult.No)
            {
                try
                {
                    string tempPath = this.getTempCidDir(pSaveDir);
                    if (System.IO.Directory.Exists(tempPath))
                    {
                        FileSystem.DeleteDirectory(
                            tempPath,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently,
                            Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing
                        );
                        common.writeLog(common.ErrorLevel.Level3, "一時ファイル削除:" + tempPath);
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "一時フォルダ無し(" + tempPath + ")");
                    }

                    progFile.deleteState(common.Cid);
                }

                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                    common.Trace = ex.StackTrace;

                    string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                    dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                    dlg1.ShowDialog();
                    dlg1.Close();

                    AppInfo appinfo = AppInfo.GetInstance();
                    appinfo.Update(ex.StackTrace);
                    Api.ErrorInfo(common.Cid, appinfo.ToString());
                }
                finally
                {
                    // Re-enabled in finally so that a delete failure does not leave card checks
                    // switched off.
                    IsDeviceCheckAvail = true;
                    common.writeLog(common.ErrorLevel.Level3, "更新再開確認画面表示 END");
                }
            }
            // Also covers the accept path, which skips the try block.
            IsDeviceCheckAvail = true;
        }

        /// <summary>
        /// バックアップ確認画面
        /// </summary>
        private void backupConf()
        {
            common.writeLog(common.ErrorLevel.Level3, "復元確認");

            // Without updateInfo.csv there is nothing to resume, so no dialog is shown.
            if (!getUpdateData())
            {
                return;
            }

            //地図情報表示
            this.showMapInfo();

            // Card events are off from here until a branch below turns them back on.
            IsDeviceCheckAvail = false;

            dlg2Buttons dlg2;

            string stateCode = "";
            string saveDir = "";
            common.getProgState(ref stateCode, ref saveDir);
            string tempPath = getTempCidDir(saveDir);

            // Backup of the current card lives at <temp CID>\<target version>\<current version>.
            string updMapSaveDir =
                System.IO.Path.Combine(
                    System.IO.Path.Combine(tempPath, getUpdateMapVersion()),
                    getCurrentMapVersion());
            string updMapSaveDirExt = System.IO.Path.Combine(tempPath, getUpdateMapVersion());
            // The extraction folder for the target, <temp CID>\<target>\ext.
            string updMapExtractPath = updMapSaveDirExt + "\\" + DIR_EXTRACT;

            bool isDirectoryCurrentMap = System.IO.Directory.Exists(updMapSaveDir);
            int backupFiles = 0;

            if (common.Is7G)
            {
                // 更新期限内の場合のみVLFを取得する

                if (isUpdateAvailLimit7G())
                {
                    // 7G向け最新のVLFファイルをサーバーから取得
                    string rtn = getVlf(common.Token, updateMapVersion, ref common.Vlf, ref common.VlfCheckSum);
                    if (rtn != "0" && rtn != "E001-001")
                    {
                        // サーバエラーの場合
                        IsDeviceCheckAvail = true;
                        return;
                    }
                }
            }

            if (isDirectoryCurrentMap)
            {
                // バックアップフォルダ内にあるファイル数を取得
                int fileCount = 0;
                // Any file in the backup folder means the card may already have been partly
                // changed.
                backupFiles = FileUtil.GetAllFilesInfo(updMapSaveDir, ref fileCount, FileUtil.ListCountMax, false).Count;

            }
            // バックアップ途中
            if (backupFiles > 0)
            {
                // Backup started: I003 offers to run again or to restore from the backup.
                dlg2 = new dlg2Buttons(messages.getMsg("I003"), "再実行", "復元", "013", true);
            }
            // バックアップ未開始
            else
            {
                // 展開途中と差分のみ更新の場合のみ
                if (System.IO.Directory.Exists(updMapExtractPath) || common.SelectedUpdateOnlyDiff)
                {
                    dlg2 = new dlg2Buttons(messages.getMsg("I003_2"), "再実行", "復元", "013", false);
                }
                else
                {
                    IsDeviceCheckAvail = true;
                    return;
                }
            }

            common.writeLog(common.ErrorLevel.Level3, "復元確認ダイアログ表示");
            // Yes reruns the update in resume mode; any other answer opens the restore screen.
            DialogResult rtnRes = dlg2.ShowDialog(this);
            dlg2.Close();

            Form frmNext;

            if (rtnRes == DialogResult.Yes)
            {
                common.writeLog(common.ErrorLevel.Level3, "再実行選択");
                frmNext = new frm010MapUpdate(this, true);
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "復元選択");
                frmNext = new frm014MapRestoration(this);
            }
            this.Hide();
            common.writeLog(common.ErrorLevel.Level3, "次画面へ遷移");
            // Mono では Show() の中で次画面の Shown (更新・復元) が終わるまで走り、戻った画面007の
            // sdCK がここより先に来るため、表示の前に戻しておく
            IsDeviceCheckAvail = true;
            frmNext.Show();
        }

        /// <summary>
        /// 地図情報ファイル読み込み（バックアップ継続状態の場合）
        /// </summary>
        private bool getUpdateData()
        {
            // Cleared before reading, so a missing or short file leaves empty values rather than
            // stale ones.
            this.selectedCmuDisp = "";
            this.currentMapVersion = "";
            this.updateMapVersion = "";
            this.updateMapVersionYear = "";
            this.updateMapInfo = "";
            this.currentMapVersionYear = "";
            this.updateMapVersionMonth = String.Empty;
            this.updateMapVersionNo = String.Empty;
            this.currentMapVersionMonth = String.Empty;
            this.updateMapAllVersion = String.Empty;

            try
            {
                string dataFilePath = getTempCidDir(txtTmpFilePath.Text) + @"\" + "updateInfo.csv";
                if (System.IO.File.Exists(dataFilePath))
                {
                    using (StreamReader sr = new StreamReader(getTempCidDir(txtTmpFilePath.Text)
                        + @"\" + "updateInfo.csv", Encoding.UTF8))
                    {
                        string s = sr.ReadToEnd();
                        // Fields follow the order written by saveUpdateData; a comma inside any
                        // value would shift every later field.
                        string[] sRtn = s.Split(',');
                        selectedCmuDisp = sRtn[0];
                        currentMapVersion = sRtn[1];
                        updateMapVersion = sRtn[2];
                        updateMapVersionYear = sRtn[3];
                        currentMapVersionYear = sRtn[4];
                        updateMapInfo = sRtn[5];
                        // 7G adds months, the all-data version and more fields after the first
                        // six.
                        if (common.Is7G)
                        {
                            updateMapVersionMonth = sRtn[6];
                            currentMapVersionMonth = sRtn[7];
                            updateMapAllVersion = sRtn[8];
                            // The diff versions and flags are restored only when all 15 fields are
                            // present; a 9-field file leaves them as they are.
                            if (sRtn.Length >= 15)
                            {
                                updateMapAllVersionYear = sRtn[9];
                                updateDiffMapVer = sRtn[10];
                                latestDiffMapVer = sRtn[11];
                                Boolean.TryParse(sRtn[12], out common.SelectedUpdateOnlyDiff);
                                Boolean.TryParse(sRtn[13], out common.isAllUpdate);
                                Boolean.TryParse(sRtn[14], out isExtendLimit);

                                // Recomputes the diff label and marks the download chain from the
                                // restored versions, filling common.dicDiffZip for the update
                                // screen.
                                updateDiffZipYearMonth = getDiffVersionLatest7G(currentMapVersion, updateDiffMapVer);
                                long mapSize;
                                getUpdateDiffInfo(out mapSize);
                            }
                        }

                        sr.Close();
                    }

                    return true;
                }
                else
                {
                    // ファイルがなかった場合
                    return false;
                }
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());

                return false;
            }
        }


        #endregion

        #region イベント処理

        /// <summary>
        /// 地図ファイル保存先参照ボタン押下処理
        /// </summary>
        private void btnFileRef_Click(object sender, EventArgs e)
        {
            common.writeLog(common.ErrorLevel.Level3, "参照ボタンクリック");

            FolderBrowserDialog folderBrowserDialog1 = new FolderBrowserDialog();

            folderBrowserDialog1.SelectedPath = txtTmpFilePath.Text;

            //ダイアログを表示する
            if (folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                float rtnDlFileSize = 0;
                // On the MultiWindows78 state any folder is accepted without a space check.
                if (common.SDState != common.eSdState.MultiWindows78)
                {
                    // 空き容量チェック
                    if (ckFreeSpace(folderBrowserDialog1.SelectedPath, ref rtnDlFileSize))
                    {
                        // A folder with too little space has already been rejected by the E004
                        // dialog, and the old path is kept.
                        txtTmpFilePath.Text = folderBrowserDialog1.SelectedPath;
                    }
                }
                else
                {
                    txtTmpFilePath.Text = folderBrowserDialog1.SelectedPath;
                }
            }
            folderBrowserDialog1.Dispose();
        }

        /// <summary>
        /// 更新実行ボタン押下処理
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新実行ボタンクリック");

            AppInfo appinfo = AppInfo.GetInstance();
            // Logs for this run go under the folder currently chosen.
            appinfo.SetTempPath(getTempAppDir(txtTmpFilePath.Text));

            // Without exactly one card, E002 (none) or E003 (several) is shown; isSDChk keeps
            // WndProc from running sdCK while the dialog is open.
            if (deviceState != _deviceState.Single)
            {
                string msgId = "E002";
                if (deviceState == _deviceState.Non)
                {
                    msgId = "E002";
                }
                else
                {
                    msgId = "E003";
                }
                string strRep = messages.getMsg(msgId);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");

                isSDChk = true;
                dlg1.ShowDialog();
                dlg1.Dispose();
                isSDChk = false;
            }
            else
            {
                // 更新対象のSDカードがSDパーティションであるかどうかを判定する処理
                // ※この時点では更新対象のSDが見えている
                bool isSDPartition = true;
                try
                {
                    // Passes the drive letter and colon, for example "E:". An exception keeps the
                    // default true, so a failed check does not block.
                    isSDPartition = common.isMapSdPartition(common.SdDrive.Substring(0, 2), common.Pid);
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                }
                // SDカード挿入有無チェック
                if (!Directory.Exists(common.SdDrive))
                {
                    // SDカード挿入メッセージ
                    string strRep = messages.getMsg("E008");
                    // The card vanished after the state was last set; E008 asks for it to be
                    // inserted.
                    dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                    isSDChk = false;
                    dlg1.ShowDialog();
                    dlg1.Dispose();
                }
                else if (!isSDPartition)
                {
                    // The card is not a map partition for this Pid: an error report is sent and
                    // E014 is shown.
                    string msgId = "E014";
                    string strRep = messages.getMsg(msgId);
                    dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                    Api.ErrorInfo(common.Cid, appinfo.ToString());
                    isSDChk = true;
                    dlg1.ShowDialog();
                    dlg1.Dispose();
                    isSDChk = false;
                }
                else
                {
                    //再開確認
                    this.confResumption();

                    //MapInfoXMLの内容を取得出来たかをチェック
                    bool isUpdateAvail = common.ckMapInfoXml("007");
                    if (!isUpdateAvail)
                    {
                        // 更新: なし、の場合はエラーダイアログを出して終了
                        return;
                    }

                    // Past the limit: W005 is shown and the update does not start.
                    if (!this.isUpdateAvailLimit())
                    {
                        // 更新期限切れ
                        dlg1Buttons dlg1Lim = new dlg1Buttons(messages.getMsg("W005"), "017");
                        dlg1Lim.ShowDialog();
                        dlg1Lim.Close();
                        return;
                    }

                    // 7GK向けで更新未確定の場合は案内を表示する
                    if (common.Is7GK && !common.is7GKUpdate)
                    {
                        if (!common.isAllUpdate)
                        {
                            // 7GK not yet confirmed and not a full update: an I009 notice with the
                            // year is shown, and the update continues whatever the answer.
                            dlg1Buttons dlg1Info = new dlg1Buttons(messages.getMsg("I009").Replace("%1", common.year7GKUpdate.ToString()), "017");
                            DialogResult infoRes = dlg1Info.ShowDialog();
                            dlg1Info.Close();
                        }
                    }

                    //最新地図かどうかを判断
                    if (isLatestMapVersion())
                    {
                        // True means no update is needed or the user stopped at a dialog.
                        return;
                    }
                    //本体サイズ=6.74GB　*　MultipleRate + ZIPファイルサイズ
                    float updateDiskSize = 0f;

                    //容量チェック
                    if (!ckFreeSpace(txtTmpFilePath.Text, ref updateDiskSize))
                    {
                        // Checks free space in the temp root; on shortage E004 has already been
                        // shown.
                        return;
                    }

                    long tmpLatest;
                    long tmpCompress;
                    if (!getMapSize(out tmpLatest, out tmpCompress))
                    {
                        return;
                    }
                    // Number of 100 MiB (104857600-byte) parts, each shown as 0.1 GB. Example:
                    // 4194304000 bytes is 40 parts, shown as 4.0.
                    long splitCount = tmpCompress / (100 << 20);
                    float dlZipTotalSize = splitCount * 0.1f;
                    float difflDlZipTotalSize = 0;

                    //既存地図、差分探して差分だけダウンロード処理
                    long mapDiffSize;
                    bool diffCheck = getUpdateDiffInfo(out mapDiffSize);
                    if (diffCheck)
                    {
                        // Bytes converted to GiB for the dialog.
                        difflDlZipTotalSize = (float)(mapDiffSize / 1024d / 1024d / 1024d);
                        if (common.SelectedUpdateOnlyDiff)
                        {
                            //差分情報のみの地図更新可能な場合は、dlZipTotalSizeの更新予定地図はいらない。
                            dlZipTotalSize = difflDlZipTotalSize;
                            // A diff-only download that rounds to "0.0" is shown as 0.1 so the
                            // dialog never says zero.
                            if (dlZipTotalSize.ToString("F1").Equals("0.0"))
                            {
                                dlZipTotalSize = 0.1f;
                            }
                        }
                        else
                        {
                            // Otherwise diffs are added to the full download shown.
                            dlZipTotalSize += difflDlZipTotalSize;
                        }
                    }
                    dlg2Buttons dlg2 = new dlg2Buttons(messages.getMsg("I001").
                        Replace("%1", dlZipTotalSize.ToString("F1")), "開始", "中止", "009");
                    DialogResult rtnRes = dlg2.ShowDialog();
                    dlg2.Close();



                    // Only the start button (Yes) continues.
                    if (rtnRes != DialogResult.Yes)
                    {
                        // はい以外は処理終了
                        return;
                    }

                    //CIDを確定させる
                    common.StoreProcCID();
                    //更新API
                    if (!updateStartNotify())
                    {
                        // The server refused the start; its error has already been shown.
                        return;
                    }

                    // バージョン更新情報進捗ファイルへ出力
                    mapUpdate.Properties.Settings.Default.TempFolder = txtTmpFilePath.Text;
                    // The chosen root is saved so a resumed run looks in the same place.
                    mapUpdate.Properties.Settings.Default.Save();
                    common.writeLog(common.ErrorLevel.Level3, "設定ファイルの一時フォルダ変更:" + txtTmpFilePath.Text);

                    // 更新情報保存
                    this.saveUpdateData();

                    // This form is hidden, not closed, and passed to the update screen.
                    this.Hide();
                    Form frmUpd2 = new frm010MapUpdate(this);
                    common.writeLog(common.ErrorLevel.Level3, "画面010へ遷移");
                    frmUpd2.Show();
                }
            }
        }

        /// <summary>
        /// 再開確認
        /// </summary>
        private void confResumption()
        {
            common.writeLog(common.ErrorLevel.Level3, "再開確認");
            // Without exactly one card no progress data is touched.
            if (deviceState != _deviceState.Single)
            {
                //SDが未挿入の場合は処理終了
                return;
            }

            string rtnTmpDir = "";
            string rtnState = "";
            // Here the first output goes to rtnState and the second, the save folder, to rtnTmpDir.
            common.getProgState(ref rtnState, ref rtnTmpDir);

            // Resolves <saved root>\<exe>\<CidHash>, or "\<exe>\<CidHash>" when nothing is saved.
            string tempCidDir = this.getTempCidDir(rtnTmpDir);

            if (rtnTmpDir != string.Empty)
            {
                // A progress record whose folder is gone is deleted and treated as empty.
                if (!System.IO.Directory.Exists(tempCidDir))
                {
                    rtnTmpDir = "";
                    rtnState = "";
                    progFile.deleteState(common.Cid);
                }
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗ファイルの一時フォルダ:" + rtnTmpDir);
            // Saved progress in a different root from the one chosen now: that root's exe folder
            // and the progress record are removed, so the new run starts clean.
            if (rtnTmpDir != "" && rtnTmpDir != this.txtTmpFilePath.Text)
            {
                common.writeLog(common.ErrorLevel.Level3, "進捗データ有り、一時保存フォルダが画面と異なる");

                String path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // The exe file name without extension; for example, "…\\tool.exe" gives "tool".
                string appName = path.Substring(path.LastIndexOf("\\") + 1);
                appName = appName.Substring(0, appName.LastIndexOf("."));

                string tempMapPath = rtnTmpDir + "\\" + appName + "\\";

                try
                {
                    if (System.IO.Directory.Exists(tempMapPath))
                    {
                        FileSystem.DeleteDirectory(
                            tempMapPath,
                            UIOption.OnlyErrorDialogs,
                            RecycleOption.DeletePermanently,
                            UICancelOption.DoNothing
                        );

                        common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイルの一時フォルダ\\exeフォルダ削除(" + tempMapPath + ")");
                    }

                    progFile.deleteState(common.Cid);
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                    AppInfo appinfo = AppInfo.GetInstance();
                    appinfo.Update(ex.StackTrace);
                    Api.ErrorInfo(common.Cid, appinfo.ToString());
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "再開確認 END");
        }

        /// <summary>
        /// 最新地図バージョンチェック
        /// </summary>
        /// <returns>is最新地図？</returns>
        private bool isLatestMapVersion()
        {
            // True stops the update, so a missing card counts as nothing to do.
            if (deviceState != _deviceState.Single)
            {
                // SDが1枚挿入状態でない場合
                return true;
            }

            // SDやXMLに値がなく、地図更新がない場合は拒否
            if (updateMapVersionYear == null || updateMapVersionYear == string.Empty)
            {
                // No target year means no update is delivered for this card.
                return true;
            }

            if (common.Is7G)
            {
                // A version rebuilt by restore is never treated as current, so the card can always
                // be overwritten.
                if (isRestoreVersion)
                {
                    common.writeLog(common.ErrorLevel.Level3, "RESTOREで取得したバージョンのため、上書き可能");
                    return false;
                }

                // 年度と年月で比較。
                int currYearAll;
                int updYearAll;
                int currMon;
                int updMon;
                int currYear;
                int updYear;

                Int32.TryParse(currentAllMapVersionYear, out currYearAll);
                Int32.TryParse(updateMapAllVersionYear, out updYearAll);
                Int32.TryParse(currentMapVersionMonth, out currMon);
                Int32.TryParse(updateMapVersionMonth, out updMon);
                Int32.TryParse(currentMapVersionYear, out currYear);
                Int32.TryParse(updateMapVersionYear, out updYear);

                // Parse failures give 0, so missing values compare as oldest.
                int currYM = currYear * 100 + currMon;
                int updYM = updYear * 100 + updMon;


                // 年が更新する年度より低い場合は更新可能
                if (currYearAll < updYearAll)
                {
                    // Older all-data year: always update.
                    common.writeLog(common.ErrorLevel.Level3, "SDが旧年度のため、更新可能");
                    return false;
                }
                else if (currYearAll == updYearAll)
                {
                    // Same all-data year but corrupt: update without asking.
                    if (common.IsCorruptedCurrentMap)
                    {
                        // 地図破損の場合は問答無用で更新
                        return false;
                    }

                    // 年度の年月が以前の年月の場合は更新する。
                    if (currYM < updYM)
                    {
                        // Same all-data year, but the card's year-month is older.
                        return false;
                    }

                    // 差分のみ更新可能な場合は、全データ更新か差分のみ更新かを選択する。
                    if (common.ShouldUpdateOnlyDiff)
                    {
                        // Up to date with new diffs available: Yes is a full update, Retry is diff
                        // only, anything else cancels.
                        dlg2Buttons dlg2 = new dlg2Buttons(messages.getMsg("W001_2"), "再更新(全て)", "中断", "差分のみダウンロード", "020");
                        DialogResult diffRes = dlg2.ShowDialog();
                        dlg2.Close();
                        if (diffRes == DialogResult.Yes)
                        {
                            // 全データ更新
                            latestDiffMapVer = updateMapVersion;
                            // Full update chosen: the diff chain restarts from the target version.
                            return false;
                        }
                        else if (diffRes == DialogResult.Retry)
                        {
                            // 差分のみ更新
                            common.SelectedUpdateOnlyDiff = true;
                            // Diff only: getMapSize and ckFreeSpace then leave out the full map
                            // and the backup.
                            return false;
                        }
                        else
                        {
                            //中断・メッセージ無し
                            return true;
                        }
                    }

                    string strRep = messages.getMsg("W001");
                    // A card ahead of delivery gets the W001_3 wording instead of W001.
                    if (common.isMapBackWard)
                    {
                        strRep = messages.getMsg("W001_3");
                    }
                    dlg2Buttons dlg2Late = new dlg2Buttons(strRep, "再更新", "中断", "020");
                    DialogResult rtnRes = dlg2Late.ShowDialog();
                    dlg2Late.Close();

                    if (rtnRes == DialogResult.Yes)
                    {
                        // Re-updating an up-to-date card forces a full update from the target
                        // version.
                        latestDiffMapVer = updateMapVersion;
                        common.isAllUpdate = true;
                        // 更新続行
                        return false;
                    }
                    else
                    {
                        //中断処理
                        return true;
                    }
                }
                else
                {
                    // 年度が最新より進んでる場合は、常時メッセージ表示
                    string strRep = messages.getMsg("I008");
                    // A card whose all-data year is newer than delivery cannot be updated; I008 is
                    // shown.
                    dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                    dlg1.ShowDialog();
                    dlg1.Close();
                    return true;
                }
            }
            else
            {
                // Non-7G, same year: corrupt cards update silently; otherwise the user confirms.
                if (currentMapVersionYear == updateMapVersionYear)
                {
                    // 破損している場合は、ダイアログを出さないで、そのまま最新向けを実行する。
                    if (common.IsCorruptedCurrentMap)
                    {
                        return false;
                    }
                    string strRep = messages.getMsg("W001");
                    if (common.isMapBackWard)
                    {
                        strRep = messages.getMsg("W001_3");
                    }
                    dlg2Buttons dlg2 = new dlg2Buttons(strRep, "再更新", "中断", "020");
                    DialogResult rtnRes = dlg2.ShowDialog();
                    dlg2.Close();

                    if (rtnRes == DialogResult.Yes)
                    {
                        return false;
                    }
                    else
                    {
                        //中断処理
                        return true;
                    }
                }
                else
                {
                    //更新対象が新しい場合は更新する。
                    if (Int32.Parse(currentMapVersionYear) < Int32.Parse(updateMapVersionYear))
                    {
                        // Newer target year: update without asking.
                        return false;
                    }
                    else
                    {
                        // ここに到達することは考えにくいため、エラー扱い
                        string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                        // The target year is older than the card's: reported as E999 and stopped.
                        dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");

                        AppInfo appinfo = AppInfo.GetInstance();
                        appinfo.Update();
                        Api.ErrorInfo(common.Cid, appinfo.ToString());

                        dlg1.ShowDialog();
                        dlg1.Close();

                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// 更新開始通知
        /// </summary>
        private bool updateStartNotify()
        {
            string mapShapeIdx = "";
            // Also looks up the map shape index sent with the start notice; any other result than
            // "0" stops here.
            string rtn = common.getCmuVersionName(selectedCmuDisp, out mapShapeIdx);

            if (rtn != "0")
            {
                // マップシェイプ取得NG = サーバエラーの場合
                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update();
                Api.ErrorInfo(common.Cid, appinfo.ToString());

                return false;
            }

            //7G向けはハッシュ化したCIDを使用
            string cidHash = null;
            if (common.Is7G)
            {
                // 7G sends the hashed CID, other builds the plain CID.
                cidHash = common.CidHash;
            }
            else
            {
                cidHash = common.Cid;
            }

            // The server is told that an update from the current version is starting.
            rtn = Api.StartDataUpdate(cidHash, currentMapVersion, mapShapeIdx);
            if (rtn != "0")
            {
                common.serverErrorProc(rtn, "007", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 更新情報保存
        /// </summary>
        /// <returns></returns>
        private bool saveUpdateData()
        {
            common.writeLog(common.ErrorLevel.Level3, "更新に必要データの保存");
            try
            {
                string tempPath = getTempCidDir(txtTmpFilePath.Text);

                if (!System.IO.Directory.Exists(tempPath))
                {
                    common.writeLog(common.ErrorLevel.Level3, "一時フォルダ(CIDフォルダ)作成:" + tempPath);
                    // Creates <root>\<exe>\<CidHash> if needed, since the file is written inside
                    // it.
                    System.IO.Directory.CreateDirectory(tempPath);
                }
                // Overwrites any earlier file, in UTF-8, the encoding getUpdateData reads.
                using (StreamWriter sw = new StreamWriter(getTempCidDir(txtTmpFilePath.Text)
                    + "\\" + "updateInfo.csv", false, Encoding.UTF8))
                {
                    // The first six fields are shared by all builds; getUpdateData reads them by
                    // position.
                    sw.Write(selectedCmuDisp + ","
                        + currentMapVersion + ","
                        + updateMapVersion + ","
                        + updateMapVersionYear + ","
                        + currentMapVersionYear + ","
                        + updateMapInfo);
                    if (common.Is7G)
                    {
                        sw.Write("," + this.updateMapVersionMonth + "," + this.currentMapVersionMonth);
                        sw.Write("," + this.updateMapAllVersion);
                        sw.Write("," + this.updateMapAllVersionYear);
                        sw.Write("," + this.updateDiffMapVer);
                        sw.Write("," + this.latestDiffMapVer);
                        // Booleans are written as "True" or "False", which Boolean.TryParse reads
                        // back.
                        sw.Write("," + common.SelectedUpdateOnlyDiff.ToString());
                        sw.Write("," + common.isAllUpdate.ToString());
                        sw.Write("," + isExtendLimit.ToString());
                    }
                    sw.Flush();
                    sw.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                // Failures are reported to the server only; no dialog is shown.
                return false;
            }
        }


        #region calback
        /// <summary>
        /// 操作手順クリック
        /// </summary>
        private void lnkManual_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            common.writeLog(common.ErrorLevel.Level3, "操作手順クリック");
            // Marks the link visited, then opens the fixed help page through common.openBrowser.
            lnkManual.LinkVisited = true;
            common.openBrowser("https://www.carmaker.example/navigation/map_update/instruction/");
        }

        /// <summary>
        /// 仕様許諾クリック
        /// </summary>
        private void lnkLicense_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            common.writeLog(common.ErrorLevel.Level3, "仕様許諾クリック");
            // Same pattern for the license page.
            lnkLicense.LinkVisited = true;
            common.openBrowser("https://www.carmaker.example/navigation/map_update/download/");
        }

        /// <summary>
        /// 終了クリック
        /// </summary>
        private void btnEnd_Click(object sender, EventArgs e)
        {
            // The flag is set before anything else, so other code can see the exit is deliberate.
            common.flagAppExit = true;
            try
            {
                // The map info XML is deleted so the next start fetches a fresh one; a failure is
                // only logged.
                if (System.IO.File.Exists(common.FILE_PATH_MAP_INFO))
                {

                    //再度開いた時に地図更新を正常起動して、削除後に更新をする。
                    System.IO.File.Delete(common.FILE_PATH_MAP_INFO);
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "終了処理：地図更新情報XML削除失敗");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            }
            common.writeLog(common.ErrorLevel.Level3, "終了ボタンクリック");
            // Ends the whole application, not just this form.
            System.Windows.Forms.Application.Exit();
        }

        #endregion
        #endregion

        #region SD情報取得

        /// <summary>
        /// VIN取得
        /// </summary>
        /// <returns>vin取得状態(int)</returns>
        private bool getSDVinInfo(ref int pVin)
        {
            common.writeLog(common.ErrorLevel.Level3, "SD-vin情報取得");

            bool existsVin = false;
            string mapVersion = string.Empty;
            // Reads the card again; getSDInfo also resets the current version fields of this form
            // when AllData.KWI is absent.
            bool rtnRes = getSDInfo(ref mapVersion, ref existsVin);

            // Status sent to the server: 1 when a VIN exists, 2 when LCINFO.KWI is missing, 0 when
            // the file exists but holds no VIN.
            if (existsVin)
            {
                // VINはある場合
                pVin = 1;
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "Vin確認");
                byte[] bufVin = new byte[4096];
                string filePath = common.SdDrive + @"LCINFO.KWI";

                // LCINFO.KWIファイルなし
                if (!System.IO.File.Exists(filePath))
                {
                    pVin = 2;
                    common.writeLog(common.ErrorLevel.Level3, "Vin無し(LCINFO.KWIファイル無し)");
                }
                else
                {
                    pVin = 0;
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "pVin[" + pVin + "] result[" + rtnRes + "]");
            common.writeLog(common.ErrorLevel.Level3, "SD-vin情報取得");
            return rtnRes;
        }

        /// <summary>
        /// SD情報取得
        /// </summary>
        private bool getSDInfo(ref string pMapVersion, ref bool pExistsVin)
        {
            common.writeLog(common.ErrorLevel.Level3, "SD情報取得");

            string filePath;
            byte[] bufVin;

            try
            {
                // SDカードドライブがない場合はスキップする
                if (!Directory.Exists(common.SdDrive))
                {
                    return false;
                }

                common.writeLog(common.ErrorLevel.Level3, "地図バージョン取得");

                filePath = common.SdDrive + "AllData.KWI";
                if (System.IO.File.Exists(filePath))
                {
                    common.writeLog(common.ErrorLevel.Level3, "AllData.KWIファイル有り");
                    // Reads at most 1024 bytes and takes the ASCII text from offset 424 up to the
                    // first NUL. A short file leaves zeros in the buffer, so a NUL is found; a
                    // missing NUL makes Substring throw, which the catch shows as E999.
                    byte[] bufData = new byte[1024];
                    using (System.IO.FileStream isMap = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        isMap.Read(bufData, 0, bufData.Length);
                        isMap.Close();
                    }
                    pMapVersion = System.Text.Encoding.ASCII.GetString(bufData);
                    pMapVersion = pMapVersion.Substring(424);
                    pMapVersion = pMapVersion.Substring(0, pMapVersion.IndexOf('\0'));
                }
                else
                {
                    // OEM向けはNOW_DATAから取得する。
                    if (!common.Is7G)
                    {
                        pMapVersion = "";
                    }

                    // These fields of this form are cleared directly, not only the ref argument,
                    // so any caller of getSDInfo resets them.
                    currentMapVersionYear = String.Empty;
                    currentMapVersionMonth = String.Empty;
                    currentMapVersion = String.Empty;

                    // The second comma field of NOW_DATA is the version; for example, "a,b,c"
                    // gives "b". Fewer fields throw inside the inner try, which gives "".
                    filePath = common.SdDrive + @"MAP\NOW_DATA";
                    if (System.IO.File.Exists(filePath))
                    {
                        try
                        {
                            // ファイルを読み込みモードで開く（ロックをREADのみにするため）
                            using (FileStream fs = new FileStream(
                                filePath,
                                FileMode.Open,
                                FileAccess.Read,
                                FileShare.Read))
                            using (StreamReader sr = new StreamReader(fs))
                            {
                                string nowData = sr.ReadToEnd();
                                // カンマ区切りの2番目の項目を地図バージョンとする。
                                pMapVersion = nowData.Split(',')[1];
                            }
                        }
                        catch (Exception e)
                        {
                            pMapVersion = "";
                        }
                    }
                    else
                    {
                        pMapVersion = String.Empty;
                    }

                    filePath = common.SdDrive + @"MAP\VERLIST.TXT";
                    string fileContent = String.Empty;
                    if (System.IO.File.Exists(filePath))
                    {
                        using (FileStream fs = new FileStream(
                                filePath,
                                FileMode.Open,
                                FileAccess.Read,
                                FileShare.Read))
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            // The whole VERLIST.TXT text, untrimmed, is compared later with
                            // MAP_VERSION_ALL, so any extra whitespace stops a match.
                            fileContent = sr.ReadToEnd();

                        }
                    }
                    else
                    {
                        fileContent = String.Empty;
                        currentAllMapVersionYear = String.Empty;
                    }

                    // OEM向けは「地図バージョン@VERLIST.TXT」
                    if (common.Is7G)
                    {
                        // Example: "X" and "Y" give "X@Y"; two missing parts give "@", which split
                        // gives two empty parts.
                        pMapVersion = pMapVersion + "@" + fileContent;
                    }

                    // 差分用ジップファイル(13桁)有無
                    string mapDir = System.IO.Path.Combine(common.SdDrive, @"MAP\");
                    var diffZipFile = new string[] { };
                    try
                    {
                        // Only top-level MAP\MMM*_diff.zip files count, and listing errors leave
                        // the list empty.
                        diffZipFile = System.IO.Directory.GetFiles(mapDir, "MMM*_diff.zip", System.IO.SearchOption.TopDirectoryOnly);
                    }
                    catch (Exception e)
                    {
                        // 何もしない
                    }

                    currentDiffZip = new string[] { };
                    if (diffZipFile.Length > 0)
                    {
                        // ファイル名でソート
                        Array.Sort(diffZipFile);

                        // Path除去
                        diffZipFile = System.Array.ConvertAll(diffZipFile, (str) => System.IO.Path.GetFileName(str));
                        // Names only, matching the name attributes in the XML.
                        currentDiffZip = diffZipFile;
                    }

                }

                // 当たった情報を保存しておく。
                common.DriveMapVersion[common.SdDrive] = pMapVersion;

                common.writeLog(common.ErrorLevel.Level3, "Vin確認");
                // VIN presence is taken from LCINFO.KWI at the card root.
                filePath = common.SdDrive + @"LCINFO.KWI";

                if (!System.IO.File.Exists(filePath))
                {
                    // LCINFO.KWIファイルなし
                    pExistsVin = false;
                    common.writeLog(common.ErrorLevel.Level3, "Vin無し(LCINFO.KWIファイル無し)");
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3, "LCINFO.KWIからcode取得");
                    using (System.IO.FileStream isMap = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        // The whole file is read and handed to NavCG; a result of 0 means the VIN
                        // is still the initial value.
                        bufVin = new byte[isMap.Length];
                        isMap.Read(bufVin, 0, (int)isMap.Length);
                        isMap.Close();
                    }

                    // LCINFO.KWIファイルあり
                    // FSからVIN初期値をリードして存在するかチェック
                    if (NavCG.fs_nav_SDCpyGrdInitChk(bufVin) == 0)
                    {
                        // Vin無し
                        common.writeLog(common.ErrorLevel.Level3, "Vin無し(初期値)");
                        pExistsVin = false;
                    }
                    else
                    {
                        // Vin有り
                        common.writeLog(common.ErrorLevel.Level3, "Vin有り(初期値でない)");
                        pExistsVin = true;
                    }
                }
                // True even when no VIN or version was found; only a missing drive or an exception
                // gives false.
                return true;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SD情報取得 END");
            }
        }

        /// <summary>
        /// 年度内の最新地図情報取得
        /// </summary>
        /// <param name="pYearNode"></param>
        /// <returns></returns>
        public XmlNode getLatestMapNode(XmlNode pYearNode)
        {
            common.writeLog(common.ErrorLevel.Level3, "年度内最新MAPノード取得");

            try
            {
                // 年度配下にあるＭＡＰを全て取得
                XmlNodeList mapNodeList = pYearNode.SelectNodes("MAP");

                // With no MAP children, the next line reads index 0 as null and throws, and the
                // catch rethrows to the caller.
                if (mapNodeList.Count == 1) return mapNodeList[0]; // 返却する物が１つしかないのでリターン

                int retIndex = 0;

                // リストの数だけループ
                string maxMagVersion = mapNodeList[0].SelectSingleNode("MAP_VERSION").InnerText;
                for (int i = 1; i < mapNodeList.Count; i++)
                {
                    // 地図バージョンを比較する
                    string chkMapVersion = mapNodeList[i].SelectSingleNode("MAP_VERSION").InnerText;
                    // Plain string comparison, so versions must sort as text; of "2024A" and
                    // "2024B", "2024B" wins.
                    if (chkMapVersion.CompareTo(maxMagVersion) > 0)
                    {
                        // 現在の最大の地図バージョンより大きければ、その地図バージョンとINDEXを保存
                        maxMagVersion = chkMapVersion;
                        retIndex = i;
                    }
                }

                return mapNodeList[retIndex];
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                // Rethrown so that each caller's own catch shows the error.
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "年度内最新MAPノード取得 END");
            }
        }

        /// <summary>
        /// 年度内の最新地図情報取得(7G向け)
        /// </summary>
        /// <param name="pYearNode"></param>
        /// <returns></returns>
        public XmlNode getLatestMapNode7G(XmlNode pYearNode)
        {
            common.writeLog(common.ErrorLevel.Level3, "7G年度内最新MAPノード取得");

            try
            {
                // 年度配下にあるＭＯＮＴＨを全て取得

                XmlNode retMonth = null;
                // Stays 0 when there is only one MONTH, which the MAP search below uses.
                int maxIndex = 0;
                XmlNodeList monthNodeList = pYearNode.SelectNodes("MONTH");

                if (monthNodeList.Count == 1)
                {
                    retMonth = monthNodeList[0];
                }
                else
                {
                    // リストの数だけループ
                    // The MONTH with the highest numeric mm is chosen first, then its MAP with the
                    // highest numeric no.
                    int maxMonth = Int32.Parse(monthNodeList[0].Attributes["mm"].Value);
                    // Picks the largest mm as a number; ties keep the earlier node. Example:
                    // months 4, 10 and 7 pick 10.
                    for (int i = 1; i < monthNodeList.Count; i++)
                    {
                        int chkMonth = Int32.Parse(monthNodeList[i].Attributes["mm"].Value);
                        if (maxMonth < chkMonth)
                        {
                            maxMonth = chkMonth;
                            maxIndex = i;
                        }
                    }
                }


                // 配下にあるＭＡＰを全て取得
                XmlNodeList mapNodeList = monthNodeList[maxIndex].SelectNodes("MAP");
                if (mapNodeList.Count == 1) return mapNodeList[0]; // 返却する物が１つしかないのでリターン

                // Reused as the MAP index, and the largest no wins.
                maxIndex = 0;

                // リストの数だけループ
                int maxno = Int32.Parse(mapNodeList[0].Attributes["no"].Value);
                for (int i = 1; i < mapNodeList.Count; i++)
                {
                    int chkNo = Int32.Parse(mapNodeList[i].Attributes["no"].Value);
                    if (chkNo > maxno)
                    {
                        maxno = chkNo;
                        maxIndex = i;
                    }
                }

                return mapNodeList[maxIndex];
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G年度内最新MAPノード取得 END");
            }
        }

        /// <summary>
        /// 年度内(月を指定しない)の最新配信地図情報取得(7G向け)
        /// </summary>
        /// <param name="pYearNode"></param>
        /// <returns></returns>
        public XmlNode getLatestReleasedMapNode7G(XmlNode pYearNode, int currentRelease, int updateLimitDate)
        {
            common.writeLog(common.ErrorLevel.Level3, "7G年度内最新リリースMAPノード取得");

            XmlNode retMonth = null;

            try
            {


                // 年度配下にあるＭＡＰを全て取得
                XmlNodeList mapNodeList = pYearNode.SelectNodes("MONTH/MAP/MAP_RELEASE_DATE/..");

                // The XPath selects MAP nodes that have a MAP_RELEASE_DATE child; a MAP without
                // that child is never a candidate.
                if (mapNodeList.Count == 1) //返却する物が１つしかない場合には返却。
                {
                    string mapReleaseDate = mapNodeList[0].SelectSingleNode("MAP_RELEASE_DATE").InnerText;
                    int mapReleaseDateInt = Int32.Parse(mapReleaseDate);
                    // Release dates are yyyymmdd; dividing by 100 gives yyyymm. For example,
                    // 20250415 gives 202504, which is compared with the consider year-month.
                    int mapReleaseDateYM = mapReleaseDateInt / 100;
                    // みなし年月より後のリリースは一覧から省く。
                    if (currentRelease < mapReleaseDateYM)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "みなし年月以降の設定のため取得しない。みなし[" + currentRelease.ToString() + "]、リリース[" + mapReleaseDate + "]");
                    }
                    // ダウンロード期限と、リリース日が期限内に収まっているか。
                    else if (updateLimitDate < mapReleaseDateInt)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "地図更新期限以降の設定のため取得しない。期限[" + updateLimitDate.ToString() + "]、リリース[" + mapReleaseDate + "]");
                    }
                    else
                    {
                        retMonth = mapNodeList[0];
                    }
                }
                else
                {
                    // Each qualifying node replaces the previous one, so the last qualifying MAP
                    // in document order is returned.
                    for (int i = 0; i < mapNodeList.Count; i++)
                    {
                        string mapReleaseDate = mapNodeList[i].SelectSingleNode("MAP_RELEASE_DATE").InnerText;
                        int mapReleaseDateInt = Int32.Parse(mapReleaseDate);
                        int mapReleaseDateYM = mapReleaseDateInt / 100;
                        // みなし年月より後のリリースは一覧から省く。
                        if (currentRelease < mapReleaseDateYM)
                        {
                            common.writeLog(common.ErrorLevel.Level3, "みなし年月以降の設定のため取得しない。みなし["
                                + currentRelease.ToString() + "]、リリース[" + mapReleaseDate + "]");
                            continue;
                        }
                        // ダウンロード期限と、リリース日が期限内に収まっているか。
                        if (updateLimitDate < mapReleaseDateInt)
                        {
                            common.writeLog(common.ErrorLevel.Level3, "地図更新期限以降の設定のため取得しない。期限["
                                + updateLimitDate.ToString() + "]、リリース[" + mapReleaseDate + "]");
                            continue;
                        }

                        // 抽出した中での最新設定。
                        retMonth = mapNodeList[i];
                    }
                }

                // 該当がなければnullを返す。
                return retMonth;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G年度内最新リリースMAPノード取得 END");
            }
        }

        /// <summary>
        /// 進捗用一時ディレクトリ取得
        /// </summary>
        /// <returns></returns>
        public string getTempCidDir(string pTempDir)
        {
            // The per-CID progress folder, <root>\<exe>\<CidHash>.
            return this.getTempAppDir(pTempDir) + @"\" + common.CidHash;
        }

        /// <summary>
        /// アプリ固有の一時ディレクトリ取得
        /// </summary>
        public string getTempAppDir(string pTempDir)
        {
            // The exe name comes from the running assembly, so renaming the executable changes
            // every temp path.
            String path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string appName = path.Substring(path.LastIndexOf(@"\") + 1);
            appName = appName.Substring(0, appName.LastIndexOf("."));
            common.writeLog(common.ErrorLevel.Level3, "tempCidDir:" + pTempDir + "\\" + appName);

            return pTempDir + @"\" + appName;
        }

        /// <summary>
        /// 空き容量チェック
        /// </summary>
        /// <returns></returns>
        private bool ckFreeSpace(string pTempDir, ref float pDownloadFileSize)
        {
            common.writeLog(common.ErrorLevel.Level3, "空き容量チェック");

            // With no single card the check passes; the caller's card check handles that case.
            if (deviceState != _deviceState.Single)
            {
                //SDが未挿入の場合は処理終了
                return true;
            }

            //ダウンロードファイルのサイズを取得
            long tmpLatestMapSize;
            long tmpCompressMapSize;
            if (!getMapSize(out tmpLatestMapSize, out tmpCompressMapSize))
            {
                return false;
            }
            // Bytes to GiB, rounded up to one decimal; for example, 5,000,000,000 bytes gives
            // 4.66, shown as 4.7.
            pDownloadFileSize = (float)ToRoundUp(tmpLatestMapSize / Math.Pow(2, 30), 1);


            //既存地図、差分探して差分だけダウンロード処理
            float rtnMapDifSize = 0;
            long mapDiffSize;
            // In diff-only mode getMapSize gives 0, so the download is the diff total alone;
            // otherwise the diffs are added.
            bool diffCheck = getUpdateDiffInfo(out mapDiffSize);
            if (diffCheck)
            {
                rtnMapDifSize = (float)(mapDiffSize / 1024d / 1024d / 1024d);

                if (common.SelectedUpdateOnlyDiff)
                {
                    //差分情報のみの地図更新可能な場合は、更新予定地図はいらない。
                    pDownloadFileSize = rtnMapDifSize;
                }
                else
                {
                    pDownloadFileSize = pDownloadFileSize + rtnMapDifSize;
                }
            }



            common.writeLog(common.ErrorLevel.Level3, "ダウンロード地図サイズ:" + pDownloadFileSize.ToString() + "(GB)");

            //バックアップ地図サイズ取得
            //該当フォルダのファイルサイズ取得
            DirectoryInfo dirInfo = new DirectoryInfo(common.SdDrive);
            // The size of the whole card counts as the backup that will be written to the temp
            // folder.
            long bakMapSaveDirSize = GetDirectorySize(dirInfo);
            float bakMapSizeByG = (float)ToRoundUp(bakMapSaveDirSize / Math.Pow(2, 30), 1);
            common.writeLog(common.ErrorLevel.Level3, "バックアップ地図サイズ:" + bakMapSizeByG.ToString() + "(GB)");

            // Diff-only runs take no backup.
            if (common.SelectedUpdateOnlyDiff)
            {
                //差分情報のみの地図更新可能な場合は、バックアップ分はいらない。
                bakMapSaveDirSize = 0;
                bakMapSizeByG = 0;
            }

            //掛率
            double mapSizeRate = mapUpdate.Properties.Settings.Default.MultipleRate;
            // Required space is new map plus compressed parts plus backup plus a 0.8 GiB margin;
            // for example, 4 + 2 + 8 GiB need 14.8 GiB before the subtraction below.
            common.writeLog(common.ErrorLevel.Level3, "掛け率:" + mapSizeRate.ToString());

            //必要容量 = 新地図 + 圧縮地図 + バックアップ + 余裕分
            long restSize = tmpLatestMapSize + tmpCompressMapSize + bakMapSaveDirSize + (long)(0.8 * Math.Pow(2, 30));

            //一時フォルダがあれば作成済み分を差し引く
            string tempCidDir = this.getTempCidDir(pTempDir);
            // Data already in <temp CID>\<target> (and its nested backup folder) was downloaded
            // before, so it is taken off the requirement.
            if (System.IO.Directory.Exists(tempCidDir + "\\" + updateMapVersion))
            {
                common.writeLog(common.ErrorLevel.Level3, "一時フォルダ有り)");

                //作成済みファイルの確認
                long mapSaveDirSize = GetDirectorySize(new DirectoryInfo(tempCidDir + "\\" + updateMapVersion));

                if (System.IO.Directory.Exists(tempCidDir + "\\" + updateMapVersion + "\\" + currentMapVersion))
                {
                    //ある場合はその分も計算
                    mapSaveDirSize += GetDirectorySize(new DirectoryInfo(tempCidDir + "\\" + updateMapVersion + "\\" + currentMapVersion));
                }

                float tempFileSize = (float)ToRoundUp(mapSaveDirSize / Math.Pow(2, 30), 1);
                common.writeLog(common.ErrorLevel.Level3, "一時ファイルサイズ:" + tempFileSize.ToString() + "(GB)");

                //引く
                restSize -= mapSaveDirSize;
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "一時フォルダ無し(新地図データ)");
            }

            float RestSizeByG = (float)ToRoundUp(restSize / Math.Pow(2, 30), 1);
            common.writeLog(common.ErrorLevel.Level3, "必要空き容量:" + RestSizeByG.ToString() + "(GB)");

            // 一時ファイル先ドライブ容量取得
            DriveInfo tmpDriveInfo = new DriveInfo(pTempDir);
            // Space on the drive of the chosen folder; DriveInfo takes the root from the path.
            long tmpFreeSpaceSize = tmpDriveInfo.AvailableFreeSpace;

            float tmpFreeSpaceSizeByG = (float)ToRoundUp(tmpFreeSpaceSize / Math.Pow(2, 30), 1);
            common.writeLog(common.ErrorLevel.Level3, "一時ファイル空き容量:" + tmpFreeSpaceSizeByG.ToString() + "(GB)");

            // 一時ファイル先ドライブ容量から算出
            if (tmpDriveInfo.AvailableFreeSpace < restSize)
            {
                // 空き容量不足

                string strRepInsert = ToRoundUp(restSize / Math.Pow(2, 30), 1).ToString();
                // E004 shows the requirement in GiB, rounded up.
                string strRep = messages.getMsg("E004").Replace("%1", strRepInsert);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// サイズ取得
        /// </summary>
        private bool getMapSize(out long pLatestMapSize, out long pCompressMapSize)
        {
            common.writeLog(common.ErrorLevel.Level3, "新地図サイズ･ダウンロード地図サイズ取得");
            pLatestMapSize = 0;
            pCompressMapSize = 0;
            try
            {
                // Diff-only runs leave both sizes at 0.
                if (common.SelectedUpdateOnlyDiff)
                {
                    //差分地図のみのダウンロードは、サイズを計上しないので戻す
                    return true;
                }

                XmlDocument xmldoc = common.MiXml;

                // The non-7G node is the CMU's YEAR element for the target year.
                string path = "CMU[@range='" + selectedCmuDisp + "']/YEAR[@yyyy='" + updateMapVersionYear + "']";

                //該当のノードのMap_Sizeを取り出す。
                XmlNode cmuNode = null;
                XmlNode latestmapNode = null;

                if (common.Is7G)
                {
                    //地図分割フラグをチェックするため、正しい地図を探す必要がある。
                    if (common.Is7GK)
                    {
                        latestmapNode = MapInfoXml.getMapNode7G(common.KMiXml, selectedCmuDisp, updateMapVersion);
                    }
                    else
                    {
                        latestmapNode = MapInfoXml.getMapNode7G(common.MiXml, selectedCmuDisp, updateMapVersion);
                    }
                }
                else
                {
                    //5Gは今後地図分割されることがないため、フラグ未設定。
                    cmuNode = xmldoc.DocumentElement.SelectSingleNode(path);
                    // The newest MAP in that year.
                    latestmapNode = this.getLatestMapNode(cmuNode);
                }

                // byteに変更
                pLatestMapSize = convertByte(latestmapNode.SelectSingleNode("MAP_SIZE").InnerText);

                // 7G世代はALL部のダウンロードファイル計上を行う。
                if (common.Is7G)
                {
                    // 7G adds the size of the all-data package to the monthly map.
                    XmlNode latestmapNodeAll;
                    if (common.Is7GK)
                    {
                        latestmapNodeAll = MapInfoXml.getALLMapNode7G(common.KMiXml, selectedCmuDisp, updateMapAllVersion);
                    }
                    else
                    {
                        latestmapNodeAll = MapInfoXml.getALLMapNode7G(common.MiXml, selectedCmuDisp, updateMapAllVersion);
                    }

                    pLatestMapSize += convertByte(latestmapNodeAll.SelectSingleNode("MAP_SIZE").InnerText);
                }

                //比較の結果、更新しない場合はここに来ない。
                common.writeLog(common.ErrorLevel.Level3, "新地図サイズ:" + pLatestMapSize.ToString());

                // 分割数取得
                int splitCount = int.Parse(latestmapNode.SelectSingleNode("MAP_FILE_SPLIT_COUNT").InnerText);
                common.writeLog(common.ErrorLevel.Level3, "地図分割数:" + splitCount.ToString());
                common.writeLog(common.ErrorLevel.Level3, "分割ファイルサイズ:" + (104857600).ToString());
                // Each compressed part counts as 100 MiB.
                pCompressMapSize = splitCount * 104857600L;
                common.writeLog(common.ErrorLevel.Level3, "圧縮地図サイズ:" + pCompressMapSize.ToString());

                return true;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "新地図サイズ･ダウンロード地図サイズ取得 END");
            }
        }

        /// <summary>
        /// 差分ダウンロード地図サイズ
        /// </summary>
        /// <param name="diffMapSize"></param>
        /// <returns></returns>
        private bool getUpdateDiffInfo(out long diffMapSize)
        {
            common.writeLog(common.ErrorLevel.Level3, "差分地図ダウンロード情報取得");
            // The common collections are rebuilt on every call, so the update screen sees only the
            // chain found here.
            diffMapSize = 0;
            // 差分地図情報ディクショナリ生成
            common.dicDiffZip = new Dictionary<string, mapUpdate.Util.DiffZip>();
            common.dicDiffFilename = new HashSet<string>();
            try
            {
                // Non-7G has no diffs, so true with size 0.
                if (!common.Is7G)
                {
                    // ５Ｇ世代はここでは戻る
                    return true;
                }

                // 差分ZIP名をリストに数珠つなぎにしてスタックしておく
                XmlDocument xmldoc = common.MiXml;

                // ループ格納
                XmlNodeList mapNodeDiffList = xmldoc.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU/MAP_D_DIFFS/MAP_D_DIFF");
                // Diff entries from all CMU elements go into one dictionary keyed by the start
                // version (the first 15 characters); a repeated start version throws and ends in
                // the catch.
                for (int fcnt = 0; fcnt < mapNodeDiffList.Count; fcnt++)
                {
                    DiffZip uDiff = new DiffZip();
                    uDiff.Name = mapNodeDiffList[fcnt].Attributes["name"].Value;
                    uDiff.Md5sum = mapNodeDiffList[fcnt].Attributes["md5sum"].Value;
                    uDiff.Path = mapNodeDiffList[fcnt].Attributes["path"].Value;
                    uDiff.Yyyy = mapNodeDiffList[fcnt].Attributes["yyyy"].Value;
                    uDiff.Mm = mapNodeDiffList[fcnt].Attributes["mm"].Value;
                    uDiff.Ver = mapNodeDiffList[fcnt].Attributes["ver"].Value;
                    uDiff.Size = long.Parse(mapNodeDiffList[fcnt].Attributes["size"].Value);

                    common.dicDiffZip.Add(uDiff.Name.Substring(0, 15), uDiff);
                }

                // シリアルに接続された更新予定地図をディクショナリから抽出
                string currentDiffVer = latestDiffMapVer;
                // A full update chains from the target version instead of the card's diff level.
                if (common.isAllUpdate)
                {
                    // 強制更新は最新地図バージョンで数珠つなぎにする
                    currentDiffVer = updateMapVersion;
                }
                while (true)
                {
                    DiffZip nextDiff;
                    if (!common.dicDiffZip.TryGetValue(currentDiffVer, out nextDiff))
                    {
                        // 取得不可は途中で切れていると異常
                        break;
                    }

                    // Each link adds its size and marks its zip for download. Example: A→B of 10
                    // bytes, then B→C of 20 bytes, with target C, gives true, 30 bytes and two
                    // names.
                    currentDiffVer = nextDiff.Ver;
                    nextDiff.isDownload = true; // ダウンロード対象
                    common.dicDiffFilename.Add(nextDiff.Name);
                    diffMapSize += nextDiff.Size;
                    if (currentDiffVer == updateDiffMapVer)
                    {
                        return true;
                    }
                }
                // A broken chain unmarks everything and returns false; diffMapSize keeps the
                // partial sum, but callers use it only on true.
                common.dicDiffFilename.Clear();
                foreach (DiffZip find in common.dicDiffZip.Values)
                {
                    find.isDownload = false;
                }
                return false;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                string strRep = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);
                dlg1Buttons dlg1 = new dlg1Buttons(strRep, "017");
                dlg1.ShowDialog();
                dlg1.Close();

                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "差分地図ダウンロード情報取得 END");
            }
        }

        /// <summary>
        /// ボタン制御
        /// </summary>
        /// <param name="pIsSDInserted"></param>
        private void setItemVisible(bool pIsSDInserted)
        {
            // SDカードを認識しない場合
            this.btnSDReload.Visible = !pIsSDInserted;
            this.lblSDInsertMsg.Visible = !pIsSDInserted;
            this.lblCmuVersion.Visible = pIsSDInserted;
            this.lblUpdLimit.Visible = pIsSDInserted;
            this.lblUpdMapInfo.Visible = pIsSDInserted;
            this.lblCapMapVersion.Visible = pIsSDInserted;
            this.lblMapVersion.Visible = pIsSDInserted;
            this.lblCapUpdExists.Visible = pIsSDInserted;
            this.lblUpdExists.Visible = pIsSDInserted;
            this.lblCapMapVersionAft.Visible = pIsSDInserted;
            this.lblMapVersionAft.Visible = pIsSDInserted;

            // The update button stays enabled either way; btnUpdate_Click checks the card state
            // itself.
            this.btnUpdate.Enabled = true;
            if (pIsSDInserted == false)
            {
                // Hiding the card info also clears the 7GK confirmation.
                common.is7GKUpdate = false;
            }
        }

        /// <summary>
        /// フォルダのサイズを取得
        /// </summary>
        /// <returns></returns>
        private long GetDirectorySize(DirectoryInfo pDirInfo)
        {
            common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得");

            long ret = GetDirectorySize(pDirInfo, 0);

            common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得 END");

            return ret;
        }

        /// <summary>
        /// フォルダのサイズを取得
        /// </summary>
        /// <returns></returns>
        private long GetDirectorySize(DirectoryInfo pDirInfo, int pCnt)
        {
            long dirSize = 0;
            // A folder that no longer exists counts as 0 bytes.
            if (!System.IO.Directory.Exists(pDirInfo.FullName))
            {
                //対象フォルダが存在しない場合は実行しない
                return 0;
            }

            try
            {
                // Subfolders marked System or Temporary are skipped; a listing error is logged,
                // and the files of this folder are still counted below.
                System.IO.DirectoryInfo[] cArray = pDirInfo.GetDirectories();
                foreach (System.IO.DirectoryInfo cDir in cArray)
                {
                    if ((cDir.Attributes & FileAttributes.System) != FileAttributes.System
                        && (cDir.Attributes & FileAttributes.Temporary) != FileAttributes.Temporary)
                    {
                        dirSize += GetDirectorySize(cDir, pCnt + 1);
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level1, "システムファイルが存在：" + cDir.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得失敗(アクセス拒否フォルダをスキップ)");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            }

            try
            {
                // Files are summed separately, so an access error on subfolders does not lose
                // them.
                System.IO.FileInfo[] fArray = pDirInfo.GetFiles();
                foreach (System.IO.FileInfo fRec in fArray)
                {
                    if ((fRec.Attributes & FileAttributes.System) != FileAttributes.System
                        && (fRec.Attributes & FileAttributes.Temporary) != FileAttributes.Temporary)
                    {
                        dirSize += fRec.Length;
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level1, "システムファイルが存在：" + fRec.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得失敗(アクセス拒否ファイルをスキップ)");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            }
            return dirSize;
        }

        /// <summary>
        /// 指定された桁数で切り上げる
        /// </summary>
        /// <param name="value"></param>
        /// <param name="digits"></param>
        /// <returns></returns>
        private double ToRoundUp(double pValue, int pDigits)
        {
            //eg)ToRoundUp(894967296 / Math.Pow(2, 30), 1);
            //【引数】
            //value：切上対象の小数。
            //digits：小数点第何位で切上をするか、指定。
            double coef = Math.Pow(10, pDigits);
            // Rounds away from zero at pDigits places; for example, 4.61 gives 4.7 and -1.23 gives
            // -1.3.
            return pValue > 0 ? Math.Ceiling(pValue * coef) / coef : Math.Floor(pValue * coef) / coef;
        }

        /// <summary>
        /// byteに変更
        /// G、M、Kの単位を2の累乗で換算する。
        /// </summary>
        private long convertByte(string pValue)
        {
            long rByte = 0;
            // Upper-casing lets "g", "m" and "k" work.
            pValue = pValue.ToUpper();

            // Needs a number before the unit; G is tested before M and K. Example: "6.74G" gives
            // about 7.24e9 bytes, "1.5M" gives 1572864, and text with no unit gives 0.
            if (pValue.IndexOf("G") > 0)
            {
                float unitValue = float.Parse(pValue.Substring(0, pValue.IndexOf("G")));

                rByte = (long)(unitValue * (1 << 30));
                // Giga
            }
            else if (pValue.IndexOf("M") > 0)
            {
                float unitValue = float.Parse(pValue.Substring(0, pValue.IndexOf("M")));

                rByte = (long)(unitValue * (1 << 20));
                // 2^20　(1024の2乗)
            }
            else if (pValue.IndexOf("K") > 0)
            {
                float unitValue = float.Parse(pValue.Substring(0, pValue.IndexOf("K")));
                rByte = (long)(unitValue * (1 << 10));
                // Kilo
            }
            // 単位がない場合は0を返す。
            return rByte;
        }
        /// <summary>
        /// ウインドウスタイル設定
        /// </summary>
        /// <returns></returns>
        protected override CreateParams CreateParams
        {
            [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                //閉じるボタンを無効にする
                CreateParams cp = base.CreateParams;
                // Sets the 0x200 class-style bit, which the comment above ties to the disabled
                // close button.
                cp.ClassStyle = cp.ClassStyle | 0x200;

                return cp;
            }
        }

        /// <summary>
        /// 地図SD状態を再チェック
        /// </summary>
        private void btnSDReload_Click(object sender, EventArgs e)
        {
            //SD認識
            this.sdCK();

            // Sends a "SD認識不可" error report after every manual reload, whatever the new card state
            // is.
            AppInfo appinfo = AppInfo.GetInstance();
            appinfo.Update();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("SD認識不可。");
            sb.Append(AppInfo.Newline);
            appinfo.SetAddInfo(sb.ToString());
            Api.ErrorInfo(common.Cid, appinfo.ToString());

        }

        /// <summary>
        /// 地図バージョンのファイル一覧とサイズを取得
        /// </summary>
        /// <returns>ファイル名とサイズ一覧</returns>
        private Dictionary<string, List<long>> getDicMapFileInfo(string mapVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "CHECK_FILELIST_SIZE取得");

            Dictionary<string, List<long>> dic = new Dictionary<string, List<long>>();

            try
            {
                XmlDocument xmldoc = common.MiXml;
                string path = null;
                if (common.Is7G)
                {
                    // Selects the MAP whose MAP_VERSION text equals the version; the value is
                    // placed straight into the XPath.
                    path = "GEN[@model='7.0']/CMU/YEAR/MONTH/MAP/MAP_VERSION[text()='" + mapVersion + "']/..";
                }
                else
                {
                    path = "CMU/YEAR/MAP/MAP_VERSION[text()='" + mapVersion + "']/..";
                }

                XmlNode dNow = xmldoc.DocumentElement.SelectSingleNode(path);
                // The tag names come from tables indexed by common.TagIndex. No matching MAP
                // leaves dNow null and throws, which the catch rethrows.
                XmlNodeList nodeList = dNow.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);

                for (int i = 0; i < nodeList.Count; i++)
                {
                    string fileName = nodeList[i].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText;
                    // Sizes must fit a uint; each file's base size comes first in its list.
                    long baseSize = uint.Parse(nodeList[i].SelectSingleNode(common.TAG_SIZE[common.TagIndex]).InnerText);
                    common.writeLog(common.ErrorLevel.Level1, "Filename:" + fileName + "\tSIZE:" + baseSize);

                    List<long> sizeList = new List<long>();
                    sizeList.Add(baseSize);

                    // 代替サイズがあれば追加する
                    XmlNode hokaNode = nodeList[i].SelectSingleNode(common.TAG_ALTERNATE_SIZE[common.TagIndex]);
                    if (hokaNode != null)
                    {

                        // Alternate sizes are '@'-separated; entries that do not parse are
                        // skipped.
                        var fileSize = hokaNode.InnerText.Trim().Split('@');
                        foreach (string size in fileSize)
                        {
                            uint altSize;
                            bool chk = uint.TryParse(size, out altSize);
                            if (chk)
                            {
                                common.writeLog(common.ErrorLevel.Level3, "Filename:" + fileName + "\tALTERNATE_SIZE:" + altSize);
                                sizeList.Add(altSize);
                            }
                        }
                    }

                    // A file name listed twice makes Add throw.
                    dic.Add(fileName, sizeList);
                }
                return dic;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "CHECK_FILELIST_SIZE取得 END");
            }
        }

        /// <summary>
        /// 更新地図より現在地図ファイルを取得
        /// </summary>
        /// <returns>ファイル名とサイズ一覧</returns>
        private Dictionary<string, List<long>> getDicMapFileInfo7G(string[] mapVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "CHECK_FILELIST_SIZE取得");

            Dictionary<string, List<long>> dic = new Dictionary<string, List<long>>();

            try
            {
                XmlDocument xmldoc = common.MiXml;

                // The first pass takes files of the monthly MAP_VERSION entry, the second those of
                // the MAP_VERSION_ALL entry; both go into one dictionary, so a name in both
                // throws.
                for (int i = 0; i < 2; i++)
                {
                    string path = "GEN[@model='7.0']/CMU/YEAR/MONTH/MAP/MAP_VERSION[text()='" + mapVersion[0] + "']/..";

                    if (i == 1)
                    {
                        path = "GEN[@model='7.0']/CMU/YEAR/MAP/MAP_VERSION_ALL[text()='" + mapVersion[1] + "']/..";
                    }

                    XmlNode dNow = xmldoc.DocumentElement.SelectSingleNode(path);

                    XmlNodeList nodeList = dNow.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);

                    for (int j = 0; j < nodeList.Count; j++)
                    {
                        // ファイル名取得
                        string fileName = nodeList[j].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText;

                        // サイズ取得
                        long baseSize = uint.Parse(nodeList[j].SelectSingleNode(common.TAG_SIZE[common.TagIndex]).InnerText);
                        common.writeLog(common.ErrorLevel.Level1, "Filename:" + fileName + "\tSIZE:" + baseSize);

                        // 代替サイズがあれば追加する
                        List<long> sizeList = new List<long>();
                        sizeList.Add(baseSize);
                        XmlNode hokaNode = nodeList[j].SelectSingleNode(common.TAG_ALTERNATE_SIZE[common.TagIndex]);
                        if (hokaNode != null)
                        {
                            var fileSize = hokaNode.InnerText.Trim().Split('@');
                            foreach (string size in fileSize)
                            {
                                uint altSize;
                                bool chk = uint.TryParse(size, out altSize);
                                if (chk)
                                {
                                    common.writeLog(common.ErrorLevel.Level3, "Filename:" + fileName + "\tALTERNATE_SIZE:" + altSize);
                                    sizeList.Add(altSize);
                                }
                            }
                        }
                        dic.Add(fileName, sizeList);
                    }

                }
                return dic;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "CHECK_FILELIST_SIZE取得 END");
            }
        }

        /// <summary>
        /// SD内地図データの整合性チェック
        /// </summary>
        /// <param name="mapVersion"></param>
        /// <returns></returns>
        private bool chkMapData(string mapVersion)
        {
            common.writeLog(common.ErrorLevel.Level1, "地図データチェック");

            bool isGood = true;

            try
            {
                // SD直下のファイルを取得
                var files = Directory.GetFiles(common.SdDrive);
                // Only files at the card root, keyed by bare name.
                Dictionary<string, long> dic = new Dictionary<string, long>();
                foreach (string fil in files)
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(fil);

                    long fileSize = fileInfo.Length;
                    dic.Add(System.IO.Path.GetFileName(fil), fileSize);

                }

                //5G分Dictionatyの取得
                Dictionary<string, List<long>> dicMap = getDicMapFileInfo(mapVersion);

                foreach (KeyValuePair<string, List<long>> kvp in dicMap)
                {
                    // Every expected file must exist with one of its listed sizes; all mismatches
                    // are logged, not just the first.
                    if (dic.ContainsKey(kvp.Key))
                    {
                        if (!kvp.Value.Contains(dic[kvp.Key]))
                        {
                            isGood = false;
                            common.writeLog(common.ErrorLevel.Level3, "ファイル内容が期待と異なります：" + kvp.Key + "、サイズ:" + dic[kvp.Key]);
                        }
                    }
                    else
                    {
                        isGood = false;
                        common.writeLog(common.ErrorLevel.Level3, "ファイルがSDに存在しません：" + kvp.Key);
                    }
                }

                return isGood;

            }
            catch (Exception ex)
            {
                // Any error, including an unknown version, counts as a failed check.
                isGood = false;
                return isGood;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データチェック END");
            }

        }

        /// <summary>
        /// SD内VLF取得
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="vlf"></param>
        /// <param name="vlfHash"></param>
        private void getSDVlf(string filename, ref byte[] vlf, ref string vlfHash)
        {
            common.writeLog(common.ErrorLevel.Level3, "VLF取得(SD)");

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                // The whole file is read and its MD5 is written as 32 upper-case hex characters.
                using (FileStream vlfFs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    vlf = new byte[vlfFs.Length];
                    int vlfNum = vlfFs.Read(vlf, 0, vlf.Length);

                    // MD5取得。
                    MD5 md5 = MD5.Create();
                    byte[] bs = md5.ComputeHash(vlf);
                    foreach (byte b in bs)
                    {
                        sb.Append(b.ToString("X2"));
                    }
                    vlfHash = sb.ToString();
                    vlfFs.Close();
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "VLF取得時例外発生");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // On error, VLF is null and the hash is empty, so getDispInfo7G2 skips the
                // confirmation.
                vlf = null;
                vlfHash = String.Empty;
                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.Cid, appinfo.ToString());
            }
            common.writeLog(common.ErrorLevel.Level3, "VLF取得(SD) END");
        }


        /// <summary>
        /// SD内地図データの整合性チェック 7G向け
        /// </summary>
        /// <param name="mapVersion"></param>
        /// <returns></returns>
        private bool chkMapData7G(string[] mapVersion, bool isVlfConfirm)
        {
            common.writeLog(common.ErrorLevel.Level1, "7G地図データチェック");

            bool isGood = true;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Tests the currentMapVersion field of this form, not the mapVersion argument.
            string[] sdMapVer = currentMapVersion.Split('@');
            if (String.IsNullOrEmpty(sdMapVer[0]) || String.IsNullOrEmpty(sdMapVer[1]))
            {
                common.writeLog(common.ErrorLevel.Level3, "地図バージョン取得不可のため、データ破損扱い。[" + sdMapVer[0] + "]、[" + sdMapVer[1] + "]");
                return false;
            }

            // Without a confirmed VLF the card is corrupt.
            if (!isVlfConfirm)
            {
                common.writeLog(common.ErrorLevel.Level3, "VLF破損");
                return false;
            }

            try
            {
                // SD内の全ファイルを取得
                var files = Directory.GetFiles(common.SdDrive, "*.*", System.IO.SearchOption.AllDirectories);
                Dictionary<string, long> dic = new Dictionary<string, long>();
                foreach (string fil in files)
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(fil);
                    if (fileInfo.Attributes == System.IO.FileAttributes.System
                        || fileInfo.Attributes == System.IO.FileAttributes.Temporary)
                    {
                        // システムファイル、テンポラリファイルはスキップする
                        continue;
                    }

                    // Any unreadable file ends the check as corrupt.
                    if (!FileUtil.CanReadFile(fil))
                    {
                        // ファイルにアクセスできない場合は壊れてるとみなす。
                        isGood = false;
                        return isGood;
                    }
                    long fileSize = fileInfo.Length;
                    // キーを、SDからのパスにする。
                    string filePath = System.IO.Path.GetFullPath(fil).Replace(common.SdDrive, "").Replace(@"\", @"/");
                    dic.Add(filePath, fileSize);

                }

                //7G分Dictionatyの取得
                Dictionary<string, List<long>> dicMap = getDicMapFileInfo7G(mapVersion);

                foreach (KeyValuePair<string, List<long>> kvp in dicMap)
                {
                    // The first missing or wrongly sized file ends the check.
                    if (dic.ContainsKey(kvp.Key))
                    {
                        if (!kvp.Value.Contains(dic[kvp.Key]))
                        {
                            isGood = false;
                            break;
                        }
                    }
                    else
                    {
                        isGood = false;
                        break;
                    }
                }

                return isGood;

            }
            catch (Exception ex)
            {
                isGood = false;
                return isGood;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G地図データチェック END");
            }

        }
        /// <summary>
        /// 車両認証
        /// </summary>
        /// <returns>errCode</returns>
        private string postAuth(string json)
        {
            common.writeLog(common.ErrorLevel.Level3, "車両認証");

            AuthResponse authRes = null;
            string errCd = Api7g.PostAuth(json, ref authRes);

            // The token is kept only for an accepted code; later 7G calls send it.
            if (errCd == "0" || errCd == "E001-001")
            {
                common.Token = authRes.Token;
            }
            common.writeLog(common.ErrorLevel.Level3, "errCD:" + errCd);
            common.writeLog(common.ErrorLevel.Level3, "車両認証 END");
            return errCd;
        }

        /// <summary>
        /// セキュリティ情報確認
        /// </summary>
        /// <returns>errCode</returns>
        private string postConfirm(string token, string json)
        {
            common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認");

            // The result code is passed back unchanged; no dialog is shown here.
            string errCd = Api7g.PostConfirm(token, json);

            common.writeLog(common.ErrorLevel.Level3, "errCD:" + errCd);
            common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認 END");
            return errCd;
        }

        /// <summary>
        /// 車両情報確認
        /// </summary>
        /// <returns>errCode</returns>
        private string getInfo(string token, ref string serviceTerm, ref string updateTerm, ref string downloadTerm, out byte[] ozk, out bool isExtend)
        {
            common.writeLog(common.ErrorLevel.Level3, "車両情報確認");

            // Failures show a server error and send a report before the code is returned.
            string errCd = Api7g.GetInfo(token, ref serviceTerm, ref updateTerm, ref downloadTerm, out ozk, out isExtend);
            // サーバエラーの場合
            if (errCd != "0" && errCd != "E001-001")
            {
                common.serverErrorProc(errCd, "007", false);
                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update();
                Api.ErrorInfo(common.Cid, appinfo.ToString());
            }
            common.writeLog(common.ErrorLevel.Level3, "errCD:" + errCd);
            common.writeLog(common.ErrorLevel.Level3, "車両情報確認 END");
            return errCd;
        }

        /// <summary>
        /// 配信中地図バージョン情報(最新)取得
        /// </summary>
        /// <returns>errCode</returns>
        private string getDiffMapVer(string token, out string cid, out string mapVer)
        {
            common.writeLog(common.ErrorLevel.Level3, "配信中地図バージョン情報取得");

            string errCd = Api7g.GetDiffMapVerLatest(token, out cid, out mapVer);
            // A failed lookup is reported to the server without a dialog.
            if (errCd != "0" && errCd != "E001-001")
            {
                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update();
                Api.ErrorInfo(common.Cid, appinfo.ToString());
            }
            common.writeLog(common.ErrorLevel.Level3, "errCD:" + errCd);

            common.writeLog(common.ErrorLevel.Level3, "配信中地図バージョン情報取得 END");
            return "0";
        }
        /// <summary>
        /// 動作情報確認
        /// </summary>
        /// <param name="stage">ステージ</param>
        /// <param name="ConnectivityApiInfo">サーバ名</param>
        /// <param name="ConnectivityApiRunning">データ配信可能可否(1:可能/0:不可)</param>
        /// <param name="ResultDetail">結果詳細</param>
        /// <returns>errCode</returns>
        private string getServerStat(string stage, ref string ConnectivityApiInfo, ref string ConnectivityApiRunning, ref string ResultDetail)
        {
            common.writeLog(common.ErrorLevel.Level3, "動作情報確認");

            // Failures show a server error.
            string errCd = Api7g.GetServerStat(stage, ref ConnectivityApiInfo, ref ConnectivityApiRunning, ref ResultDetail);

            // サーバエラーの場合
            if (errCd != "0" && errCd != "E001-001")
            {
                common.serverErrorProc(errCd, "007", false);
            }
            common.writeLog(common.ErrorLevel.Level3, "errCD:" + errCd);
            common.writeLog(common.ErrorLevel.Level3, "動作情報確認 END");
            return errCd;
        }

        /// <summary>
        /// VLF取得
        /// </summary>
        private string getVlf(string token, string mapVersion, ref byte[] vlf, ref string vlfHash)
        {
            common.writeLog(common.ErrorLevel.Level3, "VLF取得");
            VlfResponse resDic = null;
            string errCd;
            // Restore mode: 7GK requests a fresh VLF through a restore call without VLF or
            // version; other 7G builds keep the VLF already stored by getDispInfo7G and return
            // "0".
            if (isRestore)
            {
                if (common.Is7GK)
                {
                    RestoreRequest req = new RestoreRequest(null, mapVersion, common.Cid, common.SENDER_TYPE);
                    string json = JsonConvert.SerializeObject(req, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    // NULLで不要な項目を飛ばす。
                    byte[] vlf2;
                    string vlfHash2;
                    string model;
                    string updateTerm;
                    string downloadTerm;
                    byte[] ozk;
                    string nowDate;
                    string mapVer;
                    bool isExtend;

                    errCd = Api7g.PostRestore(json, out vlf2, out vlfHash2, out model, out updateTerm, out downloadTerm, out ozk, out nowDate, out mapVer, out isExtend);
                    if (errCd == "0")
                    {
                        vlf = vlf2;
                        vlfHash = vlfHash2;
                    }
                    return errCd;
                }
                else
                {
                    return "0";
                }
            }
            else
            {
                // Normal mode fetches the VLF for the given version with the token.
                errCd = Api7g.GetVlf(token, mapVersion, ref resDic);
                if (errCd != "0" && errCd != "E001-001")
                {
                    common.serverErrorProc(errCd, "007", false);
                    AppInfo appinfo = AppInfo.GetInstance();
                    appinfo.Update();
                    Api.ErrorInfo(common.Cid, appinfo.ToString());
                }

                if (errCd == "0")
                {
                    // vlf and vlfHash change only on "0".
                    vlf = resDic.VlfByte();
                    vlfHash = resDic.Hash;
                }
                common.writeLog(common.ErrorLevel.Level3, "errCD:" + errCd);
                common.writeLog(common.ErrorLevel.Level3, "VLF取得 END");
                return errCd;
            }
        }
        /// <summary>
        /// 復旧用セキュリティ情報
        /// </summary>
        /// <param name="sdMapVer">SDに入っている現在地図バージョン</param>
        /// <param name="sdVlf">SDに入っているVLFファイルのバイト列</param>
        /// <param name="updateTerm">使用期限</param>
        /// <param name="downloadTerm">ダウンロード期限</param>
        /// <param name="vlf">復旧用VLFファイルのバイト列</param>
        /// <param name="ozk">OZKファイル</param>
        /// <param name="latestMapVersion">最新地図バージョン</param>
        /// <param name="isExtend">使用年数延長判定</param>
        /// <returns></returns>
        private string getRe(string sdMapVer, byte[] sdVlf, ref string updateTerm, ref string downloadTerm, out byte[] vlf, out byte[] ozk, out string latestMapVersion, out bool isExtend)
        {
            common.writeLog(common.ErrorLevel.Level3, "復旧用セキュリティ情報取得");

            string vlfHash;
            string model;
            string nowDate;
            char[] sep = new char[] { '-', 'T', ':', '.' };
            // 7GK restores are requested without a map version.
            if (common.Is7GK)
            {
                // 7GK向けは地図バージョンを送信しない。
                sdMapVer = null;
            }
            RestoreRequest req = new RestoreRequest(sdVlf, sdMapVer, common.Cid, common.SENDER_TYPE);
            // Null fields are left out of the JSON.
            string json = JsonConvert.SerializeObject(req, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // NULLで不要な項目を飛ばす。
            string errCd = Api7g.PostRestore(json, out vlf, out vlfHash, out model, out updateTerm, out downloadTerm, out ozk, out nowDate, out latestMapVersion, out isExtend);

            // After a failure, one retry without VLF, hash and version, so the server restores
            // from the CID alone.
            if (errCd != "0" && errCd != "E001-001")
            {
                // SD挿し直し、SD初期化されないとAPI::Restoreは回復不能。
                // vlfでエラーになる、21=初期不良,22=CID/holder不一致,23=CID加入期間未登録
                // 0以外が帰ってきて、デバイス情報があるなら、VLFを消してRestoreにVLFを取りに来てもらう。
                // 地図バージョンも消してリトライする。
                if (req.Vlf != null || req.Hash != null || req.MapVersion != null)
                {
                    req.Vlf = null;
                    req.Hash = null;
                    req.MapVersion = null;
                    json = JsonConvert.SerializeObject(req, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    errCd = Api7g.PostRestore(json, out vlf, out vlfHash, out model, out updateTerm, out downloadTerm, out ozk, out nowDate, out latestMapVersion, out isExtend);
                }
            }
            if (errCd != "0" && errCd != "E001-001")
            {
                AppInfo appinfo = AppInfo.GetInstance();
                appinfo.Update();
                Api.ErrorInfo(common.Cid, appinfo.ToString());
            }
            else
            {
                // The restored model becomes the target version.
                updateMapVersion = model;
                string[] mapVersions = currentMapVersion.Split('@');
                // A card missing either part takes the model as its version; for example, model
                // "M" gives "M@", and isRestoreVersion marks it as rebuilt.
                if (String.IsNullOrEmpty(mapVersions[0]) || String.IsNullOrEmpty(mapVersions[1]))
                {
                    isRestoreVersion = true;
                    currentMapVersion = model + "@";
                }
                // The drive cache is updated so getDispInfo7G2 splits the rebuilt value.
                common.DriveMapVersion[common.SdDrive] = currentMapVersion;
            }
            common.writeLog(common.ErrorLevel.Level3, "errCD:" + errCd);
            common.writeLog(common.ErrorLevel.Level3, "復旧用セキュリティ情報取得 END");
            return errCd;
        }
        #endregion
        #region Windows フォーム デザイナで生成されたコード
        /// <summary>
        /// 使用されているリソースに後処理を実行します。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer components only when disposing.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm007MapInfo));
            this.lblSDInsertMsg = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lblUpdMapInfo = new System.Windows.Forms.Label();
            this.lblCapMapVersion = new System.Windows.Forms.Label();
            this.lblCapUpdExists = new System.Windows.Forms.Label();
            this.lblCapMapVersionAft = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.txtTmpFilePath = new System.Windows.Forms.TextBox();
            this.btnFileRef = new System.Windows.Forms.Button();
            this.btnEnd = new System.Windows.Forms.Button();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.lnkManual = new System.Windows.Forms.LinkLabel();
            this.lnkLicense = new System.Windows.Forms.LinkLabel();
            this.lblCmuVersion = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.lblUpdLimit = new System.Windows.Forms.Label();
            this.lblMapVersion = new System.Windows.Forms.Label();
            this.lblUpdExists = new System.Windows.Forms.Label();
            this.lblMapVersionAft = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnSDReload = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblSDInsertMsg
            // 
            this.lblSDInsertMsg.AutoSize = true;
            this.lblSDInsertMsg.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold);
            this.lblSDInsertMsg.ForeColor = System.Drawing.Color.Red;
            this.lblSDInsertMsg.Location = new System.Drawing.Point(134, 7);
            this.lblSDInsertMsg.Name = "lblSDInsertMsg";
            this.lblSDInsertMsg.Size = new System.Drawing.Size(172, 12);
            this.lblSDInsertMsg.TabIndex = 1;
            this.lblSDInsertMsg.Text = "地図SDカードを挿入してください";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.label1.Location = new System.Drawing.Point(12, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(75, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "CMUバージョン";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.label2.Location = new System.Drawing.Point(12, 39);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(77, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "地図更新期限";
            // 
            // lblUpdMapInfo
            // 
            this.lblUpdMapInfo.BackColor = System.Drawing.Color.Transparent;
            this.lblUpdMapInfo.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblUpdMapInfo.Location = new System.Drawing.Point(16, 10);
            this.lblUpdMapInfo.Name = "lblUpdMapInfo";
            this.lblUpdMapInfo.Size = new System.Drawing.Size(371, 114);
            this.lblUpdMapInfo.TabIndex = 1;
            this.lblUpdMapInfo.Text = "2009年版　：　2009年10月　配信開始\r\n\r\n2010年版　：　2010年10月　配信開始\r\n\r\n2011年版　：　2011年10月　" +
                "配信開始\r\n\r\n2012年版　：　未配信";
            this.lblUpdMapInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblCapMapVersion
            // 
            this.lblCapMapVersion.AutoSize = true;
            this.lblCapMapVersion.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblCapMapVersion.Location = new System.Drawing.Point(16, 21);
            this.lblCapMapVersion.Name = "lblCapMapVersion";
            this.lblCapMapVersion.Size = new System.Drawing.Size(108, 12);
            this.lblCapMapVersion.TabIndex = 1;
            this.lblCapMapVersion.Text = "現在の地図バージョン";
            // 
            // lblCapUpdExists
            // 
            this.lblCapUpdExists.AutoSize = true;
            this.lblCapUpdExists.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblCapUpdExists.Location = new System.Drawing.Point(16, 47);
            this.lblCapUpdExists.Name = "lblCapUpdExists";
            this.lblCapUpdExists.Size = new System.Drawing.Size(87, 12);
            this.lblCapUpdExists.TabIndex = 1;
            this.lblCapUpdExists.Text = "更新地図の有無";
            // 
            // lblCapMapVersionAft
            // 
            this.lblCapMapVersionAft.AutoSize = true;
            this.lblCapMapVersionAft.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblCapMapVersionAft.Location = new System.Drawing.Point(16, 73);
            this.lblCapMapVersionAft.Name = "lblCapMapVersionAft";
            this.lblCapMapVersionAft.Size = new System.Drawing.Size(120, 12);
            this.lblCapMapVersionAft.TabIndex = 1;
            this.lblCapMapVersionAft.Text = "更新後の地図バージョン";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.label9.Location = new System.Drawing.Point(12, 320);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(99, 12);
            this.label9.TabIndex = 1;
            this.label9.Text = "一時ファイル保存先";
            // 
            // txtTmpFilePath
            // 
            this.txtTmpFilePath.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.txtTmpFilePath.Location = new System.Drawing.Point(32, 344);
            this.txtTmpFilePath.Name = "txtTmpFilePath";
            this.txtTmpFilePath.ReadOnly = true;
            this.txtTmpFilePath.Size = new System.Drawing.Size(319, 19);
            this.txtTmpFilePath.TabIndex = 2;
            this.txtTmpFilePath.TabStop = false;
            // 
            // btnFileRef
            // 
            this.btnFileRef.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.btnFileRef.Location = new System.Drawing.Point(357, 342);
            this.btnFileRef.Name = "btnFileRef";
            this.btnFileRef.Size = new System.Drawing.Size(67, 23);
            this.btnFileRef.TabIndex = 3;
            this.btnFileRef.Text = "参照";
            this.btnFileRef.UseVisualStyleBackColor = true;
            this.btnFileRef.Click += new System.EventHandler(this.btnFileRef_Click);
            // 
            // btnEnd
            // 
            this.btnEnd.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.btnEnd.Location = new System.Drawing.Point(169, 382);
            this.btnEnd.Name = "btnEnd";
            this.btnEnd.Size = new System.Drawing.Size(106, 45);
            this.btnEnd.TabIndex = 1;
            this.btnEnd.Text = "終了";
            this.btnEnd.UseVisualStyleBackColor = true;
            this.btnEnd.Click += new System.EventHandler(this.btnEnd_Click);
            // 
            // btnUpdate
            // 
            this.btnUpdate.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.btnUpdate.Location = new System.Drawing.Point(32, 382);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(106, 45);
            this.btnUpdate.TabIndex = 0;
            this.btnUpdate.Text = "更新実行";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // lnkManual
            // 
            this.lnkManual.AutoSize = true;
            this.lnkManual.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lnkManual.LinkArea = new System.Windows.Forms.LinkArea(0, 7);
            this.lnkManual.Location = new System.Drawing.Point(337, 386);
            this.lnkManual.Name = "lnkManual";
            this.lnkManual.Size = new System.Drawing.Size(87, 12);
            this.lnkManual.TabIndex = 4;
            this.lnkManual.TabStop = true;
            this.lnkManual.Text = "操作手順の表示";
            this.lnkManual.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkManual_LinkClicked);
            // 
            // lnkLicense
            // 
            this.lnkLicense.AutoSize = true;
            this.lnkLicense.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lnkLicense.LinkArea = new System.Windows.Forms.LinkArea(0, 7);
            this.lnkLicense.Location = new System.Drawing.Point(337, 409);
            this.lnkLicense.Name = "lnkLicense";
            this.lnkLicense.Size = new System.Drawing.Size(87, 12);
            this.lnkLicense.TabIndex = 5;
            this.lnkLicense.TabStop = true;
            this.lnkLicense.Text = "使用許諾の表示";
            this.lnkLicense.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLicense_LinkClicked);
            // 
            // lblCmuVersion
            // 
            this.lblCmuVersion.AutoSize = true;
            this.lblCmuVersion.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblCmuVersion.Location = new System.Drawing.Point(169, 21);
            this.lblCmuVersion.Name = "lblCmuVersion";
            this.lblCmuVersion.Size = new System.Drawing.Size(102, 12);
            this.lblCmuVersion.TabIndex = 1;
            this.lblCmuVersion.Text = "10.xx.xxx~11.xx.xxx";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("MS UI Gothic", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label4.Location = new System.Drawing.Point(104, -295);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(74, 21);
            this.label4.TabIndex = 1;
            this.label4.Text = "10.x.x.x";
            // 
            // lblUpdLimit
            // 
            this.lblUpdLimit.AutoSize = true;
            this.lblUpdLimit.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblUpdLimit.Location = new System.Drawing.Point(169, 39);
            this.lblUpdLimit.Name = "lblUpdLimit";
            this.lblUpdLimit.Size = new System.Drawing.Size(53, 12);
            this.lblUpdLimit.TabIndex = 1;
            this.lblUpdLimit.Text = "2000年度";
            // 
            // lblMapVersion
            // 
            this.lblMapVersion.AutoSize = true;
            this.lblMapVersion.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapVersion.Location = new System.Drawing.Point(155, 21);
            this.lblMapVersion.Name = "lblMapVersion";
            this.lblMapVersion.Size = new System.Drawing.Size(65, 12);
            this.lblMapVersion.TabIndex = 1;
            this.lblMapVersion.Text = "2010年度版";
            // 
            // lblUpdExists
            // 
            this.lblUpdExists.AutoSize = true;
            this.lblUpdExists.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblUpdExists.Location = new System.Drawing.Point(155, 47);
            this.lblUpdExists.Name = "lblUpdExists";
            this.lblUpdExists.Size = new System.Drawing.Size(25, 12);
            this.lblUpdExists.TabIndex = 1;
            this.lblUpdExists.Text = "有り";
            // 
            // lblMapVersionAft
            // 
            this.lblMapVersionAft.AutoSize = true;
            this.lblMapVersionAft.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapVersionAft.Location = new System.Drawing.Point(155, 74);
            this.lblMapVersionAft.Name = "lblMapVersionAft";
            this.lblMapVersionAft.Size = new System.Drawing.Size(65, 12);
            this.lblMapVersionAft.TabIndex = 1;
            this.lblMapVersionAft.Text = "2011年度版";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lblUpdMapInfo);
            this.groupBox1.Location = new System.Drawing.Point(14, 68);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(410, 124);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "更新地図情報";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.lblCapMapVersion);
            this.groupBox2.Controls.Add(this.lblMapVersion);
            this.groupBox2.Controls.Add(this.lblUpdExists);
            this.groupBox2.Controls.Add(this.lblMapVersionAft);
            this.groupBox2.Controls.Add(this.lblCapUpdExists);
            this.groupBox2.Controls.Add(this.lblCapMapVersionAft);
            this.groupBox2.Location = new System.Drawing.Point(14, 208);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(410, 102);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "地図データ情報";
            // 
            // btnSDReload
            // 
            this.btnSDReload.Location = new System.Drawing.Point(312, 2);
            this.btnSDReload.Name = "btnSDReload";
            this.btnSDReload.Size = new System.Drawing.Size(112, 23);
            this.btnSDReload.TabIndex = 8;
            this.btnSDReload.Text = "地図SD再認識";
            this.btnSDReload.UseVisualStyleBackColor = true;
            this.btnSDReload.Click += new System.EventHandler(this.btnSDReload_Click);
            // 
            // frm007MapInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(440, 435);
            this.Controls.Add(this.btnSDReload);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lnkLicense);
            this.Controls.Add(this.lnkManual);
            this.Controls.Add(this.btnEnd);
            this.Controls.Add(this.btnUpdate);
            this.Controls.Add(this.btnFileRef);
            this.Controls.Add(this.txtTmpFilePath);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.lblUpdLimit);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.lblCmuVersion);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblSDInsertMsg);
            this.Controls.Add(this.groupBox2);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frm007MapInfo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "地図更新ツール(v-.-.-)";
            this.Shown += new System.EventHandler(this.frm007MapInfo_Shown);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
