/*
 * Provides the shared test environment and the helpers that drive the forms. TestEnv is an xunit
 * collection fixture. Its constructor generates sample data and a card, copies the server
 * addresses from the program's config, starts the stub server on port 8480 and sets the temp
 * folder. Dispose unmounts the cards and stops the server. Cards are folders bind-mounted at
 * Root/mnt/<letter> with a .cid file beside the mount point. Ui runs forms on one STA thread,
 * reaches them from the test thread through Invoke or BeginInvoke, and polls
 * Application.OpenForms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>
    /// 試験環境: サーバのスタンドイン(stubs/MapServer)をこのプロセス内で起動し、見本データと見本SDカードを作る。
    /// SDカードはフォルダを bind mount したマウントポイント(&lt;Root&gt;/mnt/&lt;ドライブ文字&gt;)と、その横の CID ファイル。
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        /// <summary>
        /// The process id keeps separate test runs apart, and the other folders are built under
        /// this root.
        /// </summary>
        public static readonly string Root = "/tmp/mapUpdate.Tests." + Process.GetCurrentProcess().Id;
        public readonly string DataDir = Path.Combine(Root, "data");
        public readonly string Card = Path.Combine(Root, "card");
        /// <summary>
        /// Read from Card.cid, which the sample command writes beside the card folder.
        /// </summary>
        public readonly string Cid;
        public readonly string TempDir = Path.Combine(Root, "temp");
        public Stubs.MapServer Server;

        public TestEnv()
        {
            Directory.CreateDirectory(TempDir);
            // 見本データは README と同じくコマンドで作る。xunit の試験用 AppDomain にはエントリアセンブリが無く
            // AppInfo が Assembly.GetEntryAssembly() を読むため、ここで実行したものがそれになる。
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(Stubs.MapServer).Assembly.Location, new[] { "--sample", DataDir, Card });
            Cid = File.ReadAllText(Card + ".cid").Trim();
            // Mono の設定プロバイダはエントリアセンブリの .config を読むため、プログラムの mapUpdate.exe.config から
            // サーバのアドレス(この機械のスタンドイン)を写す。
            var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(typeof(common).Assembly.Location);
            var section = (System.Configuration.ClientSettingsSection)config.GetSectionGroup("applicationSettings").Sections["mapUpdate.Properties.Settings"];
            // The values are copied by setting name into Settings.Default, so both names must
            // exist in the section.
            foreach (string name in new[] { "CnSv", "TcnSv" })
                Properties.Settings.Default[name] = section.Settings.Get(name).Value.ValueXml.InnerText;
            // app.config の CnSv / TcnSv (127.0.0.1:8480) に合わせて起動する
            Server = new Stubs.MapServer(DataDir, 8480, false);
            Server.Start();
            Properties.Settings.Default.TempFolder = TempDir;
            Properties.Settings.Default.Save();
        }

        public void Dispose()
        {
            // Every folder left under mnt is unmounted and removed, including cards that a test
            // did not take out.
            if (Directory.Exists(Path.Combine(Root, "mnt")))
                foreach (string m in Directory.GetDirectories(Path.Combine(Root, "mnt"))) Umount(m);
            Server.Stop();
        }

        /// <summary>見本カードを新しく作る(元のカードフォルダは消す)</summary>
        public string NewCard(string name, bool is7g = false)
        {
            string dir = Path.Combine(Root, name);
            // A previous card of the same name is deleted recursively, so each test starts from
            // fresh sample files.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Stubs.SampleData.Create(DataDir, dir, is7g);
            return dir;
        }

        /// <summary>カードフォルダをドライブ文字のマウントポイントに挿入する</summary>
        public string Insert(string cardDir, char letter = 'T')
        {
            string mnt = Path.Combine(Root, "mnt", letter.ToString());
            Directory.CreateDirectory(mnt);
            // Run throws if mount fails. The .cid copy overwrites any file left by an earlier
            // insert at that letter.
            Run("mount", "--bind " + cardDir + " " + mnt);
            File.Copy(cardDir + ".cid", mnt + ".cid", true);
            return mnt;
        }

        /// <summary>カードを抜く</summary>
        public void Remove(char letter = 'T')
        {
            Umount(Path.Combine(Root, "mnt", letter.ToString()));
        }

        static void Umount(string mnt)
        {
            // Matching the path between spaces checks the mount-point field in /proc/mounts. This
            // makes Remove on a letter that is not mounted skip umount instead of failing. The
            // non-recursive Delete works because the folder is empty after unmounting.
            if (File.ReadAllText("/proc/mounts").Contains(" " + mnt + " ")) Run("umount", mnt);
            if (File.Exists(mnt + ".cid")) File.Delete(mnt + ".cid");
            // 抜いたカードのドライブのルートは無くなる
            if (Directory.Exists(mnt)) Directory.Delete(mnt);
        }

        /// <summary>試験自身の呼び出しで、サーバのユーザ記録に更新期限を与える</summary>
        public void SetUpdateLimit(string cid, int year)
        {
            string path = Path.Combine(DataDir, "users", cid + ".xml");
            string xml = File.ReadAllText(path);
            // Any digits inside UPDATE_LIMIT are replaced. If the tag is missing, the file is
            // rewritten unchanged.
            xml = System.Text.RegularExpressions.Regex.Replace(xml, "<UPDATE_LIMIT>\\d*</UPDATE_LIMIT>", "<UPDATE_LIMIT>" + year + "</UPDATE_LIMIT>");
            File.WriteAllText(path, xml);
        }

        public static void Run(string file, string args)
        {
            // The program runs without the shell, the call blocks until it exits, and any nonzero
            // exit code throws.
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(file + " " + args + " exit " + p.ExitCode);
        }

        /// <summary>ディレクトリ配下の相対パス→MD5</summary>
        public static string Tree(string dir)
        {
            // Each line is a relative path and a lowercase MD5, for example "MAP/ROOT.DAT <md5>".
            // Lines are sorted ordinally and joined with newlines, so two trees compare as
            // strings.
            return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1) + " " + Stubs.MapServer.md5File(f).ToLower())
                .OrderBy(s => s, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Every test class marked Collection("env") shares one TestEnv instance, and xunit does not
    /// run those classes in parallel.
    /// </summary>
    [CollectionDefinition("env")]
    public class EnvCollection : ICollectionFixture<TestEnv> { }

    /// <summary>
    /// 画面の操作: 画面はSTAスレッドで Application.Run し、試験スレッドから BeginInvoke でボタンを押す。
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Start replaces this field, so only the most recently started UI thread is tracked.
        /// </summary>
        public static Thread UiThread;
        /// <summary>
        /// An exception escaping the UI thread is kept here and appended to timeout messages.
        /// </summary>
        public static Exception Failure;

        /// <summary>画面007を起動し、表示処理が終わるまで待つ</summary>
        public static frm007MapInfo Start(Action main = null)
        {
            UiThread = new Thread(() =>
            {
                // With no main given, screen 007 is run directly.
                try { if (main != null) main(); else Application.Run(new frm007MapInfo()); }
                catch (Exception e) { Failure = e; }
            });
            UiThread.SetApartmentState(ApartmentState.STA);
            // As a background thread, a UI thread that does not end cannot keep the test process
            // alive.
            UiThread.IsBackground = true;
            UiThread.Start();
            var f = Find<frm007MapInfo>();
            Idle(f);
            return f;
        }

        /// <summary>開いている画面を待つ</summary>
        public static T Find<T>(Func<T, bool> pred = null, int seconds = 60) where T : Form
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                try
                {
                    // Enumerating OpenForms can throw InvalidOperationException while another
                    // thread opens or closes forms, so that case is retried after 100 ms.
                    foreach (Form f in Application.OpenForms)
                        if (f is T && f.Visible && (pred == null || pred((T)f))) return (T)f;
                }
                catch (InvalidOperationException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException(typeof(T).Name + " not shown; open: " + Open() + " " + Failure);
        }

        public static string Open()
        {
            try { return string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + "[" + Message(f) + "]")); }
            catch (InvalidOperationException) { return "?"; }
        }

        /// <summary>ダイアログを待ってメッセージを返す</summary>
        public static Form Dialog(string text, int seconds = 120)
        {
            // Only dlg1Buttons and dlg2Buttons forms whose label text contains the given text
            // match.
            return Find<Form>(f => (f is dlg1Buttons || f is dlg2Buttons) && Message(f).Contains(text), seconds);
        }

        /// <summary>ダイアログのボタンを文字で押し、閉じるまで待つ</summary>
        public static void Answer(string text, string button, int seconds = 120)
        {
            Form d = Dialog(text, seconds);
            // First throws if no button has exactly this caption.
            Button b = Controls(d).OfType<Button>().First(x => x.Text == button);
            // BeginInvoke keeps the test thread free even when the click opens another modal
            // dialog. The loop then waits up to 30 s for this dialog to close.
            d.BeginInvoke(new Action(() => b.PerformClick()));
            var until = DateTime.Now.AddSeconds(30);
            while (d.Visible && DateTime.Now < until) Thread.Sleep(50);
        }

        public static string Message(Form f)
        {
            return string.Join(" ", Controls(f).OfType<Label>().Select(l => l.Text));
        }

        static System.Collections.Generic.IEnumerable<Control> Controls(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                // Depth-first recursion yields every nested control, so labels and buttons inside
                // panels are found.
                foreach (Control y in Controls(x)) yield return y;
            }
        }

        /// <summary>フォームの非公開フィールドの部品</summary>
        public static T Field<T>(Form f, string name) where T : class
        {
            // Returns null when the field is not of type T, and throws when no such field exists.
            return f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) as T;
        }

        public static string Text(Form f, string name)
        {
            string s = null;
            // The control is read on the form's thread because Text must not be read from the test
            // thread.
            f.Invoke(new Action(() => s = Field<Control>(f, name).Text));
            return s;
        }

        /// <summary>ボタンを押す(応答を待たない)</summary>
        public static void Click(Form f, string name)
        {
            f.BeginInvoke(new Action(() => Field<Button>(f, name).PerformClick()));
        }

        /// <summary>画面のスレッドで見た条件が成り立つまで待つ</summary>
        public static void Until(Form f, Func<bool> cond, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            bool ok = false;
            while (!ok && DateTime.Now < until)
            {
                // The condition is evaluated on the form's thread on every pass.
                f.Invoke(new Action(() => ok = cond()));
                if (!ok) Thread.Sleep(100);
            }
            Assert.True(ok, "timeout; open: " + Open());
        }

        /// <summary>画面のスレッドが手すきになるまで待つ</summary>
        public static void Idle(Form f)
        {
            // Invoke waits for this empty delegate, which runs only after work queued before it,
            // such as an earlier Click, has finished.
            f.Invoke(new Action(() => { }));
        }

        /// <summary>終了ボタンで終わらせる</summary>
        public static void End(frm007MapInfo f)
        {
            Click(f, "btnEnd");
            // Fails if the UI thread has not ended within 30 s after the end button is pressed.
            Assert.True(UiThread.Join(30000));
        }
    }
}
