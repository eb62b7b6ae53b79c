/*
 * File system helpers for listing, checking and cleaning folders. GetAllFilesInfo walks a
 * directory tree depth first and returns one tab-separated line per file, plus message lines for
 * errors or when a shared counter passes the limit. CanReadFile opens a file for reading and tests
 * whether its first block can be read. DeleteEmptyFolder removes empty subfolders, deepest first,
 * using CompareByFolderDeeps as the sort order. The GetFileInfo overloads return a file's name,
 * size and MD5 in lowercase hex.
 */
namespace mapUpdate.Util
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Security.Cryptography;

    // ==================================================================
    // ファイルユーティリティ
    // ==================================================================
    public class FileUtil
    {

        // デリミタ
        public static char Delimiter = '	';

        //--------------------------------------------------
        // リスト取得数最大値
        public static int ListCountMax = -1;   // -1はデバッグ用。それ以外は正の整数値

        // ==================================================================
        // 特定ディレクトリ以下を再起的に探索して指定フォルダ以下のファイルリストをString配列で返す
        // ==================================================================
        public static List<string> GetAllFilesInfo(string dirPath, ref int count, int max, bool incHidden)
        {
            // Each result line holds the full path, the size in bytes, the last write time, the
            // creation time and the attributes, separated by Delimiter; the times use DateTime's
            // default current-culture format.
            List<string> retList = new List<string>();
            StringBuilder stbWork = new StringBuilder();

            // -1 means no limit. count is shared through ref across every recursive call, so the
            // limit applies to the whole tree rather than to each folder.
            if (max == -1)
            {
                max = int.MaxValue;
            }
            try
            {
                // カレント階層のファイルを探す
                try
                {
                    DirectoryInfo dirinfo = new DirectoryInfo(dirPath);
                    FileInfo[] flist = dirinfo.GetFiles("*", SearchOption.TopDirectoryOnly);
                    foreach (System.IO.FileInfo info in flist)
                    {
                        //隠しファイルで、かつ、隠しファイルを除くの場合は、除外
                        if (!incHidden)
                        {
                            // Hidden files are skipped only when incHidden is false, and skipped
                            // files do not add to count.
                            if ((info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                            {
                                continue;
                            }
                        }

                        stbWork.Append(info.FullName).Append(Delimiter);
                        stbWork.Append(info.Length).Append(Delimiter);
                        stbWork.Append(info.LastWriteTime).Append(Delimiter);
                        stbWork.Append(info.CreationTime).Append(Delimiter);
                        stbWork.Append(info.Attributes);

                        retList.Add(stbWork.ToString());
                        // The count rises after the line is added, so the limit trips on the entry
                        // after max: with max 3, the fourth file is still listed before the
                        // exception.
                        count++;
                        stbWork.Length = 0;

                        if (count > max)
                        {
                            throw new DataLimitException();
                        }
                    }
                }
                catch (UnauthorizedAccessException e1)
                {
                    // An access error on this folder's file list adds one message line and does
                    // not count; the subfolder scan below still runs.
                    Console.WriteLine("ファイルアクセス権無し：" + e1.Message);
                    stbWork.Append("ファイルアクセス権無し：" );
                    stbWork.Append(e1.Message);
                    retList.Add(stbWork.ToString());
                    stbWork.Length = 0;
                }
                catch (PathTooLongException e2)
                {
                    Console.WriteLine("パスが長すぎ：" + e2.Message);
                    stbWork.Append("パスが長すぎ：" );
                    stbWork.Append(e2.Message);
                    retList.Add(stbWork.ToString());
                    stbWork.Length = 0;
                }

                // 下位階層のディレクトリを再帰的に探す
                try
                {
                    string[] chileDirList = Directory.GetDirectories(dirPath);
                    foreach (string chileDir in chileDirList)
                    {
                        //隠しファイルで、かつ、隠しファイルを除くの場合は、除外
                        if (!incHidden)
                        {
                            DirectoryInfo info = new DirectoryInfo(chileDir);
                            if ((info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                            {
                                continue;
                            }
                        }
                        // Each recursive call returns its own lines, including its own error or
                        // stop messages, and they are appended in order.
                        List<string> childList = GetAllFilesInfo(chileDir, ref count, max, incHidden);
                        retList.AddRange(childList);

                        // A child that hit the limit has already caught its own DataLimitException
                        // and returned, so the parent throws again here; each ancestor level then
                        // adds its own stop message, one per level up to the starting folder.
                        if (count > max)
                        {
                            throw new DataLimitException();
                        }
                    }
                }
                catch (UnauthorizedAccessException e1)
                {
                    stbWork.Append("ディレクトリアクセス権無し：");
                    stbWork.Append(e1.Message);
                    retList.Add(stbWork.ToString());
                    stbWork.Length = 0;
                }
                catch (PathTooLongException e2)
                {
                    stbWork.Append("パスが長すぎ：" );
                    stbWork.Append(e2.Message);
                    retList.Add(stbWork.ToString());
                    stbWork.Length = 0;
                }
            }
            catch (DataLimitException)
            {
                // Stopping only ends further listing; the lines gathered before the limit are kept
                // and returned.
                retList.Add("ファイル数が" + max + "を超えたため探索中止：" + dirPath);
            }
            catch (Exception e)
            {
                // Any other exception, such as a DirectoryNotFoundException for a missing folder,
                // becomes a single line with its stack trace instead of being thrown.
                retList.Add("ファイルリスト取得中に例外発生 :" + e.StackTrace);
            }
            return retList;
        }

        // ==================================================================
        // ファイルが実際に読み込み可能かチェック
        // ==================================================================
        public static bool CanReadFile(string file)
        {
            // Open failures, such as a missing file or a sharing conflict, are thrown to the
            // caller rather than returned as false.
            bool result = false;

            //読み込みモードでファイルストリームを開く
            //すでに書き込みモードで開かれているファイルは、このモードでは開けない
            using (FileStream fs = new FileStream(file,
                FileMode.Open,
                FileAccess.Read))
            {
                //先頭から、1024バイト読み込む
                //1024バイト未満のファイルでは、1024を超えて読み込むと、
                //ArgumentExceptionが発生するため、注意する
                //テキストファイルなど、小さいファイルはあるため、
                //先頭から1024バイトを超えているかどうかを調べる
                //1024バイトを超えていない場合は、ファイルサイズを調べて、
                //ファイルサイズ分、すなわち、ファイル全体を読み込む
                long readSize = 1024;
                // Files under 1024 bytes are read in full; an empty file reads 0 of 0 bytes and so
                // counts as readable.
                if (fs.Length < readSize)
                    readSize = fs.Length;

                //1024バイトの配列を作成する
                byte[] bs = new byte[readSize];

                //ファイルストリームから1024バイト読み込む
                int len = fs.Read(bs, 0, (int)readSize);

                //ファイルストリームを閉じる
                fs.Close();

                //読み込んだバイト数が指定した数(1024)と等しいか調べる
                if (len == readSize)
                {
                    // True only when a single Read call returned the whole requested count.
                    result = true;
                }
            }
            return result;
        }

        // ==================================================================
        // 空フォルダを削除する。
        // ==================================================================
        public static void DeleteEmptyFolder(string path)
        {
            // Only subfolders are listed, so path itself is never deleted.
            string[] dirList = Directory.GetDirectories(path, "*", System.IO.SearchOption.AllDirectories);
            // Deepest first: in a\b\c, c is tried before b, so once c is removed b can become
            // empty and be removed too.
            Array.Sort(dirList, CompareByFolderDeeps);
            foreach (string dir in dirList)
            {
                try
                {
                    // A non-recursive delete throws for a folder that still holds files or
                    // folders; those errors are swallowed, so only empty folders are removed.
                    Directory.Delete(dir, false);
                }
                catch (Exception)
                {
                    // そのまま、スルー
                }
            }
        }

        // ==================================================================
        // ファイルのフルパスを直接指定して、ファイル情報を取得する
        // ==================================================================
        public static void GetFileInfo(string path1, string path2, out string filename
            , out string md5sum, out long size)
        {
            // Path.Combine returns path2 alone when path2 is rooted.
            string path = System.IO.Path.Combine(path1, path2);
            // The other overload reads the whole file once to hash it and throws if the file
            // cannot be opened; md5sum is 32 lowercase hex digits without dashes.
            GetFileInfo(path, out filename, out md5sum, out size);
        }

        // ==================================================================
        // ファイルのフルパスを直接指定して、ファイル情報を取得する
        // ==================================================================
        public static void GetFileInfo(string path, out string filename
            , out string md5sum, out long size)
        {
            //ファイル名取得
            filename = System.IO.Path.GetFileName(path);

            //ファイルを開く
            using (System.IO.FileStream fs = new System.IO.FileStream(
                path,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read))
            {
                //MD5オブジェクトを作成
                using (MD5 md5 = MD5.Create())
                {
                    //ファイルサイズ取得
                    size = fs.Length;
                    //FileStreamを直接渡し、ファイルの内容からハッシュ値を計算
                    byte[] bs = md5.ComputeHash(fs);
                    //ファイルを閉じる
                    fs.Close();
                    //byte配列を16進数に変換文字列に変換
                    md5sum = System.BitConverter.ToString(bs)
                        .Replace("-", "").ToLower();
                }
            }
        }


        // ==================================================================
        // フォルダの深さで比較する(ソート用の比較関数)
        // ==================================================================
        private static int CompareByFolderDeeps(string a, string b)
        {
            // Both separators are split on, so paths that mix them still get the same depth.
            char[] delimiter = new char[] { '\\', '/' };

            // Uppercasing makes the tie-break order ignore case.
            string ua = a.ToUpper();   // 大文字で统一する
            string ub = b.ToUpper();   // 大文字で统一する

            string[] aArray = ua.Split(delimiter);
            string[] bArray = ub.Split(delimiter);

            // More segments sort earlier: "C:\a\b" has three parts and "C:\a" has two, so the
            // first returns -1 and comes first.
            if (aArray.Length > bArray.Length)
            {
                return -1;
            }
            else if (aArray.Length < bArray.Length)
            {
                return 1;
            }
            else
            {
                // Equal depth falls back to the culture-sensitive CompareTo of the uppercased
                // paths.
                return ua.CompareTo(ub);
            }
        }

    }
}
