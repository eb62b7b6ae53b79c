/*
 * Runs a map SD-card update in four stages (backup, download with extraction, card write,
 * verification), each shown as a label, a progress bar and a "done/total" counter. The Shown
 * handler either starts from the beginning or, on a retry, resumes at extraction or at the card
 * write, depending on the stage stored in the progress file. mainProc runs threadUntilDownload
 * (backup, download, extract) on a background thread, then mainProcAfterDownload runs
 * threadAfterDownload (wipe card, copy, MD5 check, write update record). While each worker runs,
 * the UI thread pumps messages. The workers touch controls only through Invoke and signal the UI
 * through the canceled, threadStatus, flgRestoration and flgComplete fields. Each stage writes a
 * code ("0", "1-1", "1-2", "1-3", "2", "3") to the progress file so a later run can resume, and a
 * failed verification leads to the retry-or-restore dialog in confBackup.
 */
#region ライブラリ参照
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text;
using System.Drawing;
using System.Resources;
using System.ComponentModel;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using System.Security.Cryptography;
using mapUpdate.ErrorInfo;
using Newtonsoft.Json;
using mapUpdate.Util;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
#endregion

namespace mapUpdate
{
    public class frm010MapUpdate : Form
    {
        /// <summary>
        /// Matches a string that is exactly 32 hex digits with optional surrounding whitespace or
        /// line breaks, and captures the digits as "md5". getCheckSumValue uses it to filter
        /// alternate checksums: a 32-digit value followed by "\r\n" is kept, while a 31-digit value
        /// or one with extra text is dropped.
        /// </summary>
        private static Regex regexMd5sum = new Regex(@"^[\s\r\n]*(?<md5>[0-9a-fA-F]{32})[\s\r\n]*$", RegexOptions.IgnoreCase);
        #region 定数
        /// <summary>
        /// Result of verifyMapData. Success means every card file matched. Failed means a hash
        /// mismatch or a cancel, which leads to the restore or re-extract path. Error means an SD
        /// or exception error whose dialog has already been shown.
        /// </summary>
        public enum resultStatus
        {
            /// <summary>
            /// 成功
            /// </summary>
            Success = 0
            ,
            /// <summary>
            /// 失敗(リストア)
            /// </summary>
            Failed
            ,
            /// <summary>
            /// 失敗(エラー)
            /// </summary>
            Error
        }
        /// <summary>
        /// Stage label texts. The init*Progress methods prefix "&gt;" and switch to bold to mark
        /// the active stage, and the set*ProgressValue methods restore these texts when a bar
        /// reaches its maximum.
        /// </summary>
        private const string LBL_BACK_UP = "データバックアップ：";
        private const string LBL_DOWNLOAD = "データダウンロード：";
        private const string LBL_UPDATE = "地図データ更新：";
        private const string LBL_VERIFY = "地図データ検証：";
        /// <summary>
        /// Subfolder of the download folder that receives the 7-Zip output. Both worker threads
        /// rebuild extractDir from this name.
        /// </summary>
        private const string DIR_EXTRACT = "ext";
        #endregion

        #region メンバー
        /// <summary>
        /// Map-info screen that supplies the selected CMU, the update and current map versions, the
        /// temp-folder layout and the map nodes. It is shown again whenever this form closes.
        /// </summary>
        private frm007MapInfo frmPrev = null;
        /// <summary>
        /// Archive base name, "&lt;MAP_FILE_NAME&gt;.7z". The split parts are this name plus
        /// ".001", ".002" and so on. An empty value means getDlFileCommon failed and has already
        /// shown E999.
        /// </summary>
        private string dlNameCommon = "";
        /// <summary>
        /// True when resuming an interrupted update. init then disables cancelling, and the Shown
        /// handler chooses the resume point from the stored stage.
        /// </summary>
        private bool isRetry;
        /// <summary>
        /// When false, the cancel button only shows W004. It is cleared when the download finishes
        /// and on a retry, and set again when a retry resumes at extraction, because no card data
        /// has been written yet at that point.
        /// </summary>
        private bool cancelEnable = true;
        /// <summary>
        /// True while the cancel confirmation dialog is open. dataBackUp spins on it before
        /// reporting a failure, so that it reads canceled only after the user has answered and no
        /// error dialog appears over the confirmation.
        /// </summary>
        private bool flgCancelDlg = false;
        /// <summary>
        /// Set by the second thread when verification fails. mainProcAfterDownload consumes it and
        /// resets it before opening confBackup.
        /// </summary>
        private bool flgRestoration = false;
        /// <summary>
        /// Set only at the very end of a successful second thread, and triggers the completion
        /// dialog.
        /// </summary>
        private bool flgComplete = false;
        private bool flgShowDlg = true;
        /// <summary>
        /// Shared stop flag for the UI thread and the workers. It is set by a confirmed cancel or
        /// by any thread-1 step that fails. The copy, download and verify loops poll it, and
        /// mainProc skips the second thread when it is set.
        /// </summary>
        private bool canceled;
        /// <summary>
        /// FormClosing cancels every close while this is false, so each path that closes the form
        /// must set it first.
        /// </summary>
        private bool flgShowPrev = false;
        /// <summary>
        /// Static buffer that collects 7-Zip's stdout lines from OutputHandler. It is cleared
        /// before each extraction and logged afterwards.
        /// </summary>
        private static StringBuilder extractStdOut = new StringBuilder();

        /// <summary>
        /// Copy helper used for both backup and card writes. The constructor attaches
        /// copy_ProgressChanged to it, so a cancel can abort either kind of copy.
        /// </summary>
        private win32Api win32;
        /// <summary>
        /// Stage read at each mainProc start. threadUntilDownload uses it to skip the backup and
        /// download stages a previous run already finished.
        /// </summary>
        private common._progState interrupState;
        /// <summary>
        /// Bytes that extractDownloadData passes with common.sum to common.EncodeByte to build the
        /// archive password.
        /// </summary>
        private byte[] bData = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
                                , 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        /// <summary>
        /// downloadDir + "\ext". It is rebuilt by both threads, because the second thread may run
        /// in a process where the first never did.
        /// </summary>
        private string extractDir = "";
        /// <summary>
        /// Last stage code written to the progress file. showErrDlg appends it to "010" in the E999
        /// message.
        /// </summary>
        private string progressState = "";

        /// <summary>
        /// First worker thread. It is marked background so it cannot keep the process alive after
        /// the forms close.
        /// </summary>
        private Thread untilDownloadThread = null;
        /// <summary>
        /// Handshake between a waiting worker and the async callbacks. It is set to Continue before
        /// each download or 7-Zip start, and the callbacks set Completed, Stoped or Failed, which
        /// ends the wait loop.
        /// </summary>
        private win32Api.ResultStatus threadStatus;
        private Thread afterDownloadThread = null;

        /// <summary>
        /// Running 7-Zip process, kept in a field so the cancel dialog can kill it. It is set back
        /// to null after each run so a finished process is never targeted.
        /// </summary>
        private Process procExtract = null;
        #endregion

        private delegate void threadCompletedDelegate();

        /// <summary>
        /// Delegates used with Invoke so the worker threads can update controls and show dialogs on
        /// the UI thread.
        /// </summary>
        private delegate void setErrorDelegate(string pErrCD);
        private delegate void setProgressValueDelegate(int pValue);
        private delegate void initProgressValueDelegate(int pValue, int pMaxValue);
        /// <summary>
        /// Used only for 7GK: maps each file name, as written in the XML with '/', to its accepted
        /// uppercase MD5 values, primary value first. getDlFileCommon fills it from both the update
        /// node and the ALL node, and getCheckSumValue reads it.
        /// </summary>
        private Dictionary<string, List<string>> dicCheckSum = new Dictionary<string, List<string>>();
        /// <summary>
        /// Used only for 7GK: maps each archive part name to its MD5. It is filled by
        /// getDlFileCommon and read by getArcCheckSumValue.
        /// </summary>
        private Dictionary<string, string> dicArchiveCheckSum = new Dictionary<string, string>();
        /// <summary>
        /// Fixed sort ranks for CompareByMapFileName. These three file names sort first, in this
        /// order, and every other name ranks after them.
        /// </summary>
        private static Dictionary<string, int> dicMapName = new Dictionary<string, int>
        {
            {"VERSION.TXT", 1},
            {"STATION.KWI", 2},
            {"TGNAME.KWI", 3}
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>

        public frm010MapUpdate(frm007MapInfo pFrmPrev)
            : this(pFrmPrev, false)
        {
        }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public frm010MapUpdate(frm007MapInfo pFrmPrev, bool pIsRetry)
        {
            // Builds the designer controls before the border, title and handler settings below
            // touch them.
            InitializeComponent();
            common.writeLog(common.ErrorLevel.Level3, "画面010(地図更新画面)作成");
            // Fixed-size window without maximize or minimize buttons.
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Title shows the tool version and the screen number 010.
            this.Text = "地図更新ツール アドバンス(v" + common.CURRENT_VERSION + ") 010";

            frmPrev = pFrmPrev;
            isRetry = pIsRetry;
            win32 = new win32Api();
            // Every win32.CopyStart call reports progress here, which is how a cancel reaches an
            // ongoing copy.
            win32.ProgressChanged +=
                new win32Api.CopyProgressEventHandler(copy_ProgressChanged);
        }
        /// <summary>
        /// Resets all stage rows before the form first appears.
        /// </summary>
        private void frmMapUpdate_Load(object sender, EventArgs e)
        {
            init();
        }

        /// <summary>
        /// 地図更新画面表示後処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void frm010MapUpdate_Shown(object sender, EventArgs e)
        {
            // 処理開始時に親PIDを再度記録
            common.StoreProcCID();

            // 作業中ファイル情報取得
            if (common.ckMapInfoXml("010"))
            {
                // Only the returned stage is used here. The saved state string and folder are
                // discarded.
                string savedState = null;
                string saveDir = null;
                common._progState state = common.getProgState(ref savedState, ref saveDir);

                // Normal start runs everything from mainProc. On a retry, Extract and ExtractRe go
                // back through mainProc, where thread 1 skips backup and download, and every other
                // stage resumes directly at the card write.
                if (!isRetry)
                {
                    // 通常時 メイン処理開始
                    mainProc();
                }
                else    // 再実行時
                {
                    // データ解凍工程時
                    if (state == common._progState.Extract ||
                        state == common._progState.ExtractRe)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "解凍工程のため、中止可に変更");
                        // Extraction happens before any card data is written, so stopping is still
                        // allowed.
                        cancelEnable = true;
                        // 地図ファイル解凍処理以降再開
                        mainProc();
                    }
                    else
                    {
                        // 地図データ更新処理以降再開
                        mainProcAfterDownload();
                    }
                }
            }
            // Reached once the whole flow has returned, whether it succeeded, failed or was
            // cancelled, and also when ckMapInfoXml fails. flgShowPrev must be set before Close,
            // or FormClosing cancels the close.
            common.writeLog(common.ErrorLevel.Level3, "画面007へ遷移");
            flgShowPrev = true;
            Close();
            frmPrev.Show();
        }

        /// <summary>
        /// 各コントロール初期化処理
        /// </summary>
        private void init()
        {
            // Puts every row into its starting look. A retry then also forbids cancelling.
            initVisible();
            if (isRetry)
            {
                common.writeLog(common.ErrorLevel.Level3, "中止不可");
                cancelEnable = false;
            }
        }

        /// <summary>
        /// 地図更新メイン処理スレッド呼び出し
        /// </summary>
        private void mainProc()
        {
            // The stage is read again on every call, so a retry started from confBackup sees the
            // stage the failed run left behind.
            string savedState = "";
            string saveDir = "";
            interrupState = common.getProgState(ref savedState, ref saveDir);
            AppInfo info = AppInfo.GetInstance();
            info.UpdateDriveInfoPre();
            // A stored Update stage means a previous run stopped during the card write. There is
            // nothing to resume from there, so the retry-or-restore dialog opens directly.
            if (interrupState == common._progState.Update)
            {
                confBackup();
                return;
            }

            // The worker uses Invoke for every UI change. The loop below keeps the UI thread
            // pumping messages every 10 ms so those calls, cancel clicks and the 7-Zip Exited
            // event can run. A blocking Join here would deadlock on the first Invoke.
            untilDownloadThread =
                new Thread(new ThreadStart(threadUntilDownload));
            untilDownloadThread.IsBackground = true;
            untilDownloadThread.Start();
            while (untilDownloadThread.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // canceled is true after a user cancel and after any thread-1 failure, whose dialog
            // has already been shown. In both cases the card must not be touched, so the second
            // stage is skipped.
            if (canceled)
            {
                return;
            }
            // From here on data is written to the card, so the cancel button only explains that
            // stopping is no longer possible.
            common.writeLog(common.ErrorLevel.Level3, "中止不可");
            cancelEnable = false;
            mainProcAfterDownload();
        }

        /// <summary>
        /// 地図更新メイン処理スレッド呼び出し（ダウンロード以降処理）
        /// </summary>
        private void mainProcAfterDownload()
        {
            // Marks the download row done. This matters when a retry enters here directly and
            // thread 1 never filled its bar.
            lblDataDLComp.Visible = true;
            // Same pumping wait as in mainProc, because the second worker also updates the UI
            // through Invoke.
            afterDownloadThread =
                new Thread(new ThreadStart(threadAfterDownload));
            afterDownloadThread.IsBackground = true;
            afterDownloadThread.Start();
            while (afterDownloadThread.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(10);

            }
            // Verification failed with a clean extraction, so the user chooses between retrying
            // and restoring. confBackup may call back into this method, so the flag is cleared
            // first. When the extraction itself was bad, the worker clears this flag and records
            // stage 1-3 instead, so neither branch runs and the flow ends.
            if (flgRestoration)
            {
                flgRestoration = false;
                confBackup();
            }
            else if (flgComplete)
            {
                // Shown only after the update record was written and the temp data removed.
                showCompDlg();
            }
        }

        /// <summary>
        /// スレッド1（バックアップ～ダウンロード～解凍）
        /// </summary>
        private void threadUntilDownload()
        {
            common.writeLog(common.ErrorLevel.Level3, "スレッド1(～ダウンロード)スタート");
            // Cleared at thread start so a value left by an earlier pass, such as a retry chosen
            // in confBackup, does not stop this run.
            canceled = false;
            string downloadDir;

            // Backup is skipped once an earlier run has reached Download, Extract or ExtractRe,
            // because the backup was finished before those stages.
            if (interrupState != common._progState.Download
                && interrupState != common._progState.Extract
                && interrupState != common._progState.ExtractRe)
            {
                // データバックアップ
                int totalBackupNum = 0;
                string backupDir = "";
                // null means getBackupFiles has already shown E999. An empty list is valid, for
                // example for a diff-only update or a corrupted current map.
                List<string> backupFiles = getBackupFiles(ref totalBackupNum, ref backupDir);
                if (backupFiles == null)
                {
                    canceled = true;
                    return;
                }
                // The bar starts at the number already backed up. With 10 card files of which 3
                // are already in the backup folder, the list holds 7 and the bar starts at 3/10.
                // With an empty list and a total of 0 the row shows done.
                if (!updateBackupProgress(totalBackupNum - backupFiles.Count, totalBackupNum))
                {
                    canceled = true;
                    return;
                }
                if (dataBackUp(backupFiles, backupDir) != win32Api.ResultStatus.Completed)
                {
                    canceled = true;
                    return;
                }
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ処理をスキップ");
            }

            // Download is skipped only when resuming at extraction, because all parts were
            // downloaded before the stored stage moved past 1-1.
            if (interrupState != common._progState.Extract
                && interrupState != common._progState.ExtractRe)
            {
                // データダウンロード
                if (!mapDataDownloadStartNotify())
                {
                    canceled = true;
                    return;
                }
                int totalFileNum;
                dlNameCommon = getDlFileCommon(out totalFileNum, out downloadDir);
                if (dlNameCommon == "")
                {
                    canceled = true;
                    return;
                }
                // Lists only the parts not already present in the download folder.
                List<string> downloadFiles = getDownloadFiles(dlNameCommon, totalFileNum, downloadDir);
                if (downloadFiles == null)
                {
                    canceled = true;
                    return;
                }
                // 7G updates also fetch every diff zip flagged for download. In diff-only mode the
                // main parts are dropped and their count reset: 5 parts and 2 diffs give a total
                // of 7, diff-only gives 2.
                if (common.Is7G)
                {
                    int diffFileNum;
                    List<string> diffFiles = getDownloadDiffFiles(common.dicDiffZip, out diffFileNum);
                    if (common.SelectedUpdateOnlyDiff)
                    {
                        downloadFiles.Clear();
                        totalFileNum = 0;
                    }
                    downloadFiles.AddRange(diffFiles);
                    totalFileNum += diffFileNum;
                }
                // Arguments are the remaining count and the total. The bar max is total + 1, where
                // the extra step stands for extraction.
                if (!updateDownloadProgress(downloadFiles.Count, totalFileNum))
                {
                    canceled = true;
                    return;
                }
                if (dataDownload(downloadFiles, downloadDir) != win32Api.ResultStatus.Completed)
                {
                    canceled = true;
                    return;
                }
            }
            else
            {
                // 解凍工程から再開
                int totalFileNum;
                // Resuming at extraction: the name, folder and total are recomputed only to size
                // the bar. The diff list is rebuilt only for its count.
                dlNameCommon = getDlFileCommon(out totalFileNum, out downloadDir);
                if (dlNameCommon == "")
                {
                    canceled = true;
                    return;
                }
                if (common.Is7G)
                {
                    int diffFileNum;
                    getDownloadDiffFiles(common.dicDiffZip, out diffFileNum);
                    if (common.SelectedUpdateOnlyDiff)
                    {
                        totalFileNum = 0;
                    }
                    totalFileNum += diffFileNum;
                }
                // No files remain, so the bar opens at total/total + 1, with only the extraction
                // step left.
                if (!updateDownloadProgress(0, totalFileNum))
                {
                    canceled = true;
                    return;
                }
            }

            // データ解凍
            if (!updateDownloadProgress2(false))
            {
                canceled = true;
                return;
            }
            if (!mapDataExtractStartNotify())
            {
                canceled = true;
                return;
            }
            // Only the first part, name + ".001", is handed to 7-Zip, and the output goes to the
            // ext subfolder.
            extractDir = downloadDir + "\\" + DIR_EXTRACT;
            string extractFile = downloadDir + "\\" + dlNameCommon + ".001";
            if (!extractDownloadData(extractDir, extractFile))
            {
                canceled = true;
                return;
            }
            // The final step fills the bar to its maximum, which setDownloadProgressValue treats
            // as done.
            Invoke(new setProgressValueDelegate(setDownloadProgressValue),
                prgDataDL.Value + 1);
            common.writeLog(common.ErrorLevel.Level3, "スレッド1(～ダウンロード)終了");
        }

        /// <summary>
        /// スレッド2（地図データ更新～検証）
        /// </summary>
        private void threadAfterDownload()
        {
            // Runs on the second background thread. Every step that fails shows its own dialog and
            // returns, leaving flgComplete false.
            common.writeLog(common.ErrorLevel.Level3, "スレッド2(更新～)スタート");
            if (!mapDataUpdateStartNotify())
            {
                canceled = true;
                return;
            }

            int totalFileNum;
            string downloadDir;
            // Recomputed because thread 1 may not have run in this process. An empty name means
            // getDlFileCommon has already shown E999.
            dlNameCommon = getDlFileCommon(out totalFileNum, out downloadDir);
            if (dlNameCommon == "")
            {
                canceled = true;
                return;
            }
            // dlNameCommon always contains '.' because getDlFileCommon appends ".7z". For
            // "MAPX.7z" the extracted map folder is extractDir\MAPX.
            extractDir = downloadDir + "\\" + DIR_EXTRACT;
            string mapExtDir = extractDir + "\\"
                + dlNameCommon.Substring(0, dlNameCommon.IndexOf("."));

            // 更新対象ファイル取得
            List<string> updateFiles = getUpdateMapFiles(mapExtDir);
            // Diff-only updates copy no extracted map files, only the diff zips added next.
            if (common.SelectedUpdateOnlyDiff)
            {
                updateFiles.Clear();
            }
            // Every diff zip flagged for download is copied straight from the download folder
            // without extraction.
            foreach (var key in common.dicDiffZip.Keys)
            {
                if (common.dicDiffZip[key].isDownload)
                {
                    updateFiles.Add(Path.Combine(downloadDir, common.dicDiffZip[key].Name));
                }
            }

            // 地図データ更新
            if (!updateMapUpdProgress(updateFiles.Count))
            {
                return;
            }
            // A full update first clears the card (7G) or formats it. A diff-only update
            // overwrites files in place.
            if (!common.SelectedUpdateOnlyDiff)
            {
                if (!deleteSDData())
                {
                    return;
                }
            }
            List<string> destFiles;
            // destFiles is filled in the same order as updateFiles and lists the card paths that
            // verifyMapData checks.
            if (!updateMapData(updateFiles, out destFiles))
            {
                return;
            }

            // 地図データ検証
            if (!updateMapVerifyProgress(destFiles.Count))
            {
                return;
            }
            bool isExtDirty = false;
            // isExtDirty becomes true when the extracted copy of a mismatching file also fails its
            // checksum.
            resultStatus verifyResult = verifyMapData(destFiles, mapExtDir, ref isExtDirty);
            // A mismatch or a cancel normally leads to the restore dialog. When the extracted data
            // itself is bad, copying again cannot help, so stage 1-3 is recorded for re-extraction
            // and the flow ends without the dialog.
            if (verifyResult == resultStatus.Failed)
            {
                flgRestoration = true;
                if (isExtDirty)
                {
                    // 解凍データ不正のため再解凍
                    flgRestoration = false;
                    updateDownloadProgress2(isExtDirty);
                }
                return;
            }
            // The E008 or E999 dialog has already been shown by verifyMapData.
            if (verifyResult == resultStatus.Error)
            {
                return;
            }

            // 更新情報書き込み
            string writeResult = "";
            // Writes the update record: 7G full updates use writeCpyGrd7G, diff-only updates skip
            // the write and count as success, and other models use writeCpyGrd with the CID bytes
            // and the new version.
            if (common.Is7G)
            {
                if (!common.SelectedUpdateOnlyDiff)
                {
                    writeResult = common.writeCpyGrd7G();
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3, "差分更新のみのため 書込みスキップ");
                    writeResult = "0";
                }
            }
            else
            {
                writeResult = common.writeCpyGrd(common.CidBytes, frmPrev.getUpdateMapVersion());
            }
            // A non-"0" result is the error code to show. The card keeps the verified data, but
            // the flow stops before cleanup.
            if (writeResult != "0")
            {
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), writeResult);
                return;
            }
            // Records the new version for this drive.
            common.DriveMapVersion[common.SdDrive] = frmPrev.getUpdateMapVersion();
            // Fills the last verify step, so the bar reaches its maximum and shows done.
            Invoke(new setProgressValueDelegate(setVerifyProgressValue),
                prgMapVerify.Value + 1);

            // Result is ignored; a failure is only logged.
            callUserInfoUpdateNotify();
            // Removes the temp folder (downloads, extraction and backups) and this CID's progress
            // entry. Errors are only logged, not shown.
            deleteTempFileData(false);
            deleteProg(false);
            common.writeLog(common.ErrorLevel.Level3, "SD状態変更：書き換え前");
            common.SDState = common.eSdState.PreWrite;
            flgComplete = true;
            common.writeLog(common.ErrorLevel.Level3, "スレッド2(更新～)終了");
        }

        /// <summary>
        /// 画面項目の初期化処理
        /// </summary>
        private void initVisible()
        {
            // Backup starts out shown as done, so a skipped or empty backup needs no further
            // update. The other three rows stay hidden until their progress is initialised.
            common.writeLog(common.ErrorLevel.Level3, "項目初期化");
            lblDataBackup.Text = LBL_BACK_UP;
            lblDataBackup.Font =
                new Font(lblDataBackup.Font.FontFamily, lblDataBackup.Font.Size,
                    FontStyle.Regular);
            lblDataBackupComp.Visible = true;
            prgDataBackup.Visible = false;
            lblDataBackupFileNum.Visible = false;

            lblDataDL.Text = LBL_DOWNLOAD;
            lblDataDL.Font =
                new Font(lblDataDL.Font.FontFamily, lblDataDL.Font.Size,
                    FontStyle.Regular);
            lblDataDLComp.Visible = false;
            prgDataDL.Visible = false;
            lblDataDLFileNum.Visible = false;


            lblMapUpd.Text = LBL_UPDATE;
            lblMapUpd.Font =
                new Font(lblMapUpd.Font.FontFamily, lblMapUpd.Font.Size,
                    FontStyle.Regular);
            lblMapUpdComp.Visible = false;
            prgMapUpd.Visible = false;
            lblMapUpdFileNum.Visible = false;

            lblMapVerify.Text = LBL_VERIFY;
            lblMapVerify.Font =
                new Font(lblMapVerify.Font.FontFamily, lblMapVerify.Font.Size,
                    FontStyle.Regular);
            lblMapVerifyComp.Visible = false;
            prgMapVerify.Visible = false;
            lblMapVerifyFileNum.Visible = false;
        }

        private void showCompDlg()
        {
            // Modal completion message owned by this form. Close after ShowDialog releases it.
            dlg1Buttons form = new dlg1Buttons(messages.getMsg("I002"), "015");
            form.MsgAlign = ContentAlignment.MiddleLeft;
            form.ShowDialog(this);
            form.Close();
        }

        /// <summary>
        /// エラーダイアログ表示
        /// </summary>
        /// <param name="pErrCD">表示するエラーコード</param>
        private void showErrDlg(string pErrCD)
        {
            // E999 gets "010" + stage code as %1 (stage "1-2" gives "0101-2") and the SD state
            // name as %2. E016 gets the stored format output wrapped in quotes, or nothing when
            // none was stored. Other codes use their message unchanged.
            flgShowDlg = false;
            string msg;
            if (pErrCD != "E999" && pErrCD != "E016")
            {
                msg = messages.getMsg(pErrCD);
            }
            else if (pErrCD == "E016")
            {
                StringBuilder sbInfo = new StringBuilder();
                if(!string.IsNullOrEmpty(common.FomratErrorInfo))
                {
                    sbInfo.Append("原因：「");
                    sbInfo.Append(common.FomratErrorInfo);
                    sbInfo.Append("」");
                }
                msg = messages.getMsg("E016")
                    .Replace("%1", sbInfo.ToString());

            }
            else
            {
                msg = messages.getMsg("E999")
                .Replace("%1", "010" + progressState)
                .Replace("%2", common.strSDState[(int)common.SDState]);
            }
            dlg1Buttons form = new dlg1Buttons(msg, "017");
            form.ShowDialog(this);
            form.Close();
        }

        /// <summary>
        /// Same as the single-argument version, except that addInfo is appended after a blank line
        /// and E016 gets no special handling.
        /// </summary>
        private void showErrDlg(string pErrCD, string addInfo)
        {
            flgShowDlg = false;
            string msg;
            if (pErrCD != "E999")
            {
                msg = messages.getMsg(pErrCD);
            }
            else
            {
                msg = messages.getMsg("E999")
                .Replace("%1", "010" + progressState)
                .Replace("%2", common.strSDState[(int)common.SDState]);
            }
            dlg1Buttons form = new dlg1Buttons(msg + "\r\n\r\n" + addInfo, "017");
            form.ShowDialog(this);
            form.Close();
        }

        /// <summary>
        /// 中止確認ダイアログ表示
        /// </summary>
        private void showInterrupConfDlg()
        {
            common.writeLog(common.ErrorLevel.Level3, "中止確認ダイアログ表示");
            // After the download stage, or on a retry that did not resume at extraction, only W004
            // is shown and nothing stops.
            if (!cancelEnable)
            {
                // 中止不可の場合
                common.writeLog(common.ErrorLevel.Level3, "データ更新以降に中止ボタン押下");
                dlg1Buttons form = new dlg1Buttons(messages.getMsg("W004"), "017");
                form.ShowDialog();
                form.Close();
                return;
            }

            common.writeLog(common.ErrorLevel.Level3, "データダウンロード以前に中止ボタン押下");
            // Set before the dialog opens so a backup failing at the same time waits for the
            // answer instead of showing an error on top.
            flgCancelDlg = true;
            dlg2Buttons frm2 = new dlg2Buttons(messages.getMsg("W002"), "011");
            DialogResult result = frm2.ShowDialog();
            frm2.Close();
            // Any answer other than Yes leaves the process running.
            if (result != DialogResult.Yes)
            {
                flgCancelDlg = false;
                return;
            }

            common.writeLog(common.ErrorLevel.Level3, "更新処理中止");
            // From here the copy callback aborts copies, the download callback cancels transfers,
            // the verify loop returns and the worker waits end.
            canceled = true;
            flgCancelDlg = false;

            // Kill ends 7-Zip with exit code -1, which procExtract_Exited maps to Stoped.
            // extractDownloadData then returns false without an error dialog. canceled is already
            // true, so thread 1 stops as well. A 7-Zip not yet started is stopped by
            // extractDownloadData right after its Start.
            if (procExtract != null)
            {
                try
                {
                    if (!procExtract.HasExited)
                    {
                        procExtract.Kill();
                    }
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
                {
                    // Mono では終了した 7-Zip が HasExited に現れるまで間があり、その間の Kill は失敗する (終了済みなので続ける)
                    // 開始前の 7-Zip では HasExited が InvalidOperationException になる (開始後に結合処理が止める)
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                    common.Trace = ex.StackTrace;
                }
            }

            // The second dialog asks whether to keep or delete the partial data. Choosing delete
            // removes the temp folder and the progress entry, showing E999 on failure. Keeping
            // both lets a later run resume.
            frm2 = new dlg2Buttons(messages.getMsg("W003"), "残す", "削除", "012");
            result = frm2.ShowDialog();
            frm2.Close();
            if (result == DialogResult.No)
            {
                deleteTempFileData(true);
                deleteProg(true);
            }
            return;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Every click goes through the confirmation flow; whether stopping is allowed is
            // decided there.
            common.writeLog(common.ErrorLevel.Level3, "中止ボタン押下");
            showInterrupConfDlg();
        }

        /// <summary>
        /// バックアップ復元確認ダイアログ表示
        /// </summary>
        private void confBackup()
        {
            common.writeLog(common.ErrorLevel.Level3, "画面013(バックアップ復元画面)表示");

            // バックアップフォルダが存在するか確認する
            dlg2Buttons dlg;
            string savedState = "";
            string saveDir = "";
            // The stored stage decides where a retry resumes. The saved folder locates the backup.
            common._progState state = common.getProgState(ref savedState, ref saveDir);
            // Backup folder is <temp CID folder>\<update version>\<current version>. The two
            // dialogs differ in message and in their last argument, depending on whether that
            // folder exists.
            string tmpCidPath = frmPrev.getTempCidDir(saveDir);
            string backFilePath = Path.Combine(Path.Combine(tmpCidPath,frmPrev.getUpdateMapVersion()),frmPrev.getCurrentMapVersion());
            if (Directory.Exists(backFilePath))
            {
                 dlg = new dlg2Buttons(messages.getMsg("I003"), "再実行", "復元", "013",true);
            }
            else
            {
                dlg = new dlg2Buttons(messages.getMsg("I003_2"), "再実行", "復元", "013", false);
            }
            
            DialogResult result = dlg.ShowDialog();
            dlg.Close();

            // Retry resumes at extraction when the stored stage is Extract or ExtractRe, otherwise
            // at the card write. This can come back here again if verification fails once more.
            if(result == DialogResult.Yes)
            {
                isRetry = true;
                flgShowDlg = true;
                initVisible();
                if (state == common._progState.Extract ||
                    state == common._progState.ExtractRe)
                {
                    mainProc();
                }
                else
                {
                    // 地図データ更新以降再開
                    mainProcAfterDownload();
                }
                return;
            }
            else
            {
                // Restore path: this form hides, screen 014 runs modally, and then the flow
                // returns to screen 007.
                common.writeLog(common.ErrorLevel.Level3, "画面014(地図データ復元画面)へ遷移");
                this.Hide();
                frm014MapRestoration frm = new frm014MapRestoration(frmPrev);
                frm.ShowDialog();
                common.writeLog(common.ErrorLevel.Level3, "画面007へ遷移");
                flgShowPrev = true;
                Close();
                frmPrev.Show();
            }

        }

        #region バックアップメソッド

        /// <summary>
        /// システムファイル取得
        /// </summary>
        /// <param name="pTotalFileNum">システムファイル数</param>
        /// <returns>システムファイルリスト</returns>
        private List<string> getBackupFiles(ref int pTotalFileNum, ref string pBackupDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "バックアップファイル名取得");
            // A corrupted current map is not backed up. The caller's total stays 0, so the row
            // shows done.
            if (common.IsCorruptedCurrentMap)
            {
                return new List<string>();
            }
            if (common.SelectedUpdateOnlyDiff)
            {
                common.writeLog(common.ErrorLevel.Level3, "差分更新のみのため、バックアップファイルなし");
                return new List<string>();
            }

            try
            {
                // Same backup folder layout as confBackup, but built from the TempFolder setting
                // rather than the saved folder.
                pBackupDir = frmPrev.getTempCidDir(Properties.Settings.Default.TempFolder)
                    + "\\" + frmPrev.getUpdateMapVersion()
                    + "\\" + frmPrev.getCurrentMapVersion();
                List<string> systemFiles = new List<string>();
                int listCount = 0;
                // Each entry holds fields joined by FileUtil.Delimiter, and the first field is the
                // full path.
                List<string> systemFilesInfo =
                    FileUtil.GetAllFilesInfo(common.SdDrive,
                    ref listCount, FileUtil.ListCountMax, false);
                foreach(string item in systemFilesInfo)
                {
                    string[] fileInfo = item.Split(FileUtil.Delimiter);
                    FileAttributes attributes = File.GetAttributes(fileInfo[0]);

                    // System and hidden files on the card are never backed up.
                    if ((attributes & FileAttributes.System) == FileAttributes.System
                        || (attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        common.writeLog(common.ErrorLevel.Level3,
                            "システムファイルまたは隠しファイルのため削除:" + item);
                        systemFiles.Remove(item);
                        continue;
                    }

                    systemFiles.Add(fileInfo[0]);
                }

                // Puts the three ranked files first, in their fixed order, and the rest after
                // them.
                systemFiles.Sort(CompareByMapFileName);
                // The total is counted before already-backed-up files are removed, so the bar
                // shows those as done.
                pTotalFileNum = systemFiles.Count;
                common.writeLog(common.ErrorLevel.Level3,
                    "バックアップファイル総数:" + pTotalFileNum.ToString());
                
                // A new backup folder means nothing has been backed up yet. An existing one means
                // a resumed run.
                if (!Directory.Exists(pBackupDir))
                {
                    common.writeLog(common.ErrorLevel.Level3, "バックアップフォルダ作成");
                    Directory.CreateDirectory(pBackupDir);
                }
                else
                {
                    // バックアップ対象がバックアップフォルダ以下に存在する場合は
                    // バックアップ対象から除外する
                    int backupListCount = 0;
                    List<string> backupFiles = new List<string>();
                    List<string> backupFilesInfo =
                        FileUtil.GetAllFilesInfo(pBackupDir
                        , ref backupListCount, FileUtil.ListCountMax, false);
                    foreach (string item in backupFilesInfo)
                    {
                        string[] fileInfo = item.Split(FileUtil.Delimiter);
                        backupFiles.Add(fileInfo[0]);
                    }
                    backupFiles.Sort(CompareByMapFileName);

                    for (int loopCnt = 0; loopCnt < backupFiles.Count - 1; loopCnt++)
                    {
                        // Maps a backup path back to its card path. If SdDrive is "E:\" and
                        // backupDir\MAP\A.DAT is present, "E:\MAP\A.DAT" is dropped from the list.
                        string removeItem = common.SdDrive +
                            backupFiles[loopCnt].Replace(pBackupDir + "\\", "");
                        common.writeLog(common.ErrorLevel.Level3,
                            "バックアップ除外:" + removeItem);
                        systemFiles.Remove(removeItem);
                    }
                }

                return systemFiles;
            }
            catch (Exception exc)
            {
                common.Trace = exc.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return null;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップファイル名取得 END");
            }
        }

        /// <summary>
        /// Ranks by dicMapName, with unranked names at int.MaxValue, and compares uppercase full
        /// paths when the ranks tie. "X\TGNAME.KWI" (3) against "X\VERSION.TXT" (1) returns 1, so
        /// VERSION.TXT sorts first. Two unranked files sort alphabetically by path.
        /// </summary>
        private static int CompareByMapFileName(string a, string b)
        {
            int order1 = int.MaxValue;
            int order2 = int.MaxValue;
            string aName = Path.GetFileName(a).ToUpper();
            string bName = Path.GetFileName(b).ToUpper();
            if (dicMapName.ContainsKey(aName))
            {
                order1 = dicMapName[aName];
            }
            if (dicMapName.ContainsKey(bName))
            {
                order2 = dicMapName[bName];
            }

            if (order1 == order2)
            {
                return a.ToUpper().CompareTo(b.ToUpper());
            }

            if (order1 > order2)
            {
                return 1;
            }

            return -1;
        }

        /// <summary>
        /// バックアップ進捗更新
        /// </summary>
        /// <param name="pValue">進捗状態</param>
        /// <param name="pMaxValue">進捗最大値</param>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool updateBackupProgress(int pValue, int pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(データバックアップ)");

            // Prepares the bar on the UI thread before the stage code is stored.
            Invoke(new initProgressValueDelegate(initBackupProgress), pValue, pMaxValue);

            // 進捗状態更新
            progressState = "0";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                progFile.UpdateState(common.Cid, progressState,
                Properties.Settings.Default.TempFolder);
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(データバックアップ) END");
            return true;
        }

        private void initBackupProgress(int pValue, int pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗状態準備 value:"
                        + pValue.ToString()
                        + ",max:" + pMaxValue.ToString());
            // Maximum is set before Value so the new value fits inside the range.
            prgDataBackup.Maximum = pMaxValue;
            prgDataBackup.Value = pValue;

            // Nothing left to copy, for example 0/0 or 10/10, so the row shows done instead of a
            // bar.
            if (pMaxValue <= pValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗=完了");
                prgDataBackup.Visible = false;
                lblDataBackupFileNum.Visible = false;
                lblDataBackupComp.Visible = true;
            }
            else
            {
                prgDataBackup.Visible = true;
                lblDataBackup.Text = ">" + LBL_BACK_UP;
                lblDataBackup.Font = new Font(lblDataBackup.Font.FontFamily,
                                            lblDataBackup.Font.Size,
                                            FontStyle.Bold);
                lblDataBackupFileNum.Text =
                    pValue.ToString() + "/" + pMaxValue.ToString();
                lblDataBackupFileNum.Visible = true;
            }
        }

        /// <summary>
        /// データバックアップ
        /// </summary>
        /// <returns>true 正常 ／ false エラー</returns>
        private win32Api.ResultStatus dataBackUp(List<string> pBackFilenames, string pBackupDir)
        {
            common.writeLog(common.ErrorLevel.Level1, "データバックアップ");
            setProgressValueDelegate setBackupProgressValueDelegate =
                new setProgressValueDelegate(setBackupProgressValue);
            setErrorDelegate setErrorDialogDelegate =
                new setErrorDelegate(showErrDlg);
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ開始");
                string destFile;
                win32Api.ResultStatus ret;
                // Each file gets up to three attempts: copy with overwrite, then a byte comparison
                // with the source. A match advances the bar and moves to the next file, and a
                // mismatch copies again.
                for (int cnt = 0; cnt < pBackFilenames.Count; cnt++)
                {
                    for (int reTryCnt = 1; reTryCnt <= 3; reTryCnt++)
                    {
                        // Mirrors the card layout under the backup folder by removing the SdDrive
                        // prefix.
                        destFile = pBackupDir + "\\" + pBackFilenames[cnt].Replace(common.SdDrive, "");

                        common.writeLog(common.ErrorLevel.Level1, "バックアップ出力先:" + destFile);
                        string destDir = Path.GetDirectoryName(destFile);
                        if (!Directory.Exists(destDir))
                        {
                            Directory.CreateDirectory(destDir);
                        }

                        common.writeLog(common.ErrorLevel.Level3,
                            "バックアップ開始：" + pBackFilenames[cnt]);
                        ret =
                            win32.CopyStart(pBackFilenames[cnt], destFile, true);

                        common.writeLog(common.ErrorLevel.Level1,
                            "バックアップ終了：" + pBackFilenames[cnt]);
                        if (ret == win32Api.ResultStatus.Completed)
                        {
                            if (common.binaryCompare(pBackFilenames[cnt], destFile))
                            {
                                common.writeLog(common.ErrorLevel.Level1, "整合性OK");
                                Invoke(setBackupProgressValueDelegate,
                                new object[1] { prgDataBackup.Value + 1 });
                                break;
                            }
                            common.writeLog(common.ErrorLevel.Level1, "整合性NG");
                            // Third mismatch: wait for any open cancel dialog, stop quietly if the
                            // user cancelled, otherwise report E012.
                            if (reTryCnt == 3)
                            {
                                while (flgCancelDlg)
                                {
                                    Thread.Sleep(100);
                                    Application.DoEvents();
                                }
                                if (canceled)
                                    return win32Api.ResultStatus.Stoped;
                                AppInfo info = AppInfo.GetInstance();
                                info.Update();
                                Api.ErrorInfo(common.Cid, info.ToString());
                                Invoke(setErrorDialogDelegate, "E012");
                                return win32Api.ResultStatus.Failed;
                            }
                            continue;
                        }
                        else
                        {
                            // Stoped comes from copy_ProgressChanged after a cancel, so no dialog
                            // is shown.
                            if (ret == win32Api.ResultStatus.Stoped)
                            {
                                while (flgCancelDlg)
                                {
                                    Thread.Sleep(100);
                                    Application.DoEvents();
                                }
                                return ret;
                            }
                            else if (ret == win32Api.ResultStatus.Failed)
                            {
                                while (flgCancelDlg)
                                {
                                    Thread.Sleep(100);
                                    Application.DoEvents();
                                }
                                if(canceled)
                                    return win32Api.ResultStatus.Stoped;
                                // When both the source file and the drive root are gone the card
                                // was removed (E008). Otherwise the copy failed for another reason
                                // (E006).
                                if (!File.Exists(pBackFilenames[cnt])
                                    && !Directory.Exists(common.SdDrive))
                                {
                                    AppInfo info = AppInfo.GetInstance();
                                    info.Update();
                                    Api.ErrorInfo(common.Cid, info.ToString());
                                    Invoke(setErrorDialogDelegate, "E008");
                                }
                                else
                                {
                                    AppInfo info = AppInfo.GetInstance();
                                    info.Update();
                                    Api.ErrorInfo(common.Cid, info.ToString());
                                    Invoke(setErrorDialogDelegate, "E006");
                                }
                                return ret;
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ失敗");
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(e.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E008");
                return win32Api.ResultStatus.Failed;
            }
            catch (DriveNotFoundException e)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ失敗");
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(e.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E008");
                return win32Api.ResultStatus.Failed;
            }
            catch (DirectoryNotFoundException e)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ失敗");
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(e.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E008");
                return win32Api.ResultStatus.Failed;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ失敗");
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(e.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E999");
                return win32Api.ResultStatus.Failed;
            }
            common.writeLog(common.ErrorLevel.Level3, "バックアップ終了");
            return win32Api.ResultStatus.Completed;
        }
        #endregion
        #region ダウンロードメソッド
        /// <summary>
        /// 地図更新開始連絡処理
        /// </summary>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool mapDataDownloadStartNotify()
        {
            // 7G models identify themselves with the hashed CID, and other models with the plain
            // CID. The same choice is made before every server call in this form.
            string cid = null;
            if (common.Is7G)
            {
                cid = common.CidHash;
            }
            else
            {
                cid = common.Cid;
            }
            string status = Api.StartDataDownload(cid);
            if (status != "0")
            {
                Invoke(new setErrorDelegate(showErrDlg), status);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 地図更新XMLからダウンロードファイル名(共通部分)取得
        /// </summary>
        /// <param name="pTotalFileNum">分割ファイル数</param>
        /// <param name="pDownloadDir">ダウンロード先ディレクトリ</param>
        /// <returns>ダウンロードファイル名(共通部分)</returns>
        private string getDlFileCommon(out int pTotalFileNum,
            out string pDownloadDir)
        {
            common.writeLog(common.ErrorLevel.Level3,
                "地図更新XMLからダウンロードファイル名(共通部分)取得");
            pDownloadDir = "";
            pTotalFileNum = 0;
            try
            {
                // ファイル名(共通部分)
                XmlDocument doc = common.MiXml;
                string selectedCMU = frmPrev.selectedCmuDisp;
                string updateMapVerYear = frmPrev.getUpdateMapVersionYear();
                string updateMapVer = frmPrev.getUpdateMapVersion();
                // Non-7G XPath: the CMU with the selected range, then the YEAR of the update
                // version.
                string xmlPath = "CMU[@range='" + selectedCMU +
                    "']/YEAR[@yyyy='" + updateMapVerYear + "']";
            
                XmlNode mapNode = null;
                if (common.Is7G)
                {
                    // 7GK: both dictionaries are cleared and refilled on every call. The update
                    // node and the ALL node both feed dicCheckSum, so a file name listed twice
                    // makes Add throw, which ends in E999 and an empty name.
                    if (common.Is7GK)
                    {
                        dicCheckSum.Clear();
                        dicArchiveCheckSum.Clear();
                        mapNode = MapInfoXml.getMapNode7G(common.KMiXml,
                                       selectedCMU,
                                       updateMapVer);
                        XmlNode allMapNode = MapInfoXml.getALLMapNode7G(common.KMiXml, selectedCMU, frmPrev.getUpdateMapAllVersion());
                        XmlNodeList checkSums = mapNode.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                        XmlNodeList allCheckSums = allMapNode.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                        XmlNodeList archiveSums = mapNode.SelectNodes(common.TAG_ARCHIVE_CHECK_SUM[common.TagIndex]);
                        for (int i = 0; i < checkSums.Count; i++)
                        {
                            string fileName = checkSums[i].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText;
                            string value = checkSums[i].SelectSingleNode(common.TAG_CHECK_SUM_VALUE[common.TagIndex]).InnerText;
                            List<string> values = new List<string>();
                            values.Add(value.ToUpper());
                            XmlNode alternateValue = checkSums[i].SelectSingleNode(common.TAG_ALTERNATE_CHECK_SUM_VALUE[common.TagIndex]);
                            if (alternateValue != null)
                            {
                                // Alternates are separated by '@', empty pieces are dropped and
                                // all values are stored uppercase: "a@@b" gives A and B. Unlike
                                // getCheckSumValue, no format check is applied here.
                                string[] alternateStringList = alternateValue.InnerText.Trim().Split('@');
                                foreach (var alternateString in alternateStringList)
                                {
                                    if (!string.IsNullOrEmpty(alternateString))
                                    {
                                        values.Add(alternateString.ToUpper());
                                    }
                                }
                            }
                            dicCheckSum.Add(fileName, values);
                        }

                        for (int i = 0; i < allCheckSums.Count; i++)
                        {
                            string fileName = allCheckSums[i].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText;
                            string value = allCheckSums[i].SelectSingleNode(common.TAG_CHECK_SUM_VALUE[common.TagIndex]).InnerText;
                            List<string> values = new List<string>();
                            values.Add(value.ToUpper());
                            XmlNode alternateValue = allCheckSums[i].SelectSingleNode(common.TAG_ALTERNATE_CHECK_SUM_VALUE[common.TagIndex]);
                            if (alternateValue != null)
                            {
                                string[] alternateStringList = alternateValue.InnerText.Trim().Split('@');
                                foreach (var alternateString in alternateStringList)
                                {
                                    if (!string.IsNullOrEmpty(alternateString))
                                    {
                                        values.Add(alternateString.ToUpper());
                                    }
                                }
                            }
                            dicCheckSum.Add(fileName, values);
                        }

                        for (int i = 0; i < archiveSums.Count; i++)
                        {
                            string fileName = archiveSums[i].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText;
                            string value = archiveSums[i].SelectSingleNode(common.TAG_CHECK_SUM_VALUE[common.TagIndex]).InnerText;

                            dicArchiveCheckSum.Add(fileName, value);
                        }
                    }
                    else
                    {
                        // 7G without K reads the main XML and fills no dictionaries; the checksum
                        // lookups then read the XML directly.
                        mapNode = MapInfoXml.getMapNode7G(common.MiXml,
                                    selectedCMU,
                                    updateMapVer);
                    }

                }
                else
                {
                    // Non-7G: the YEAR node is found first, and frmPrev.getLatestMapNode chooses
                    // the node under it.
                    mapNode = doc.DocumentElement.SelectSingleNode(xmlPath);
                    mapNode = frmPrev.getLatestMapNode(mapNode);
                }
                // A MAP_FILE_NAME of "MAPX" gives "MAPX.7z". A missing node throws here and ends
                // in E999.
                string dlNameCommon = mapNode.SelectSingleNode("MAP_FILE_NAME").InnerText + ".7z";
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル名(共通):" + dlNameCommon);
                // Number of split parts. A non-numeric value throws and ends in E999.
                pTotalFileNum =
                    int.Parse(mapNode.SelectSingleNode("MAP_FILE_SPLIT_COUNT").InnerText);
                common.writeLog(common.ErrorLevel.Level3, "分割数:" + pTotalFileNum.ToString());

                // ダウンロード先ディレクトリ
                string savedState = "";
                string saveDir = "";
                // Reads the save folder stored with the progress state, so a resumed run finds the
                // same download folder.
                common.getProgState(ref savedState, ref saveDir);
                // The folder is the temp CID folder under the save folder stored in the progress
                // record, then the update version.
                pDownloadDir = frmPrev.getTempCidDir(saveDir) + "\\" + frmPrev.getUpdateMapVersion();

                return dlNameCommon;
            }
            catch (Exception exc)
            {
                common.Trace = exc.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                // On failure the report text is updated but not sent. E999 is shown and ""
                // returned, which every caller treats as a stop.
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return "";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3,
                    "地図更新XMLからダウンロードファイル名(共通部分)取得");
            }
        }

        /// <summary>
        /// Waits RetryInterval seconds, converted to milliseconds for Task.Delay.
        /// </summary>
        private static async Task WaitSecondsAsync()
        {
            await Task.Delay(Properties.Settings.Default.RetryInterval * 1000);
        }

        /// <summary>
        /// ダウンロードファイルリスト取得
        /// </summary>
        /// <param name="pFilenameCommon">ファイル名(共通部分)</param>
        /// <param name="pTotalFileNum">ダウンロードファイル総数</param>
        /// <returns>ダウンロードファイルリスト</returns>
        private List<string> getDownloadFiles(
            string pFilenameCommon, int pTotalFileNum,
            string pDownloadDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイルリスト取得");
            try
            {
                // ダウンロードファイルリスト取得
                List<string> dlFiles = new List<string>();
                // Part names use a three-digit, one-based suffix: count 3 and "MAPX.7z" give
                // MAPX.7z.001, .002 and .003.
                for (int cnt = 0; cnt < pTotalFileNum; cnt++)
                {
                    dlFiles.Add(pFilenameCommon + "." + (cnt + 1).ToString("000"));
                }

                common.writeLog(common.ErrorLevel.Level3, "ダウンロードフォルダ存在CK");
                // A new download folder means nothing has been downloaded yet. An existing one is
                // scanned for parts already present.
                if (!Directory.Exists(pDownloadDir))
                {
                    common.writeLog(common.ErrorLevel.Level3, "ダウンロードフォルダ作成");
                    Directory.CreateDirectory(pDownloadDir);
                }
                else
                {
                    // ダウンロード済みのファイルは除外する
                    common.writeLog(common.ErrorLevel.Level3, "除外ファイル(ダウンロード済み)取得");
                    // GetFiles returns full paths. Each is cut to its file name before being
                    // removed from the list, and the ordinal case-insensitive sort orders them by
                    // suffix.
                    string[] dlDoneFiles =
                        Directory.GetFiles(pDownloadDir, pFilenameCommon + ".*");
                    StringComparer comparer = StringComparer.OrdinalIgnoreCase;
                    Array.Sort(dlDoneFiles, comparer);
                    for (int cnt = 0; cnt < dlDoneFiles.Length - 1; cnt++)
                    {
                        dlDoneFiles[cnt] =
                            dlDoneFiles[cnt].Substring(dlDoneFiles[cnt].LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                        common.writeLog(common.ErrorLevel.Level3,
                            "ダウンロード除外：" + dlDoneFiles[cnt]);
                        dlFiles.Remove(dlDoneFiles[cnt]);
                    }
                }
                return dlFiles;
            }
            catch (Exception exc)
            {
                // Any failure shows E999 and returns null, which thread 1 treats as a stop.
                common.Trace = exc.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return null;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイルリスト取得 END");
            }
        }

        private List<string> getDownloadDiffFiles(Dictionary<string, DiffZip> dicDiffZip,out int diffFileNum)
        {
            common.writeLog(common.ErrorLevel.Level3, "Diffダウンロードファイルリスト取得");
            diffFileNum = 0;
            try
            {
                // ダウンロードファイルリスト取得
                List<string> dlFiles = new List<string>();
                // Each diff zip flagged for download yields "Path/Name", and the count goes back
                // through diffFileNum.
                foreach (var key in dicDiffZip.Keys)
                {
                    DiffZip diff = dicDiffZip[key];
                    string downloadPath = diff.Path + "/" + diff.Name;
                    if (diff.isDownload==true)
                    {
                        common.writeLog(common.ErrorLevel.Level3,"DL対象追加:"+diff.Name);
                        dlFiles.Add(downloadPath);
                        diffFileNum++;
                    }
                }            

                return dlFiles;
            }
            catch (Exception exc)
            {
                common.Trace = exc.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return null;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "Diffダウンロードファイルリスト取得 END");
            }
        }

        /// <summary>
        /// データダウンロード進捗更新
        /// </summary>
        /// <param name="pFileNum">未ダウンロードファイル数</param>
        /// <param name="pTotalNum">ダウンロードファイル総数</param>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool updateDownloadProgress(int pFileNum, int pTotalNum)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データダウンロード)");

            setErrorDelegate setErrorDialogDelegate =
                new setErrorDelegate(showErrDlg);

            // The bar starts at the parts already downloaded, and its max is total + 1 for
            // extraction. With 5 parts and 2 remaining it shows 3/6. Because the value is never
            // above total, the row always shows an active bar from here.
            Invoke(new initProgressValueDelegate(initDownloadProgress),
                new object[2] { pTotalNum - pFileNum, pTotalNum + 1 });

            // フォルダ存在確認(フォルダ消されていたら異常終了)
            if (!common.IsReadyTheSDdrive())
            {
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E008");
                return false;
            }

            // 進捗状態更新
            progressState = "1-1";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                progFile.UpdateState(common.Cid, progressState,
                Properties.Settings.Default.TempFolder);
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E999");
                return false;
            }
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データダウンロード) END");
            return true;
        }

        private void initDownloadProgress(int pValue, int pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗状態準備 value:"
                        + pValue.ToString()
                        + ",max:" + pMaxValue.ToString());
            prgDataDL.Maximum = pMaxValue;
            prgDataDL.Value = pValue;

            // Any value at or above the max shows the row as done.
            if (pMaxValue <= pValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗=完了");
                prgDataDL.Visible = false;
                lblDataDLFileNum.Visible = false;
                lblDataDLComp.Visible = true;
            }
            else
            {
                prgDataDL.Visible = true;
                lblDataDLFileNum.Visible = true;
                lblDataDLComp.Visible = false;
                lblDataDL.Text = ">" + LBL_DOWNLOAD;
                lblDataDL.Font = new Font(lblDataDL.Font.FontFamily,
                                            lblDataDL.Font.Size,
                                            FontStyle.Bold);
                lblDataDLFileNum.Text =
                    pValue.ToString() + "/" + pMaxValue.ToString();
            }
        }

        /// <summary>
        /// データダウンロード
        /// </summary>
        /// <returns>ダウンロード実行結果</returns>
        private win32Api.ResultStatus dataDownload(
            List<string> pDownloadFilenames, string pDownloadDir)
        {
            common.writeLog(common.ErrorLevel.Level1, "データダウンロード");

            try
            {
                // 進捗状態コールバック定義
                string cmuVersionName;
                // CMU version name forms the folder part of each URL. A non-"0" result is the
                // error code to show.
                string result = common.getCmuVersionName(frmPrev.selectedCmuDisp,
                    out cmuVersionName);
                if (result != "0")
                {
                    AppInfo info = AppInfo.GetInstance();
                    info.Update();
                    Api.ErrorInfo(common.Cid, info.ToString());
                    Invoke(new setErrorDelegate(showErrDlg), result);
                    return win32Api.ResultStatus.Failed;
                }
                setProgressValueDelegate setDlProgressValueDelegate =
                    new setProgressValueDelegate(setDownloadProgressValue);

                string downloadUrl = getDownloadUrl();
                HttpConnectAsync hca = new HttpConnectAsync();

                // Both callbacks only set threadStatus; the loop below reads it.
                HttpConnectAsync.DlProgressChangedEventHandler downloadProgress =
                    new HttpConnectAsync.DlProgressChangedEventHandler(download_ProgressChanged);
                HttpConnectAsync.DlCompletedEventHandler downloadcompled =
                   new HttpConnectAsync.DlCompletedEventHandler(HttpConnectAsync_DownloadFileCompleted);

                common.writeLog(common.ErrorLevel.Level3, "ダウンロード開始");
                string dlFile = "", url_file = "";
                for (int cnt = 0; cnt < pDownloadFilenames.Count; cnt++)
                {
                    var tmpFile = pDownloadFilenames[cnt];
                    // Diff entries are "Path/Name". The local file keeps only the text after the
                    // first '/', so "dir/D.zip" is saved as D.zip while the URL keeps "dir/D.zip".
                    if (tmpFile.Contains("/"))
                    {
                        tmpFile = tmpFile.Substring(pDownloadFilenames[cnt].IndexOf("/") + 1);
                    }
                    dlFile = Path.Combine(pDownloadDir, tmpFile);
                    common.writeLog(common.ErrorLevel.Level3, "ダウンロード出力先:" + dlFile);
                    // URL = base URL (ending in '/') + CMU version name + "/" + entry.
                    url_file = downloadUrl + cmuVersionName + "/" + pDownloadFilenames[cnt];
                    common.writeLog(common.ErrorLevel.Level3, "ダウンロードURL:" + url_file);

                    // Reset before each part so the wait below blocks until this part's callback
                    // fires.
                    threadStatus = win32Api.ResultStatus.Continue;
                    common.writeLog(common.ErrorLevel.Level1,
                        "ダウンロード開始：" + pDownloadFilenames[cnt]);

                    // False means the transfer could not start, which is shown as E999.
                    if (!hca.Download(url_file,
                      dlFile,
                      downloadProgress,
                      downloadcompled))
                    {
                        AppInfo info = AppInfo.GetInstance();
                        info.Update();
                        Api.ErrorInfo(common.Cid, info.ToString());
                        Invoke(new setErrorDelegate(showErrDlg), "E999");
                        return win32Api.ResultStatus.Failed;
                    }
                    // Polls every 10 ms until a callback replaces Continue.
                    while (threadStatus == win32Api.ResultStatus.Continue)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    common.writeLog(common.ErrorLevel.Level3,
                        "ダウンロード終了：" + pDownloadFilenames[cnt]);
                    if (threadStatus == win32Api.ResultStatus.Completed)
                    {
                        // Each finished part is MD5-checked at once. A bad part is deleted so a
                        // later run downloads it again, and E005 is shown.
                        if (verifyDownloadData(dlFile))
                        {
                            common.writeLog(common.ErrorLevel.Level1, "整合性OK");
                            Invoke(setDlProgressValueDelegate, prgDataDL.Value + 1);
                            continue;
                        }
                        common.writeLog(common.ErrorLevel.Level1, "整合性NG");
                        AppInfo info = AppInfo.GetInstance();
                        info.Update();
                        Api.ErrorInfo(common.Cid, info.ToString());
                        common.writeLog(common.ErrorLevel.Level3, "不整合データ削除");
                        File.Delete(dlFile);
                        Invoke(new setErrorDelegate(showErrDlg), "E005");
                        return win32Api.ResultStatus.Failed;
                    }
                    else
                    {
                        // Cancelled: the transfer is aborted and the partial file deleted. No
                        // dialog, because the user asked for the stop.
                        if (threadStatus == win32Api.ResultStatus.Stoped)
                        {
                            hca.Abort();
                            File.Delete(dlFile);
                            common.writeLog(common.ErrorLevel.Level3, "ダウンロード未完了データ削除:" + dlFile);
                            return threadStatus;
                        }
                        else if (threadStatus == win32Api.ResultStatus.Failed)
                        {
                            common.writeLog(common.ErrorLevel.Level3, "ダウンロード失敗");
                            AppInfo info = AppInfo.GetInstance();
                            info.Update();
                            Api.ErrorInfo(common.Cid, info.ToString());
                            if (File.Exists(dlFile))
                            {
                                File.Delete(dlFile);
                            }
                            common.writeLog(common.ErrorLevel.Level3, "ダウンロード未完了データ削除:" + dlFile);
                            Invoke(new setErrorDelegate(showErrDlg), "E005");
                            return threadStatus;
                        }
                    }
                }
                common.writeLog(common.ErrorLevel.Level3, "ダウンロード終了");

                return win32Api.ResultStatus.Completed;
            }
            catch (Exception exc)
            {
                common.Trace = exc.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return win32Api.ResultStatus.Failed;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "データダウンロード END");
            }
        }

        private void download_ProgressChanged(object sender, CancelEventArgs e)
        {
            // Runs during a transfer. After a cancel it both cancels the transfer and ends the
            // wait loop.
            if (canceled == true)
            {
                e.Cancel = true;
                threadStatus = win32Api.ResultStatus.Stoped;
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードキャンセル");
            }
        }

        private void HttpConnectAsync_DownloadFileCompleted(object sender,
                                                       AsyncCompletedEventArgs e)
        {
            // Maps the async result onto threadStatus: cancelled to Stoped, an error to Failed
            // with the exception kept in common.ex, otherwise Completed.
            if (e.Cancelled)
            {
                threadStatus = win32Api.ResultStatus.Stoped;
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードキャンセル");
            }
            else if (e.Error != null)
            {
                threadStatus = win32Api.ResultStatus.Failed;
                common.Trace = e.Error.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Error.Message);
                common.ex = e.Error;
            }
            else threadStatus = win32Api.ResultStatus.Completed;
        }
        /// <summary>
        /// ダウンロードURL取得処理
        /// </summary>
        /// <returns>ダウンロードURL</returns>
        private string getDownloadUrl()
        {
            common.writeLog(common.ErrorLevel.Level3,
                "地図データダウンロードURL取得");

            try
            {
                XmlDocument doc = common.MiXml;
                string dlUrlNode = "DOWNLOAD_URL";
                if (common.Is7G)
                {
                    // 7G reads the URL from the GEN node for model 7.0.
                    dlUrlNode = "GEN[@model='7.0']/DOWNLOAD_URL";
                }
                
                string downloadUrl =
                doc.DocumentElement.SelectSingleNode(dlUrlNode).InnerText;
                // A URL without a trailing '/' gets one, so paths can be appended directly. An
                // empty value throws and is rethrown.
                if (downloadUrl[downloadUrl.Length - 1] != '/') downloadUrl += "/";
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードURL:" + downloadUrl);
                return downloadUrl;
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// ダウンロード処理検証処理
        /// </summary>
        /// <param name="pCkFilename">検証ファイル名</param>
        /// <returns>true : 整合性OK ／ false : 整合性NG</returns>
        private bool verifyDownloadData(string pCkFilename)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ検証");
            try
            {
                // Only the file name is looked up in the XML.
                string ckFile =
                    pCkFilename.Substring(pCkFilename.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                common.writeLog(common.ErrorLevel.Level3, "検証ファイル名：" + ckFile);
                string md5CheckSumValue = getArcCheckSumValue(ckFile);
                // No archive checksum in the XML means a diff zip, whose MD5 comes from
                // common.dicDiffZip keyed by the first 15 characters of the name.
                if (string.IsNullOrEmpty(md5CheckSumValue))
                {
                    md5CheckSumValue = common.dicDiffZip[ckFile.Substring(0, 15)].Md5sum;
                }
                common.writeLog(common.ErrorLevel.Level1,
                    "XMLのARCHIVE_CHECK_SUM:" + md5CheckSumValue);
                string downloadHash = getFileMD5Hash(pCkFilename);
                common.writeLog(common.ErrorLevel.Level1,
                    "ダウンロードデータのMD5:" + downloadHash);
                // Case-insensitive comparison, because the XML value may use either case while the
                // computed hash is uppercase.
                if (String.Compare(md5CheckSumValue, downloadHash, true) == 0)
                {
                    common.writeLog(common.ErrorLevel.Level3, "同一ハッシュ値");
                    return true;
                }
                common.writeLog(common.ErrorLevel.Level3, "不整合ハッシュ値");
                return false;
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ検証 END");
            }
        }

        /// <summary>
        /// ARCHIVE_CHECK_SUM_VALUE取得
        /// </summary>
        /// <param name="pFilename">ファイル名</param>
        /// <returns>ARCHIVE_CHECK_SUM_VALUE</returns>
        private string getArcCheckSumValue(string pFilename)
        {
            common.writeLog(common.ErrorLevel.Level3, "ARCHIVE_CHECK_SUM_VALUE取得");
            try
            {
                XmlDocument doc = common.MiXml;
                string selectedCMU = frmPrev.selectedCmuDisp;
                string updateMapVerYear = frmPrev.getUpdateMapVersionYear();
                string xmlPath = "CMU[@range='" + selectedCMU +
                    "']/YEAR[@yyyy='" + updateMapVerYear + "']";
                // 7G archive nodes sit under the GEN node for model 7.0.
                if (common.Is7G)
                {
                    xmlPath = "GEN[@model='7.0']/CMU[@range='" + selectedCMU +
                       "']/YEAR[@yyyy='" + updateMapVerYear + "']";
                }
                XmlNode mapNode = doc.DocumentElement.SelectSingleNode(xmlPath);
                XmlNodeList archiveCheckSums = null;
                if (common.Is7G)
                {
                    // 7GK answers from the dictionary built in getDlFileCommon. A missing name
                    // gives "", which sends verifyDownloadData to the diff zip table.
                    if (common.Is7GK)
                    {
                        try
                        {
                  
                            string archiveValue;
                            if(dicArchiveCheckSum.TryGetValue(pFilename,out archiveValue))
                            {
                                common.writeLog(common.ErrorLevel.Level3, "7GK Filename:" + pFilename + ",  CHECK_SUM_VALUE:" + archiveValue);
                                return archiveValue;
                            }
                            else
                            {
                                common.writeLog(common.ErrorLevel.Level3, "7GK 対象CHECK_SUM_VALUE無し");
                                return "";
                            }
                            
                        }
                        catch (Exception )
                        {
                            common.writeLog(common.ErrorLevel.Level3, "7GK Exp 対象CHECK_SUM_VALUE無し");
                            return "";
                        }
                    }
                    else
                    {
                        archiveCheckSums = MapInfoXml.getMapNode7G(common.MiXml,
                                        selectedCMU,
                                        frmPrev.getUpdateMapVersion()).SelectNodes(common.TAG_ARCHIVE_CHECK_SUM[common.TagIndex]);
                    }
                }
                else
                {
                    archiveCheckSums =
                   frmPrev.getLatestMapNode(mapNode).SelectNodes(common.TAG_ARCHIVE_CHECK_SUM[common.TagIndex]);
                }
                // First entry whose name matches exactly, case included, wins. No match returns
                // "".
                for (int cnt = 0; cnt < archiveCheckSums.Count; cnt++)
                {
                    if (archiveCheckSums[cnt].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText == pFilename)
                    {
                        string archiveValue =
                            archiveCheckSums[cnt].SelectSingleNode(common.TAG_CHECK_SUM_VALUE[common.TagIndex]).InnerText;
                        common.writeLog(common.ErrorLevel.Level3, "Filename:" + pFilename + ",  CHECK_SUM_VALUE:" + archiveValue);
                        return archiveValue;
                    }
                }
                common.writeLog(common.ErrorLevel.Level3, "対象CHECK_SUM_VALUE無し");
                return "";
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3,
                                                "ARCHIVE_CHECK_SUM_VALUE取得 END");
            }
        }

        /// <summary>
        /// 解凍前進捗更新
        /// </summary>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool updateDownloadProgress2(bool isExtDirty)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ結合前)");

            setErrorDelegate setErrorDialogDelegate =
                 new setErrorDelegate(showErrDlg);

            // フォルダ存在確認(フォルダ消されていたら異常終了)
            if (!common.IsReadyTheSDdrive())
            {
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E008");
                return false;
            }

            // 進捗状態更新
            progressState = "1-2";
            // Stage code "1-2" means extraction. "1-3" marks re-extraction after a verification
            // found bad extracted data.
            if (isExtDirty)
            {
                // 検証NG 再解凍開始
                progressState = "1-3";
            }
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                progFile.UpdateState(common.Cid, progressState,
                Properties.Settings.Default.TempFolder);
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E999");
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ結合前) END");
            return true;
        }

        /// <summary>
        /// ダウンロードデータ結合
        /// </summary>
        /// <param name="pDestDir">出力先ディレクトリ</param>
        /// <param name="pExtractFilename">結合ファイル名</param>
        /// <returns>true : 正常 ／ false : エラー</returns>
        private bool extractDownloadData(string pDestDir, string pExtractFilename)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ結合");

            // Diff-only updates have no main archive to extract. Returning true lets thread 1
            // complete its bar.
            if(common.SelectedUpdateOnlyDiff)
            {
                common.writeLog(common.ErrorLevel.Level3, "差分更新のみのため、展開スキップ:");
                return true;
            }

            setErrorDelegate setErrorDialogDelegate =
                 new setErrorDelegate(showErrDlg);
            string stdOut = string.Empty;
            try
            {
                // パスワード情報生成
                byte[] sumByte = Encoding.UTF8.GetBytes(common.sum);
                byte[] result = common.EncodeByte(bData, sumByte);
                string pwd = Encoding.UTF8.GetString(result);

                // x extracts with paths, -aoa overwrites all, -y answers yes, and the output
                // folder ends in \*. threadAfterDownload expects the files under extractDir\<name
                // before the first '.'>.
                string options = string.Format(
                        "x -aoa -y -r \"{0}\" -o\"{1}\"\\* -p{2}"
                        , pExtractFilename, pDestDir, pwd);
                common.writeLog(common.ErrorLevel.Level3, "結合オプション：" + string.Format(
                        "x -aoa -y -r \"{0}\" -o\"{1}\"\\* -p***"
                        , pExtractFilename, pDestDir));

                procExtract = new Process();
                procExtract.StartInfo.FileName = common.FILE_7ZIP;
                procExtract.StartInfo.Arguments = options;
                // No shell and no window, so stdout can be redirected and read line by line
                // through OutputHandler.
                procExtract.StartInfo.UseShellExecute = false;
                procExtract.StartInfo.CreateNoWindow = true;
                procExtract.StartInfo.RedirectStandardOutput = true;
                procExtract.OutputDataReceived += OutputHandler;
                // Clears output left from an earlier run before the new one starts.
                extractStdOut.Length = 0;
                // Set before Start so an immediate exit cannot be overwritten afterwards.
                threadStatus = win32Api.ResultStatus.Continue;

                procExtract.EnableRaisingEvents = true;
                // Exited is marshalled onto this form's UI thread, so procExtract_Exited only runs
                // while that thread pumps messages. mainProc's DoEvents loop does the pumping. If
                // the UI thread were blocked instead, threadStatus would stay Continue and the
                // wait below would never end. The handler is attached before Start, so a quick
                // exit is not missed.
                procExtract.SynchronizingObject = this;
                procExtract.Exited += new EventHandler(procExtract_Exited);
                common.writeLog(common.ErrorLevel.Level3, "結合開始");
                procExtract.Start();
                // Asynchronous reading may start only after Start.
                procExtract.BeginOutputReadLine();
                // 開始の直前に中止されると中止処理では止められないため、ここで止める
                if (canceled && !procExtract.HasExited)
                {
                    procExtract.Kill();
                }
                // Polls every 500 ms until procExtract_Exited sets the result.
                while (threadStatus == win32Api.ResultStatus.Continue)
                {
                    Application.DoEvents();
                    Thread.Sleep(500);
                }

                common.writeLog(common.ErrorLevel.Level3, "結合終了");
                // Exit code is read before cleanup. The parameterless WaitForExit also waits for
                // the asynchronous stdout reads, so the buffer is complete before it is logged.
                // The field is cleared so the cancel dialog cannot kill a finished process.
                int exitCode = procExtract.ExitCode;
                procExtract.WaitForExit();
                procExtract.CancelOutputRead();
                procExtract.Close();
                procExtract.Dispose();
                procExtract = null;
                stdOut = extractStdOut.ToString();
                common.writeLog(common.ErrorLevel.Level3,
                    stdOut);
                // Success returns true. Stoped returns false without a dialog, because the user
                // cancelled. Any other status logs the exit code and output and shows E999.
                if (threadStatus == win32Api.ResultStatus.Completed)
                {
                    common.writeLog(common.ErrorLevel.Level3, "結合成功");
                    return true;
                }
                else if (threadStatus == win32Api.ResultStatus.Stoped)
                {
                    common.writeLog(common.ErrorLevel.Level3, "結合中断");
                    return false;
                }
                common.writeLog(common.ErrorLevel.Level3, "結合失敗");
                common.Trace = Environment.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, "結合エラー　エラーコード:" + exitCode.ToString());
                common.writeLog(common.ErrorLevel.Level1, stdOut);
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E999");
                return false;
            }
            catch (Exception exc)
            {
                common.Trace = exc.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                stdOut = extractStdOut.ToString();
                common.writeLog(common.ErrorLevel.Level3,
                    stdOut);
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E999");
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ結合 END");
            }
        }

        private void procExtract_Exited(object sender, EventArgs e)
        {
            // Only exit code 0 is success. -1 comes from Kill in the cancel dialog and counts as a
            // stop; every other code is a failure.
            // Mono では Kill (SIGKILL) の終了コードが -1 ではなく 137 (128+9) になるため、中止時はこれも中断とする
            if (procExtract.ExitCode == 0)
            {
                threadStatus = win32Api.ResultStatus.Completed;
            }
            else if (procExtract.ExitCode == -1 || (canceled && procExtract.ExitCode == 137))
            {
                threadStatus = win32Api.ResultStatus.Stoped;
            }
            else
                threadStatus = win32Api.ResultStatus.Failed;
        }

        /// <summary>
        /// Static because the buffer is static. At the end of the stream Data is null, which
        /// appends an empty line.
        /// </summary>
        private static void OutputHandler(object o, DataReceivedEventArgs args)
        {
            extractStdOut.AppendLine(args.Data);
        }
        #endregion
        #region 地図データ更新メソッド
        /// <summary>
        /// 地図更新開始連絡処理
        /// </summary>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool mapDataUpdateStartNotify()
        {
            string cid = null;
            if (common.Is7G)
            {
                cid = common.CidHash;
            }
            else
            {
                cid = common.Cid;
            }
            //地図更新開始連絡
            string status = Api.StartMapUpdate(cid);
            if (status != "0")
            {
                Invoke(new setErrorDelegate(showErrDlg), status);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 地図更新開始解凍連絡処理
        /// </summary>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool mapDataExtractStartNotify()
        {
            string cid = null;
            if (common.Is7G)
            {
                cid = common.CidHash;
            }
            else
            {
                cid = common.Cid;
            }
            //地図更新開始データ解凍連絡
            string status = Api.StartDataExtract(cid);
            if (status != "0")
            {
                Invoke(new setErrorDelegate(showErrDlg), status);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 地図更新XMLから更新地図ファイル名全てを取得
        /// </summary>
        /// <param name="pExtDir">解凍先ディレクトリ</param>
        /// <returns>更新地図情報</returns>
        private List<string> getUpdateMapFiles(string pExtDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新地図ファイル名取得");
            List<string> mapFilenames = new List<string>();
            try
            {

                XmlDocument doc = common.MiXml;
                string selectedCMU = frmPrev.selectedCmuDisp;
                string updateMapVerYear = frmPrev.getUpdateMapVersionYear();
                string xmlPath = "CMU[@range='" + selectedCMU +
                    "']/YEAR[@yyyy='" + updateMapVerYear + "']";
                XmlNodeList mapsChecksums = null;
                // 7GK reads the K XML, and 7G without K the main XML, both at the update-version
                // node.
                if (common.Is7G)
                {
                    if (common.Is7GK)
                    {
                        XmlNode node = MapInfoXml.getMapNode7G(common.KMiXml,
                                        selectedCMU,
                                        frmPrev.getUpdateMapVersion());
                        mapsChecksums = node.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                    }
                    else
                    {
                        XmlNode node = MapInfoXml.getMapNode7G(common.MiXml,
                                    selectedCMU,
                                    frmPrev.getUpdateMapVersion());
                        mapsChecksums = node.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                    }
                }
                else
                {
                    XmlNode mapNode = doc.DocumentElement.SelectSingleNode(xmlPath);
                    mapsChecksums = frmPrev.getLatestMapNode(mapNode)
                        .SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                }
                // Each path is pExtDir + "\" + the XML name, keeping the XML's '/': "MAP/A.DAT"
                // gives ...\ext\MAPX\MAP/A.DAT, the form updateMapData expects.
                for (int cnt = 0; cnt < mapsChecksums.Count; cnt++)
                {
                    mapFilenames.Add(pExtDir + "\\" + mapsChecksums[cnt].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText);
                }

                // 7G also copies every file of the ALL node, appended after the update files.
                if (common.Is7G)
                {
                    if (common.Is7GK)
                    {
                        XmlNode node = MapInfoXml.getALLMapNode7G(common.KMiXml,
                                        selectedCMU,
                                        frmPrev.getUpdateMapAllVersion());
                        mapsChecksums = node.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                    }
                    else
                    {
                        XmlNode node = MapInfoXml.getALLMapNode7G(common.MiXml,
                                    selectedCMU,
                                    frmPrev.getUpdateMapAllVersion());
                        mapsChecksums = node.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                    }

                    for (int cnt = 0; cnt < mapsChecksums.Count; cnt++)
                    {
                        mapFilenames.Add(pExtDir + "\\" + mapsChecksums[cnt].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText);
                    }
                }
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "更新地図ファイル名取得 END");
            }
            return mapFilenames;
        }

        /// <summary>
        /// 地図データ更新進捗更新
        /// </summary>
        /// <param name="pFileNum">更新ファイル数</param>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool updateMapUpdProgress(int pFileNum)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ更新)");

            // Bar runs from 0 to file count + 1. updateMapData sets step 1 before the first copy
            // so the bar moves at once.
            Invoke(new initProgressValueDelegate(initMapUpdProgress), new object[2] { 0, pFileNum + 1 });

            // 進捗状態更新
            progressState = "2";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                progFile.UpdateState(common.Cid, progressState,
                Properties.Settings.Default.TempFolder);
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return false;
            }

            // SD状態：書き換え中
            common.writeLog(common.ErrorLevel.Level3, "SD状態変更：書き換え中");
            // From here the card counts as being rewritten; showErrDlg reports this state in E999.
            common.SDState = common.eSdState.Writing;

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ更新) END");
            return true;
        }

        private void initMapUpdProgress(int pValue, int pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新進捗状態準備 value:"
                        + pValue.ToString()
                        + ",max:" + pMaxValue.ToString());
            prgMapUpd.Maximum = pMaxValue;
            prgMapUpd.Value = pValue;

            prgMapUpd.Visible = true;
            lblMapUpd.Text = ">" + LBL_UPDATE;
            lblMapUpd.Font = new Font(lblMapUpd.Font.FontFamily,
                                        lblMapUpd.Font.Size,
                                        FontStyle.Bold);
            lblMapUpdFileNum.Text =
                pValue.ToString() + "/" + pMaxValue.ToString();
            lblMapUpdFileNum.Visible = true;

        }

        /// <summary>
        /// SDデータ削除
        /// </summary>
        /// <returns>true : 正常 ／ false : エラー</returns>
        private bool deleteSDData()
        {
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除");
            bool mapSDFormatResult = false;

            bool isPartition = true;
            bool isEnoughCapacity = true;

            string formatOutMessage = "";
            int formatResult = 0;

            try
            {

                // A failing partition check is only reported. isPartition stays true and the
                // deletion continues.
                try
                {
                    isPartition =
                    common.isMapSdPartition(common.SdDrive.Substring(0, 2), common.Pid);
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                    AppInfo info = AppInfo.GetInstance();
                    info.Update(ex.ToString());
                    Api.ErrorInfo(common.Cid, info.ToString());
                }

                // Card missing before anything is deleted: E008, shown on the UI thread.
                if (!Directory.Exists(common.SdDrive))
                {
                    // 作業スレッドのため画面のスレッドで表示する
                    Invoke(new setErrorDelegate(showErrDlg), "E008");
                    return false;
                }

                // A card seen with one partition is refused. The catch below turns this into E014.
                if (!isPartition)
                {
                    throw new Exception("パーティション数が1つとして認識されました。");
                }

                // 7G: old map files are deleted, then free space must cover the MAP_SIZE of the
                // update node plus that of the ALL node. With "1.5G" and "512M" that is 1610612736
                // + 536870912 = 2147483648 bytes; less free space leads to E020.
                if (common.Is7G)
                {
                    mapSDFormatResult = deleteSDData7G();
                    DriveInfo updateInfo = new DriveInfo(common.SdDrive);

                    XmlDocument doc = common.MiXml;
                    if (common.Is7GK)
                    {
                        doc = common.KMiXml;
                    }   
                    
                    string selectedCMU = frmPrev.selectedCmuDisp;

                    string mapSize = MapInfoXml.getMapNode7G(doc,
                                    selectedCMU,
                                    frmPrev.getUpdateMapVersion()).SelectSingleNode("MAP_SIZE").InnerText;
                   string mapAllSize = MapInfoXml.getALLMapNode7G(doc,
                                   selectedCMU,
                                   frmPrev.getUpdateMapAllVersion()).SelectSingleNode("MAP_SIZE").InnerText;
                   long mapTotalSize = convertByte(mapSize) + convertByte(mapAllSize);
                    if (updateInfo.AvailableFreeSpace < mapTotalSize)
                    {
                        isEnoughCapacity = false;
                    }
                    if (!mapSDFormatResult || !isEnoughCapacity)
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    // Other models format the whole drive. A non-zero result leads to E016 with
                    // the captured output.
                    common.writeLog(common.ErrorLevel.Level1, "ドライブフォーマット");
                    //SDドライブをフォーマットする
                    formatResult =
                        common.foramtDrive2(common.SdDrive, out formatOutMessage);
                    if (formatResult != 0)
                    {
                        throw new Exception();
                    }
                }


                return true;
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());

                if (!Directory.Exists(common.SdDrive))
                {
                    Invoke(new setErrorDelegate(showErrDlg), "E008");
                }
                else if (!isPartition)
                {
                    Invoke(new setErrorDelegate(showErrDlg), "E014");
                }
                else if (!isEnoughCapacity)
                {
                    Invoke(new setErrorDelegate(showErrDlg), "E020");
                }
                else if (formatResult != 0)
                {
                    if (!string.IsNullOrEmpty(formatOutMessage))
                    {
                        common.FomratErrorInfo = formatOutMessage;
                    }
                    else
                    {
                        common.FomratErrorInfo = string.Empty;
                    }
                    Invoke(new setErrorDelegate(showErrDlg), "E016");
                }
                else
                {
                    Invoke(new setErrorDelegate(showErrDlg), "E999");
                }
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SDデータ削除 END");
            }
        }



        /// <summary>
        /// SDデータ削除
        /// </summary>
        /// <returns>true : 正常 ／ false : エラー</returns>
        private bool deleteSDData7G()
        {           
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除7G");
            // FILE_NAME values may use either separator, so both are split on.
            char[] splitChar = new char[] { '/', '\\' };
            Dictionary<string, object> rootPaths = new Dictionary<string, object>();
            string cardPath = null;
            try
            {
                XmlDocument doc = common.MiXml;
                if (common.Is7GK)
                {
                    doc = common.KMiXml;
                }
                string selectedCMU = frmPrev.selectedCmuDisp;

                XmlNode mapNode = MapInfoXml.getMapNode7G(doc,
                                selectedCMU,
                                frmPrev.getUpdateMapVersion());
                XmlNodeList mapsChecksums = mapNode.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);

                // Collects the distinct top-level names of every file in the update and ALL nodes:
                // "MAP/SUB/A.DAT" and "MAP/B.DAT" both give "MAP", and "ROOT.DAT" gives
                // "ROOT.DAT".
                for (int cnt = 0; cnt < mapsChecksums.Count; cnt++)
                {
                    string rootpath = mapsChecksums[cnt].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText.Split(splitChar)[0];
                    if (!rootPaths.ContainsKey(rootpath))
                    {
                        rootPaths.Add(rootpath, null);
                    }
                }

                mapNode = MapInfoXml.getALLMapNode7G(doc,
                                selectedCMU,
                                frmPrev.getUpdateMapAllVersion());
                mapsChecksums = mapNode.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);

                for (int cnt = 0; cnt < mapsChecksums.Count; cnt++)
                {
                    string rootpath = mapsChecksums[cnt].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText.Split(splitChar)[0];
                    if (!rootPaths.ContainsKey(rootpath))
                    {
                        rootPaths.Add(rootpath, null);
                    }

                }
                foreach (var key in rootPaths.Keys)
                {
                    cardPath = common.SdDrive + key;
                    // Absent entries need no deletion.
                    if (!File.Exists(cardPath) && !Directory.Exists(cardPath))
                    {

                    }
                    else if ((File.GetAttributes(cardPath) & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        int cnt = 0;
                        List<string> list = FileUtil.GetAllFilesInfo(cardPath, ref cnt, FileUtil.ListCountMax, false);
                        // Deletes every file under the folder except NOW_DATA and the six m7g
                        // lcf/vlf names, compared case-insensitively. Each failing delete is
                        // logged and skipped, and DeleteEmptyFolder then removes emptied folders.
                        foreach (string filename in list)
                        {
                            string[] file = filename.Split(FileUtil.Delimiter);
                            try
                            {
                                string name = Path.GetFileName(file[0]).ToUpper();
                                if (name.Equals("NOW_DATA".ToUpper()) || name.Equals("m7g.lcf".ToUpper()) || name.Equals("m7g.vlf".ToUpper()) || name.Equals("m7gB.lcf".ToUpper())
                                    || name.Equals("m7gB.vlf".ToUpper()) || name.Equals("m7gC.lcf".ToUpper()) || name.Equals("m7gC.vlf".ToUpper()))
                                {
                                    continue;
                                }
                                File.Delete(file[0]);
                            }
                            catch (Exception)
                            {
                                common.writeLog(common.ErrorLevel.Level3, "ファイル削除エラー:" + cardPath);
                            }
                        }
                        FileUtil.DeleteEmptyFolder(cardPath);

                    }
                    else
                    {
                        // A top-level entry that is a file is deleted directly; a failure is
                        // logged and ignored.
                        try
                        {
                            File.Delete(cardPath);
                        }
                        catch (Exception)
                        {
                            common.writeLog(common.ErrorLevel.Level3, "ファイル削除エラー:" + cardPath);
                        }
                    }
                }

            }
            catch(Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SDデータ削除7G END");
            }
            return true;
        }

        /// <summary>
        /// Parses a size with a G, M or K suffix using binary multiples, checking G first: "300K"
        /// gives 307200 and "2GB" gives 2147483648. The letter must follow at least one character,
        /// so "1024" or "G5" give 0.
        /// </summary>
        private long convertByte(string value)
        {
            long result = 0;
            value = value.ToUpper();
            if (value.IndexOf("G") > 0)
            {
                float temp = float.Parse(value.Substring(0, value.IndexOf("G")));
                result = (long)(temp * Math.Pow(2, 30));
            }
            else if (value.IndexOf("M") > 0)
            {
                float temp = float.Parse(value.Substring(0, value.IndexOf("M")));
                result = (long)(temp * Math.Pow(2, 20));
            }
            else if (value.IndexOf("K") > 0)
            {
                float temp = float.Parse(value.Substring(0, value.IndexOf("K")));
                result = (long)(temp * Math.Pow(2, 10));
            }
            return result;
        }

        /// <summary>
        /// 地図データ更新
        /// </summary>
        /// <param name="pUpdateFilenames">解凍ディレクトリ内見開始ファイル名リスト</param>
        /// <param name="pDestFilenames">出力先ファイル名リスト</param>
        /// <returns>true : 正常 ／ false : エラー</returns>
        private bool updateMapData(
            List<string> pUpdateFilenames
            , out List<string> pDestFilenames)
        {
            common.writeLog(common.ErrorLevel.Level1, "地図データ更新");

            pDestFilenames = new List<string>();
            setErrorDelegate setErrorDialogDelegate =
            new setErrorDelegate(showErrDlg);

            try
            {

                // 進捗状態コールバック定義
                setProgressValueDelegate setMapUpdProgressValueDelegate
                    = new setProgressValueDelegate(setMapUpdProgressValue);
                // 最初の進捗を表示
                Invoke(setMapUpdProgressValueDelegate, new object[] { 1 });

                common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始");
                string destFile;
                for (int cnt = 0; cnt < pUpdateFilenames.Count; cnt++)
                {
                    // フォルダ存在確認(フォルダ消されていたら異常終了)
                    if (!common.IsReadyTheSDdrive())
                    {
                        AppInfo info = AppInfo.GetInstance();
                        info.Update();
                        Api.ErrorInfo(common.Cid, info.ToString());
                        Invoke(setErrorDialogDelegate, "E008");
                        return false;
                    }

                    // The card path is everything after the last backslash of the source, with '/'
                    // turned into '\'. Extracted sources are extDir + '\' + the name from
                    // the XML, and XML names use '/', so the relative path survives:
                    // ...\ext\MAPX\MAP/SUB/A.DAT becomes SdDrive + "MAP\SUB\A.DAT". A diff zip
                    // taken from the download folder keeps only its file name.
                    destFile = common.SdDrive + pUpdateFilenames[cnt].Substring(
                        pUpdateFilenames[cnt].LastIndexOf("\\") + 1).
                        Replace('/', '\\');
                    // 7G diff files named in common.dicDiffFilename always go to
                    // SdDrive\MAP\<name>, whatever path they came from.
                    if (common.Is7G)
                    {
                        string fileName = Path.GetFileName(pUpdateFilenames[cnt]);
                        if (common.dicDiffFilename.Contains(fileName))
                        {
                            destFile = Path.Combine(common.SdDrive, "MAP", fileName);
                        }
                    }
                    common.writeLog(common.ErrorLevel.Level1,
                        "更新地図出力先:" + destFile);
                    // Recorded before the copy, so the destination list keeps the source order for
                    // verifyMapData.
                    pDestFilenames.Add(destFile);

                    common.writeLog(common.ErrorLevel.Level3,
                        "地図データ更新開始：" + pUpdateFilenames[cnt]);
                    // Windows copy needs backslashes throughout the source path.
                    string srcFile =
                        pUpdateFilenames[cnt].Replace('/', '\\');
                    string destDir = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                    // Overwrites any existing card file. copy_ProgressChanged can abort it after a
                    // cancel.
                    win32Api.ResultStatus ret =
                        win32.CopyStart(srcFile, destFile, true);

                    common.writeLog(common.ErrorLevel.Level3,
                        "地図データ更新終了：" + pUpdateFilenames[cnt]);
                    if (ret == win32Api.ResultStatus.Completed)
                    {
                        // Step cnt + 2 because step 1 was shown before the loop. With 3 files the
                        // max is 4 and the bar shows 2, 3, 4, reaching done on the last copy.
                        Invoke(setMapUpdProgressValueDelegate,
                            new object[1] { cnt + 2 });
                        continue;
                    }
                    else if (ret == win32Api.ResultStatus.Failed)
                    {
                        common.Trace = Environment.StackTrace;
                        if (Directory.Exists(common.SdDrive))
                        {
                            AppInfo info = AppInfo.GetInstance();
                            info.Update();
                            info.SetAddInfo("Copy Error: src[" + srcFile + "],dst[" + destFile + "]");
                            Api.ErrorInfo(common.Cid, info.ToString());
                            Invoke(setErrorDialogDelegate, "E007");
                        }
                        else
                        {
                            AppInfo info = AppInfo.GetInstance();
                            info.Update();
                            info.SetAddInfo("Copy Error SD not exists: src[" + srcFile + "],dst[" + destFile + "]");
                            Api.ErrorInfo(common.Cid, info.ToString());
                            Invoke(setErrorDialogDelegate, "E008");
                        }
                        return false;
                    }
                }
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新終了");
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(setErrorDialogDelegate, "E999");
                return false;
            }

            return true;
        }

        private void copy_ProgressChanged(
            object sender, win32Api.CopyProgressEventArgs e)
        {
            // Runs during CopyStart on the worker thread. After a cancel it pauses 500 ms and then
            // tells the copy to abort.
            if (canceled == true)
            {
                Thread.Sleep(500);
                e.CopyProgressResult =
                    win32Api.CopyProgressResult.PROGRESS_CANCEL;
            }
        }

        /// <summary>
        /// 地図データ検証進捗更新
        /// </summary>
        /// <param name="pFileNum">検証ファイル数</param>
        /// <returns>true 正常 ／ false エラー</returns>
        private bool updateMapVerifyProgress(int pFileNum)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ検証)");

            // Bar runs from 0 to file count + 1. The final step is set in threadAfterDownload
            // after the update record is written.
            Invoke(new initProgressValueDelegate(initVerifyProgress), new object[2] { 0, pFileNum + 1 });

            // 進捗状態更新
            progressState = "3";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                progFile.UpdateState(common.Cid, progressState,
                Properties.Settings.Default.TempFolder);
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                Invoke(new setErrorDelegate(showErrDlg), "E999");
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ検証) END");
            return true;
        }

        private void initVerifyProgress(int pValue, int pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ検証進捗状態準備 value:"
                        + pValue.ToString()
                        + ",max:" + pMaxValue.ToString());
            prgMapVerify.Maximum = pMaxValue;
            prgMapVerify.Value = pValue;

            prgMapVerify.Visible = true;
            lblMapVerify.Text = ">" + LBL_VERIFY;
            lblMapVerify.Font = new Font(lblMapVerify.Font.FontFamily,
                                        lblMapVerify.Font.Size,
                                        FontStyle.Bold);
            lblMapVerifyFileNum.Text =
                pValue.ToString() + "/" + pMaxValue.ToString();
            lblMapVerifyFileNum.Visible = true;
        }

        /// <summary>
        /// 地図データ検証
        /// </summary>
        /// <returns>Success : 整合性OK ／ Failed : 整合性NG ／ Error : エラー</returns>
        private resultStatus verifyMapData(
            List<string> ckFiles, string extPath,ref bool isExtDirty)
        {
            common.writeLog(common.ErrorLevel.Level1, "地図データ検証");
            setErrorDelegate setErrorDialogDelegate =
                new setErrorDelegate(showErrDlg);

            try
            {
                // 進捗状態コールバック定義
                setProgressValueDelegate setProgressValueDelegate =
                    new setProgressValueDelegate(setVerifyProgressValue);

                // 地図ファイル検証
                for (int cnt = 0; cnt < ckFiles.Count; cnt++)
                {
                    // キャンセル確認
                    if (canceled == true)
                    {
                        Thread.Sleep(500);
                        return resultStatus.Failed;
                    }

                    // フォルダ存在確認(フォルダ消されていたら異常終了)
                    if (!common.IsReadyTheSDdrive())
                    {
                        AppInfo infoSd = AppInfo.GetInstance();
                        infoSd.Update();
                        Api.ErrorInfo(common.Cid, infoSd.ToString());
                        Invoke(setErrorDialogDelegate, "E008");
                        return resultStatus.Error;
                    }

                    // XMLの該当ファイル名のCHECK_SUMの値を取得する
                    string ckFile = ckFiles[cnt].Replace(common.SdDrive, "");
                    common.writeLog(common.ErrorLevel.Level3, "検証ファイル名：" + ckFile);

                    List<string> chkSums = getCheckSumValue(ckFile);

                    // A 7G diff file has no XML entry, so its accepted hash is the zip MD5 from
                    // common.dicDiffZip, keyed by the first 15 characters of the name.
                    if (common.Is7G)
                    {
                        if (chkSums.Count == 0)
                        {
                            string fileName = Path.GetFileName(ckFile);
                            if (common.dicDiffFilename.Contains(fileName))
                            {
                                DiffZip diff = common.dicDiffZip[fileName.Substring(0, 15)];
                                chkSums.Add(diff.Md5sum.ToUpper());
                            }
                        }
                    }

                    // Every accepted value is stored uppercase, so the computed hash is uppercased
                    // too. An empty list can never match.
                    string sdHash = getFileMD5Hash(ckFiles[cnt]);
                    if (chkSums.Contains(sdHash.ToUpper()))
                    {
                        common.writeLog(common.ErrorLevel.Level3, "同一ハッシュ値");
                        // Step cnt + 1: with 3 files and max 4 the bar reads 1, 2, 3, and the
                        // fourth step waits for the update record.
                        Invoke(setProgressValueDelegate, cnt + 1);
                        continue;
                    }

                    // 検証NG
                    common.writeLog(common.ErrorLevel.Level3, "不整合ハッシュ値");
                    // Builds a mismatch report with the card file, the XML name, the card hash and
                    // the accepted hashes, then adds the hash, size and timestamp of the extracted
                    // copy at extPath\<XML name>.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("---hash unmatch---")
                        .Append(AppInfo.Newline);
                    sb.Append("file1(onSD):")
                        .Append(ckFiles[cnt])
                        .Append(AppInfo.Newline);
                    sb.Append("file2(XML) :")
                        .Append(ckFile)
                        .Append(AppInfo.Newline);
                    sb.Append("file1(onSD)hash:")
                        .Append(sdHash)
                        .Append(AppInfo.Newline);
                    sb.Append("file2(XML) hash:");
                    foreach (var chkSum in chkSums)
                    {
                        sb.Append(chkSum);
                        sb.Append(",");
                    }
                    sb.Append(AppInfo.Newline);
                    string file3Path = Path.Combine(extPath, ckFile);
                    string file3Hash = getFileMD5Hash(file3Path);
                    sb.Append("file3(Ext):")
                        .Append(file3Path)
                        .Append(AppInfo.Newline);
                    sb.Append("file3(Ext) hash:")
                        .Append(file3Hash)
                        .Append(AppInfo.Newline);
                    // A size or timestamp that cannot be read is written as "error" instead of
                    // stopping the report.
                    try
                    {
                        FileInfo file3Info = new FileInfo(file3Path);
                        sb.Append("file3(size):")
                        .Append(file3Info.Length)
                        .Append(AppInfo.Newline);
                        sb.Append("file3(timestamp):")
                        .Append(file3Info.LastWriteTime)
                        .Append(AppInfo.Newline);
                    }
                    catch (Exception) 
                    {
                        sb.Append("file3(size):")
                        .Append("error")
                        .Append(AppInfo.Newline);
                        sb.Append("file3(timestamp):")
                        .Append("error")
                        .Append(AppInfo.Newline);
                    }
                    try
                    {
                        FileInfo file1Info = new FileInfo(ckFiles[cnt]);
                        sb.Append("file1(size):")
                        .Append(file1Info.Length)
                        .Append(AppInfo.Newline);
                        sb.Append("file1(timestamp):")
                        .Append(file1Info.LastWriteTime)
                        .Append(AppInfo.Newline);
                    }
                    catch (Exception) 
                    {
                        sb.Append("file1(size):")
                        .Append("error")
                        .Append(AppInfo.Newline);
                        sb.Append("file1(timestamp):")
                        .Append("error")
                        .Append(AppInfo.Newline);
                    }
                    // If the extracted copy also fails, the fault is in extraction, so the caller
                    // records stage 1-3 instead of offering restore.
                    if (!chkSums.Contains(file3Hash.ToUpper()))
                    {
                        isExtDirty = true;
                    }
                    AppInfo info = AppInfo.GetInstance();
                    info.Update();
                    info.SetAddInfo(sb.ToString());
                    Api.ErrorInfo(common.Cid, info.ToString());
                    // E012 is shown for every mismatch, whether or not the extraction was bad.
                    Invoke(setErrorDialogDelegate, "E012");

                    return resultStatus.Failed;
                }
                return resultStatus.Success;
            }
            catch (Exception exc)
            {
                common.Trace = exc.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update(exc.ToString());
                Api.ErrorInfo(common.Cid, info.ToString());
                // An exception with the first card file missing is taken as card removal (E008);
                // otherwise E999.
                if (!File.Exists(ckFiles[0]))
                {
                    Invoke(setErrorDialogDelegate, "E008");
                }
                else
                {
                    Invoke(setErrorDialogDelegate, "E999");
                }
                return resultStatus.Error;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ検証 END");
            }
        }

        /// <summary>
        /// CHECK_SUM_VALUE取得
        /// </summary>
        /// <param name="pFilename">ファイル名</param>
        /// <returns>CHECK_SUM_VALUE</returns>
        private List<string> getCheckSumValue(string pFilename)
        {
            common.writeLog(common.ErrorLevel.Level3, "CHECK_SUM_VALUE取得");
            try
            {
                // 7GK answers from the dictionary built in getDlFileCommon, after converting '\'
                // to '/'. An unknown name gives an empty list.
                if (common.Is7GK)
                {
                    try
                    {
                        pFilename = pFilename.Replace("\\", "/");
                        List<string> checkSumValue7GK;
                        if (dicCheckSum.TryGetValue(pFilename, out checkSumValue7GK))
                        {
                            common.writeLog(common.ErrorLevel.Level3, String.Format("7GK Filename:{0},  CHECK_SUM_VALUE:{1}, NUM:{2}",
                               pFilename, checkSumValue7GK[0], checkSumValue7GK.Count));
                            return checkSumValue7GK;
                        }
                       
                        common.writeLog(common.ErrorLevel.Level3, "7GK 対象CHECK_SUM_VALUE無し");
                        return new List<string>();
                    }
                    catch (Exception)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "7GK Exp 対象CHECK_SUM_VALUE無し");
                        return new List<string>();
                    }
                }

                XmlDocument doc = common.MiXml;
                string selectedCMU = frmPrev.selectedCmuDisp;
                string updateMapVerYear = frmPrev.getUpdateMapVersionYear();
                string xmlPath = "CMU[@range='" + selectedCMU +
                    "']/YEAR[@yyyy='" + updateMapVerYear + "']";
                XmlNodeList checkSums = null;
                XmlNodeList allCheckSums = null;
                pFilename = pFilename.Replace("\\", "/");

                // 7G searches the update node first, then the ALL node, both in the main XML.
                // Other models search the latest node under the selected YEAR.
                if (common.Is7G)
                {
                    checkSums = MapInfoXml.getMapNode7G(common.MiXml,
                                selectedCMU,
                                frmPrev.getUpdateMapVersion()).SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                    allCheckSums = MapInfoXml.getALLMapNode7G(common.MiXml,
                                selectedCMU,
                                frmPrev.getUpdateMapAllVersion()).SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);

                }
                else
                {
                    XmlNode mapNode = doc.DocumentElement.SelectSingleNode(xmlPath);
                    checkSums =
                        frmPrev.getLatestMapNode(mapNode).SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]);
                }
                List<string> checkSumValue = new List<string>();
                // The first match in the update node wins. The ALL node is searched only on 7G;
                // otherwise allCheckSums stays null. Names compare case-sensitively.
                for (int cnt = 0; cnt < checkSums.Count; cnt++)
                {
                    if (checkSums[cnt].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText == pFilename)
                    {
                        string value =
                            checkSums[cnt].SelectSingleNode(common.TAG_CHECK_SUM_VALUE[common.TagIndex]).InnerText;
                        common.writeLog(common.ErrorLevel.Level1,
                            "Filename:" + pFilename +
                            "\tCHECK_SUM_VALUE:" + value.ToUpper());
                        checkSumValue.Add(value.ToUpper());

                        XmlNode alternateValue = checkSums[cnt].SelectSingleNode(common.TAG_ALTERNATE_CHECK_SUM_VALUE[common.TagIndex]);
                        if (alternateValue != null)
                        {
                            // Alternates are separated by '@'. Only pieces that regexMd5sum
                            // accepts as a whole 32-hex value are added, uppercased; other pieces
                            // are logged and dropped. The primary value is added without this
                            // check.
                            string[] alternateStringList = alternateValue.InnerText.Trim().Split('@');
                            foreach (var alternateString in alternateStringList)
                            {
                                common.writeLog(common.ErrorLevel.Level3,
                             "Filename:" + pFilename +
                             "\talternateCheckSum:" + alternateString.ToUpper());
                                Match match = regexMd5sum.Match(alternateString);
                                if (match.Success)
                                {
                                    string alternateValueStr = match.Groups["md5"].Value;
                                    common.writeLog(common.ErrorLevel.Level1,
                                  "Filename:" + pFilename +
                                  "\tALTERNATE_CHECK_SUM_VALUE:" + alternateValueStr.ToUpper());
                                    checkSumValue.Add(alternateValueStr.ToUpper());
                                }
                            }
                        }


                        return checkSumValue;
                    }
                }
                for (int cnt = 0; allCheckSums != null && cnt < allCheckSums.Count; cnt++)
                {
                    if (allCheckSums[cnt].SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText == pFilename)
                    {
                        string value =
                            allCheckSums[cnt].SelectSingleNode(common.TAG_CHECK_SUM_VALUE[common.TagIndex]).InnerText;
                        common.writeLog(common.ErrorLevel.Level1,
                            "Filename:" + pFilename +
                            "\tCHECK_SUM_VALUE:" + value.ToUpper());
                        checkSumValue.Add(value.ToUpper());

                        XmlNode alternateValue = allCheckSums[cnt].SelectSingleNode(common.TAG_ALTERNATE_CHECK_SUM_VALUE[common.TagIndex]);
                        if (alternateValue != null)
                        {
                            string[] alternateStringList = alternateValue.InnerText.Trim().Split('@');
                            foreach (var alternateString in alternateStringList)
                            {
                                common.writeLog(common.ErrorLevel.Level3,
                             "Filename:" + pFilename +
                             "\talternateCheckSum:" + alternateString.ToUpper());
                                Match match = regexMd5sum.Match(alternateString);
                                if (match.Success)
                                {
                                    string alternateValueStr = match.Groups["md5"].Value;
                                    common.writeLog(common.ErrorLevel.Level1,
                                  "Filename:" + pFilename +
                                  "\tALTERNATE_CHECK_SUM_VALUE:" + alternateValueStr.ToUpper());
                                    checkSumValue.Add(alternateValueStr.ToUpper());
                                }
                            }
                        }


                        return checkSumValue;
                    }
                }

                // No entry found: an empty list, which verifyMapData may fill from the diff zip
                // table.
                common.writeLog(common.ErrorLevel.Level3, "対象CHECK_SUM_VALUE無し");
                return checkSumValue;
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3,
                    "CHECK_SUM_VALUE取得 END");
            }
        }

        /// <summary>
        /// ユーザ情報更新通知
        /// </summary>
        /// <returns>処理結果</returns>
        private bool callUserInfoUpdateNotify()
        {
            string cmuVersionName;
            // Both failures are only logged; no dialog appears and the update still completes.
            // Only the first failure is also reported to the server.
            string result = common.getCmuVersionName(frmPrev.selectedCmuDisp,
                out cmuVersionName);
            if (result != "0")
            {
                common.writeLog(common.ErrorLevel.Level3,
                    "ユーザ情報更新エラー(アラート非表示) ErrCD:"
                     + result);
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
                return false;
            }
            // ユーザ情報更新通知
            string cid = null;
            if (common.Is7G)
            {
                cid = common.CidHash;
            }
            else
            {
                cid = common.Cid;
            }

            // Registers the new map version and CMU version name for this device.
            result = Api.UpdateUserInfo(
                    cid, frmPrev.getUpdateMapVersion(),
                    cmuVersionName);
            if (result != "0")
            {
                common.writeLog(common.ErrorLevel.Level3,
                    "ユーザ情報更新エラー(アラート非表示) ErrCD:"
                     + result);
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// 進捗ファイル削除
        /// </summary>
        private void deleteProg(bool pIsDlgShow)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル削除");
            try
            {
                // Removes this CID's entry from the progress file, so the next start is not
                // treated as a resume.
                progFile.deleteState(common.Cid);
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                // With pIsDlgShow a failure shows E999 through Invoke, which also works when
                // already on the UI thread. Otherwise it is only logged.
                if (pIsDlgShow)
                {
                    common.Trace = exc.StackTrace;
                    AppInfo info = AppInfo.GetInstance();
                    info.Update();
                    Api.ErrorInfo(common.Cid, info.ToString());
                    Invoke(new setErrorDelegate(showErrDlg), "E999");
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level1,
                        "進捗管理ファイルの該当CID行削除削除時エラー：" + exc.Message);
                }
            }
        }

        /// <summary>
        /// 一時ファイル削除
        /// </summary>
        private void deleteTempFileData(bool pIsDlgShow)
        {
            common.writeLog(common.ErrorLevel.Level3, "一時ファイル削除");
            try
            {
                //一時ファイルを削除
                string dirPath = frmPrev.getTempCidDir(Properties.Settings.Default.TempFolder);
                if (Directory.Exists(dirPath))
                {
                    // Only error dialogs may appear, and if the user dismisses one the deletion is
                    // dropped without an exception.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                        dirPath,
                        UIOption.OnlyErrorDialogs,
                        RecycleOption.DeletePermanently,
                        UICancelOption.DoNothing
                        );
                    common.writeLog(common.ErrorLevel.Level3,
                        "更新対象ダウンロードファイルフォルダ削除:" + dirPath);
                }
                    
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                if (pIsDlgShow)
                {
                    common.Trace = exc.StackTrace;
                    AppInfo info = AppInfo.GetInstance();
                    info.Update();
                    Api.ErrorInfo(common.Cid, info.ToString());
                    Invoke(new setErrorDelegate(showErrDlg), "E999");
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level1,
                        "一時ファイル削除時エラー：" + exc.Message);
                }
            }
        }

        private string getFileMD5Hash(string pFilename)
        {
            common.writeLog(common.ErrorLevel.Level3, "ファイルハッシュ値取得");
            try
            {
                //FileStream生成
                using (FileStream fs = new FileStream(pFilename,
                                                        FileMode.Open,
                                                        FileAccess.Read,
                                                        FileShare.Read))
                {
                    //MD5解析対象Stream生成
                    MD5CryptoServiceProvider csp = new MD5CryptoServiceProvider();
                    //ファイルハッシュ値取得処理
                    byte[] ret = csp.ComputeHash(fs);
                    fs.Close();
                    //バイト配列を16進文字列に変換
                    string hash = BitConverter.ToString(ret).Replace("-", "");
                    common.writeLog(common.ErrorLevel.Level1,
                        "ファイルハッシュ:" + hash);
                    return hash;
                }
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ファイルハッシュ値取得 END");
            }
        }

        /// <summary>
        /// Adds bit 0x200 to the window class style. The getter demands unmanaged-code permission.
        /// </summary>
        protected override CreateParams CreateParams
        {
            [System.Security.Permissions.SecurityPermissionAttribute(
            System.Security.Permissions.SecurityAction.Demand,
             Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle = cp.ClassStyle | 0x200;
                return cp;
            }
        }

        private void frm010MapUpdate_FormClosing(
            object sender, FormClosingEventArgs e)
        {
            CloseReason closeReson = e.CloseReason;
            common.writeLog(common.ErrorLevel.Level3,
                "画面010 クローズ理由：" + closeReson.ToString());
            common.writeLog(common.ErrorLevel.Level3,
                "画面007 表示フラグ：" + flgShowPrev.ToString());
            // Every close, whatever its reason, is refused until the flow sets flgShowPrev, so the
            // user cannot close the form while a stage runs.
            if (!flgShowPrev)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 地図ダウンロード進捗バー更新
        /// </summary>
        /// <param name="pValue"></param>
        private void setDownloadProgressValue(int pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗状態更新 value:"
                        + pValue.ToString());
            // A value above Maximum would throw, so callers step at most to the max set in
            // initDownloadProgress. With 5 parts the max is 6: five downloads reach 5 and
            // extraction reaches 6, which shows done.
            this.prgDataDL.Value = pValue;
            lblDataDLFileNum.Text =
                pValue.ToString() + "/" + prgDataDL.Maximum.ToString();
            if (pValue == prgDataDL.Maximum)
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗100%");
                prgDataDL.Visible = false;
                lblDataDLComp.Visible = true;
                lblDataDL.Text = LBL_DOWNLOAD;
                lblDataDL.Font = new Font(lblDataDL.Font.FontFamily,
                                        lblDataDL.Font.Size,
                                        FontStyle.Regular);
            }
        }

        /// <summary>
        /// データバックアップ進捗バー更新
        /// </summary>
        /// <param name="pValue"></param>
        private void setBackupProgressValue(int pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗状態更新 value:"
                        + pValue.ToString());
            // Reaching the max restores the plain label and replaces the bar with the done label.
            this.prgDataBackup.Value = pValue;

            lblDataBackupFileNum.Text =
                pValue.ToString() + "/" + prgDataBackup.Maximum.ToString();

            if (pValue == prgDataBackup.Maximum)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗100%");
                prgDataBackup.Visible = false;
                lblDataBackupComp.Visible = true;
                lblDataBackup.Text = LBL_BACK_UP;
                lblDataBackup.Font = new Font(lblDataBackup.Font.FontFamily,
                                        lblDataBackup.Font.Size,
                                        FontStyle.Regular);
            }
        }

        /// <summary>
        /// 地図データ更新進捗バー更新
        /// </summary>
        /// <param name="pValue"></param>
        private void setMapUpdProgressValue(int pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新進捗状態更新 value:"
                        + pValue.ToString());
            // The value reaches the max on the last copy because of the initial step 1.
            this.prgMapUpd.Value = pValue;

            lblMapUpdFileNum.Text =
                pValue.ToString() + "/" + prgMapUpd.Maximum.ToString();

            if (pValue == prgMapUpd.Maximum)
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新進捗100%");
                prgMapUpd.Visible = false;
                lblMapUpdComp.Visible = true;
                lblMapUpd.Text = LBL_UPDATE;
                lblMapUpd.Font = new Font(lblMapUpd.Font.FontFamily,
                                        lblMapUpd.Font.Size,
                                        FontStyle.Regular);
            }
        }

        /// <summary>
        /// 地図データ検証進捗バー更新
        /// </summary>
        /// <param name="pValue"></param>
        private void setVerifyProgressValue(int pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ検証進捗状態更新 value:"
                        + pValue.ToString());
            // The value reaches the max only after the update record is written, which marks the
            // whole update as done.
            this.prgMapVerify.Value = pValue;

            lblMapVerifyFileNum.Text =
                pValue.ToString() + "/" + prgMapVerify.Maximum.ToString();

            if (pValue == prgMapVerify.Maximum)
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ検証進捗100%");
                prgMapVerify.Visible = false;
                lblMapVerifyComp.Visible = true;
                lblMapVerify.Text = LBL_VERIFY;
                lblMapVerify.Font = new Font(lblMapVerify.Font.FontFamily,
                                        lblMapVerify.Font.Size,
                                        FontStyle.Regular);
            }
        }

        #region Windows フォーム デザイナーで生成されたコード
        private IContainer components = null;

        /// <summary>
        /// Each stage has a label, a done label, a progress bar and a "done/total" label, arranged
        /// in rows.
        /// </summary>
        private Label label1;
        private Label lblDataBackup;
        private Label lblDataBackupComp;
        private Label lblDataDL;
        private Label lblDataDLComp;
        private ProgressBar prgDataBackup;
        private Label lblDataBackupFileNum;
        private Label lblDataDLFileNum;
        private Label lblMapUpd;
        private Label lblMapUpdComp;
        private Label lblMapUpdFileNum;
        private Label lblMapVerify;
        private Label lblMapVerifyComp;
        private Label lblMapVerifyFileNum;
        private Label label2;
        private Button btnCancel;
        private ProgressBar prgDataDL;
        private ProgressBar prgMapUpd;
        private ProgressBar prgMapVerify;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout of the four stage rows, two red warning lines and the cancel button,
        /// with the FormClosing, Load, Shown and Click handlers wired at the end.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm010MapUpdate));
            this.label1 = new System.Windows.Forms.Label();
            this.lblDataBackup = new System.Windows.Forms.Label();
            this.lblDataBackupComp = new System.Windows.Forms.Label();
            this.lblDataDL = new System.Windows.Forms.Label();
            this.lblDataDLComp = new System.Windows.Forms.Label();
            this.prgDataBackup = new System.Windows.Forms.ProgressBar();
            this.lblDataBackupFileNum = new System.Windows.Forms.Label();
            this.lblDataDLFileNum = new System.Windows.Forms.Label();
            this.lblMapUpd = new System.Windows.Forms.Label();
            this.lblMapUpdComp = new System.Windows.Forms.Label();
            this.lblMapUpdFileNum = new System.Windows.Forms.Label();
            this.lblMapVerify = new System.Windows.Forms.Label();
            this.lblMapVerifyComp = new System.Windows.Forms.Label();
            this.lblMapVerifyFileNum = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.prgDataDL = new System.Windows.Forms.ProgressBar();
            this.prgMapUpd = new System.Windows.Forms.ProgressBar();
            this.prgMapVerify = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // label1
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.Red;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(288, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "更新作業中です。地図SDカードを抜かないでください。";
            // lblDataBackup
            this.lblDataBackup.AutoSize = true;
            this.lblDataBackup.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblDataBackup.Location = new System.Drawing.Point(25, 44);
            this.lblDataBackup.Name = "lblDataBackup";
            this.lblDataBackup.Size = new System.Drawing.Size(89, 12);
            this.lblDataBackup.TabIndex = 2;
            this.lblDataBackup.Text = "データバックアップ：";
            // lblDataBackupComp
            this.lblDataBackupComp.AutoSize = true;
            this.lblDataBackupComp.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblDataBackupComp.Location = new System.Drawing.Point(133, 44);
            this.lblDataBackupComp.Name = "lblDataBackupComp";
            this.lblDataBackupComp.Size = new System.Drawing.Size(29, 12);
            this.lblDataBackupComp.TabIndex = 2;
            this.lblDataBackupComp.Text = "完了";
            // lblDataDL
            this.lblDataDL.AutoSize = true;
            this.lblDataDL.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblDataDL.Location = new System.Drawing.Point(25, 80);
            this.lblDataDL.Name = "lblDataDL";
            this.lblDataDL.Size = new System.Drawing.Size(94, 12);
            this.lblDataDL.TabIndex = 2;
            this.lblDataDL.Text = "データダウンロード：";
            // lblDataDLComp
            this.lblDataDLComp.AutoSize = true;
            this.lblDataDLComp.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblDataDLComp.Location = new System.Drawing.Point(133, 80);
            this.lblDataDLComp.Name = "lblDataDLComp";
            this.lblDataDLComp.Size = new System.Drawing.Size(29, 12);
            this.lblDataDLComp.TabIndex = 2;
            this.lblDataDLComp.Text = "完了";
            // prgDataBackup
            this.prgDataBackup.Location = new System.Drawing.Point(135, 38);
            this.prgDataBackup.Name = "prgDataBackup";
            this.prgDataBackup.Size = new System.Drawing.Size(183, 23);
            this.prgDataBackup.TabIndex = 3;
            // lblDataBackupFileNum
            this.lblDataBackupFileNum.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblDataBackupFileNum.Location = new System.Drawing.Point(327, 44);
            this.lblDataBackupFileNum.Name = "lblDataBackupFileNum";
            this.lblDataBackupFileNum.Size = new System.Drawing.Size(47, 12);
            this.lblDataBackupFileNum.TabIndex = 2;
            this.lblDataBackupFileNum.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // lblDataDLFileNum
            this.lblDataDLFileNum.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblDataDLFileNum.Location = new System.Drawing.Point(327, 80);
            this.lblDataDLFileNum.Name = "lblDataDLFileNum";
            this.lblDataDLFileNum.Size = new System.Drawing.Size(47, 12);
            this.lblDataDLFileNum.TabIndex = 2;
            this.lblDataDLFileNum.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // lblMapUpd
            this.lblMapUpd.AutoSize = true;
            this.lblMapUpd.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapUpd.Location = new System.Drawing.Point(25, 116);
            this.lblMapUpd.Name = "lblMapUpd";
            this.lblMapUpd.Size = new System.Drawing.Size(87, 12);
            this.lblMapUpd.TabIndex = 2;
            this.lblMapUpd.Text = "地図データ更新：";
            // lblMapUpdComp
            this.lblMapUpdComp.AutoSize = true;
            this.lblMapUpdComp.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapUpdComp.Location = new System.Drawing.Point(133, 116);
            this.lblMapUpdComp.Name = "lblMapUpdComp";
            this.lblMapUpdComp.Size = new System.Drawing.Size(29, 12);
            this.lblMapUpdComp.TabIndex = 2;
            this.lblMapUpdComp.Text = "完了";
            // lblMapUpdFileNum
            this.lblMapUpdFileNum.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapUpdFileNum.Location = new System.Drawing.Point(327, 116);
            this.lblMapUpdFileNum.Name = "lblMapUpdFileNum";
            this.lblMapUpdFileNum.Size = new System.Drawing.Size(47, 12);
            this.lblMapUpdFileNum.TabIndex = 2;
            this.lblMapUpdFileNum.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // lblMapVerify
            this.lblMapVerify.AutoSize = true;
            this.lblMapVerify.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapVerify.Location = new System.Drawing.Point(25, 152);
            this.lblMapVerify.Name = "lblMapVerify";
            this.lblMapVerify.Size = new System.Drawing.Size(87, 12);
            this.lblMapVerify.TabIndex = 2;
            this.lblMapVerify.Text = "地図データ検証：";
            // lblMapVerifyComp
            this.lblMapVerifyComp.AutoSize = true;
            this.lblMapVerifyComp.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapVerifyComp.Location = new System.Drawing.Point(133, 152);
            this.lblMapVerifyComp.Name = "lblMapVerifyComp";
            this.lblMapVerifyComp.Size = new System.Drawing.Size(29, 12);
            this.lblMapVerifyComp.TabIndex = 2;
            this.lblMapVerifyComp.Text = "完了";
            // lblMapVerifyFileNum
            this.lblMapVerifyFileNum.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMapVerifyFileNum.Location = new System.Drawing.Point(327, 152);
            this.lblMapVerifyFileNum.Name = "lblMapVerifyFileNum";
            this.lblMapVerifyFileNum.Size = new System.Drawing.Size(47, 12);
            this.lblMapVerifyFileNum.TabIndex = 2;
            this.lblMapVerifyFileNum.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // label2
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold);
            this.label2.ForeColor = System.Drawing.Color.Red;
            this.label2.Location = new System.Drawing.Point(83, 190);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(218, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "「地図データ更新」以降は中止できません";
            // btnCancel
            this.btnCancel.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.btnCancel.Location = new System.Drawing.Point(148, 205);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(89, 35);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "中止";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // prgDataDL
            this.prgDataDL.Location = new System.Drawing.Point(135, 74);
            this.prgDataDL.Name = "prgDataDL";
            this.prgDataDL.Size = new System.Drawing.Size(183, 23);
            this.prgDataDL.TabIndex = 3;
            // prgMapUpd
            this.prgMapUpd.Location = new System.Drawing.Point(135, 111);
            this.prgMapUpd.Name = "prgMapUpd";
            this.prgMapUpd.Size = new System.Drawing.Size(183, 23);
            this.prgMapUpd.TabIndex = 3;
            // prgMapVerify
            this.prgMapVerify.Location = new System.Drawing.Point(135, 147);
            this.prgMapVerify.Name = "prgMapVerify";
            this.prgMapVerify.Size = new System.Drawing.Size(183, 23);
            this.prgMapVerify.TabIndex = 3;
            // frm010MapUpdate
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 252);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.prgMapVerify);
            this.Controls.Add(this.prgMapUpd);
            this.Controls.Add(this.prgDataDL);
            this.Controls.Add(this.lblMapVerifyFileNum);
            this.Controls.Add(this.lblMapUpdFileNum);
            this.Controls.Add(this.lblDataDLFileNum);
            this.Controls.Add(this.prgDataBackup);
            this.Controls.Add(this.lblDataBackupFileNum);
            this.Controls.Add(this.lblMapVerifyComp);
            this.Controls.Add(this.lblMapUpdComp);
            this.Controls.Add(this.lblDataDLComp);
            this.Controls.Add(this.lblMapVerify);
            this.Controls.Add(this.lblMapUpd);
            this.Controls.Add(this.lblDataDL);
            this.Controls.Add(this.lblDataBackupComp);
            this.Controls.Add(this.lblDataBackup);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frm010MapUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "地図更新ツール";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frm010MapUpdate_FormClosing);
            this.Load += new System.EventHandler(this.frmMapUpdate_Load);
            this.Shown += new System.EventHandler(this.frm010MapUpdate_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
