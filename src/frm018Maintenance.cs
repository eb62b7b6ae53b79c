/*
 * Maintenance-notice dialog: it shows message I006 with a service address made clickable, opens
 * that address in the browser when clicked, and closes on the end button.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;

namespace mapUpdate
{
    public partial class frm018Maintenance : Form
    {
        //--(2)-- 初期処理 ---------------------------------------------------------------
        public frm018Maintenance()
        {
            InitializeComponent();
            common.writeLog(common.ErrorLevel.Level3, "画面018(サーバメンテナンス中画面)作成");
            Text = "地図更新ツール アドバンス(v" + common.CURRENT_VERSION + ") 018";

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;

            //メンテナンス案内メッセージ設定
            linkLabel1.Text = messages.getMsg("I006").Replace("%1", "http://mapservice.example/");
            // The link covers everything from the first "http" to the end of the text.
            int startIndex = linkLabel1.Text.IndexOf("http");
            // When "http" is absent (index -1), or is at the very start (index 0), the link area
            // is set to empty.
            if (startIndex > 0)
                linkLabel1.LinkArea = new LinkArea(startIndex, linkLabel1.Text.Length - startIndex);
            else
                linkLabel1.LinkArea = new LinkArea(0, 0);
            // Mono の LinkLabel は上寄せ以外の配置では文字を描画しないため、Mono では上寄せにする
            if (Type.GetType("Mono.Runtime") != null)
                linkLabel1.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        }


        //ハイパーリンク
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            common.writeLog(common.ErrorLevel.Level3, "リンククリック");

            // ブラウザを開いて該当ページ表示
            linkLabel1.LinkVisited = true;
            // Opens the same address that was placed into the message text.
            common.openBrowser("http://mapservice.example/");
        }

        private void btnEnd_Click(object sender, EventArgs e)
        {
            common.writeLog(common.ErrorLevel.Level3, "終了押下");

            // Only closes this form; anything further is handled by the code that showed it.
            Close();
        }
        protected override CreateParams CreateParams // ちらつき防止
        {
            [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams cp = base.CreateParams;
                // Applies the same class-style bit as the restoration screen.
                cp.ClassStyle = cp.ClassStyle | 0x0200;
                return cp;
            }
        }
    }
}
