/*
 * Persists per-CID update progress, a state string and a temp folder path, in one JSON object file
 * next to the executable. Each public method takes the same lock, reads the whole file into a
 * dictionary, looks up or changes one entry, and writes the whole dictionary back. This keeps
 * calls from several threads in this process from interleaving their reads and writes. A missing
 * file reads as empty, and deleting the last entry removes the file. I/O and JSON errors are not
 * caught here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace mapUpdate
{
    /// <summary>
    /// 地図更新の進捗管理ファイル（mstatus.json）
    /// </summary>
    /// <remarks>
    /// 実行ファイルと同じフォルダに全CID分を1ファイルで保持する。
    /// 形式：{ "CID": { "state": "1-1", "tempFolder": "一時フォルダ" } }
    /// ワーカースレッドからも呼ばれるため排他する。入出力エラーは呼び出し元へ投げる（呼び出し元でログ出力）。
    /// </remarks>
    static class progFile
    {
        // 進捗管理ファイルのパス
        private static readonly string FILE_PATH_PROG =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mstatus.json");

        // 排他用オブジェクト
        private static readonly object lockObj = new object();

        /// <summary>
        /// CID 1 件分の進捗
        /// </summary>
        private class progRecord
        {
            /// <summary>進捗状態（"0", "1-1", "1-2", "1-3", "2", "3"）</summary>
            public string state = "";
            /// <summary>一時ファイル保存先（TempFolder）</summary>
            public string tempFolder = "";
        }

        /// <summary>
        /// 進捗状態の更新（該当CIDのレコードを作成または上書き）
        /// </summary>
        /// <param name="cid">CID</param>
        /// <param name="state">進捗状態</param>
        /// <param name="tempFolder">一時ファイル保存先</param>
        public static void UpdateState(string cid, string state, string tempFolder)
        {
            // Logged before the lock is taken, so the log order can differ from the file-write
            // order between threads.
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新 CID:" + cid + " 状態:" + state + " 保存先:" + tempFolder);
            lock (lockObj)
            {
                // The read happens inside the lock, so an update from another thread between this
                // read and the write cannot be lost.
                Dictionary<string, progRecord> records = readFile();
                progRecord rec = new progRecord();
                // Null arguments are stored as empty strings, so records written here never hold
                // null fields.
                rec.state = state ?? "";
                rec.tempFolder = tempFolder ?? "";
                // The indexer adds a new CID or replaces its whole record, including the temp
                // folder.
                records[cid] = rec;
                writeFile(records);
            }
        }

        /// <summary>
        /// 該当CIDの進捗を削除（レコードが無ければ何もしない、全件無くなればファイルを削除）
        /// </summary>
        /// <param name="cid">CID</param>
        public static void deleteState(string cid)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル該当CID行削除 CID:" + cid);
            lock (lockObj)
            {
                // A null CID or a missing file returns early, and the file is not created.
                if (cid == null || !File.Exists(FILE_PATH_PROG))
                {
                    return;
                }
                Dictionary<string, progRecord> records = readFile();
                // An unknown CID leaves the file untouched, with no rewrite.
                if (!records.Remove(cid))
                {
                    return;
                }
                // When the last record goes, the file is deleted instead of being written as an
                // empty object; readFile treats the missing file as empty, so getState sees both
                // cases the same way.
                if (records.Count == 0)
                {
                    File.Delete(FILE_PATH_PROG);
                    common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル削除:" + FILE_PATH_PROG);
                }
                else
                {
                    writeFile(records);
                }
            }
        }

        /// <summary>
        /// 該当CIDの進捗を取得
        /// </summary>
        /// <param name="cid">CID</param>
        /// <param name="state">進捗状態（無ければ ""）</param>
        /// <param name="tempFolder">一時ファイル保存先（無ければ ""）</param>
        /// <returns>true = レコードあり</returns>
        public static bool getState(string cid, out string state, out string tempFolder)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル読込 CID:" + cid);
            // The outputs are cleared before the lock so that every false return hands back empty
            // strings.
            state = "";
            tempFolder = "";
            lock (lockObj)
            {
                if (cid == null)
                {
                    return false;
                }
                Dictionary<string, progRecord> records = readFile();
                progRecord rec;
                // An entry whose JSON value is null deserializes to a null record and counts as
                // absent.
                if (!records.TryGetValue(cid, out rec) || rec == null)
                {
                    return false;
                }
                // Null fields stored in the file come back as empty strings.
                state = rec.state ?? "";
                tempFolder = rec.tempFolder ?? "";
            }
            // Logged only on success, after the lock has been released.
            common.writeLog(common.ErrorLevel.Level3, "進捗状態:" + state + " 保存先:" + tempFolder);
            return true;
        }

        /// <summary>
        /// 進捗管理ファイル読込（ファイルが無い・空の場合は空）
        /// </summary>
        private static Dictionary<string, progRecord> readFile()
        {
            Dictionary<string, progRecord> records = null;
            if (File.Exists(FILE_PATH_PROG))
            {
                string json = File.ReadAllText(FILE_PATH_PROG, Encoding.UTF8);
                // Malformed JSON throws from Json.NET and propagates to the caller; content that
                // deserializes to null, such as the literal null, falls through to the empty
                // dictionary below.
                records = JsonConvert.DeserializeObject<Dictionary<string, progRecord>>(json);
            }
            return records ?? new Dictionary<string, progRecord>();
        }

        /// <summary>
        /// 進捗管理ファイル書込
        /// </summary>
        private static void writeFile(Dictionary<string, progRecord> records)
        {
            string json = JsonConvert.SerializeObject(records, Formatting.Indented);
            // UTF8Encoding(false) writes no byte-order mark, and the whole file is replaced on
            // each write.
            File.WriteAllText(FILE_PATH_PROG, json, new UTF8Encoding(false));
        }
    }
}
