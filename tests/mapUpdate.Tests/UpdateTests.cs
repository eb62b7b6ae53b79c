/*
 * Drives the map update screen end to end through UI automation: each test inserts a card folder,
 * starts the app, clicks controls and answers dialogs by their message text, then checks the
 * card's file tree, the copy-guard file LCINFO.KWI, the server's notice and fetch logs, and the
 * progress record mstatus.json. The static Upd class holds the shared sequences. Open registers
 * the card and restarts with an update limit, Begin clicks update and accepts the size dialog, and
 * Back waits for screens 010 and 014 to close. Done ends any form still running and removes the
 * card, so every test calls it in finally. All tests share the "env" collection, which xUnit runs
 * one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>画面010の地図更新: 更新、再更新、中止、再開、再実行、一時フォルダ</summary>
    [Collection("env")]
    public class UpdateTests
    {
        /// <summary>
        /// Shared fixture; each test makes its own card with NewCard and passes its own char to
        /// Insert and Remove.
        /// </summary>
        readonly TestEnv env;
        public UpdateTests(TestEnv env) { this.env = env; }

        [Fact]
        public void UpdateWritesNewVersionAndReportsIt()
        {
            string card = env.NewCard("upd");
            string cid = Upd.Cid(card);
            // After Open the card has an update limit in 2026, so screen 007 offers an update
            // ("有り").
            var f = Upd.Open(env, card, 'U');
            try
            {
                Assert.Equal("有り", Ui.Text(f, "lblUpdExists"));
                var f10 = Upd.Begin(f);
                // 書き込みが始まった後の中止は W004 で断られ、更新は続く
                Upd.WhileWriting(f10, () => Ui.Click(f10, "btnCancel"));
                Ui.Answer("地図データ更新以降は中止できません", "OK");
                Ui.Answer("地図更新が完了しました", "OK");
                Ui.Idle(f);
                Assert.Equal("2025年度版", Ui.Text(f, "lblMapVersion"));
                Upd.AssertNewVersion(env, card);
                // サーバの記録: 各通知と新しいバージョン
                string notices = File.ReadAllText(Path.Combine(env.DataDir, "notices.log"));
                foreach (string n in new[] { "StartDataUpdate", "StartDataDownload", "StartDataExtract", "StartMapUpdate" })
                    Assert.Contains(n + "\tcid=" + cid, notices);
                Assert.Contains("UpdUserData\tcid=" + cid + "\tupdateMapVersion=" + Upd.NEW, notices);
                Assert.Contains("<MAP_VERSION>" + Upd.NEW + "</MAP_VERSION>", File.ReadAllText(Path.Combine(env.DataDir, "users", cid + ".xml")));
                // 一時データと進捗記録は消える
                Assert.False(Directory.Exists(f.getTempCidDir(env.TempDir)));
                // Null means mstatus.json is missing or has no entry for this cid.
                Assert.Null(Upd.State(cid));
            }
            finally { Upd.Done(env, f, 'U'); }
        }

        [Fact]
        public void NoUpdatePeriodShowsW005()
        {
            string card = env.NewCard("w005");
            // Inserted without Open, so SetUpdateLimit is never called for this card; the update
            // click must stop at W005 without notifying the server.
            env.Insert(card, 'W');
            var f = Ui.Start();
            try
            {
                // Snapshot of the card tree, compared afterwards to prove nothing on the card
                // changed.
                string before = TestEnv.Tree(card);
                Ui.Click(f, "btnUpdate");
                Ui.Answer("地図更新期限を過ぎているため更新できません", "OK");
                Ui.Idle(f);
                Assert.DoesNotContain("StartDataUpdate\tcid=" + Upd.Cid(card), File.ReadAllText(Path.Combine(env.DataDir, "notices.log")));
                Assert.Equal(before, TestEnv.Tree(card));
            }
            finally { Upd.Done(env, f, 'W'); }
        }

        [Fact]
        public void ReUpdateOfLatestCardAsksW001()
        {
            // 既に新しい版のカード
            string card = env.NewCard("reupd");
            // Copying the server's K2504 files over the card makes it already hold the new
            // version, so lblUpdExists shows "なし".
            foreach (string file in Directory.GetFiles(Path.Combine(env.DataDir, "maps", "K2504", "files")))
                File.Copy(file, Path.Combine(card, Path.GetFileName(file)), true);
            var f = Upd.Open(env, card, 'L');
            try
            {
                Assert.Equal("なし", Ui.Text(f, "lblUpdExists"));
                Ui.Click(f, "btnUpdate");
                // The first W001 prompt is declined with 中断; only the second, answered 再更新,
                // proceeds to the size dialog.
                Ui.Answer("SDカードの地図は最新です。再更新しますか？", "中断");
                Ui.Click(f, "btnUpdate");
                Ui.Answer("SDカードの地図は最新です。再更新しますか？", "再更新");
                Ui.Answer("ダウンロードサイズ", "開始");
                Ui.Answer("地図更新が完了しました", "OK");
                Ui.Idle(f);
                Upd.AssertNewVersion(env, card);
            }
            finally { Upd.Done(env, f, 'L'); }
        }

        [Fact]
        public void CancelKeepThenResumeCompletesUpdate()
        {
            string card = env.NewCard("keep");
            string cid = Upd.Cid(card);
            string before = TestEnv.Tree(card);
            var f = Upd.Open(env, card, 'K');
            try
            {
                // 開始直後に中止 → W002 はい → W003 残す: カードに書く前に止まり、データを残す
                Upd.Cancel(f, "残す");
                Assert.Equal(before, TestEnv.Tree(card));
                // An immediate cancel can land in any of these three early states, depending on
                // how far the worker got.
                Assert.Contains(Upd.State(cid), new[] { "0", "1-1", "1-2" });
                Assert.True(Directory.Exists(f.getTempCidDir(env.TempDir)));
                // 次の起動: 再開確認 はい → 更新実行で続きから完了する
                f = Upd.Restart(f);
                Ui.Answer("続きから再開しますか", "はい");
                Ui.Idle(f);
                Upd.Begin(f);
                Ui.Answer("地図更新が完了しました", "OK");
                Ui.Idle(f);
                Upd.AssertNewVersion(env, card);
                Assert.Null(Upd.State(cid));
            }
            finally { Upd.Done(env, f, 'K'); }
        }

        [Fact]
        public void CancelDeleteOrResumeNoDropsTheTempData()
        {
            string card = env.NewCard("drop");
            string cid = Upd.Cid(card);
            string before = TestEnv.Tree(card);
            var f = Upd.Open(env, card, 'D');
            // The temp path is taken from the first form because f is replaced by Restart later.
            string temp = f.getTempCidDir(env.TempDir);
            try
            {
                // 中止 → 削除: 一時データと進捗記録を消す
                Upd.Cancel(f, "削除");
                Assert.False(Directory.Exists(temp));
                Assert.Null(Upd.State(cid));
                // 中止 → 残す、次の起動の再開確認で いいえ: やはり消す
                Upd.Cancel(f, "残す");
                Assert.NotNull(Upd.State(cid));
                f = Upd.Restart(f);
                Ui.Answer("続きから再開しますか", "いいえ");
                Ui.Idle(f);
                Assert.False(Directory.Exists(temp));
                Assert.Null(Upd.State(cid));
                Assert.Equal(before, TestEnv.Tree(card));
            }
            finally { Upd.Done(env, f, 'D'); }
        }

        [Fact]
        public void RetryAfterFailedVerificationCompletesUpdate()
        {
            string card = env.NewCard("retry");
            var f = Upd.Open(env, card, 'Y');
            try
            {
                // The corrupted AllData.KWI makes the verification step fail after writing.
                Upd.AlterFirstWrittenFile(Upd.Begin(f), card);
                Ui.Answer("データの検証に失敗しました", "OK");
                // 再実行の前にカードを抜く: E008 は画面のスレッドで示されて画面007へ戻り、挿し直すと再実行を選べる
                env.Remove('Y');
                Ui.Answer("更新を再実行するか、バックアップから復元してください", "再実行");
                Upd.AssertE008OnScreenThread();
                Upd.Back();
                env.Insert(card, 'Y');
                Ui.Answer("更新を再実行するか、バックアップから復元してください", "再実行");
                Ui.Answer("地図更新が完了しました", "OK");
                Upd.Back();
                Upd.AssertNewVersion(env, card);
                Assert.Equal("2025年度版", Ui.Text(f, "lblMapVersion"));
            }
            finally { Upd.Done(env, f, 'Y'); }
        }

        [Fact]
        public void RetryAtNextStartAfterCardWriteStopped()
        {
            // Mount point created by FullCard under TestEnv.Root; it is unmounted in finally.
            string disk = Path.Combine(TestEnv.Root, "retrydisk");
            // Null lets Done skip ending a form when FullCard or Open throws.
            var f = (frm007MapInfo)null;
            try
            {
                string card = Upd.FullCard(env, disk);
                f = Upd.Open(env, card, 'Q');
                // 書き込み中に止まる (E007)。カードを抜いて終了し、空きを作ってから挿して起動する
                f = Upd.StopWritingAndRestart(env, f, card, 'Q', () => File.Delete(Path.Combine(disk, "filler")));
                Ui.Answer("更新を再実行するか、バックアップから復元してください", "再実行");
                Ui.Answer("地図更新が完了しました", "OK");
                Upd.Back();
                Upd.AssertNewVersion(env, card);
                Assert.Equal("2025年度版", Ui.Text(f, "lblMapVersion"));
            }
            finally { Upd.Done(env, f, 'Q'); TestEnv.Run("umount", disk); }
        }

        [Fact]
        public void DownloadFailureShowsE005AndNextRunFetchesOnlyTheRest()
        {
            string card = env.NewCard("dlfail");
            string before = TestEnv.Tree(card);
            // Third split part of the archive in the server cache; it is renamed away to fail the
            // download and restored in the inner finally.
            string part3 = Path.Combine(env.DataDir, "cache", "cmu5x", "K2504.7z.003");
            string log = Path.Combine(env.DataDir, "server.log");
            var f = Upd.Open(env, card, 'E');
            try
            {
                // サーバが 3 つ目の分割ファイルを返せない
                File.Move(part3, part3 + ".away");
                try
                {
                    Upd.Begin(f);
                    Ui.Answer("地図データのダウンロードに失敗しました", "OK");
                    Upd.Back();
                }
                finally { File.Move(part3 + ".away", part3); }
                Assert.Equal(before, TestEnv.Tree(card));
                // A failed download leaves state "1-1" and the card unchanged.
                Assert.Equal("1-1", Upd.State(Upd.Cid(card)));
                // もう一度 更新実行: 最後に得た分割ファイルから続きを取り、完了する
                int seen = File.ReadAllLines(log).Length;
                Upd.Begin(f);
                Ui.Answer("地図更新が完了しました", "OK");
                Ui.Idle(f);
                Upd.AssertNewVersion(env, card);
                string fetched = string.Join("\n", File.ReadAllLines(log).Skip(seen));
                // Parts are resumed from the last part obtained: 001 is not fetched again, while
                // 002 and the previously missing 003 are.
                Assert.DoesNotContain("K2504.7z.001", fetched);
                Assert.Contains("K2504.7z.002", fetched);
                Assert.Contains("K2504.7z.003", fetched);
            }
            finally { Upd.Done(env, f, 'E'); }
        }

        [Fact]
        public void TempFolderChosenByBrowseIsCheckedAndSaved()
        {
            string card = env.NewCard("tmpf");
            string chosen = Path.Combine(env.TempDir, "chosen");
            string small = Path.Combine(env.TempDir, "small");
            Directory.CreateDirectory(chosen);
            // A 256 KiB disk is too small for the temp data, so choosing it must raise E004.
            Upd.SmallDisk(small, 256);
            var f = Upd.Open(env, card, 'F');
            try
            {
                // 空きの足りないドライブのフォルダは E004 で退けられる
                Ui.Click(f, "btnFileRef");
                Upd.ChooseFolder(small);
                Ui.Answer("一時ファイル保存先の空き容量が不足しています", "OK");
                // After the rejection the path box keeps the previous folder, env.TempDir.
                Assert.Equal(env.TempDir, Ui.Text(f, "txtTmpFilePath"));
                // 選んだフォルダで更新し、設定に保存される
                Ui.Click(f, "btnFileRef");
                Upd.ChooseFolder(chosen);
                Ui.Idle(f);
                Assert.Equal(chosen, Ui.Text(f, "txtTmpFilePath"));
                Upd.Begin(f);
                Ui.Answer("地図更新が完了しました", "OK");
                Ui.Idle(f);
                Upd.AssertNewVersion(env, card);
                // Reload re-reads the saved settings, so the assert checks the persisted value and
                // not one held in memory.
                Properties.Settings.Default.Reload();
                Assert.Equal(chosen, Properties.Settings.Default.TempFolder);
            }
            finally
            {
                Upd.Done(env, f, 'F');
                TestEnv.Run("umount", small);
                // Restores the default temp folder and saves it so that later tests start from
                // env.TempDir.
                Properties.Settings.Default.TempFolder = env.TempDir;
                Properties.Settings.Default.Save();
            }
        }
    }

    /// <summary>更新の試験の手順</summary>
    static class Upd
    {
        /// <summary>
        /// Version string expected in LCINFO.KWI, in the UpdUserData notice and in the user XML.
        /// </summary>
        public const string NEW = Stubs.SampleData.OLD_NEWER;

        /// <summary>
        /// The cid is read from the sidecar file card + ".cid", with whitespace trimmed.
        /// </summary>
        public static string Cid(string card) { return File.ReadAllText(card + ".cid").Trim(); }

        /// <summary>カードを挿して一度起動(登録)し、更新期限を与えてから起動し直す</summary>
        public static frm007MapInfo Open(TestEnv env, string card, char letter)
        {
            env.Insert(card, letter);
            // The limit is set between the two starts so that the second start reads it.
            Ui.End(Ui.Start());
            env.SetUpdateLimit(Cid(card), 2026);
            return Ui.Start();
        }

        /// <summary>更新実行 → I001 開始 → 画面010</summary>
        public static frm010MapUpdate Begin(frm007MapInfo f)
        {
            Ui.Click(f, "btnUpdate");
            Ui.Answer("ダウンロードサイズ", "開始");
            return Ui.Find<frm010MapUpdate>();
        }

        /// <summary>開始直後に中止 → W002 はい → W003 で answer、画面007に戻るまで待つ</summary>
        public static void Cancel(frm007MapInfo f, string answer)
        {
            // Cancel is clicked at once on the screen 010 that Begin returns.
            Ui.Click(Begin(f), "btnCancel");
            Ui.Answer("地図更新を中止しますか？", "はい");
            Ui.Answer("ダウンロードしたデータを残しますか？", answer);
            Back();
        }

        /// <summary>画面010・014が閉じて画面007に戻り、その表示が済むまで待つ</summary>
        public static void Back()
        {
            var f = Ui.Find<frm007MapInfo>();
            // Polls the open-form list every 100 ms for up to 600 rounds (about 60 s), then waits
            // for screen 007 to go idle even if a screen is still open.
            for (int i = 0; i < 600 && (Ui.Open().Contains("frm010MapUpdate[") || Ui.Open().Contains("frm014MapRestoration[")); i++)
                Thread.Sleep(100);
            Ui.Idle(f);
        }

        /// <summary>作業スレッドが見つけたカードなし (E008) は画面のスレッドのダイアログで示される。OK で閉じる</summary>
        public static void AssertE008OnScreenThread()
        {
            // The dialog is found by the E008 text from the message table.
            Form e008 = Ui.Dialog(messages.getMsg("E008"));
            bool onUiThread = false;
            // Invoke runs the lambda on the dialog's owning thread, so matching Ui.UiThread proves
            // the dialog belongs to the screen thread.
            e008.Invoke(new Action(() => onUiThread = Thread.CurrentThread == Ui.UiThread));
            Assert.True(onUiThread);
            Ui.Answer(messages.getMsg("E008"), "OK");
        }

        /// <summary>終了して起動し直す</summary>
        public static frm007MapInfo Restart(frm007MapInfo f)
        {
            Ui.End(f);
            return Ui.Start();
        }

        /// <summary>試験の後始末: 画面が残っていれば終了し、カードを抜く</summary>
        public static void Done(TestEnv env, frm007MapInfo f, char letter)
        {
            // The IsAlive check skips End when the app thread has already finished; the card is
            // removed even if End throws.
            try { if (f != null && Ui.UiThread.IsAlive) Ui.End(f); }
            finally { env.Remove(letter); }
        }

        /// <summary>進捗記録 (mstatus.json) の状態、記録が無ければ null</summary>
        public static string State(string cid)
        {
            // The record lives next to the test binaries as a JSON object keyed by cid, each entry
            // holding a "state" string.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mstatus.json");
            if (!File.Exists(path)) return null;
            var rec = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path))[cid];
            return rec == null ? null : (string)rec["state"];
        }

        /// <summary>カードは新しい版のファイル(サーバの files と同じ MD5) とコピーガードだけを持つ</summary>
        public static void AssertNewVersion(TestEnv env, string card)
        {
            // The card tree, minus its LCINFO.KWI line, must equal the server's files tree line
            // for line.
            Assert.Equal(TestEnv.Tree(Path.Combine(env.DataDir, "maps", "K2504", "files")),
                string.Join("\n", TestEnv.Tree(card).Split('\n').Where(l => !l.StartsWith("LCINFO.KWI "))));
            // Layout checked below: exactly 512 bytes, bytes 0–15 are the cid as uppercase hex
            // without dashes, bytes 16–31 are the ASCII version padded with NULs, and every
            // remaining byte is zero.
            byte[] lcinfo = File.ReadAllBytes(Path.Combine(card, "LCINFO.KWI"));
            Assert.Equal(512, lcinfo.Length);
            Assert.Equal(Cid(card), BitConverter.ToString(lcinfo, 0, 16).Replace("-", ""));
            Assert.Equal(NEW, Encoding.ASCII.GetString(lcinfo, 16, 16).TrimEnd('\0'));
            Assert.True(lcinfo.Skip(32).All(b => b == 0));
        }

        /// <summary>
        /// 画面010が最初のファイルをカードに書き終え、検証に入る前に、画面のスレッドで act を行う。
        /// 進捗を画面のスレッドで見るので、その間は作業スレッドも (Invoke で) 待つ。
        /// </summary>
        public static void WhileWriting(frm010MapUpdate f10, Action act)
        {
            // Private progress bars are read by field name.
            var upd = Ui.Field<ProgressBar>(f10, "prgMapUpd");
            var verify = Ui.Field<ProgressBar>(f10, "prgMapVerify");
            bool done = false, late = false;
            // Polling gives up after 60 seconds, and the assert below then fails.
            var until = DateTime.Now.AddSeconds(60);
            while (!done && !late && DateTime.Now < until)
            {
                // Both bars are read in one Invoke, so act runs on the UI thread in the same turn
                // as the check; once the verify bar is visible the window is missed.
                f10.Invoke(new Action(() =>
                {
                    if (verify.Visible) late = true;
                    else if (upd.Visible && upd.Value >= 2) { act(); done = true; }
                }));
                // A 1 ms pause between polls keeps the window from being skipped.
                Thread.Sleep(1);
            }
            Assert.True(done, "書き込み後・検証前に間に合わなかった");
        }

        /// <summary>書き込み後・検証前に、カードに書かれた最初のファイル (AllData.KWI) を書き換える</summary>
        public static void AlterFirstWrittenFile(frm010MapUpdate f10, string card)
        {
            WhileWriting(f10, () =>
            {
                string file = Path.Combine(card, "AllData.KWI");
                byte[] b = File.ReadAllBytes(file);
                // XOR with 0xFF flips every bit of the last byte, changing the content but not the
                // size.
                b[b.Length - 1] ^= 0xFF;
                File.WriteAllBytes(file, b);
            });
        }

        /// <summary>
        /// 新しい版が入りきらないカード: 小さなディスクの中にカードを作り、カードの外に詰め物を置いて、
        /// 空きを今の版の分だけにする (カードを消すと今の版の分だけ空く)
        /// </summary>
        public static string FullCard(TestEnv env, string disk)
        {
            // A 512 KiB disk holds the card plus a filler.
            SmallDisk(disk, 512);
            string card = env.NewCard(Path.GetFileName(disk) + "/card");
            try
            {
                // With a buffer size of 1, each 1 KiB block of zeros is written straight away
                // until the disk is full and the IOException ends the loop.
                using (var filler = new FileStream(Path.Combine(disk, "filler"), FileMode.Create, FileAccess.Write, FileShare.None, 1))
                    while (true) filler.Write(new byte[1024], 0, 1024);
            }
            catch (IOException) { }
            return card;
        }

        /// <summary>更新を始め、カードへの書き込みで止まったら (E007) カードを抜いて終了し、whileOut の後で挿して起動し直す</summary>
        public static frm007MapInfo StopWritingAndRestart(TestEnv env, frm007MapInfo f, string card, char letter, Action whileOut)
        {
            Begin(f);
            // Waits until E007 is shown before pulling the card, then dismisses it.
            Ui.Dialog("SDカードへの書き込みに失敗しました");
            env.Remove(letter);
            Ui.Answer("SDカードへの書き込みに失敗しました", "OK");
            Back();
            Ui.End(f);
            // whileOut runs while the app is ended and the card is out.
            if (whileOut != null) whileOut();
            env.Insert(card, letter);
            return Ui.Start();
        }

        /// <summary>小さなディスク (ext2 のイメージをループマウント) をフォルダに用意する</summary>
        public static void SmallDisk(string dir, int kb)
        {
            string img = dir + ".img";
            // truncate makes an image of kb KiB, mkfs.ext2 uses 1 KiB blocks with no reserved
            // blocks (-m 0) and -F to accept a plain file, and the image is loop-mounted on dir.
            TestEnv.Run("truncate", "-s " + kb + "K " + img);
            TestEnv.Run("mkfs.ext2", "-q -F -m 0 -b 1024 " + img);
            Directory.CreateDirectory(dir);
            TestEnv.Run("mount", "-o loop " + img + " " + dir);
        }

        /// <summary>参照のフォルダ選択ダイアログ (Mono の FolderBrowserDialog) で木をたどってフォルダを選び、OK を押す</summary>
        public static void ChooseFolder(string path)
        {
            // The Mono dialog is found by its window title.
            var d = Ui.Find<Form>(x => x.Text == "Browse For Folder");
            var tv = d.Controls.OfType<TreeView>().First();
            // RealPath is read by reflection, including non-public members, to find the root "/"
            // node by its real path rather than its display text.
            var realPath = tv.Nodes[0].GetType().GetProperty("RealPath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            d.Invoke(new Action(() =>
            {
                // Desktop → My Computer → / → 各フォルダ
                TreeNode n = Child(tv.Nodes[0], x => x.Text == "My Computer");
                n = Child(n, x => (string)realPath.GetValue(x) == "/");
                // Each path segment is matched against node Text one level down.
                foreach (string seg in path.Trim('/').Split('/'))
                    n = Child(n, x => x.Text == seg);
                tv.SelectedNode = n;
            }));
            Button ok = d.Controls.OfType<Button>().First(b => b.Text == "OK");
            // BeginInvoke keeps this thread free while the dialog closes; it then polls Visible
            // every 50 ms.
            d.BeginInvoke(new Action(() => ok.PerformClick()));
            while (d.Visible) Thread.Sleep(50);
        }

        static TreeNode Child(TreeNode n, Func<TreeNode, bool> pred)
        {
            // Expanding first fills in the child nodes; First throws if no child matches.
            n.Expand();
            return n.Nodes.Cast<TreeNode>().First(pred);
        }
    }
}
