/*
 * Restores a map SD card from a backup held in the previous screen's temporary folder, then
 * returns to that screen. When the form is shown, the UI thread starts a background worker and
 * pumps messages until it ends. The worker clears the card (a format, or a selective delete for
 * the 7G type), copies every backup file back with byte-for-byte checking and up to three tries,
 * and then removes the downloaded data. Progress and error dialogs are marshalled back to the form
 * with Invoke. Closing is refused until the handler has set the flag that allows the return to the
 * previous screen.
 */
using mapUpdate.Properties;
using mapUpdate.Util;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace mapUpdate
{
    public partial class frm014MapRestoration : Form
    {
        // win32API
        private win32Api win32 = null;

        // 復元スレッド
        private Thread restorationThread = null;

        // 前画面格納用
        private frm007MapInfo frmPrev = null;

        // notify用のId番号
        private uint notifyId = 0;

        // 画面表示フラグ
        private bool flgShowPrev = false;

        //--(2)-- 初期処理 --------------------------------------------------------------
        public frm014MapRestoration(frm007MapInfo pFrmPrev)
        {
            // Border, maximize and minimize settings are set again here after the designer runs,
            // and the title shows the version and screen number 014.
            InitializeComponent();
            common.writeLog(common.ErrorLevel.Level3, "画面014(地図データ復元画面)作成");

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = "地図更新ツール アドバンス(v" + common.CURRENT_VERSION + ") 014";

            // The previous screen supplies the temporary folder and map versions used to find the
            // backup, and it is shown again when restoration ends.
            frmPrev = pFrmPrev;

            win32 = new win32Api();

            // Hides the completion label so that it only appears once the progress bar reaches its
            // maximum.
            init();
        }

        //--(2.1)-- 初期化処理 ------------------------------------------------------
        private void init()
        {
            //完了ラベル非表示
            lblRestorationComp.Visible = false;
        }

        //--(2.2)-- 画面イベント ----------------------------------------------------
        #region 画面イベント

        // Shown
        private void frm014MapRestoration_Shown(object sender, EventArgs e)
        {
            // 排他制御のためのプロセスId保存
            common.StoreProcCID();

            // Blocks here until the worker thread ends, whether or not it succeeded, so the return
            // to the previous screen below runs in every case.
            mainProc();

            common.writeLog(common.ErrorLevel.Level3, "画面007へ遷移");
            // The flag must be set before Close, because the FormClosing handler cancels any close
            // while it is still false.
            flgShowPrev = true;

            this.Hide();
            Close();

            // The previous screen is shown after this form has hidden and closed, so the two
            // screens are never visible together.
            frmPrev.Show();
        }

        // 1:フォーム終了時
        private void frm014MapRestoration_FormClosing(object sender, FormClosingEventArgs e)
        {
            CloseReason closeReason = e.CloseReason;

            common.writeLog(common.ErrorLevel.Level3, "画面014 クローズ理由：" + closeReason.ToString());
            common.writeLog(common.ErrorLevel.Level3, "画面007 表示フラグ：" + flgShowPrev.ToString());

            // Cancels every close, including the title-bar button, until the Shown handler has
            // finished restoration and set the flag.
            if (// 画面007表示を行っていない時
                flgShowPrev == false
                )
            {
                e.Cancel = true;
            }
        }

        #endregion

        //--(2.3)-- 機能毎処理 ----------------------------------------------------------
        #region 機能毎処理

        //(2.2.0) メイン処理
        private void mainProc()
        {
            //復元スレッド
            restorationThread = new Thread(new ThreadStart(threadRestoration));
            // As a background thread it does not keep the process alive if the application exits
            // while it is running.
            restorationThread.IsBackground = true;
            restorationThread.Start();

            // The worker reports through Invoke, which waits on this UI thread.
            // Application.DoEvents lets those calls and the modal error dialogs run while the loop
            // waits, and without it the worker would block forever. The 10 ms sleep keeps the loop
            // from spinning at full speed.
            while (restorationThread.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

        }



        //(2.2.1) 地図DL処理開始前のSDデータ削除

        private bool deleteSDData()
        {
            // Clears the card before the copy and returns false after it has shown its own error
            // dialog. An error is chosen in this order: card missing is E008, partition check
            // false is E014, non-zero format result is E016, and anything else is E999.
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除");

            //======START 変数定義 ======
            bool deleteResult = false;
            // Starts as true so that an exception inside the partition check is not treated as a
            // single-partition card. That case then goes on to the card-presence check.
            bool result = true;
            string resSDInfo = "";
            int formatResult = 0;
            //======END 変数定義 ======
            try
            {
                //======START 入力値チェック ======
                //パーティション数が２つ以上かをチェック
                //復元時には８Ｇ／３２Ｇタイプに限らず、必ずフォーマット実行する。
                //フォーマットのやり直しは不要だが２つ以上と判定された時に
                //確実にフォーマットができる処理を選択する
                try
                {
                    // Only the first two characters of the SD drive path are passed, which for a
                    // path like E:\ gives E:.
                    result = common.isMapSdPartition(common.SdDrive.Substring(0, 2), common.Pid);
                }
                catch(Exception err)
                {
                    common.writeLog(common.ErrorLevel.Level1, err.Message);
                    common.writeLog(common.ErrorLevel.Level1, err.StackTrace);
                }

                //SDカード認識チェック
                //パーティション判定での例外発生時もこちらのチェックを行う
                if (!Directory.Exists(common.SdDrive))
                {
                    // 作業スレッドのため画面のスレッドで表示する
                    this.Invoke(new setErrorDelegate(showErrDlg), "E008");
                    // Returns without throwing, so the catch block does not report the error a
                    // second time.
                    return false;
                }

                if(result == false)
                {
                    // メッセージ生成
                    throw new Exception("パーティション数が1つとして認識されました。");
                }
                //======END 入力値チェック ======

                common.writeLog(common.ErrorLevel.Level1, "ドライブフォーマット");

                // For the 7G type, only the entries that the backup will replace are deleted and
                // the card is not formatted. Other cards are formatted in full.
                if (common.Is7G)
                {
                    
                    // deleteSDData7G either returns true or rethrows, so a failure there reaches
                    // the catch block and is reported as E999 unless the card has been removed.
                    deleteResult = deleteSDData7G();
                    if(deleteResult == false)
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level1, "ドライブフォーマット");

                    //フォーマット実施
                    formatResult = common.foramtDrive2(common.SdDrive, out resSDInfo);
                    // Any non-zero result from the format becomes E016 in the catch block. The
                    // text in resSDInfo is stored for the error message.
                    if (formatResult != 0)
                    {
                        // メッセージ生成
                        throw new Exception();
                    }
                }
                
                return true;
            }
            catch(Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                // The stack trace and application info are recorded and sent with the card id
                // before the dialog is shown.
                common.Trace = e.StackTrace;

                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update(e.ToString());
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                setErrorDelegate errDelegate = showErrDlg;
                // The checks run in a fixed order: a missing card outranks a partition failure,
                // which outranks a format failure.
                if (!Directory.Exists(common.SdDrive))
                {
                    // SDカードなし
                    this.Invoke(errDelegate, "E008");
                }
                else if(result == false)
                {
                    // パーティションが規定外
                    this.Invoke(errDelegate, "E014");
                }
                else if(formatResult != 0)
                {
                    // An empty or null result text is stored as string.Empty, so a value left over
                    // from an earlier failure is not shown.
                    if (!string.IsNullOrEmpty(resSDInfo))
                    {
                        common.FomratErrorInfo = resSDInfo;
                    }
                    else
                    {
                        common.FomratErrorInfo = string.Empty;
                    }

                    // フォーマットエラー
                    this.Invoke(errDelegate, "E016");
                }
                else
                {
                    // 予期せぬエラー
                    this.Invoke(errDelegate, "E999");
                }
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SDデータ削除 END");
            }
        }

        //(2.2.1)-(1) SDカードデータ削除(7G以降)
        private bool deleteSDData7G()
        {
            // ログ
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除7G");

            // スラッシュ,バックスラッシュ
            char[] slashes = { '/', '\\' };
            // キー : 削除対象(ディレクトリ名、ファイル名)
            // 値   : null
            Dictionary<string, object> deleteTargetList = new Dictionary<string, object>();


            // Collects the distinct top-level names in the backup folder and deletes each one that
            // exists on the card. For example, a backup file restoreDir\MAP\A\x.dat gives the name
            // MAP, so the whole MAP folder on the card is cleared, apart from the protected files.
            // The Dictionary is used only as a set, and its values are always null.
            try
            {
                // 復元ファイルフォルダ
                string restoreDir = frmPrev.getTempCidDir(Settings.Default.TempFolder) + "\\" + frmPrev.getUpdateMapVersion() + "\\" + frmPrev.getCurrentMapVersion();
                // ログ
                common.writeLog(common.ErrorLevel.Level3, "復元ファイルフォルダ:" + restoreDir);


                // This counter is passed by ref to both listing calls and is not read afterwards.
                int ChildFolderCount = 0;
                // 復元ファイルフォルダ以下の全ファイル一覧を取得
                // (※復元ファイルフォルダ以下にはSDカードにコピーするファイルしか保存されていない。よって余分に取得する心配はない)
                List<string> restoreFileList = FileUtil.GetAllFilesInfo(restoreDir, ref ChildFolderCount, FileUtil.ListCountMax, false);

                // ファイル一覧を取得する
                foreach (string restoreFileName in restoreFileList)
                {
                    // ファイル名一覧取得
                    string fileName = restoreFileName.Split(FileUtil.Delimiter)[0];

                    // 対象フォルダ名/ファイル名を取得する
                    string targetDirFileName = fileName.Replace(restoreDir + "\\", "");

                    // 削除対象(ディレクトリ名、ファイル名)を取得する
                    string deleteTarget = targetDirFileName.Split(slashes)[0];

                    // 削除対象リストに同じものがなければ追加
                    if (!deleteTargetList.ContainsKey(deleteTarget))
                    {
                        // Names are compared case-sensitively, so two names that differ only in
                        // case are both kept as separate targets.
                        deleteTargetList.Add(deleteTarget, null);
                    }
                }


                // 削除対象リストの分だけ繰り返し
                foreach (string deleteTarget in deleteTargetList.Keys)
                {
                    // 削除対象ディレクトリ/ファイル
                    // この時点でのフォルダ/ファイルは全て削除対象
                    string deleteTargetPath = common.SdDrive + deleteTarget;
                    // SDカード上に存在しなければ対象外
                    if (!File.Exists(deleteTargetPath) && !Directory.Exists(deleteTargetPath))
                    {
                        // Names that are in the backup but not on the card are skipped, so the
                        // attribute lookup below never sees a missing path.
                        continue;
                    }
                    // ディレクトリの属性であった時
                    if ((File.GetAttributes(deleteTargetPath) & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        // 削除対象ディレクトリ配下の全ファイルを再帰で取得する
                        List<string> deleteFileList = FileUtil.GetAllFilesInfo(deleteTargetPath, ref ChildFolderCount, FileUtil.ListCountMax, false);

                        // 削除対象ファイルリストの分だけ繰り返し,
                        foreach (string deleteFile in deleteFileList)
                        {
                            // ファイル名を取得する
                            string[] deleteFileInfo = deleteFile.Split(FileUtil.Delimiter);
                            try
                            {
                                // ファイル名を取得
                                string fileName = Path.GetFileName(deleteFileInfo[0]);

                                // NOW_DATAファイルなら削除しない
                                // m7g.lcfファイルなら削除しない
                                // m7g.vlfファイルなら削除しない
                                if (fileName.ToUpper().Equals("NOW_DATA".ToUpper())
                                    || fileName.ToUpper().Equals("m7g.lcf".ToUpper())
                                    || fileName.ToUpper().Equals("m7g.vlf".ToUpper()))
                                {
                                    // These three file names are kept in every deleted folder,
                                    // compared without regard to case. Folders that still hold
                                    // them are then left in place by the empty-folder cleanup.
                                    continue;
                                }

                                // 削除する
                                File.Delete(deleteFileInfo[0]);
                            }
                            catch (Exception)
                            {
                                // ファイルの削除ができなかったが無視する
                            }
                        }

                        // 削除対象ディレクトリ配下の空のフォルダを削除
                        FileUtil.DeleteEmptyFolder(deleteTargetPath);
                    }
                    // ファイルの属性
                    else
                    {
                        // 削除する
                        try
                        {
                            // A file that cannot be deleted is skipped. The copy later overwrites
                            // it anyway, because File.Copy is called with overwrite set to true.
                            File.Delete(deleteTargetPath);
                        }
                        catch (Exception)
                        {
                            // ファイルの削除ができなかったが無視する
                        }
                    }
                }
            }
            catch(Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                // Errors outside the single-file deletes, such as a failed listing or attribute
                // read, are logged and rethrown for deleteSDData to report.
                throw;
            }
            finally
            {
                // ログ
                common.writeLog(common.ErrorLevel.Level3, "SDデータ削除7G END");
            }
  
            // True is the only value returned; failure is signalled by the exception.
            return true;
        }

        //(2.2.2) 復元スレッド
        // 1:SDデータ削除
        // 2:データ復元
        private void threadRestoration()
        {

            // The steps run in order, and each failed step has already shown its own dialog, so
            // the thread simply ends and the Shown handler returns to the previous screen.
            common.writeLog(common.ErrorLevel.Level3, "スレッドスタート");

            if (!deleteSDData())
            {
                return;
            }

            if(!restoration())
            {
                return;
            }


            // The progress maximum is the file count plus one. Raising the value by one here
            // reaches the maximum and shows the completion label. For example, 5 files give a
            // maximum of 6; the copies set the value to 1 through 5, and this step sets it to 6.
            setProgressValueDelegate setRestorationProgressValueDelegate = setRestorationProgressValue;
            // The current bar value is read here on the worker thread, and the new value is passed
            // to the UI thread through Invoke.
            this.Invoke(setRestorationProgressValueDelegate, prgRestoration.Value + 1);

            // ダウンロードファイル削除
            try
            {
                // フォルダパス
                string deleteFolderPath = frmPrev.getTempCidDir(Settings.Default.TempFolder);

                // Removes the whole temporary folder for this card id, backup included, only after
                // every file has been copied and verified.
                if (Directory.Exists(deleteFolderPath))
                {
                    // フォルダあるので消す
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                        deleteFolderPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently,
                        Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
  
                    // Only errors get a dialog, and UICancelOption.DoNothing means a cancelled
                    // delete does not throw.
                    common.writeLog(common.ErrorLevel.Level3, "更新対象ダウンロードファイルフォルダ削除:" + deleteFolderPath);
                }

                // mstatus.jsonを削除
                progFile.deleteState(common.Cid);
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                // A cleanup failure is reported as E999, but the card has already been restored.
                common.Trace = e.StackTrace;

                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                setErrorDelegate errDelegate = showErrDlg;
                this.Invoke(errDelegate, "E999");
                // Pauses the worker for half a second after the dialog returns, before the thread
                // ends.
                Thread.Sleep(500);
            }

            common.writeLog(common.ErrorLevel.Level3, "スレッドエンド");

            return;
        }

        //(2.2.3) データ復元
        private bool restoration()
        {
            // Returns true only when every backup file has been copied and matches its source. On
            // each false return, an error dialog has already been shown.
            common.writeLog(common.ErrorLevel.Level3, "データ復元");

            // デリゲート
            setErrorDelegate errDelegate = showErrDlg;

            // SD空きチェック
            if (!common.IsSDwritable())
            {
                // Two checks run before any copying: no writable space is E007 and a missing card
                // is E008. Each is reported with the card id first.
                ErrorInfo.AppInfo noSpaceSDInfo = ErrorInfo.AppInfo.GetInstance();
                noSpaceSDInfo.Update();
                Api.ErrorInfo(common.Cid, noSpaceSDInfo.ToString());

                // SDの空きブロック（利用可能な領域）が確保されていない
                this.Invoke(errDelegate, "E007");
                return false;
            }
            // 更新SDなしチェック
            else if (!common.IsReadyTheSDdrive())
            {
                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                //SDカードが無い
                this.Invoke(errDelegate, "E008");
                return false;
            }

            // The specific catches below must stay ahead of the IOException catch.
            // FileNotFoundException, DriveNotFoundException and DirectoryNotFoundException all
            // derive from IOException and map to E008 rather than E007.
            try
            {
                // Built once and reused for each file that passes its check.
                setProgressValueDelegate setRestorationProgressValueDelegate = setRestorationProgressValue;

                // 復元ファイルフォルダ
                string restoreDir = frmPrev.getTempCidDir(Settings.Default.TempFolder) + "\\" + frmPrev.getUpdateMapVersion() + "\\" + frmPrev.getCurrentMapVersion();
                // ログ
                common.writeLog(common.ErrorLevel.Level3, "復元ファイルフォルダ:" + restoreDir);

                // This path is built in the same way as in deleteSDData7G, so the files copied
                // here are the same set whose top-level names were cleared there.
                int ChildFolderCount = 0;
                // 復元ファイルフォルダ以下の全ファイル一覧を取得
                List<string> restoreFileList = FileUtil.GetAllFilesInfo(restoreDir, ref ChildFolderCount, FileUtil.ListCountMax, false);

                // Each listed entry's first field, split on FileUtil.Delimiter, is the full source
                // path.
                List<string> restoreFileArray = new List<string>();
                // ファイル一覧を取得する
                foreach (string restoreFileName in restoreFileList)
                {
                    // ファイル名一覧取得
                    restoreFileArray.Add(restoreFileName.Split(FileUtil.Delimiter)[0]);
                }

                // With an empty backup folder the array is empty, the maximum is 1, the loop is
                // skipped and true is returned. The thread's final +1 then completes the bar.
                string[] restoreFiles = restoreFileArray.ToArray();



                initProgressValueDelegate initRestorationProgressDelegate = initRestorationProgress;
                // Runs synchronously on the UI thread before the loop, so the bar already has its
                // maximum when the first value is set.
                this.Invoke(initRestorationProgressDelegate, 0, restoreFiles.Length + 1);


                // Each file is placed at the same relative path under the SD drive root, for
                // example restoreDir\MAP\x.dat becomes SdDrive + MAP\x.dat.
                for (int i = 0; i < restoreFiles.Length; i++)
                {
                    // コピー先ファイル
                    // 一覧のパスは正規化された完全パス (Mono では区切りが '/') なので、同じ形の復元ファイルフォルダを取り除く
                    string copyDestFile = common.SdDrive + restoreFiles[i].Replace(new DirectoryInfo(restoreDir).FullName + Path.DirectorySeparatorChar, "");

                    // ログ
                    common.writeLog(common.ErrorLevel.Level3, "復元先ファイル:" + copyDestFile);

                    // 3回復元を行う
                    for (int j = 1; j <= 3; j++)
                    {
                        // ログ
                        common.writeLog(common.ErrorLevel.Level3, "データ復元開始:" + restoreFiles[i]);

                        // SDカード有無チェック
                        if (!common.IsReadyTheSDdrive())
                        {
                            // The card is checked again before every attempt, so a card removed
                            // partway through ends with E008 instead of a copy exception.
                            ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                            appInfo.Update();
                            Api.ErrorInfo(common.Cid, appInfo.ToString());

                            //更新SDなし
                            this.Invoke(errDelegate, "E008");
                            return false;
                        }

                        // ファイルをコピー
                        // コピー先のフォルダがなければ作成
                        string dir = Path.GetDirectoryName(copyDestFile);
                        // Creates any missing parent folders, which deleteSDData7G or the format
                        // may have removed.
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        // Overwrite is true, so a retry or a file that could not be deleted
                        // earlier is replaced.
                        File.Copy(restoreFiles[i], copyDestFile, true);

                        // ログ
                        common.writeLog(common.ErrorLevel.Level3, "データ復元終了:" + restoreFiles[i]);


                        // 復元後の検証を行う
                        common.writeLog(common.ErrorLevel.Level3, "データ検証");

                        // 復元したファイルの比較を行う
                        if (common.binaryCompare(restoreFiles[i], copyDestFile))
                        {
                            // 整合性がとれているので、
                            // 復元完了

                            // 復元成功ログ
                            common.writeLog(common.ErrorLevel.Level3, "整合性OK");

                            // The progress value counts verified files, so it goes up only after
                            // the comparison passes.
                            this.Invoke(setRestorationProgressValueDelegate, i + 1);

                            // 次のファイルの復元に頭を切り替える
                            break;
                        }
                        else
                        {
                            // A mismatch on attempts 1 or 2 goes back to copying again. On attempt
                            // 3 the whole restoration stops.
                            common.writeLog(common.ErrorLevel.Level3, "整合性NG");

                            // 3回目に比較結果が一致しなかった
                            if (j == 3)
                            {
                                // トレースにスタックトレースを仕込む
                                common.Trace = Environment.StackTrace;

                                // 3回目
                                common.writeLog(common.ErrorLevel.Level3, "復元検証失敗3回目:" + restoreFiles[i]);

                                // 失敗したファイルのハッシュ値を記録しておく
                                StringBuilder errBuilder = new StringBuilder();

                                // エラーコード
                                errBuilder.Append("[BinaryCompareError]");

                                // 一時フォルダ上のファイル名（フルパス）
                                errBuilder.Append("file1(TempDir) : ").Append(restoreFiles[i]).Append(ErrorInfo.AppInfo.Newline);

                                // SDカードにコピーしようとしたファイル名（フルパス）
                                errBuilder.Append("file2(SD)      : ").Append(copyDestFile).Append(ErrorInfo.AppInfo.Newline);

                                // ファイルのハッシュ値
                                if (File.Exists(restoreFiles[i]))
                                {
                                    // getFileMD5Hash rethrows on error, so a failure to read
                                    // either file here ends in one of the catch blocks below and
                                    // not with E999 from this branch.
                                    string file1Hash = getFileMD5Hash(restoreFiles[i]);
                                    errBuilder.Append("file1 hash(TempDir) : ").Append(file1Hash).Append(ErrorInfo.AppInfo.Newline);
                                }
                                else
                                {
                                    errBuilder.Append("file1 hash(TempDir) : ").Append("File not Exists").Append(ErrorInfo.AppInfo.Newline);
                                }

                                if (File.Exists(copyDestFile))
                                { 
                                    string file2Hash = getFileMD5Hash(copyDestFile);
                                    errBuilder.Append("file2 hash(SD)      : ").Append(file2Hash).Append(ErrorInfo.AppInfo.Newline);
                                }
                                else
                                {
                                    errBuilder.Append("file2 hash(TempDir) : ").Append("File not Exists").Append(ErrorInfo.AppInfo.Newline);
                                }


                                // The file paths and hashes are added to the report as extra
                                // information before it is sent.
                                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                                appInfo.Update();
                                appInfo.SetAddInfo(errBuilder.ToString());
                                Api.ErrorInfo(common.Cid, appInfo.ToString());

                                // 失敗
                                this.Invoke(errDelegate, "E999");
                                // Returns without trying any later files, so the card may be left
                                // only partly restored.
                                return false;
                            }

                            // リトライ回数が1回目、2回目なら
                            continue;
                        }
                    }
                }
                return true;
            }
            catch (FileNotFoundException fnfe)
            {
                // ドメイン項目トレース
                common.Trace = fnfe.StackTrace;

                // エラー
                common.writeLog(common.ErrorLevel.Level1, fnfe.Message);
                // Each catch logs the error, records the trace and the application info with the
                // card id, and then shows its dialog. Only the error code differs.
                common.writeLog(common.ErrorLevel.Level1, fnfe.StackTrace);

                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update(fnfe.ToString());
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                //SDカードが無い
                this.Invoke(errDelegate, "E008");
                return false;
            }
            catch (DriveNotFoundException dnfe)
            {
                // ドメイン項目トレース
                common.Trace = dnfe.StackTrace;

                // エラー
                common.writeLog(common.ErrorLevel.Level1, dnfe.Message);
                common.writeLog(common.ErrorLevel.Level1, dnfe.StackTrace);

                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update(dnfe.ToString());
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                //SDカードが無い
                this.Invoke(errDelegate, "E008");
                return false;
            }
            catch (DirectoryNotFoundException dnfe)
            {
                // ドメイン項目トレース
                common.Trace = dnfe.StackTrace;

                // エラー
                common.writeLog(common.ErrorLevel.Level1, dnfe.Message);
                common.writeLog(common.ErrorLevel.Level1, dnfe.StackTrace);

                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update(dnfe.ToString());
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                //SDカードが無い
                this.Invoke(errDelegate, "E008");
                return false;
            }
            catch (IOException ioe)
            {
                // ドメイン項目トレース
                common.Trace = ioe.StackTrace;

                // エラー
                common.writeLog(common.ErrorLevel.Level1, ioe.Message);
                // Any other I/O failure during the copy, which is not one of the not-found types
                // above, is reported as an SD write error.
                common.writeLog(common.ErrorLevel.Level1, ioe.StackTrace);

                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update(ioe.ToString());
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                //SD書き込みエラー
                this.Invoke(errDelegate, "E007");
                return false;
            }
            catch (Exception e)
            {
                // ドメイン項目トレース
                common.Trace = e.StackTrace;

                // エラー
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                // Covers everything that is not an IOException and reports it as E999.
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                ErrorInfo.AppInfo appInfo = ErrorInfo.AppInfo.GetInstance();
                appInfo.Update(e.ToString());
                Api.ErrorInfo(common.Cid, appInfo.ToString());

                // 失敗
                this.Invoke(errDelegate, "E999");
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "データ復元 END");
            }
        }


        //ファイルアクセス処理******************************************
        /// <summary>
        /// ファイルのMD5ハッシュを取得し、文字列に変換して返します。
        /// </summary>
        /// <param name="pFilename">ファイルへのパス</param>
        /// <returns>ファイルのMD5ハッシュ文字列</returns>
        string getFileMD5Hash(string pFilename)
        {
            // Hashes the whole file and returns the digest as 32 uppercase hex characters with no
            // separators. For example, BitConverter gives A1-B2-… and the dashes are removed,
            // leaving A1B2…. Open or read errors are logged and rethrown.
            common.writeLog(common.ErrorLevel.Level3, "ファイルハッシュ値取得");

            try
            {
                // FileShare.Read lets other readers open the file while it is being hashed.
                using (FileStream fs = new System.IO.FileStream(pFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // ハッシュ値の取得
                    MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    byte[] bs = md5.ComputeHash(fs);
                    md5.Dispose();

                    fs.Close();

                    // byte型配列を16進数の文字列に変換
                    string result = System.BitConverter.ToString(bs);

                    // "-"を除去
                    result = result.Replace("-", "");

                    // return
                    return result;
                }
            }
            catch (Exception e)
            {
                // エラー
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                throw;
            }
            finally
            {
                // メソッド終了
                common.writeLog(common.ErrorLevel.Level3, "ファイルハッシュ値取得 END");
            }
        }




        #endregion

        //--(2.9)-- メッセージ処理 ------------------------------------------------------
        #region メッセージ処理

        //進捗初期化処理
        private void initRestorationProgress(int pValue, int pMaxValue)
        {
            // Must run before any setRestorationProgressValue call, because it adds the ">" that
            // the completion step removes again.
            common.writeLog(common.ErrorLevel.Level3, "復元進捗状態準備 value:" + pValue.ToString() + ",max:" + pMaxValue.ToString());

            prgRestoration.Maximum = pMaxValue;
            prgRestoration.Value = pValue;
            prgRestoration.Visible = true;
            // Marks the step as active with a leading ">" and bold text. The first value shown is,
            // for example, 0/6.
            lblRestoration.Text = string.Concat(">", lblRestoration.Text);
            lblRestoration.Font = new Font(lblRestoration.Font.FontFamily, lblRestoration.Font.Size, FontStyle.Bold);

            lblRestorationFileNum.Text = pValue.ToString() + "/" + pMaxValue.ToString();
            lblRestorationFileNum.Visible = true;

        }

        //復元進捗更新
        private void setRestorationProgressValue(int pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "復元進捗状態更新 value:" + pValue.ToString());

            // Values must stay between 0 and the maximum set in initRestorationProgress, since
            // ProgressBar.Value throws outside that range.
            prgRestoration.Value = pValue;
            lblRestorationFileNum.Text = pValue.ToString() + "/" + prgRestoration.Maximum.ToString();

            // At the maximum, the bar is replaced by the completion label and the ">" marker and
            // bold text are removed.
            if (pValue == prgRestoration.Maximum)
            {
                common.writeLog(common.ErrorLevel.Level3, "復元進捗100%");

                prgRestoration.Visible = false;
                lblRestorationComp.Visible = true;
                // Substring(1) drops the first character, which is the ">" that
                // initRestorationProgress added.
                lblRestoration.Text = lblRestoration.Text.Substring(1);
                lblRestoration.Font = new Font(lblRestoration.Font.FontFamily, lblRestoration.Font.Size, FontStyle.Regular);
            }
        }


        #endregion

        //--(2.10)-- 画面表示処理 ----------------------------------------------------
        #region 画面表示処理

        //デリゲート 進捗更新処理
        private delegate void setProgressValueDelegate(int pValue);

        //デリゲート 進捗初期化処理
        private delegate void initProgressValueDelegate(int pValue, int pMaxValue);

        //デリゲート エラー処理
        private delegate void setErrorDelegate(string pErrCD);

        //デリゲート スレッド完了処理
        private delegate void threadCompletedDelegate();

        //エラー表示処理
        private void showErrDlg(string pErrCD)
        {
            // Runs on the UI thread through Invoke. The calling worker waits until the modal
            // dialog is closed, so errors appear one at a time before the thread goes on or ends.
            string resultMes;

            if (pErrCD != "E999")
            {
                resultMes = messages.getMsg(pErrCD);
            }
            else
            {
                // For E999, %1 is replaced with this screen's number and %2 with the text for the
                // current SD state, looked up by the numeric value of common.SDState.
                resultMes = messages.getMsg("E999").Replace("%1", "014").Replace("%2", common.strSDState[(int)common.SDState]);
            }

            dlg1Buttons tmpDlg = new dlg1Buttons(resultMes, "017");
            tmpDlg.ShowDialog();
            tmpDlg.Dispose();

        }


        #endregion

        /// <summary>
        /// Adds bit 0x0200 to the class style supplied by the base form. The getter demands
        /// unmanaged-code permission.
        /// </summary>
        protected override CreateParams CreateParams // ちらつき防止
        {
            [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle = cp.ClassStyle | 0x0200;
                return cp;
            }
        }
    }
}
