/*
 * Exercises error reporting and POST error handling against the stub server. One test presses the
 * SD reload button with no card inserted and then reads the report file that the server stored in
 * its data folder. The other test checks that PostRequest returns code strings for an HTTP 404 and
 * for a stopped server. Both tests use the shared TestEnv fixture for the data folder and the
 * server.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>エラー情報の送信</summary>
    [Collection("env")]
    public class ErrorReportTests
    {
        readonly TestEnv env;
        public ErrorReportTests(TestEnv env) { this.env = env; }

        [Fact]
        public void SdReloadWithoutCardLeavesReadableReportOnServer()
        {
            string dir = Path.Combine(env.DataDir, "errorinfo");
            Directory.CreateDirectory(dir);
            // This snapshot of the reports already in the folder lets the Except below pick out
            // only the file made by this test, because earlier tests may have left reports in the
            // same place.
            var before = Directory.GetFiles(dir);
            var f = Ui.Start();
            try
            {
                Ui.Click(f, "btnSDReload");
                // Idle returns only after the click queued by BeginInvoke has run on the UI
                // thread, so the report has been sent before the finally block closes the form.
                Ui.Idle(f);
            }
            finally
            {
                CardTests.Finish(f);
            }

            // カードなし: CID の代わりの 0 埋めで送られ、サーバで復号したテキストとして残る
            string report = File.ReadAllText(Directory.GetFiles(dir, "*_00000000000000000000000000000000*.txt").Except(before).Single());
            Assert.Contains("---AddInfo---\r\nSD認識不可。\r\n", report);
            // 押下までのログ行
            Assert.Contains(" Level3 SD挿入チェック END:E002\r\n", report.Substring(report.IndexOf("---logfile---[")));
            Assert.EndsWith("---End---\r\n", report);
        }

        [Fact]
        public void PostRequestAnswersErrorCodesInsteadOfThrowing()
        {
            // HTTP エラー(404)は E001
            Assert.Equal("E001", common.PostRequest(env.Server.ApiBase + "NoSuchApi", "{}", null));
            // The server is shared by every test in the collection, so it is restarted in finally
            // even if the assertion fails.
            env.Server.Stop();
            try
            {
                // 接続できない(要求本文の書き込みで例外)は E999
                Assert.Equal("E999", common.PostRequest(common.URL_ERROR_INFO, "{}", new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>()));
            }
            finally
            {
                env.Server.Start();
            }
        }
    }
}
