/*
 * Starts the program and checks screen 007 with no card, plus the addresses its links open. The
 * first test runs the real entry point on the UI thread. It checks the title, the no-card controls
 * and the SUM saved in settings.xml, and checks that ending deletes the map info file. The second
 * test fires both link handlers and reads the addresses recorded by the browser log.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>起動・終了</summary>
    [Collection("env")]
    public class StartTests
    {
        readonly TestEnv env;
        public StartTests(TestEnv env) { this.env = env; }

        [Fact]
        public void MainOpensScreen007WithoutCardAndEndClosesIt()
        {
            // Clearing sum means the settings check sees the value set during this start.
            common.sum = "";
            var f = Ui.Start(() => typeof(frm007MapInfo).Assembly.EntryPoint.Invoke(null, null));

            Assert.Equal("地図更新ツール アドバンス(v" + common.CURRENT_VERSION + ") 007", f.Text);
            Assert.True(Ui.Field<System.Windows.Forms.Label>(f, "lblSDInsertMsg").Visible);
            Assert.True(Ui.Field<System.Windows.Forms.Button>(f, "btnSDReload").Visible);
            // 起動時のバージョン確認でサーバの SUM が 7-Zip のパスワード元になる
            Assert.Contains("<SUM>" + common.sum + "</SUM>", File.ReadAllText(Path.Combine(env.DataDir, "settings.xml")));
            // The file is written so that its deletion by End can be observed.
            File.WriteAllText(common.FILE_PATH_MAP_INFO, "<MAP_INFO/>");

            Ui.End(f);
            Assert.False(File.Exists(common.FILE_PATH_MAP_INFO));
        }

        [Fact]
        public void LinksReachTheBrowserWithTheirAddresses()
        {
            string log = Path.Combine(TestEnv.Root, "links.log");
            System.Environment.SetEnvironmentVariable("MAPUPDATE_BROWSER_LOG", log);
            var f = Ui.Start();
            try
            {
                foreach (string name in new[] { "lnkManual", "lnkLicense" })
                {
                    var link = Ui.Field<System.Windows.Forms.LinkLabel>(f, name);
                    // The handlers are private instance methods and are invoked on the form's
                    // thread.
                    var handler = typeof(frm007MapInfo).GetMethod(name + "_LinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    f.Invoke(new System.Action(() => handler.Invoke(f, new object[] { link, new System.Windows.Forms.LinkLabelLinkClickedEventArgs(link.Links[0]) })));
                }
                // Wait up to 10 s for both lines, because each link may log on its own schedule.
                for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) System.Threading.Thread.Sleep(100);
                // xdg-open は非同期に動くため順は問わない
                Assert.Equal(new[] { "https://www.carmaker.example/navigation/map_update/download/", "https://www.carmaker.example/navigation/map_update/instruction/" }, File.ReadAllLines(log).OrderBy(l => l));
            }
            finally
            {
                Ui.End(f);
            }
        }
    }
}
