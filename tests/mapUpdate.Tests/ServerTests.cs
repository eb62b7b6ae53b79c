using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>サーバとの取り決め: カタログとアーカイブ、登録、エラー情報、メンテナンス (プログラムの API を通す)</summary>
    [Collection("env")]
    public class ServerTests
    {
        readonly TestEnv env;
        public ServerTests(TestEnv env) { this.env = env; }

        [Fact]
        public void CatalogueMatchesCardAndArchivesExtractWithDerivedPassword()
        {
            string card = env.NewCard("srvcard");
            common.Is7G = false;
            common.sum = "";
            string ver = "";
            Assert.Equal("0", Api.GetLatestVersion(ref ver));
            Assert.Equal("0", Api.GetMapInfo());
            string pwd = Encoding.UTF8.GetString(common.EncodeByte(new byte[16], Encoding.UTF8.GetBytes(common.sum)));
            XmlElement root = common.MiXml.DocumentElement;

            // 見本カードの現行版: カタログの名前・サイズ・MD5 がカードのファイルと合う
            XmlNode cur = root.SelectSingleNode("CMU/YEAR/MAP[MAP_VERSION='" + Stubs.SampleData.OLD_CURRENT + "']");
            Assert.Equal(Sums(card).Where(s => !s.StartsWith("LCINFO.KWI ")), Sums(cur));

            var maps = root.SelectNodes("//MAP[MAP_FILE_NAME]").Cast<XmlNode>().ToList();
            Assert.Equal(4, maps.Count);
            foreach (XmlNode map in maps)
            {
                XmlNode cmu = map.SelectSingleNode("ancestor::CMU");
                common.Is7G = cmu.ParentNode.Name == "GEN";
                string cmuName;
                Assert.Equal("0", common.getCmuVersionName(cmu.Attributes["range"].Value, out cmuName));
                string url = cmu.ParentNode.SelectSingleNode("DOWNLOAD_URL").InnerText.TrimEnd('/') + "/" + cmuName + "/";
                string dir = Path.Combine(env.TempDir, "srvdl", map.SelectSingleNode("MAP_FILE_NAME").InnerText);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);

                // 分割アーカイブを HttpConnectAsync で取り、MD5 が ARCHIVE_CHECK_SUM と合う
                var parts = map.SelectNodes(common.TAG_ARCHIVE_CHECK_SUM[common.TagIndex]).Cast<XmlNode>().ToList();
                Assert.Equal(map.SelectSingleNode("MAP_FILE_SPLIT_COUNT").InnerText, parts.Count.ToString());
                foreach (XmlNode p in parts)
                {
                    string file = Path.Combine(dir, p.SelectSingleNode("FILE_NAME").InnerText);
                    Download(url + Path.GetFileName(file), file);
                    Assert.Equal(p.SelectSingleNode("CHECK_SUM_VALUE").InnerText, Stubs.MapServer.md5File(file), StringComparer.OrdinalIgnoreCase);
                }

                // プログラムと同じパスワードで展開でき、中身はカタログのファイル一覧 (7G は全データ分も) と合う
                string ext = Path.Combine(dir, "ext");
                var z = Process.Start(new ProcessStartInfo(common.FILE_7ZIP, "x -y \"" + Path.Combine(dir, parts[0].SelectSingleNode("FILE_NAME").InnerText) + "\" -o\"" + ext + "\" -p" + pwd) { UseShellExecute = false, RedirectStandardOutput = true });
                z.StandardOutput.ReadToEnd();
                z.WaitForExit();
                Assert.Equal(0, z.ExitCode);
                var expected = Sums(map);
                if (common.Is7G) expected = expected.Concat(Sums(map.SelectSingleNode("ancestor::YEAR/MAP[MAP_VERSION_ALL]"))).OrderBy(s => s, StringComparer.Ordinal).ToList();
                Assert.Equal(expected, Sums(ext));
            }
            common.Is7G = false;
        }

        [Fact]
        public void RegistrationGivesNoUpdatePeriodAndQueryValuesRoundTrip()
        {
            string cid = File.ReadAllText(env.NewCard("srvreg") + ".cid").Trim();
            common.Is7G = false;
            Assert.Equal("0", Api.GetMapInfo());
            int considerYear = int.Parse(common.MiXml.DocumentElement.SelectSingleNode("CONSIDER_YEAR").InnerText);
            var info = new Api._userInfo();
            Assert.Equal("E001-001", Api.GetUserInfo(cid, ref info));

            // 登録されたカードの更新期限はみなし年度に届かない (更新期間なし)
            Assert.Equal("0", Api.RegistUserInfo(cid, 0, Stubs.SampleData.OLD_CURRENT, ref info));
            Assert.True(int.Parse(info.updateLimit) < considerYear, info.updateLimit);
            Assert.Equal("2024", info.firstRegistYear);
            var again = new Api._userInfo();
            Assert.Equal("0", Api.GetUserInfo(cid, ref again));
            Assert.Equal(info, again);

            // 更新完了の通知は地図バージョンを記録する。値は URL エンコードされて送られ、そのまま戻る
            string odd = "MMM250401000001@ALL+2025 =a&b/c%d 日本語";
            Assert.Equal("0", Api.UpdateUserInfo(cid, odd, "cmu5x"));
            Assert.Equal("0", Api.GetUserInfo(cid, ref again));
            Assert.Equal(odd, again.mapVersion);
            Assert.Equal(info.updateLimit, again.updateLimit);
        }

        [Fact]
        public void MaintenanceModeReportsNotRunningAndLeadsToE023()
        {
            string info = "", running = "", detail = "";
            env.Server.Maintenance = true;
            try
            {
                Assert.Equal("0", Api7g.GetServerStat(common.STAGE, ref info, ref running, ref detail));
                Assert.NotEqual("1", running);
                Assert.Contains("メンテナンス", info);
                string s = "", u = "", d = "";
                byte[] ozk;
                bool ext;
                Assert.Equal("E023", Api7g.GetInfo("dG9r+/=", ref s, ref u, ref d, out ozk, out ext));
                Assert.Equal(info, common.ConnectivityApiInfo);
            }
            finally { env.Server.Maintenance = false; }
            Assert.Equal("0", Api7g.GetServerStat(common.STAGE, ref info, ref running, ref detail));
            Assert.Equal("1", running);
        }

        /// <summary>HttpConnectAsync でファイルを取る (プログラムのダウンロードと同じ)</summary>
        static void Download(string url, string file)
        {
            var done = new ManualResetEvent(false);
            AsyncCompletedEventArgs result = null;
            var hca = new HttpConnectAsync();
            Assert.True(hca.Download(url, file, (s, e) => { }, (s, e) => { result = e; done.Set(); }));
            Assert.True(done.WaitOne(60000), url);
            Assert.Null(result.Error);
            Assert.False(result.Cancelled);
        }

        /// <summary>カタログの MAP の CHECK_SUM 一覧 ("名前 サイズ MD5")</summary>
        static List<string> Sums(XmlNode map)
        {
            return map.SelectNodes(common.TAG_CHECK_SUM[common.TagIndex]).Cast<XmlNode>()
                .Select(c => c.SelectSingleNode(common.TAG_FILE_NAME[common.TagIndex]).InnerText + " "
                    + c.SelectSingleNode(common.TAG_SIZE[common.TagIndex]).InnerText + " "
                    + c.SelectSingleNode(common.TAG_CHECK_SUM_VALUE[common.TagIndex]).InnerText.ToUpperInvariant())
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        /// <summary>フォルダ配下のファイル一覧 ("相対パス サイズ MD5"、'/' 区切り)</summary>
        static List<string> Sums(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/') + " " + new FileInfo(f).Length + " " + Stubs.MapServer.md5File(f))
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
        }
    }
}
