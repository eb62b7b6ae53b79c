using System;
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
        // メッセージ表示幅の上限（これを超える行は折り返す）
        private const int MSG_MAX_WIDTH = 440;
        // 余白
        private const int MARGIN = 20;
        // ボタン最小サイズ
        private const int BTN_MIN_WIDTH = 89;
        private const int BTN_MIN_HEIGHT = 35;

        /// <summary>
        /// メッセージの配置（既定は中央）
        /// </summary>
        public ContentAlignment MsgAlign
        {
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
            layoutControls();
            CenterToScreen();
        }

        private void btn_Click(object sender, EventArgs e)
        {
            common.writeLog(common.ErrorLevel.Level3, ((Button)sender).Text + "押下");
        }

        private void dlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            // ボタン以外（Alt+F4 等）では閉じない
            if (e.CloseReason == CloseReason.UserClosing && DialogResult == DialogResult.None)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// メッセージとボタンの配置（長文は折り返し、画面に収まらない分はスクロール）
        /// </summary>
        private void layoutControls()
        {
            // メッセージサイズ
            Size textSize = TextRenderer.MeasureText(lblMsg.Text, lblMsg.Font,
                new Size(MSG_MAX_WIDTH, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            textSize = new Size(textSize.Width + lblMsg.Padding.Horizontal + 4, textSize.Height + lblMsg.Padding.Vertical + 4);
            lblMsg.Size = textSize;
            lblMsg.Location = new Point(0, 0);

            int maxPanelHeight = Math.Max(100, Screen.FromControl(this).WorkingArea.Height - 200);
            int panelHeight = Math.Min(textSize.Height, maxPanelHeight);
            int panelWidth = textSize.Width;
            if (textSize.Height > panelHeight)
            {
                panelWidth += SystemInformation.VerticalScrollBarWidth;
            }

            // ボタンサイズ
            Size btnText = TextRenderer.MeasureText(btnOK.Text, btnOK.Font);
            btnOK.Size = new Size(Math.Max(BTN_MIN_WIDTH, btnText.Width + 24), Math.Max(BTN_MIN_HEIGHT, btnText.Height + 14));

            int clientWidth = Math.Max(300, Math.Max(panelWidth, btnOK.Width) + MARGIN * 2);
            pnlMsg.Bounds = new Rectangle((clientWidth - panelWidth) / 2, MARGIN, panelWidth, panelHeight);
            int btnTop = pnlMsg.Bottom + MARGIN;
            btnOK.Location = new Point((clientWidth - btnOK.Width) / 2, btnTop);
            ClientSize = new Size(clientWidth, btnTop + btnOK.Height + MARGIN);
        }

        protected override CreateParams CreateParams // ちらつき防止
        {
            [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle = cp.ClassStyle | 0x0200;
                return cp;
            }
        }
    }
}
