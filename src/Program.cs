/*
 * Starts the map update tool. It logs startup, sets up WinForms rendering, checks the tool version
 * against the server, then runs the map information screen until its message loop ends. The
 * version check only writes log entries, so a version mismatch or an unreachable server never
 * blocks startup.
 */
using System;
using System.Windows.Forms;

namespace mapUpdate
{
    /// <summary>
    /// アプリケーションのエントリポイント
    /// </summary>
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        /// <remarks>
        /// フォルダ選択ダイアログ（参照）のため STA で動作させる。
        /// </remarks>
        [STAThread]
        static void Main()
        {
            common.writeLog(common.ErrorLevel.Level3, "地図更新ツール起動 Ver:" + common.CURRENT_VERSION);

            // Visual styles and the text rendering default must be set before Application.Run
            // creates the first form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // ツールのバージョン確認（7-Zip 解凍用のキー common.sum もここで取得される）
            checkToolVersion();

            // 地図情報画面（画面007）を表示する。終了ボタンで Application.Exit するまで動作
            common.writeLog(common.ErrorLevel.Level3, "画面007表示");
            // Application.Run blocks here until the message loop ends, so the shutdown line below
            // is logged only after the screen has closed.
            Application.Run(new frm007MapInfo());

            common.writeLog(common.ErrorLevel.Level3, "地図更新ツール終了");
        }

        /// <summary>
        /// ツールのバージョン確認（サーバの最新バージョンと比較し、結果をログに残す）
        /// </summary>
        /// <remarks>
        /// 該当するメッセージが無いため、バージョン違い・サーバ接続不可のいずれもログ出力のみで続行する。
        /// </remarks>
        private static void checkToolVersion()
        {
            common.writeLog(common.ErrorLevel.Level3, "バージョン確認開始");
            try
            {
                string latestVersion = "";
                // GetLatestVersion returns "0" on success and fills latestVersion through the ref
                // argument. Any other return value is treated below as a failed lookup.
                string result = Api.GetLatestVersion(ref latestVersion);
                common.writeLog(common.ErrorLevel.Level3, "最新バージョン取得結果:" + result);

                // Failure codes are checked before the versions are compared, so an empty
                // latestVersion after a failed call is never reported as a mismatch.
                if (result != "0")
                {
                    // サーバに接続できない、またはサーバがエラーを返した
                    common.writeLog(common.ErrorLevel.Level1,
                        "最新バージョンを取得できませんでした(" + result + ") 現在のバージョン:" + common.CURRENT_VERSION);
                }
                else if (latestVersion != common.CURRENT_VERSION)
                {
                    // The comparison is exact string equality, so "1.2.11" against "1.2.011" is
                    // logged as a mismatch.
                    common.writeLog(common.ErrorLevel.Level1,
                        "バージョン不一致 現在:" + common.CURRENT_VERSION + " サーバ:" + latestVersion);
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3,
                        "最新バージョンで動作中 現在:" + common.CURRENT_VERSION + " サーバ:" + latestVersion);
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // The stack trace is kept in Trace so that showMapInfoError can attach it to a
                // later error report.
                common.Trace = ex.StackTrace;
            }
            common.writeLog(common.ErrorLevel.Level3, "バージョン確認終了");
        }
    }
}
