/*
 * Finds the single map SD card, records its identity in shared static fields, and reads and writes
 * files on the card. sdInsertCK must run first: it sets SdDrive, Cid, CidHash, Pid and the 7G
 * flags. For 7G cards it also loads LCF, VLF and OZK data into per-drive dictionaries. The other
 * operations check IsReadyTheSDdrive against that SdDrive. Writers build the file in memory, write
 * it, read it back and compare bytes, and map exceptions to E007, E008 or E999 through
 * sdWriteErrorCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using mapUpdate.ErrorInfo;

namespace mapUpdate
{
    /// <summary>
    /// 共通処理（SDカードの状態と操作）
    /// </summary>
    internal static partial class common
    {
        // ==================================================================
        // SDカード情報（sdInsertCKで設定）
        // ==================================================================

        /// <summary>SDカードドライブ（ルート。末尾は区切り文字。Windows "E:\"、Mono "/media/E/"）。空 = SDなし</summary>
        public static string SdDrive = string.Empty;

        /// <summary>CID（16バイトの16進文字列、大文字32桁）</summary>
        public static string Cid = string.Empty;

        /// <summary>CID（16バイト）</summary>
        public static byte[] CidBytes = new byte[16];

        /// <summary>CIDハッシュ（CIDのASCIIのMD5、大文字16進）。7G向け通知・一時フォルダ名に使用</summary>
        public static string CidHash = string.Empty;

        /// <summary>製品名（CIDのPNM：3～7バイト目）</summary>
        public static string Pid = string.Empty;

        /// <summary>7G（OEM向け）SDかどうか（Pidが"m7g"で始まる）</summary>
        public static bool Is7G = false;

        /// <summary>7GK SDかどうか（Pidが"m7gk"で始まる）</summary>
        public static bool Is7GK = false;

        /// <summary>ドライブ毎のLCF（MAP\m7g.lcf、m7gB.lcf、m7gC.lcf）</summary>
        public static Dictionary<string, List<byte[]>> DriveLcf = new Dictionary<string, List<byte[]>>();

        /// <summary>ドライブ毎のVLF（MAP\m7g.vlf、m7gB.vlf、m7gC.vlf）</summary>
        public static Dictionary<string, List<byte[]>> DriveVlf = new Dictionary<string, List<byte[]>>();

        /// <summary>ドライブ毎のOZK（MAP\m7g.ozk：追加更新ファイル）</summary>
        public static Dictionary<string, byte[]> DriveOzk = new Dictionary<string, byte[]>();

        /// <summary>ドライブ毎の地図バージョン（7Gは「NOW_DATA@VERLIST」）</summary>
        public static Dictionary<string, string> DriveMapVersion = new Dictionary<string, string>();

        /// <summary>更新先のVLF（サーバ取得）</summary>
        public static byte[] Vlf;

        /// <summary>更新先VLFのチェックサム（MD5 16進、サーバ取得）</summary>
        public static string VlfCheckSum;

        /// <summary>フォーマットエラー情報</summary>
        public static string FomratErrorInfo = string.Empty;

        // 排他制御用に保存したプロセスIDとCID
        private static int sdProcId;
        /// <summary>
        /// StoreProcCID sets the process ID and this card ID together, as a pair taken at the same
        /// moment.
        /// </summary>
        private static string sdProcCid;

        // SDカード上のファイル
        private const string SD_FILE_LCINFO = "LCINFO.KWI";
        /// <summary>
        /// Paths are relative to SdDrive, which ends with a separator, so they are joined by plain
        /// string concatenation.
        /// </summary>
        private const string SD_FILE_VLF = @"MAP\m7g.vlf";
        private const string SD_FILE_OZK = @"MAP\m7g.ozk";
        /// <summary>
        /// sdLoadCardFiles searches for these names in this fixed order.
        /// </summary>
        private static readonly string[] SD_FILES_LCF = { @"MAP\m7g.lcf", @"MAP\m7gB.lcf", @"MAP\m7gC.lcf" };
        private static readonly string[] SD_FILES_VLF = { @"MAP\m7g.vlf", @"MAP\m7gB.vlf", @"MAP\m7gC.vlf" };

        // LCINFO.KWIの形式
        private const int LCINFO_SIZE = 512;
        /// <summary>
        /// LCINFO.KWI is 512 bytes: the CID is at offset 0 and a 16-byte version field is at offset
        /// 16. writeCpyGrd builds this layout.
        /// </summary>
        private const int LCINFO_CID_OFFSET = 0;
        private const int LCINFO_VERSION_OFFSET = 16;
        private const int LCINFO_VERSION_LENGTH = 16;

        /// <summary>
        /// SD挿入チェック
        /// 準備済みドライブのCIDを読み、地図SDが1枚の場合にSD情報を設定する
        /// </summary>
        /// <param name="screenId">画面ID</param>
        /// <param name="showDialog">true：エラーダイアログを表示する　false：表示しない</param>
        /// <returns>"0"：1枚　"E002"：なし　"E003"：複数　"E999"：例外</returns>
        public static string sdInsertCK(string screenId, bool showDialog)
        {
            writeLog(ErrorLevel.Level3, "SD挿入チェック");
            // rtn is checked once after the try block, so error codes and exceptions share the
            // same clearing and dialog step.
            string rtn = "0";
            try
            {
                int sdCount = 0;
                string foundDrive = null;
                byte[] foundCid = null;
                AppInfo appinfo = AppInfo.GetInstance();

                // Drives that are not ready, or whose name yields no drive letter, are skipped and
                // not counted.
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (!drive.IsReady)
                    {
                        continue;
                    }
                    char letter = sdDriveLetter(drive.Name);
                    if (letter == '\0')
                    {
                        continue;
                    }

                    // ドライブのルート（末尾に区切り文字）
                    string sdPath = drive.Name;
                    // Windows roots already end with "\". A Mono mount point such as "/media/E"
                    // gets the separator appended.
                    if (!sdPath.EndsWith("\\") && !sdPath.EndsWith("/"))
                    {
                        sdPath += Path.DirectorySeparatorChar;
                    }
                    writeLog(ErrorLevel.Level3, "CID読み取り：" + sdPath);

                    // CID取得
                    appinfo.UpdateBeforeReadCid(sdPath);
                    byte[] cid = new byte[16];
                    // Every candidate drive is tried, and each successful CID read counts as one
                    // map SD. The last success is kept, which matters only when the count is
                    // exactly 1.
                    bool isRead = Api.GetCid(letter, ref cid);
                    appinfo.UpdateAfterReadCid(sdPath);
                    if (isRead)
                    {
                        writeLog(ErrorLevel.Level3, "CID取得OK：" + sdPath);
                        sdCount++;
                        foundDrive = sdPath;
                        foundCid = cid;
                    }
                }
                writeLog(ErrorLevel.Level3, "地図SD枚数：" + sdCount);

                // Zero cards give E002 and two or more give E003, so exactly one card is required
                // to continue.
                if (sdCount == 0)
                {
                    rtn = "E002";
                }
                else if (sdCount > 1)
                {
                    rtn = "E003";
                }
                else
                {
                    // SD情報設定
                    SdDrive = foundDrive;
                    CidBytes = foundCid;
                    // Cid is 32 uppercase hex digits. CidHash is the MD5 of those 32 ASCII
                    // characters, also written as 32 hex digits.
                    Cid = sdToHex(foundCid);
                    using (MD5 md5 = MD5.Create())
                    {
                        CidHash = sdToHex(md5.ComputeHash(Encoding.ASCII.GetBytes(Cid)));
                    }
                    // Pid is the 5 ASCII bytes at indexes 3 to 7 of the CID. Any Pid starting with
                    // "m7gk" also starts with "m7g", so Is7GK implies Is7G.
                    Pid = Encoding.ASCII.GetString(foundCid, 3, 5);
                    Is7G = Pid.StartsWith("m7g", StringComparison.Ordinal);
                    Is7GK = Pid.StartsWith("m7gk", StringComparison.Ordinal);
                    writeLog(ErrorLevel.Level3, "SDドライブ：" + SdDrive + " Pid：" + Pid + " 7G：" + Is7G + " 7GK：" + Is7GK);

                    // 7GはLCF、VLF、OZKを読み込む
                    sdLoadCardFiles(SdDrive);
                }
            }
            catch (Exception ex)
            {
                writeLog(ErrorLevel.Level1, ex.Message);
                writeLog(ErrorLevel.Level1, ex.StackTrace);
                Trace = ex.StackTrace;
                rtn = "E999";
            }

            // Any failure resets the card fields, including an exception from sdLoadCardFiles
            // after they were set, so no stale card stays selected.
            if (rtn != "0")
            {
                // SD情報クリア
                SdDrive = string.Empty;
                Cid = string.Empty;
                CidBytes = new byte[16];
                CidHash = string.Empty;
                Pid = string.Empty;
                Is7G = false;
                Is7GK = false;

                if (showDialog)
                {
                    // The dialog shows the message for the result code and uses the caller's
                    // screen ID.
                    dlg1Buttons dlg = new dlg1Buttons(messages.getMsg(rtn), screenId);
                    dlg.ShowDialog();
                    dlg.Dispose();
                }
            }
            writeLog(ErrorLevel.Level3, "SD挿入チェック END:" + rtn);
            return rtn;
        }

        /// <summary>
        /// SDドライブ準備済みチェック
        /// </summary>
        /// <returns>true：準備済み　false：SDなし</returns>
        public static bool IsReadyTheSDdrive()
        {
            // ファイル毎に呼ばれるため、ログは準備できていない場合のみ
            try
            {
                if (string.IsNullOrEmpty(SdDrive))
                {
                    writeLog(ErrorLevel.Level3, "SDドライブ未設定");
                    return false;
                }
                // A fresh DriveInfo is created on each call, so readiness reflects the card's
                // current state rather than its state at sdInsertCK.
                DriveInfo drive = new DriveInfo(SdDrive);
                // 取り外し後は別のドライブ（Monoではルート"/"）になるため、ドライブ名も比較する
                if (drive.Name.TrimEnd('\\', '/') != SdDrive.TrimEnd('\\', '/')
                    || !drive.IsReady || !Directory.Exists(SdDrive))
                {
                    writeLog(ErrorLevel.Level3, "SDドライブ準備未完了：" + SdDrive);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                writeLog(ErrorLevel.Level1, ex.Message);
                writeLog(ErrorLevel.Level1, ex.StackTrace);
                Trace = ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// SD書き込み可能チェック（空き容量あり、書き込みできること）
        /// </summary>
        /// <returns>true：書き込み可能　false：不可</returns>
        public static bool IsSDwritable()
        {
            writeLog(ErrorLevel.Level3, "SD書き込み可能チェック");
            try
            {
                if (!IsReadyTheSDdrive())
                {
                    return false;
                }
                DriveInfo drive = new DriveInfo(SdDrive);
                writeLog(ErrorLevel.Level3, "SD空き容量：" + drive.AvailableFreeSpace);
                // Zero free space fails before any attempt to create a file.
                if (drive.AvailableFreeSpace <= 0)
                {
                    return false;
                }

                // 書き込み確認（閉じると削除される一時ファイル）
                string checkFile = SdDrive + "~mapUpdate" + Process.GetCurrentProcess().Id + ".tmp";
                // CreateNew fails if a file with that name already exists, and DeleteOnClose
                // removes the file when the stream closes. The process ID in the name keeps two
                // running instances from using the same file.
                using (FileStream fs = new FileStream(checkFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose))
                {
                    fs.WriteByte(0);
                    fs.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                writeLog(ErrorLevel.Level1, ex.Message);
                writeLog(ErrorLevel.Level1, ex.StackTrace);
                Trace = ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// 地図SDのパーティション構成チェック（パーティション数が2つ以上）
        /// WMI（Win32_LogicalDisk → Win32_DiskPartition）で調べる。
        /// 例外（MonoのSystem.ManagementはNotImplementedException）は呼び出し元で「正常」と扱う
        /// </summary>
        /// <param name="driveColon">ドライブ（"E:"）</param>
        /// <param name="pid">製品名</param>
        /// <returns>true：2つ以上　false：1つ</returns>
        public static bool isMapSdPartition(string driveColon, string pid)
        {
            writeLog(ErrorLevel.Level3, "パーティションチェック：" + driveColon + " Pid：" + pid);

            // 論理ドライブが属するディスクを取得
            string diskIndex = null;
            // driveColon must look like "E:" without a trailing separator, the form used by the
            // WMI DeviceID key.
            string query = "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveColon + "'} WHERE AssocClass = Win32_LogicalDiskToPartition";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                // Only the first associated partition is used to find the disk index.
                foreach (ManagementObject partition in searcher.Get())
                {
                    diskIndex = Convert.ToString(partition["DiskIndex"]);
                    break;
                }
            }
            if (diskIndex == null)
            {
                // 判定できない場合は呼び出し元で例外として扱う
                throw new InvalidOperationException("パーティション情報が取得できません：" + driveColon);
            }

            // ディスク上のパーティション数
            int partitionCount = 0;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskPartition WHERE DiskIndex = " + diskIndex))
            {
                // Partitions are counted across the whole physical disk, so a card with 2
                // partitions returns true even if only one has a drive letter.
                partitionCount = searcher.Get().Count;
            }
            writeLog(ErrorLevel.Level3, "パーティション数：" + partitionCount);
            return partitionCount >= 2;
        }

        /// <summary>
        /// SDドライブのフォーマット（format.com /FS:FAT32 /Q /Y）
        /// </summary>
        /// <param name="sdDrive">SDドライブ（"E:\"）</param>
        /// <param name="message">エラー時のformat.comの出力</param>
        /// <returns>0：正常　それ以外：異常（format.comの終了コード、起動失敗は-1）</returns>
        public static int foramtDrive2(string sdDrive, out string message)
        {
            writeLog(ErrorLevel.Level3, "ドライブフォーマット：" + sdDrive);
            message = string.Empty;
            try
            {
                // 末尾の区切り文字を除く（"E:\" → "E:"）
                string drive = sdDrive.TrimEnd('\\', '/');

                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = "format.com";
                    // For "E:\", the arguments become "E: /FS:FAT32 /Q /Y".
                    proc.StartInfo.Arguments = drive + " /FS:FAT32 /Q /Y";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    writeLog(ErrorLevel.Level3, "フォーマット開始：" + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                    proc.Start();
                    // 入力待ちにならないよう標準入力を閉じる
                    proc.StandardInput.Close();
                    // Standard error is read asynchronously while standard output is read to the
                    // end, so neither pipe can fill up and stall the child process while the other
                    // is being read.
                    Task<string> errTask = proc.StandardError.ReadToEndAsync();
                    string stdOut = proc.StandardOutput.ReadToEnd();
                    // The wait comes after both reads, so ExitCode is available and errTask has
                    // completed when its Result is taken.
                    proc.WaitForExit();
                    string stdErr = errTask.Result;

                    int exitCode = proc.ExitCode;
                    writeLog(ErrorLevel.Level1, "フォーマット終了コード：" + exitCode);
                    if (exitCode != 0)
                    {
                        // Both outputs are kept only on failure, joined by a newline and trimmed.
                        message = (stdOut.Trim() + Environment.NewLine + stdErr.Trim()).Trim();
                        writeLog(ErrorLevel.Level1, "フォーマット失敗：" + message);
                    }
                    return exitCode;
                }
            }
            catch (Exception ex)
            {
                writeLog(ErrorLevel.Level1, ex.Message);
                writeLog(ErrorLevel.Level1, ex.StackTrace);
                Trace = ex.StackTrace;
                message = ex.Message;
                // -1 marks a failure to start or run format.com, kept separate from its exit
                // codes.
                return -1;
            }
        }

        /// <summary>
        /// ファイルのバイナリ比較
        /// ファイルが無い場合などの例外は呼び出し元へ（FileNotFound等 → E008）
        /// </summary>
        /// <param name="f1">ファイル1</param>
        /// <param name="f2">ファイル2</param>
        /// <returns>true：一致　false：不一致</returns>
        public static bool binaryCompare(string f1, string f2)
        {
            writeLog(ErrorLevel.Level3, "バイナリ比較：" + f1 + " , " + f2);
            using (FileStream fs1 = new FileStream(f1, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream fs2 = new FileStream(f2, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Files of different lengths return false without any content being read.
                if (fs1.Length != fs2.Length)
                {
                    writeLog(ErrorLevel.Level1, "サイズ不一致：" + fs1.Length + " , " + fs2.Length);
                    return false;
                }
                byte[] buf1 = new byte[65536];
                byte[] buf2 = new byte[65536];
                while (true)
                {
                    // sdReadBlock fills the whole buffer unless the end is reached, so both files
                    // are compared in aligned 64 KiB blocks. For example, 100000-byte files are
                    // read as 65536, then 34464, then 0 bytes.
                    int len1 = sdReadBlock(fs1, buf1);
                    int len2 = sdReadBlock(fs2, buf2);
                    // A block length difference ends the comparison as a mismatch.
                    if (len1 != len2)
                    {
                        return false;
                    }
                    // When both streams reach the end with no differing byte, the files match.
                    if (len1 == 0)
                    {
                        return true;
                    }
                    for (int i = 0; i < len1; i++)
                    {
                        if (buf1[i] != buf2[i])
                        {
                            writeLog(ErrorLevel.Level1, "内容不一致：" + f2);
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// OZK書き込み（SDのMAP\m7g.ozk）
        /// </summary>
        /// <param name="ozk">OZK</param>
        public static void writeOzk(byte[] ozk)
        {
            writeLog(ErrorLevel.Level3, "OZK書き込み");
            try
            {
                // With no OZK data or no ready card, the method returns after logging. The caller
                // gets no result either way.
                if (ozk == null || !IsReadyTheSDdrive())
                {
                    writeLog(ErrorLevel.Level1, "OZK書き込みスキップ（OZKなし、またはSDなし）");
                    return;
                }
                string filePath = SdDrive + SD_FILE_OZK;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllBytes(filePath, ozk);
                // The cached OZK for this drive is updated to match what was just written.
                DriveOzk[SdDrive] = ozk;
                writeLog(ErrorLevel.Level1, "OZK書き込み完了：" + filePath + " " + ozk.Length + "byte");
            }
            catch (Exception ex)
            {
                writeLog(ErrorLevel.Level1, ex.Message);
                writeLog(ErrorLevel.Level1, ex.StackTrace);
                Trace = ex.StackTrace;
            }
        }

        /// <summary>
        /// 7G更新情報書き込み（VlfをSDのMAP\m7g.vlfへ。VlfCheckSumがあれば照合する）
        /// </summary>
        /// <returns>"0"：正常　"E007"：書き込み失敗　"E008"：SDなし　"E999"：VLF不正・例外</returns>
        public static string writeCpyGrd7G()
        {
            writeLog(ErrorLevel.Level3, "7G更新情報書き込み");
            try
            {
                if (!IsReadyTheSDdrive())
                {
                    return "E008";
                }
                // A null or empty Vlf is rejected as E999 before anything is written.
                if (Vlf == null || Vlf.Length == 0)
                {
                    writeLog(ErrorLevel.Level1, "VLFなし");
                    return "E999";
                }

                // チェックサム確認
                if (!string.IsNullOrEmpty(VlfCheckSum))
                {
                    string hash;
                    using (MD5 md5 = MD5.Create())
                    {
                        hash = sdToHex(md5.ComputeHash(Vlf));
                    }
                    // Case and surrounding spaces in VlfCheckSum are ignored; the computed hash is
                    // uppercase hex.
                    if (!string.Equals(hash, VlfCheckSum.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        writeLog(ErrorLevel.Level1, "VLFチェックサム不一致：" + hash + " , " + VlfCheckSum);
                        return "E999";
                    }
                    writeLog(ErrorLevel.Level3, "VLFチェックサムOK");
                }

                // 書き込みと確認
                string filePath = SdDrive + SD_FILE_VLF;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllBytes(filePath, Vlf);
                // Reading the file back catches a write that finished without an exception but
                // stored different bytes.
                if (!sdSameBytes(File.ReadAllBytes(filePath), Vlf))
                {
                    writeLog(ErrorLevel.Level1, "VLF整合性NG：" + filePath);
                    return "E007";
                }
                writeLog(ErrorLevel.Level1, "VLF書き込み完了：" + filePath + " " + Vlf.Length + "byte");

                // 読み込み済みのSD情報を更新
                sdLoadCardFiles(SdDrive);
                return "0";
            }
            catch (Exception ex)
            {
                writeLog(ErrorLevel.Level1, ex.Message);
                writeLog(ErrorLevel.Level1, ex.StackTrace);
                Trace = ex.StackTrace;
                // sdWriteErrorCode checks the card first, so a card removed during the write
                // reports E008 rather than E007.
                return sdWriteErrorCode(ex);
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "7G更新情報書き込み END");
            }
        }

        /// <summary>
        /// 更新情報書き込み（LCINFO.KWI：CIDと更新後の地図バージョン、VINは初期値）
        /// </summary>
        /// <param name="cid">CID（16バイト）</param>
        /// <param name="updateMapVersion">更新後の地図バージョン</param>
        /// <returns>"0"：正常　"E007"：書き込み失敗　"E008"：SDなし　"E999"：例外</returns>
        public static string writeCpyGrd(byte[] cid, string updateMapVersion)
        {
            writeLog(ErrorLevel.Level3, "更新情報書き込み：" + updateMapVersion);
            try
            {
                if (!IsReadyTheSDdrive())
                {
                    return "E008";
                }
                // Only the first 16 bytes of cid are used; shorter arrays are rejected.
                if (cid == null || cid.Length < 16)
                {
                    writeLog(ErrorLevel.Level1, "CID不正");
                    return "E999";
                }

                // [0..15] CID、[16..31] 地図バージョン（NUL埋め）、[32..63] VIN（初期値 0x00）、残り 0x00
                byte[] lcinfo = new byte[LCINFO_SIZE];
                Array.Copy(cid, 0, lcinfo, LCINFO_CID_OFFSET, 16);
                byte[] version = Encoding.ASCII.GetBytes(updateMapVersion ?? string.Empty);
                // The version is encoded as ASCII, so any non-ASCII character becomes "?", and it
                // is cut to 16 bytes. For example, "ABC" fills bytes 16 to 18 and leaves 19 to 31
                // at zero, while a 20-character version loses its last 4 characters.
                Array.Copy(version, 0, lcinfo, LCINFO_VERSION_OFFSET, Math.Min(version.Length, LCINFO_VERSION_LENGTH));

                string filePath = SdDrive + SD_FILE_LCINFO;
                // The file is written at the card root and replaced whole on each call.
                File.WriteAllBytes(filePath, lcinfo);
                if (!sdSameBytes(File.ReadAllBytes(filePath), lcinfo))
                {
                    writeLog(ErrorLevel.Level1, "LCINFO.KWI整合性NG：" + filePath);
                    return "E007";
                }
                writeLog(ErrorLevel.Level1, "LCINFO.KWI書き込み完了：" + filePath);
                return "0";
            }
            catch (Exception ex)
            {
                writeLog(ErrorLevel.Level1, ex.Message);
                writeLog(ErrorLevel.Level1, ex.StackTrace);
                Trace = ex.StackTrace;
                return sdWriteErrorCode(ex);
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "更新情報書き込み END");
            }
        }

        /// <summary>
        /// 処理中のプロセスIDとCIDを保存（排他制御用）
        /// </summary>
        public static void StoreProcCID()
        {
            // Cid must already have been set by sdInsertCK for the stored pair to refer to the
            // selected card.
            sdProcId = Process.GetCurrentProcess().Id;
            sdProcCid = Cid;
            writeLog(ErrorLevel.Level3, "プロセスID保存：" + sdProcId + " CID：" + sdProcCid);
        }

        /// <summary>
        /// ドライブ名からドライブレターを取得
        /// Windowsは先頭文字（"E:\" → 'E'）、Monoはマウントポイントの最後の要素（"/media/E" → 'E'）
        /// </summary>
        /// <param name="driveName">DriveInfo.Name</param>
        /// <returns>ドライブレター。ない場合は'\0'</returns>
        private static char sdDriveLetter(string driveName)
        {
            // Trailing separators are removed first, so "E:\" becomes "E:". A last segment longer
            // than one letter, such as "usb0", gives '\0'.
            string name = driveName.TrimEnd('\\', '/');
            if (name.Length == 2 && name[1] == ':')
            {
                return name[0];
            }
            string segment = Path.GetFileName(name);
            if (segment.Length == 1 && char.IsLetter(segment[0]))
            {
                return segment[0];
            }
            return '\0';
        }

        /// <summary>
        /// SDのLCF、VLF、OZKを読み込む（7Gのみ。それ以外は削除）
        /// </summary>
        /// <param name="sdDrive">SDドライブ</param>
        private static void sdLoadCardFiles(string sdDrive)
        {
            // Entries for this drive are removed first, so a non-7G card or a repeated load leaves
            // no stale data.
            DriveLcf.Remove(sdDrive);
            DriveVlf.Remove(sdDrive);
            DriveOzk.Remove(sdDrive);
            if (!Is7G)
            {
                return;
            }

            List<byte[]> lcfList = new List<byte[]>();
            // Only files that exist are added, in the fixed order, so list index 0 is the first
            // file present, not always m7g.lcf.
            foreach (string name in SD_FILES_LCF)
            {
                if (File.Exists(sdDrive + name))
                {
                    lcfList.Add(File.ReadAllBytes(sdDrive + name));
                    writeLog(ErrorLevel.Level3, "LCF読み込み：" + name);
                }
            }
            DriveLcf[sdDrive] = lcfList;

            List<byte[]> vlfList = new List<byte[]>();
            foreach (string name in SD_FILES_VLF)
            {
                if (File.Exists(sdDrive + name))
                {
                    vlfList.Add(File.ReadAllBytes(sdDrive + name));
                    writeLog(ErrorLevel.Level3, "VLF読み込み：" + name);
                }
            }
            DriveVlf[sdDrive] = vlfList;

            // If the card has no OZK file, DriveOzk gets no entry for this drive.
            if (File.Exists(sdDrive + SD_FILE_OZK))
            {
                DriveOzk[sdDrive] = File.ReadAllBytes(sdDrive + SD_FILE_OZK);
                writeLog(ErrorLevel.Level3, "OZK読み込み：" + SD_FILE_OZK);
            }
        }

        /// <summary>
        /// 書き込み時の例外からエラーコードを決める
        /// </summary>
        /// <param name="ex">例外</param>
        /// <returns>"E008"：SDなし　"E007"：書き込み失敗　"E999"：その他</returns>
        private static string sdWriteErrorCode(Exception ex)
        {
            // Whether the card is present is checked before the exception type.
            if (!IsReadyTheSDdrive())
            {
                return "E008";
            }
            // IO and access errors on a present card are treated as write failures.
            if (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "E007";
            }
            return "E999";
        }

        /// <summary>
        /// バイト配列を大文字16進文字列へ
        /// </summary>
        private static string sdToHex(byte[] data)
        {
            // BitConverter produces text like "0A-1B"; removing the dashes gives "0A1B".
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// バイト配列の一致確認
        /// </summary>
        private static bool sdSameBytes(byte[] a, byte[] b)
        {
            // Lengths are compared first, then bytes one by one, stopping at the first difference.
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// バッファが一杯になるか終端までファイルを読む
        /// </summary>
        private static int sdReadBlock(Stream stream, byte[] buf)
        {
            int total = 0;
            while (total < buf.Length)
            {
                // Stream.Read may return fewer bytes than requested before the end, so the loop
                // continues until the buffer is full or Read returns 0.
                int len = stream.Read(buf, total, buf.Length - total);
                if (len == 0)
                {
                    break;
                }
                total += len;
            }
            return total;
        }
    }
}
