/*
 * Tests the map-info screen frm007MapInfo end to end. Each test opens the screen with Ui.Start and
 * inserts sample cards through the shared TestEnv fixture under a drive letter of its own: P; N; Q
 * and R; S. It then reads the screen's labels, answers its message dialogs, and checks the files
 * written under env.DataDir. Each finally block closes any open dialogs and the form with Finish,
 * then removes the test's drives, so later tests in the "env" collection start clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>SDカードの検出と画面007の地図情報</summary>
    [Collection("env")]
    public class CardTests
    {
        readonly TestEnv env;
        public CardTests(TestEnv env) { this.env = env; }

        [Fact]
        public void InsertedOlderCardIsRegisteredAndItsMapInfoShown()
        {
            string card = env.NewCard("card4");
            string cid = File.ReadAllText(card + ".cid").Trim();
            var f = Ui.Start();
            try
            {
                Assert.True(Ui.Field<Label>(f, "lblSDInsertMsg").Visible);
                env.Insert(card, 'P');
                // The reload button makes the screen look for cards again after the insert.
                // Ui.Idle then waits for the screen to finish before the labels are read.
                Ui.Click(f, "btnSDReload");
                Ui.Idle(f);

                // 未登録のカードはサーバに登録される (見本: 更新期限はみなし年度の前年)
                string user = File.ReadAllText(Path.Combine(env.DataDir, "users", cid + ".xml"));
                Assert.Contains("<MAP_VERSION>KWI240401000001</MAP_VERSION>", user);
                Assert.Equal("5.0~5.9", Ui.Text(f, "lblCmuVersion"));
                Assert.Equal("2024年度", Ui.Text(f, "lblUpdLimit"));
                // Line breaks become spaces because "." in a .NET regex does not match "\n" by
                // default. Without this, the pattern could not span the label's lines.
                Assert.Matches("2024年度版.*使用開始.*2025年度版.*2025年4月配信.*2026年度版.*未配信.*2027年度版.*未配信",
                    Ui.Text(f, "lblUpdMapInfo").Replace("\r\n", " "));
                Assert.Equal("2024年度版", Ui.Text(f, "lblMapVersion"));
                Assert.Equal("なし", Ui.Text(f, "lblUpdExists"));
                Ui.End(f);

                // 更新期限が延びた登録済みカード: 次の起動で更新地図が示される
                env.SetUpdateLimit(cid, 2025);
                f = Ui.Start();
                Assert.Equal("2025年度", Ui.Text(f, "lblUpdLimit"));
                Assert.Equal("有り", Ui.Text(f, "lblUpdExists"));
                Assert.Equal("2025年度版", Ui.Text(f, "lblMapVersionAft"));
            }
            finally
            {
                // Finish runs only while the UI thread is still alive, because the form may
                // already have ended.
                if (Ui.UiThread.IsAlive) Finish(f);
                env.Remove('P');
            }
        }

        [Fact]
        public void CardInsertedOrRemovedWhileScreenOpenIsNoticed()
        {
            var f = Ui.Start();
            string card = env.NewCard("card11"), temp = null;
            try
            {
                // ボタンを押さずに、挿入で地図情報が、取り外しで挿入メッセージが出る
                env.Insert(card, 'N');
                // No button is clicked here, so Ui.Until keeps polling until the insertion alone
                // has filled the label.
                Ui.Until(f, () => Ui.Field<Label>(f, "lblCmuVersion").Visible && Ui.Field<Label>(f, "lblCmuVersion").Text == "5.0~5.9");
                // The card's temp folder path is taken while the card is inserted. It is used
                // after removal to plant updateInfo.csv.
                temp = f.getTempCidDir(env.TempDir);
                env.Remove('N');
                Ui.Until(f, () => Ui.Field<Label>(f, "lblSDInsertMsg").Visible);

                // 書き込み中の記録があってもバックアップも展開データも無いカード: 確認なしで表示され、取り外しもわかる
                progFile.UpdateState(Upd.Cid(card), "2", env.TempDir);
                Directory.CreateDirectory(temp);
                File.WriteAllText(Path.Combine(temp, "updateInfo.csv"), "5.0~5.9,KWI240401000001,KWI250401000001,2025,2024,");
                env.Insert(card, 'N');
                Ui.Until(f, () => Ui.Field<Label>(f, "lblCmuVersion").Visible);
                env.Remove('N');
                Ui.Until(f, () => Ui.Field<Label>(f, "lblSDInsertMsg").Visible);
            }
            finally
            {
                Finish(f);
                env.Remove('N');
                // The state record and the temp folder are deleted so that other tests using the
                // same card do not start from this state.
                progFile.deleteState(Upd.Cid(card));
                if (temp != null && Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void UpdateWithoutCardShowsE002AndWithTwoCardsE003()
        {
            var f = Ui.Start();
            try
            {
                Ui.Click(f, "btnUpdate");
                // With no card inserted, the update button must raise the E002 dialog. Ui.Answer
                // presses OK on it.
                Ui.Answer(messages.getMsg("E002"), "OK");

                env.Insert(env.NewCard("card4a"), 'Q');
                env.Insert(env.NewCard("card4b"), 'R');
                Ui.Click(f, "btnSDReload");
                Ui.Click(f, "btnUpdate");
                Ui.Answer(messages.getMsg("E003"), "OK");
            }
            finally
            {
                Finish(f);
                env.Remove('Q');
                env.Remove('R');
            }
        }

        [Fact]
        public void ServerStoppedShowsConnectionErrorAndProgramStaysUsable()
        {
            env.Insert(env.NewCard("card4c"), 'S');
            env.Server.Stop();
            frm007MapInfo f = null;
            try
            {
                // 起動時のバージョン確認も通信できないが、画面007は開く
                f = Ui.Start(() => typeof(frm007MapInfo).Assembly.EntryPoint.Invoke(null, null));
                Ui.Answer(messages.getMsg("E001"), "OK");
                // 画面は操作でき、終了で閉じる
                Ui.End(f);
            }
            finally
            {
                // The server is restarted even when the test fails, because other tests in the
                // collection need it.
                env.Server.Start();
                if (f != null && Ui.UiThread.IsAlive) Finish(f);
                env.Remove('S');
            }
        }

        /// <summary>失敗時に残ったダイアログを閉じてから終了する(元の失敗を隠さないため)</summary>
        internal static void Finish(frm007MapInfo f)
        {
            // The open dialogs are copied with ToList first, because closing one changes
            // Application.OpenForms while it is being read. Each dialog result is set through
            // Invoke so that it runs on the form's UI thread.
            foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x is dlg1Buttons || x is dlg2Buttons).ToList())
                d.Invoke(new Action(() => d.DialogResult = DialogResult.Cancel));
            Ui.End(f);
        }
    }
}
