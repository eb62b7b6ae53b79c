/*
 * Checks restoring a card from backup through screen 014 in two cases: after verification fails on
 * screen 010, and at the next start after writing stopped partway. Each test records the card's
 * file tree (relative path plus MD5) before updating. The shared AssertRestored method compares
 * that tree afterwards, checks that the temp CID folder and the progress record are gone, and
 * reads the version label.
 */
using System.IO;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>バックアップからの復元: 画面014</summary>
    [Collection("env")]
    public class RestoreTests
    {
        readonly TestEnv env;
        public RestoreTests(TestEnv env) { this.env = env; }

        [Fact]
        public void RestoreFromScreen010AfterFailedVerification()
        {
            string card = env.NewCard("rst010");
            string before = TestEnv.Tree(card);
            var f = Upd.Open(env, card, 'R');
            try
            {
                // The temp path is captured before the update begins so that AssertRestored can
                // check it was removed.
                string temp = f.getTempCidDir(env.TempDir);
                Upd.AlterFirstWrittenFile(Upd.Begin(f), card);
                Ui.Answer("データの検証に失敗しました", "OK");
                // 復元の前にカードを抜く: E008 は画面のスレッドで示されて画面007へ戻り、挿し直すと復元を選べる
                env.Remove('R');
                Ui.Answer("更新を再実行するか、バックアップから復元してください", "復元");
                // The card is pulled before the first restore attempt, so this checks that E008 is
                // raised on the screen thread before the card is inserted again and restore is
                // chosen a second time.
                Upd.AssertE008OnScreenThread();
                Upd.Back();
                env.Insert(card, 'R');
                Ui.Answer("更新を再実行するか、バックアップから復元してください", "復元");
                AssertRestored(f, card, before, temp);
            }
            finally { Upd.Done(env, f, 'R'); }
        }

        [Fact]
        public void RestoreAtNextStartAfterCardWriteStopped()
        {
            string disk = Path.Combine(TestEnv.Root, "restoredisk");
            // The variable is declared outside try so that finally can close whichever form is
            // current, and the null cast gives it its type.
            var f = (frm007MapInfo)null;
            try
            {
                string card = Upd.FullCard(env, disk);
                string before = TestEnv.Tree(card);
                f = Upd.Open(env, card, 'S');
                string temp = f.getTempCidDir(env.TempDir);
                // 書き込み中に止まる (E007)。カードを抜いて終了し、次に挿して起動する
                f = Upd.StopWritingAndRestart(env, f, card, 'S', null);
                Ui.Answer("更新を再実行するか、バックアップから復元してください", "復元");
                AssertRestored(f, card, before, temp);
            }
            finally { Upd.Done(env, f, 'S'); TestEnv.Run("umount", disk); }
        }

        /// <summary>画面014が最後まで進んで画面007へ戻り、カードは更新前のファイルだけを持ち、一時フォルダと進捗記録は消え、古い版が表示される</summary>
        void AssertRestored(frm007MapInfo f, string card, string before, string temp)
        {
            Upd.Back();
            // Tree sorts lines by path, so equal strings mean the same files with the same
            // contents.
            Assert.Equal(before, TestEnv.Tree(card));
            Assert.False(Directory.Exists(temp));
            Assert.Null(Upd.State(Upd.Cid(card)));
            Assert.Equal("2024年度版", Ui.Text(f, "lblMapVersion"));
        }
    }
}
