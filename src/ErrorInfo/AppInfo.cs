/*
 * Builds one plain-text diagnostic report for the updater. The report holds file listings of the
 * application folder, the temp folder and the SD card at several stages, three drive lists, a
 * stack trace, extra text and queued log lines. A single instance is created eagerly and returned
 * by GetInstance, so every caller writes into the same fields. Each named Update method fills one
 * slot, Update refreshes the current state, and ToString renders every slot in a fixed order.
 * ToString also drains the log queue and resets the stack trace and extra text, so these appear in
 * one report only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;

using mapUpdate.Util;

namespace mapUpdate.ErrorInfo
{
    /// <summary>
    /// 情報の収集元に依存している設計であまりよくない
    /// </summary>
    public class AppInfo
    {
        /// <summary>
        /// The type initializer runs the private constructor once, so every GetInstance call shares
        /// this object and its fields without any locking.
        /// </summary>
        private static AppInfo instance = new AppInfo();

        public static AppInfo GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Application folder path and listing; the path is fixed in the constructor, and only
        /// Update fills the listing.
        /// </summary>
        private FileListInfo appInfo = new FileListInfo();
        /// <summary>
        /// Temp folder path and listing; the path comes from SetTempPath and the listing from
        /// Update.
        /// </summary>
        private FileListInfo tempInfo = new FileListInfo();
        /// <summary>
        /// Set by Update(string), printed once by ToString and then reset to an empty string.
        /// </summary>
        private string stackTrace;
        /// <summary>
        /// Extra text set by SetAddInfo; ToString prints it once and then resets it to an empty
        /// string.
        /// </summary>
        private string addInfo;

        public static string Delimiter = "\t";
        /// <summary>
        /// Appended after every line of the report, giving CRLF line endings; being public static
        /// and writable, a change affects all later reports.
        /// </summary>
        public static string Newline = "\r\n";

        /// <summary>
        /// Drive of the current SD path; set only when Update finds the SD folder, and null makes
        /// ToString print "SD is not Found." instead of drive properties.
        /// </summary>
        private DriveInfo sdDriveInfo;
        /// <summary>
        /// Three drive snapshots taken by UpdateDriveInfoPre, UpdateDriveInfoStart and Update; each
        /// stays null until its method runs, and ToString then reports that section as not
        /// obtainable.
        /// </summary>
        private DriveInfo[] preDriveInfo;
        private DriveInfo[] startDriveInfo;
        private DriveInfo[] currentDriveInfo;

        /// <summary>
        /// Holds the queue taken from common.logfile when ToString runs; ToString empties it.
        /// </summary>
        private Queue<string> logfile;

        /// <summary>
        /// Step0 to Step4 each keep one SD listing, filled by its own UpdateBefore/After method and
        /// printed only when its path was recorded.
        /// </summary>
        private FileListInfo sdInfoStep0 = new FileListInfo();
        private FileListInfo sdInfoStep1 = new FileListInfo();
        private FileListInfo sdInfoStep2 = new FileListInfo();
        private FileListInfo sdInfoStep3 = new FileListInfo();
        private FileListInfo sdInfoStep4 = new FileListInfo();
        /// <summary>
        /// Listing of common.SdDrive as of the last Update call.
        /// </summary>
        private FileListInfo sdInfoCurrent = new FileListInfo();

        // 保持するファイルリストの最大数
        private static int fileListMax = 2000;

        /// <summary>
        /// The application folder is the directory holding the entry assembly's file, resolved once
        /// for the life of the process.
        /// </summary>
        private AppInfo()
        {
            appInfo.FilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// TEMPのパスを取得
        /// </summary>
        /// <param name="tempPath"></param>
        public void SetTempPath(string tempPath)
        {
            // Only the path is stored here; the listing is read on the next Update. Until this is
            // called the path is null, Directory.Exists returns false for it, and the temp listing
            // is skipped.
            tempInfo.FilePath = tempPath;
        }

        /// <summary>
        /// 追加情報の登録
        /// </summary>
        /// <param name="addInfo"></param>
        public void SetAddInfo(string addInfo)
        {
            this.addInfo = addInfo;
        }

        /// <summary>
        /// 各種情報の最新状態へ更新
        /// </summary>
        public void Update(string stackTrace)
        {
            // Stored before the refresh so the next ToString prints this trace together with the
            // refreshed listings.
            this.stackTrace = stackTrace;
            Update();
        }

        /// <summary>
        /// アプリケーション、TEMP、SD、Logの情報を更新
        /// ドライブ情報は取得機会が限られるので更新対象外にしている
        /// </summary>
        public void Update()
        {
            // TEMPの情報取得
            if (Directory.Exists(tempInfo.FilePath))
            {
                // If listing fails, the previous listing is replaced by one line carrying the
                // exception's stack trace. A missing folder skips this block and keeps whatever
                // listing was there before.
                try
                {
                    int tempFileCount = 0;
                    // Temp and app folders allow twice the SD limit, 2000 * 2 = 4000 entries,
                    // while SD lists stop at fileListMax (2000).
                    tempInfo.FileList = FileUtil.GetAllFilesInfo(tempInfo.FilePath, ref tempFileCount, fileListMax * 2, true);
                }
                catch (Exception e)
                {
                    tempInfo.FileList = new List<string>();
                    tempInfo.FileList.Add("一時フォルダファイルリスト取得時に例外発生:" + e.StackTrace);
                }
            }

            // Appの情報取得
            if (Directory.Exists(appInfo.FilePath))
            {
                try
                {
                    int appFileCount = 0;
                    // Same 4000-entry cap as the temp folder; a missing app folder keeps its old
                    // listing, unlike the SD branch below, which clears it.
                    appInfo.FileList = FileUtil.GetAllFilesInfo(appInfo.FilePath, ref appFileCount, fileListMax * 2, true);
                }
                catch (Exception e)
                {
                    appInfo.FileList = new List<string>();
                    appInfo.FileList.Add("アプリケーションフォルダファイルリスト取得時に例外発生:" + e.StackTrace);
                }
            }

            // ドライブ情報取得
            UpdateDriveInfo(ref currentDriveInfo);

            //SDがいない判定であるのなら取れないので特別処理。　
            sdInfoCurrent.FilePath = common.SdDrive;

            // SDの情報取得
            if (Directory.Exists(sdInfoCurrent.FilePath))
            {
                try
                {
                    int sdFileCount = 0;
                    // The drive object is created before the listing, so a failure while listing
                    // still leaves drive details for the report.
                    sdDriveInfo = new DriveInfo(sdInfoCurrent.FilePath);
                    // The SD listing is capped at fileListMax, 2000 entries, half the cap used for
                    // the app and temp folders.
                    sdInfoCurrent.FileList = FileUtil.GetAllFilesInfo(sdInfoCurrent.FilePath, ref sdFileCount, fileListMax, true);
                }
                catch (Exception e)
                {
                    sdInfoCurrent.FileList = new List<string>();
                    sdInfoCurrent.FileList.Add("SDファイルリスト取得時に例外発生:" + e.StackTrace);
                }
            } else
            {
                // Dropping the drive object makes ToString print its "not found" line rather than
                // details of a card that is gone.
                sdDriveInfo = null;
                sdInfoCurrent.Clear();
            }
        }

        /// <summary>
        /// フラッシュ書き込み前のドライブ情報取得。
        /// この情報は端末頼りというのもあるかと思いますが。
        /// ・起動時の情報　-> このUpdateDriveInfoStartで対応。
        /// ・ドライブ情報取得メソッドをなくし、SD情報取得メソッドの内部に置く
        ///   -> 定義文買えるのも複雑化するのでやめます
        /// </summary>
        public void UpdateDriveInfoPre()
        {
            // The array is passed by ref so the shared helper can assign whichever field the
            // caller picks.
            UpdateDriveInfo(ref preDriveInfo);
        }

        /// <summary>
        /// プログラム起動直後のドライブ情報を取得
        /// </summary>
        public void UpdateDriveInfoStart()
        {
            UpdateDriveInfo(ref startDriveInfo);
        }

        /// <summary>
        /// ドライブ情報の取得
        /// </summary>
        /// <param name="info"></param>
        private void UpdateDriveInfo(ref DriveInfo[] info)
        {
            // Returns every logical drive present at the moment of the call; the array is only
            // read later, in ToString.
            info = DriveInfo.GetDrives();
        }

        /// <summary>
        /// バックアップ終了後のSDファイルリストの取得
        /// </summary>
        public void UpdateAfterBackUp()
        {
            // Steps 2, 3 and 4 list common.SdDrive, while steps 0 and 1 list the path passed in by
            // their caller.
            UpdateSdInfo(sdInfoStep2, common.SdDrive);
        }

        /// <summary>
        /// SdCardDetailMonitor.ReadSdCardDetail()においてCID取得後であるが、CSDの取得がイマイチ使えないので代用
        /// </summary>
        /// <param name="sdPath"></param>
        public void UpdateBeforeReadCid(string sdPath)
        {
            // Step0 and Step1 list the same path passed in by the caller at two moments, so
            // comparing them shows what changed in between.
            UpdateSdInfo(sdInfoStep0, sdPath);
        }

        /// <summary>
        /// SdCardDetailMonitor.ReadSdCardDetail()においてCID取得後
        /// </summary>
        /// <param name="sdPath"></param>
        public void UpdateAfterReadCid(string sdPath)
        {
            UpdateSdInfo(sdInfoStep1, sdPath);
        }

        /// <summary>
        /// SD書き込み後のSD情報取得
        /// </summary>
        public void UpdateAfterWriteSd()
        {
            UpdateSdInfo(sdInfoStep3, common.SdDrive);
        }

        /// <summary>
        /// SD検証後のSD情報を取得
        /// </summary>
        public void UpdateAfterCheckSd()
        {
            UpdateSdInfo(sdInfoStep4, common.SdDrive);
        }

        /// <summary>
        /// SD内情報取得
        /// </summary>
        /// <param name="info"></param>
        /// <param name="path"></param>
        private void UpdateSdInfo(FileListInfo info, string path)
        {
            // The path is recorded before the existence check, so ToString treats the step as
            // taken once this has run, unless the folder is missing and Clear empties it again.
            info.FilePath = path;
            // If the folder is missing, Clear resets this step's slot.
            if (Directory.Exists(info.FilePath))
            {
                try
                {
                    int sdFileCount = 0;
                    // Capped at fileListMax, like the current SD listing in Update.
                    info.FileList = FileUtil.GetAllFilesInfo(info.FilePath, ref sdFileCount, fileListMax, true);
                }
                catch (Exception e)
                {
                    // A failed listing becomes a single line with the exception's stack trace,
                    // which ToString prints in place of the files.
                    info.FileList = new List<string>();
                    info.FileList.Add("SDファイルリスト取得時に例外発生:" + e.StackTrace);
                }
            } else
            {
                info.Clear();
            }
        }

        /// <summary>
        /// 文字列出力
        /// </summary>
        /// <returns></returns>
        public override string ToString() {

            // アップロード元
            logfile = common.logfile;
            // Sections are written in a fixed order: app folder, the pre, start and current drive
            // lists, temp folder, SD drive, SD listings for current and steps 0 to 4, stack trace,
            // extra info, log lines, end marker.
            StringBuilder infotext = new StringBuilder();
            infotext.Append("AppPath:").Append(appInfo.FilePath).Append(Newline);
            infotext.Append("---AppDir filelist---").Append(Newline);
            if (appInfo.FileList != null) {
                foreach (string s in appInfo.FileList) {
                    infotext.Append(s).Append(Newline);
                }
            }

            // 事前求めた時点での情報
            try
            {
                infotext.Append("DriveInfo pre").Append(Newline);
                // Two levels of catch: an array that was never filled makes the foreach throw, and
                // the outer catch prints a message for the whole section. A drive that is not
                // ready throws when its format or sizes are read, and the inner catch records only
                // that drive's name and keeps going.
                foreach (DriveInfo di in preDriveInfo)
                {
                    try
                    {
                        infotext.Append(di.Name).Append("/").Append(di.DriveFormat).Append("/").Append(di.DriveType);
                        infotext.Append("/").Append(di.VolumeLabel).Append(di.AvailableFreeSpace).Append("/").Append(di.TotalSize);
                        infotext.Append(Newline);
                    }
                    catch (Exception)
                    {
                        infotext.Append(di.Name).Append(" is throw Exception").Append(Newline);
                    }

                }
            }
            catch (Exception e)
            {
                // preInfoが大体ここで死ぬ 写経元のでおかしい場合の処理は入れれてない
                infotext.Append("preDriveInfoが取得不可").Append(Newline);
                infotext.Append(e.Message);
                infotext.Append(e.StackTrace);
            }

            // 初期時点でのアップデータの情報
            try
            {
                infotext.Append("DriveInfo start").Append(Newline);
                // Same handling as the pre section; the start snapshot is null unless
                // UpdateDriveInfoStart ran.
                foreach (DriveInfo di in startDriveInfo)
                {
                    try
                    {
                        infotext.Append(di.Name).Append("/").Append(di.DriveFormat).Append("/").Append(di.DriveType);
                        infotext.Append("/").Append(di.VolumeLabel).Append(di.AvailableFreeSpace).Append("/").Append(di.TotalSize);
                        infotext.Append(Newline);
                    }
                    catch (Exception)
                    {
                        infotext.Append(di.Name).Append(" is throw Exception").Append(Newline);
                    }
                }
            }
            catch (Exception e)
            {
                infotext.Append("startDriveInfoが取得不可").Append(Newline);
                infotext.Append(e.Message);
                infotext.Append(e.StackTrace);
            }

            try
            {
                // 取得時点のドライブ情報
                infotext.Append("DriveInfo current").Append(Newline);
                // Same handling; this snapshot is refreshed on every Update call.
                foreach (DriveInfo di in currentDriveInfo)
                {
                    try
                    {
                        infotext.Append(di.Name).Append("/").Append(di.DriveFormat).Append("/").Append(di.DriveType);
                        infotext.Append("/").Append(di.VolumeLabel).Append(di.AvailableFreeSpace).Append("/").Append(di.TotalSize);
                        infotext.Append(Newline);
                    }
                    catch (Exception)
                    {
                        infotext.Append(di.Name).Append(" is throw Exception").Append(Newline);
                    }
                }
            }
            catch (Exception e)
            {
                infotext.Append("currentDriveInfoが取得不可").Append(Newline);
                infotext.Append(e.Message);
                infotext.Append(e.StackTrace);
            }

            // TEMP
            infotext.Append("TempDir:").Append(tempInfo.FilePath).Append(Newline);
            infotext.Append("---Temp filelist---").Append(Newline);
            // The temp listing is null if Update never found the temp folder, so only the header
            // line is written.
            if (tempInfo.FileList != null) {
                foreach (string s in tempInfo.FileList) {
                    infotext.Append(s).Append(Newline);
                }
            }

            // SD情報
            infotext.Append("SD:").Append(sdInfoCurrent.FilePath).Append(Newline);
            // SdDriveがnullの場合ディレクトリ情報取得でも例外発生
            if (this.sdDriveInfo == null)
            {
                infotext.Append("SD DriveInfo:").Append("SD is not Found.").Append(Newline);
            } else
            {
                // Reached only when the last Update found the SD folder.
                infotext.Append("SD DriveInfo[AvailableFreeSpace]:").Append(this.sdDriveInfo.AvailableFreeSpace).Append(Newline);
                infotext.Append("SD DriveInfo[DriveFormat]:").Append(this.sdDriveInfo.DriveFormat).Append(Newline);
                infotext.Append("SD DriveInfo[DriveType]:").Append(this.sdDriveInfo.DriveType).Append(Newline);
                infotext.Append("SD DriveInfo[TotalFreeSpace]:").Append(this.sdDriveInfo.TotalFreeSpace).Append(Newline);
                infotext.Append("SD DriveInfo[TotalSize]:").Append(this.sdDriveInfo.TotalSize).Append(Newline);
                infotext.Append("SD DriveInfo[VolumeLabel]:").Append(this.sdDriveInfo.VolumeLabel).Append(Newline);
                infotext.Append("SD DriveInfo[IsReady]:").Append(this.sdDriveInfo.IsReady).Append(Newline);
                infotext.Append("SD DriveInfo[Name]:").Append(this.sdDriveInfo.Name).Append(Newline);
            }

            infotext.Append("---SD filelist---").Append(Newline);
            // A null listing prints the same "not found" text as the missing drive object above.
            if (this.sdInfoCurrent.FileList == null)
            {
                infotext.Append("SD is not Found.").Append(Newline);
            }
            else
            {
                foreach (string s in this.sdInfoCurrent.FileList)
                {
                    infotext.Append(s).Append(Newline);
                }
            }

            // 0-4の情報もここで
            infotext.Append("---SD filelist Step0---").Append(Newline);
            // ファイルパスが取得できればファイルリストも取得できているため
            if (!string.IsNullOrEmpty(this.sdInfoStep0.FilePath))
            {
                // FileListに出る可能性もあるので再取得はなし
                foreach (string s in this.sdInfoStep0.FileList)
                {
                    infotext.Append(s).Append(Newline);
                }
            }
            // Steps 1 to 4 follow the Step0 rule: the header is always written, and the files only
            // when that step recorded a path.
            infotext.Append("---SD filelist Step1---").Append(Newline);
            if (!string.IsNullOrEmpty(this.sdInfoStep1.FilePath))
            {

                foreach (string s in this.sdInfoStep1.FileList)
                {
                    infotext.Append(s).Append(Newline);
                }
            }
            infotext.Append("---SD filelist Step2---").Append(Newline);
            if (!string.IsNullOrEmpty(this.sdInfoStep2.FilePath))
            {
                foreach (string s in this.sdInfoStep2.FileList)
                {
                    infotext.Append(s).Append(Newline);
                }
            }
            infotext.Append("---SD filelist Step3---").Append(Newline);
            if (!string.IsNullOrEmpty(this.sdInfoStep3.FilePath))
            {
                foreach (string s in this.sdInfoStep3.FileList)
                {
                    infotext.Append(s).Append(Newline);
                }
            }
            infotext.Append("---SD filelist Step4---").Append(Newline);
            if (!string.IsNullOrEmpty(this.sdInfoStep4.FilePath))
            {
                foreach (string s in this.sdInfoStep4.FileList)
                {
                    infotext.Append(s).Append(Newline);
                }
            }

            // 例外の場所を記録（実際はTOSTRINGのメッセージの中に含んでいるためここでの出力は不要）
            infotext.Append("---StackTrace---").Append(Newline);
            // After a first report this field holds an empty string rather than null, so later
            // reports show an empty line under the header unless a new trace is set.
            if (stackTrace != null) {
                infotext.Append(stackTrace).Append(Newline);
            }

            // 例外情報の記録（明示的に例外を自発した場合はFOOT情報の記録）
            infotext.Append("---AddInfo---").Append(Newline);
            if (addInfo != null) {
                infotext.Append(addInfo).Append(Newline);
            }

            // ログの記録
            infotext.Append("---logfile---[").Append(logfile.Count).Append("]").Append(Newline);
            // ログメッセージの都合上退避させたログメッセージを表示可能に
            if (logfile != null) {
                // Dequeueing removes each line from the queue shared with common.logfile, so a log
                // line appears in one report only. For example, three queued lines are written
                // here and the queue is left empty.
                while (0 < logfile.Count) {
                    infotext.Append(logfile.Dequeue()).Append(Newline);
                }
            }

            infotext.Append("---End---").Append(Newline);

            // Logged after the report text is complete, so this marker goes into the log as a
            // boundary and does not appear in this report.
            common.writeLog(common.ErrorLevel.Level3, "-----------ここまでのログメッセージ送信済み-----------");

            // 一度の処理で1件のメッセージを送信するためここで記録の情報をクリア
            addInfo = string.Empty;
            // Reset so the next report does not repeat this trace or extra text; they appear again
            // only after Update(string) or SetAddInfo sets them.
            stackTrace = string.Empty;

            // 記録内容そのものの出力
            return infotext.ToString();
        }
    }
}
