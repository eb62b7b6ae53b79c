/*
 * A modal one-button message dialog. The constructor logs the message and sets the title and text.
 * On Load the shared dlg2Buttons.layoutDialog arranges the panel, label and OK button, and the
 * form is then centered again. OK closes the form through its DialogResult, and FormClosing blocks
 * any other user close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;

namespace mapUpdate
{
    /// <summary>
    /// 1ボタン（OK）メッセージダイアログ
    /// </summary>
    /// <remarks>
    /// ワーカースレッドからオーナー無しで表示されることもあるため、他画面に依存しない。
    /// </remarks>
    public partial class dlg1Buttons : Form
    {
        /// <summary>
        /// メッセージの配置（既定は中央）
        /// </summary>
        public ContentAlignment MsgAlign
        {
            // Write-only: callers can set the alignment but cannot read it back.
            set
            {
                lblMsg.TextAlign = value;
            }
        }

        //--(2)-- 初期処理 ---------------------------------------------------------------
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="msg">表示メッセージ</param>
        /// <param name="screenId">画面ID（タイトルに表示）</param>
        public dlg1Buttons(string msg, string screenId)
        {
            InitializeComponent();
            common.writeLog(common.ErrorLevel.Level3, "画面" + screenId + "(メッセージダイアログ)作成：" + msg);
            // The title combines the tool name, common.CURRENT_VERSION and screenId, replacing the
            // designer's fixed title.
            Text = "地図更新ツール アドバンス(v" + common.CURRENT_VERSION + ") " + screenId;

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;

            lblMsg.Text = msg;
        }

        //--(2.1)-- 画面イベント ----------------------------------------------------------
        private void dlg_Load(object sender, EventArgs e)
        {
            // メッセージの長さに合わせて配置し、画面中央に表示する
            dlg2Buttons.layoutDialog(this, pnlMsg, lblMsg, new List<Button> { btnOK });
            // Center again after layout, so the final position matches the size the layout leaves.
            CenterToScreen();
        }

        private void btn_Click(object sender, EventArgs e)
        {
            // Only logs the press; closing comes from the button's DialogResult.
            common.writeLog(common.ErrorLevel.Level3, ((Button)sender).Text + "押下");
        }

        private void dlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            // ボタン以外（Alt+F4 等）では閉じない
            if (e.CloseReason == CloseReason.UserClosing && DialogResult == DialogResult.None)
            {
                // A button press sets DialogResult to OK before the form closes, so None here
                // means the close came from elsewhere.
                e.Cancel = true;
            }
        }

        protected override CreateParams CreateParams // ちらつき防止
        {
            [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams cp = base.CreateParams;
                // OR keeps the base class-style bits and adds this one.
                cp.ClassStyle = cp.ClassStyle | 0x0200;
                return cp;
            }
        }
    }
}
