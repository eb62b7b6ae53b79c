/*
 * Runs the whole program against 7G sample cards and checks what reached the stub server by
 * reading notices.log and server.log. Reading starts at the line counts taken before each test, so
 * earlier entries are skipped. One test follows a refused licence through the authentication and
 * restore calls. The other turns on server maintenance and checks screen 018's link text, its
 * drawing, the link click and closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>7G カード: ライセンスの拒否、サーバメンテナンス中の画面018</summary>
    [Collection("env")]
    public class SevenGTests
    {
        readonly TestEnv env;
        public SevenGTests(TestEnv env) { this.env = env; }

        string[] Log(string name, int from)
        {
            return File.ReadAllLines(Path.Combine(env.DataDir, name)).Skip(from).ToArray();
        }

        int Lines(string name)
        {
            string p = Path.Combine(env.DataDir, name);
            // A log that does not exist yet counts as 0 lines, so reading later starts at its
            // beginning.
            return File.Exists(p) ? File.ReadAllLines(p).Length : 0;
        }

        static string Md5(string card, string file)
        {
            return Stubs.MapServer.md5File(Path.Combine(card, "MAP", file));
        }

        [Fact]
        public void LicenceRefusalEndsInRestoreRefusalMessageAndScreen007StaysUsable()
        {
            string card = env.NewCard("card7g", true);
            int notices = Lines("notices.log"), server = Lines("server.log");
            env.Insert(card, 'G');
            try
            {
                var f = Ui.Start();
                // 認証(E018)も復旧(E024)も拒否され、最後のコードのメッセージ
                Ui.Answer(messages.getMsg("E024"), "OK");
                Ui.End(f);
            }
            finally { env.Remove('G'); }

            // ライセンスファイル毎に OZK 付きで認証、次に VLF と地図バージョン付きの復旧、最後に CID だけの復旧
            var calls = Log("notices.log", notices).Select(l => l.Split('\t')).Where(c => c[1].StartsWith("7g/")).ToArray();
            Assert.Equal("7g/auth 7g/auth 7g/auth 7g/restore 7g/restore", string.Join(" ", calls.Select(c => c[1])));
            string[] lcf = { "m7g.lcf", "m7gB.lcf", "m7gC.lcf" };
            for (int i = 0; i < 3; i++)
            {
                // The first three calls follow the lcf files in order. Each carries that file's
                // lowercase MD5 and the OZK's MD5.
                Assert.Contains("json.hash=" + Md5(card, lcf[i]).ToLower(), calls[i]);
                Assert.Contains("json.ozkhash=" + Md5(card, "m7g.ozk").ToLower(), calls[i]);
            }
            // The fourth call carries the VLF hash and the current map version, and the fifth
            // carries neither.
            Assert.Contains("json.hash=" + Md5(card, "m7g.vlf"), calls[3]);
            Assert.Contains("json.map_ver=" + Stubs.SampleData.G7_CURRENT, calls[3]);
            Assert.DoesNotContain(calls[4], c => c.StartsWith("json.hash") || c.StartsWith("json.map_ver"));
            // 7G の要求は x-api-key 付き
            Assert.All(Log("server.log", server).Where(l => l.Contains(" /7g/")), l => Assert.EndsWith("(x-api-key)", l));
        }

        [Fact]
        public void MaintenanceShowsScreen018WithLinkAndEndClosesIt()
        {
            string card = env.NewCard("card7gm", true), browser = Path.Combine(TestEnv.Root, "browser.log");
            int notices = Lines("notices.log"), server = Lines("server.log");
            Environment.SetEnvironmentVariable("MAPUPDATE_BROWSER_LOG", browser);
            env.Insert(card, 'M');
            env.Server.Maintenance = true;
            try
            {
                var f = Ui.Start();
                var m = Ui.Find<frm018Maintenance>();
                var link = Ui.Field<LinkLabel>(m, "linkLabel1");
                string text = Ui.Text(m, "linkLabel1");
                Assert.StartsWith(messages.getMsg("I006").Replace("%1", ""), text);
                Assert.Equal(text.IndexOf("http"), link.LinkArea.Start);
                Assert.Equal(text.Length, link.LinkArea.Start + link.LinkArea.Length);
                // 文字(黒)とリンク(青)が描かれる
                int dark = 0, blue = 0;
                // Drawing the control runs on the form's thread through Invoke.
                m.Invoke(new Action(() =>
                {
                    using (var b = new Bitmap(link.Width, link.Height))
                    {
                        link.DrawToBitmap(b, new Rectangle(Point.Empty, link.Size));
                        for (int x = 0; x < b.Width; x++)
                            for (int y = 0; y < b.Height; y++)
                            {
                                Color c = b.GetPixel(x, y);
                                if (c.R < 100 && c.G < 100 && c.B < 100) dark++;
                                else if (c.R < 100 && c.B > 150) blue++;
                            }
                    }
                }));
                Assert.True(dark > 0 && blue > 0, dark + " " + blue);
                // リンクを押すとブラウザでその案内を開く
                m.Invoke(new Action(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) })));
                // Poll for up to 50 × 100 ms, because the browser log is written asynchronously.
                for (int i = 0; i < 50 && !File.Exists(browser); i++) System.Threading.Thread.Sleep(100);
                // The logged address must equal the label text from the start of the link area.
                Assert.Equal(text.Substring(link.LinkArea.Start), File.ReadAllText(browser).Trim());

                Ui.Click(m, "btnEnd");
                for (int i = 0; i < 50 && m.Visible; i++) System.Threading.Thread.Sleep(100);
                Assert.False(m.Visible);
                Ui.End(f);
            }
            finally { env.Server.Maintenance = false; env.Remove('M'); }

            // 認証の失敗でサーバ状態を問い、停止中(E023)なので復旧は試みない
            Assert.Contains(Log("server.log", server), l => l.Contains("GET /7g/svstat?stage=prod"));
            Assert.Equal("7g/auth", string.Join(" ", Log("notices.log", notices).Select(l => l.Split('\t')[1]).Where(n => n.StartsWith("7g/"))));
        }
    }
}
