using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace mapUpdate
{
    /// <summary>
    /// Win32 API ラッパー（シェル変更通知、進捗付きファイルコピー）
    /// </summary>
    /// <remarks>
    /// Windows 以外（Mono）では shell32 / kernel32 が無いため、変更通知はドライブ一覧を見るスタンドインが
    /// WM_DEVICECHANGE を渡し、コピーはマネージドコードで同じイベント・同じ結果を返す。
    /// </remarks>
    public class win32Api
    {
        //--(1)-- 定数・列挙体 ------------------------------------------------------------

        /// <summary>
        /// ウィンドウメッセージ
        /// </summary>
        public enum WM : uint
        {
            /// <summary>シェル変更通知（RegisterChangeNotify で登録するアプリ定義メッセージ WM_USER+1）</summary>
            WM_SHNOTIFY = 0x0401,
            /// <summary>デバイス構成変更</summary>
            WM_DEVICECHANGE = 0x0219
        }

        /// <summary>
        /// シェル変更通知イベント
        /// </summary>
        [Flags]
        public enum SHCNE : uint
        {
            /// <summary>メディア挿入</summary>
            SHCNE_MEDIAINSERTED = 0x00000020,
            /// <summary>メディア取り外し</summary>
            SHCNE_MEDIAREMOVED = 0x00000040
        }

        /// <summary>
        /// WM_DEVICECHANGE のイベント種別
        /// </summary>
        public enum DBT
        {
            /// <summary>デバイス追加</summary>
            DBT_DEVICEARRIVAL = 0x8000,
            /// <summary>デバイス削除完了</summary>
            DBT_DEVICEREMOVECOMPLETE = 0x8004
        }

        /// <summary>
        /// 処理結果（スペルは既存 API のまま）
        /// </summary>
        public enum ResultStatus
        {
            /// <summary>処理中</summary>
            Continue,
            /// <summary>完了</summary>
            Completed,
            /// <summary>中止（キャンセル）</summary>
            Stoped,
            /// <summary>失敗</summary>
            Failed
        }

        /// <summary>
        /// コピー進捗コールバックの戻り値（CopyFileEx と同じ値）
        /// </summary>
        public enum CopyProgressResult : uint
        {
            /// <summary>継続</summary>
            PROGRESS_CONTINUE = 0,
            /// <summary>中止（コピー先を削除）</summary>
            PROGRESS_CANCEL = 1,
            /// <summary>停止</summary>
            PROGRESS_STOP = 2,
            /// <summary>以降の通知なしで継続</summary>
            PROGRESS_QUIET = 3
        }

        /// <summary>
        /// コピー進捗イベント引数
        /// </summary>
        public class CopyProgressEventArgs : EventArgs
        {
            /// <summary>
            /// コールバックの結果（既定は継続、ハンドラが中止を設定する）
            /// </summary>
            public CopyProgressResult CopyProgressResult { get; set; }

            public CopyProgressEventArgs()
            {
                // Defaulting to continue means that a copy with no subscribed handler, or with a
                // handler that sets nothing, runs to the end.
                CopyProgressResult = CopyProgressResult.PROGRESS_CONTINUE;
            }
        }

        /// <summary>
        /// コピー進捗イベントハンドラ
        /// </summary>
        public delegate void CopyProgressEventHandler(object sender, CopyProgressEventArgs e);

        /// <summary>
        /// コピー進捗イベント（コピー中のスレッドで発生）
        /// </summary>
        public event CopyProgressEventHandler ProgressChanged;

        // シェル変更通知の登録元フラグ（SHCNRF_NewDelivery なし → lParam にイベントID）
        private const int SHCNRF_InterruptLevel = 0x0001;
        /// <summary>
        /// Combined with the line above, the sources value passed to registration is 0x0003.
        /// </summary>
        private const int SHCNRF_ShellLevel = 0x0002;

        // CopyFileEx のフラグ・エラーコード
        private const uint COPY_FILE_FAIL_IF_EXISTS = 0x00000001;
        /// <summary>
        /// This is the Win32 error CopyFileEx leaves when the progress routine returned cancel or
        /// stop; copyNative maps it to Stoped.
        /// </summary>
        private const int ERROR_REQUEST_ABORTED = 1235;

        // マネージドコピーのバッファサイズ（1MB）
        private const int COPY_BUFFER_SIZE = 1024 * 1024;

        //--(2)-- P/Invoke 宣言 -----------------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct SHChangeNotifyEntry
        {
            /// <summary>
            /// PIDL of the folder to watch; RegisterChangeNotify sets it to zero if the desktop
            /// lookup fails.
            /// </summary>
            public IntPtr pIdl;
            /// <summary>
            /// Marshalled as a four-byte Win32 BOOL so that the struct layout matches the native
            /// entry.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool Recursively;
        }

        /// <summary>
        /// Returns the registration ID, or zero when the shell refuses the registration.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotifyRegister", SetLastError = true)]
        private static extern uint NativeSHChangeNotifyRegister(IntPtr hWnd, int fSources, uint fEvents,
            uint wMsg, int cEntries, ref SHChangeNotifyEntry pFsne);

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotifyDeregister")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeSHChangeNotifyDeregister(uint ulID);

        /// <summary>
        /// Returns an HRESULT; zero means success, and ppidl then holds a PIDL that must be freed
        /// with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderLocation")]
        private static extern int NativeSHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);

        // コピー進捗ルーチン（CopyFileEx から呼ばれる）
        private delegate CopyProgressResult CopyProgressRoutine(long TotalFileSize, long TotalBytesTransferred,
            long StreamSize, long StreamBytesTransferred, uint dwStreamNumber, uint dwCallbackReason,
            IntPtr hSourceFile, IntPtr hDestinationFile, IntPtr lpData);

        /// <summary>
        /// SetLastError lets copyNative read the failure code through Marshal.GetLastWin32Error;
        /// CharSet.Unicode matches the W entry point.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CopyFileExW", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeCopyFileEx(string lpExistingFileName, string lpNewFileName,
            CopyProgressRoutine lpProgressRoutine, IntPtr lpData, ref int pbCancel, uint dwCopyFlags);

        // GC に回収されないよう保持する進捗ルーチン
        private readonly CopyProgressRoutine progressRoutine;

        //--(3)-- 初期処理 ----------------------------------------------------------------
        public win32Api()
        {
            // Created once per instance and kept in a field so that the delegate marshalled to
            // native code is not collected while CopyFileEx may still call it.
            progressRoutine = new CopyProgressRoutine(copyProgressHandler);
        }

        /// <summary>
        /// Windows（Win32 API が使える環境）かどうか
        /// </summary>
        private static bool isWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        //--(4)-- シェル変更通知 -----------------------------------------------------------

        /// <summary>
        /// メディア挿入・取り外しのシェル変更通知を登録する
        /// </summary>
        /// <param name="hWnd">通知先ウィンドウハンドル</param>
        /// <returns>登録ID（0 = 登録失敗）</returns>
        public static uint RegisterChangeNotify(IntPtr hWnd)
        {
            common.writeLog(common.ErrorLevel.Level3, "シェル変更通知登録");
            if (!isWindows())
            {
                return watchDrives(hWnd);
            }
            try
            {
                // デスクトップ配下（全ドライブ）を監視対象とする
                IntPtr pidl;
                // If the desktop PIDL cannot be obtained, registration still goes ahead with a
                // zero PIDL instead of failing here.
                if (NativeSHGetSpecialFolderLocation(hWnd, 0 /* CSIDL_DESKTOP */, out pidl) != 0)
                {
                    pidl = IntPtr.Zero;
                }
                SHChangeNotifyEntry entry = new SHChangeNotifyEntry();
                entry.pIdl = pidl;
                entry.Recursively = true;

                // Watches only the two media events (mask 0x20 | 0x40 = 0x60), which are delivered
                // to hWnd as message WM_SHNOTIFY.
                uint id = NativeSHChangeNotifyRegister(hWnd,
                    SHCNRF_InterruptLevel | SHCNRF_ShellLevel,
                    (uint)(SHCNE.SHCNE_MEDIAINSERTED | SHCNE.SHCNE_MEDIAREMOVED),
                    (uint)WM.WM_SHNOTIFY, 1, ref entry);
                // 登録時に PIDL は複製されるため解放する
                if (pidl != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pidl);
                }
                common.writeLog(common.ErrorLevel.Level3, "変更通知登録ID:" + id);
                return id;
            }
            catch (Exception ex)
            {
                // DllNotFoundException / EntryPointNotFoundException 等：通知なしで続行
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // common.Trace receives the stack trace in addition to the log lines.
                common.Trace = ex.StackTrace;
                // Returning 0 makes a later SHChangeNotifyUnregister call a no-op.
                return 0;
            }
        }

        /// <summary>
        /// シェル変更通知の登録を解除する（ID 0 や Windows 以外では何もしない）
        /// </summary>
        /// <param name="id">登録ID</param>
        public static void SHChangeNotifyUnregister(uint id)
        {
            common.writeLog(common.ErrorLevel.Level3, "シェル変更通知解除 ID:" + id);
            if (id == 0)
            {
                // ID 0 marks a failed registration on both paths and is ignored.
                return;
            }
            if (!isWindows())
            {
                System.Windows.Forms.Timer timer;
                if (driveWatches.TryGetValue(id, out timer))
                {
                    timer.Dispose();
                    driveWatches.Remove(id);
                }
                return;
            }
            try
            {
                // The Boolean result is ignored; only exceptions, such as a missing DLL, are
                // logged.
                NativeSHChangeNotifyDeregister(id);
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
            }
        }

        /// <summary>変更通知スタンドインの監視（登録ID → タイマー）</summary>
        private static readonly Dictionary<uint, System.Windows.Forms.Timer> driveWatches = new Dictionary<uint, System.Windows.Forms.Timer>();
        /// <summary>変更通知スタンドインの最後の登録ID</summary>
        private static uint lastWatchId = 0;

        /// <summary>
        /// 変更通知のスタンドイン（Windows 以外。Windows のデバイス通知の代わり）
        /// </summary>
        /// <remarks>
        /// 登録時からドライブ一覧（common.sdInsertCK と同じ DriveInfo.GetDrives）を約1秒ごとに画面のスレッドで見て、
        /// ドライブが増えたら DBT_DEVICEARRIVAL、減ったら DBT_DEVICEREMOVECOMPLETE の WM_DEVICECHANGE を
        /// 登録したウィンドウの WndProc に渡す。Mono には PostMessage が無いため WndProc をリフレクションで呼ぶ。
        /// </remarks>
        /// <param name="hWnd">通知先ウィンドウハンドル</param>
        /// <returns>登録ID</returns>
        private static uint watchDrives(IntPtr hWnd)
        {
            uint id = ++lastWatchId;
            // The baseline is the list of drive root names at registration time; the Tick lambda
            // captures it and replaces it on every tick.
            List<string> drives = DriveInfo.GetDrives().Select(d => d.Name).ToList();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            // Forms.Timer ticks run through the message loop of the thread that created the timer,
            // so WndProc is invoked on that thread.
            timer.Interval = 1000;
            timer.Tick += (sender, e) =>
            {
                List<string> now = DriveInfo.GetDrives().Select(d => d.Name).ToList();
                // These are set differences on names. Going from {C:\, D:\} to {C:\, E:\} makes
                // both flags true, and only DBT_DEVICEARRIVAL is delivered because arrived is
                // tested first.
                bool arrived = now.Except(drives).Any();
                bool removed = drives.Except(now).Any();
                // The baseline is updated before the window check, so a change seen on the tick
                // that finds the window gone is dropped.
                drives = now;
                System.Windows.Forms.Control ctl = System.Windows.Forms.Control.FromHandle(hWnd);
                // A handle that no longer maps to a live control ends the watch from inside its
                // own Tick, which disposes this timer.
                if (ctl == null || ctl.IsDisposed)
                {
                    SHChangeNotifyUnregister(id);
                    return;
                }
                if (!arrived && !removed)
                {
                    // Ticks with no change deliver nothing.
                    return;
                }
                common.writeLog(common.ErrorLevel.Level3, "ドライブ一覧変化 ID:" + id + (arrived ? " 追加" : " 削除"));
                // wParam carries the DBT code and lParam is zero, so a handler expecting a device
                // broadcast header in lParam gets none here.
                System.Windows.Forms.Message m = System.Windows.Forms.Message.Create(hWnd, (int)WM.WM_DEVICECHANGE,
                    (IntPtr)(int)(arrived ? DBT.DBT_DEVICEARRIVAL : DBT.DBT_DEVICEREMOVECOMPLETE), IntPtr.Zero);
                // WndProc is protected, hence the reflection. Invoke on this virtual method
                // dispatches to the form's override, and any exception it throws arrives wrapped
                // in TargetInvocationException on the timer's thread.
                typeof(System.Windows.Forms.Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(ctl, new object[] { m });
            };
            // Stored before Start so that an unregister triggered from a tick finds the timer.
            driveWatches[id] = timer;
            timer.Start();
            common.writeLog(common.ErrorLevel.Level3, "変更通知登録ID:" + id + "（ドライブ一覧の監視）");
            return id;
        }

        //--(5)-- 進捗付きファイルコピー -------------------------------------------------

        /// <summary>
        /// 進捗イベント付きでファイルをコピーする（同期処理、例外は投げない）
        /// </summary>
        /// <param name="src">コピー元</param>
        /// <param name="dest">コピー先</param>
        /// <param name="overwrite">true = 上書き可</param>
        /// <returns>Completed = 成功、Stoped = ハンドラによる中止、Failed = 失敗</returns>
        public ResultStatus CopyStart(string src, string dest, bool overwrite)
        {
            common.writeLog(common.ErrorLevel.Level3, "ファイルコピー：" + src + " → " + dest);
            // On Windows the native copy is tried first; only a missing DLL or entry point falls
            // back to the managed copy, and that is tried again on every call.
            if (isWindows())
            {
                try
                {
                    return copyNative(src, dest, overwrite);
                }
                catch (DllNotFoundException ex)
                {
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                }
                catch (EntryPointNotFoundException ex)
                {
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                }
            }
            // Off Windows, copying goes straight to the managed copy.
            return copyManaged(src, dest, overwrite);
        }

        /// <summary>
        /// CopyFileEx によるコピー
        /// </summary>
        private ResultStatus copyNative(string src, string dest, bool overwrite)
        {
            // The cancel flag stays 0 for the whole call, so cancellation comes only from the
            // progress routine's result.
            int cancel = 0;
            // Without overwrite, the copy fails if dest already exists.
            uint flags = overwrite ? 0 : COPY_FILE_FAIL_IF_EXISTS;
            bool ret = NativeCopyFileEx(src, dest, progressRoutine, IntPtr.Zero, ref cancel, flags);
            // Read right after the call, before other interop could change the thread's last
            // error.
            int err = Marshal.GetLastWin32Error();
            // Keeps the delegate reachable until CopyFileEx has returned, in addition to the
            // field.
            GC.KeepAlive(progressRoutine);
            if (ret)
            {
                return ResultStatus.Completed;
            }
            // Cancel and stop results from a handler both end here as Stoped; any other failure is
            // Failed, with the Win32 code logged.
            if (err == ERROR_REQUEST_ABORTED)
            {
                common.writeLog(common.ErrorLevel.Level1, "ファイルコピー中止：" + src);
                return ResultStatus.Stoped;
            }
            common.writeLog(common.ErrorLevel.Level1, "ファイルコピー失敗：" + src + " Win32Error:" + err);
            // Environment.StackTrace is stored because this path has no exception object.
            common.Trace = Environment.StackTrace;
            return ResultStatus.Failed;
        }

        /// <summary>
        /// CopyFileEx の進捗ルーチン：ProgressChanged を発生させ、その結果を返す
        /// </summary>
        private CopyProgressResult copyProgressHandler(long TotalFileSize, long TotalBytesTransferred,
            long StreamSize, long StreamBytesTransferred, uint dwStreamNumber, uint dwCallbackReason,
            IntPtr hSourceFile, IntPtr hDestinationFile, IntPtr lpData)
        {
            // The byte counts and handles from CopyFileEx are ignored; handlers see only a fresh
            // args object and answer through CopyProgressResult.
            return raiseProgress();
        }

        /// <summary>
        /// ProgressChanged を発生させ、ハンドラが設定した結果を返す
        /// </summary>
        private CopyProgressResult raiseProgress()
        {
            CopyProgressEventArgs args = new CopyProgressEventArgs();
            // Copied to a local so that an unsubscribe between the null check and the call cannot
            // cause a null reference.
            CopyProgressEventHandler handler = ProgressChanged;
            if (handler != null)
            {
                // With several subscribers, all share one args object, so the value set by the
                // last one to run is returned.
                handler(this, args);
            }
            return args.CopyProgressResult;
        }

        /// <summary>
        /// マネージドコードによる分割コピー（CopyFileEx の無い環境用）
        /// </summary>
        private ResultStatus copyManaged(string src, string dest, bool overwrite)
        {
            // destOpened becomes true only after this call has created dest, so an early failure,
            // such as CreateNew on an existing file, never deletes that existing file.
            bool destOpened = false;
            bool stopped = false;
            try
            {
                using (FileStream input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // 開始時の通知（CopyFileEx と同様、0 バイトのファイルでも 1 回は通知する）
                    CopyProgressResult result = raiseProgress();
                    // A quiet answer to the start notification suppresses every chunk
                    // notification.
                    bool quiet = (result == CopyProgressResult.PROGRESS_QUIET);
                    // On cancel or stop at the start, dest is never created.
                    if (result == CopyProgressResult.PROGRESS_CANCEL || result == CopyProgressResult.PROGRESS_STOP)
                    {
                        stopped = true;
                    }
                    else
                    {
                        // Create truncates an existing dest; CreateNew throws IOException if dest
                        // exists, which lands in the catch below with destOpened still false.
                        using (FileStream output = new FileStream(dest,
                            overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            destOpened = true;
                            byte[] buffer = new byte[COPY_BUFFER_SIZE];
                            int read;
                            // Each chunk is written before its notification. For example, a 2.5 MB
                            // file is read as 1 MB, 1 MB and 0.5 MB, giving one start and three
                            // chunk notifications.
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                if (quiet)
                                {
                                    continue;
                                }
                                // チャンク毎の通知：中止されたらコピーを打ち切る
                                result = raiseProgress();
                                if (result == CopyProgressResult.PROGRESS_CANCEL || result == CopyProgressResult.PROGRESS_STOP)
                                {
                                    stopped = true;
                                    break;
                                }
                                // A handler can switch to quiet on any chunk, after which no more
                                // notifications are raised.
                                quiet = (result == CopyProgressResult.PROGRESS_QUIET);
                            }
                        }
                    }
                }

                // The using blocks have closed both streams by this point, so the partial dest can
                // be deleted.
                if (stopped)
                {
                    // 中止：途中までのコピー先を削除する
                    common.writeLog(common.ErrorLevel.Level1, "ファイルコピー中止：" + src);
                    if (destOpened)
                    {
                        // Both cancel and stop delete the partial dest here.
                        deleteCopyDest(dest);
                    }
                    return ResultStatus.Stoped;
                }

                // 更新日時をコピー元に合わせる（CopyFileEx と同様、失敗してもコピーは成功扱い）
                try
                {
                    // Runs after the output stream is closed, so no later write by this method
                    // changes the timestamp.
                    File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(src));
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level1, "更新日時設定失敗：" + ex.Message);
                }
                return ResultStatus.Completed;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, "ファイルコピー失敗：" + src);
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                // 途中まで書いたコピー先を削除する
                if (destOpened)
                {
                    // Cleanup on failure follows the same destOpened rule as a stop.
                    deleteCopyDest(dest);
                }
                return ResultStatus.Failed;
            }
        }

        /// <summary>
        /// 途中まで書いたコピー先を削除する（失敗はログのみ）
        /// </summary>
        /// <param name="dest">コピー先</param>
        private static void deleteCopyDest(string dest)
        {
            try
            {
                // Errors here are swallowed, so the caller's Stoped or Failed result is unchanged.
                File.Delete(dest);
            }
            catch (Exception exDel)
            {
                common.writeLog(common.ErrorLevel.Level1, exDel.Message);
            }
        }
    }
}
