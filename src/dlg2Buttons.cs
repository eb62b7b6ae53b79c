/*
 * Shows a confirmation form with two or three buttons whose captions come from the caller, and
 * sizes the form to fit the message text. Every constructor runs InitializeComponent, then init
 * for logging, the title and the border settings, and then applies the button texts; the
 * three-button constructor also sets useBtn3. On Load, layoutControls picks the button order and
 * layoutDialog measures the message and the buttons, places the panel, label and buttons, and sets
 * the client size, after which the form is centred. FormClosing refuses user closes while no
 * DialogResult is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;

namespace mapUpdate
{
    /// <summary>
    /// 2ボタン（3ボタン）確認ダイアログ
    /// </summary>
    /// <remarks>
    /// 戻り値：ボタン1 = Yes、ボタン2 = No、ボタン3 = Retry。
    /// 閉じるボタンが無いため、ボタン以外で閉じることはない。
    /// ワーカースレッドからオーナー無しで表示されることもあるため、他画面に依存しない。
    /// </remarks>
    public partial class dlg2Buttons : Form
    {
        // メッセージ表示幅の上限（これを超える行は折り返す）
        private const int MSG_MAX_WIDTH = 440;
        // 余白
        private const int MARGIN = 20;
        // ボタン間隔
        private const int BTN_GAP = 26;
        // ボタン最小サイズ
        private const int BTN_MIN_WIDTH = 89;
        private const int BTN_MIN_HEIGHT = 35;

        // ボタン3を表示するか（Visible は表示前に false を返すため別に保持する）
        private bool useBtn3 = false;

        //--(2)-- 初期処理 ---------------------------------------------------------------
        /// <summary>
        /// はい／いいえ ダイアログ
        /// </summary>
        /// <param name="msg">表示メッセージ</param>
        /// <param name="screenId">画面ID（タイトルに表示）</param>
        public dlg2Buttons(string msg, string screenId)
            : this(msg, "はい", "いいえ", screenId, true)
        {
        }

        /// <summary>
        /// ボタン名指定ダイアログ
        /// </summary>
        /// <param name="msg">表示メッセージ</param>
        /// <param name="btn1">ボタン1の表示名（Yes）</param>
        /// <param name="btn2">ボタン2の表示名（No）</param>
        /// <param name="screenId">画面ID（タイトルに表示）</param>
        public dlg2Buttons(string msg, string btn1, string btn2, string screenId)
            : this(msg, btn1, btn2, screenId, true)
        {
        }

        /// <summary>
        /// ボタン名指定ダイアログ（ボタン2の有効／無効指定）
        /// </summary>
        /// <param name="msg">表示メッセージ</param>
        /// <param name="btn1">ボタン1の表示名（Yes）</param>
        /// <param name="btn2">ボタン2の表示名（No）</param>
        /// <param name="screenId">画面ID（タイトルに表示）</param>
        /// <param name="btn2Enabled">false = ボタン2を押せなくする</param>
        public dlg2Buttons(string msg, string btn1, string btn2, string screenId, bool btn2Enabled)
        {
            // Must run before init and the Text assignments, because both use the designer-created
            // controls.
            InitializeComponent();
            init(msg, screenId);

            this.btn1.Text = btn1;
            this.btn2.Text = btn2;
            // With false, button 2 is still shown and still measured and placed by layoutDialog,
            // but it cannot be pressed.
            this.btn2.Enabled = btn2Enabled;
        }

        /// <summary>
        /// 3ボタンダイアログ
        /// </summary>
        /// <param name="msg">表示メッセージ</param>
        /// <param name="btn1">ボタン1の表示名（Yes）</param>
        /// <param name="btn2">ボタン2の表示名（No）</param>
        /// <param name="btn3">ボタン3の表示名（Retry）</param>
        /// <param name="screenId">画面ID（タイトルに表示）</param>
        public dlg2Buttons(string msg, string btn1, string btn2, string btn3, string screenId)
        {
            InitializeComponent();
            init(msg, screenId);

            this.btn1.Text = btn1;
            this.btn2.Text = btn2;
            this.btn3.Text = btn3;
            this.btn3.Visible = true;
            // useBtn3 is the flag layoutControls checks; the other constructors leave it false, so
            // btn3 is left out of the layout there.
            this.useBtn3 = true;
        }

        //--(2.1)-- 初期化処理 ------------------------------------------------------------
        private void init(string msg, string screenId)
        {
            // Logs at Level3 the screen ID and the full message text each time a dialog is built.
            common.writeLog(common.ErrorLevel.Level3, "画面" + screenId + "(確認ダイアログ)作成：" + msg);
            Text = "地図更新ツール アドバンス(v" + common.CURRENT_VERSION + ") " + screenId;

            // A fixed border and no maximize or minimize box stop the user from changing the
            // client size that layoutDialog computes.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;

            lblMsg.Text = msg;
        }

        //--(2.2)-- 画面イベント ----------------------------------------------------------
        private void dlg_Load(object sender, EventArgs e)
        {
            // メッセージの長さに合わせて配置し、画面中央に表示する
            layoutControls();
            // Centring runs after layoutControls so that it uses the final size set there.
            CenterToScreen();
        }

        private void btn_Click(object sender, EventArgs e)
        {
            // Only logs the pressed button's caption; the cast throws InvalidCastException if
            // sender is not a Button.
            common.writeLog(common.ErrorLevel.Level3, ((Button)sender).Text + "押下");
        }

        private void dlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            // ボタン以外（Alt+F4 等）では閉じない（「はい」以外が2番目の選択肢として扱われるため）
            if (e.CloseReason == CloseReason.UserClosing && DialogResult == DialogResult.None)
            {
                // Closes for other reasons, such as application shutdown, are not blocked, and
                // neither is a user close once a DialogResult has been set.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// ボタンの並び（ボタン1、ボタン3、ボタン2：中断・いいえ側を右端にする）
        /// </summary>
        private void layoutControls()
        {
            List<Button> buttons = new List<Button>();
            buttons.Add(btn1);
            if (useBtn3)
            {
                buttons.Add(btn3);
            }
            buttons.Add(btn2);
            layoutDialog(this, pnlMsg, lblMsg, buttons);
        }

        /// <summary>
        /// メッセージとボタンの配置（長文は折り返し、画面に収まらない分はスクロール）。dlg1Buttons と共通
        /// </summary>
        internal static void layoutDialog(Form dlg, Panel pnlMsg, Label lblMsg, List<Button> buttons)
        {
            // メッセージサイズ
            Size textSize = TextRenderer.MeasureText(lblMsg.Text, lblMsg.Font,
                new Size(MSG_MAX_WIDTH, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            // The measured text gets the label padding plus 4 pixels on each axis, so the label
            // can be a few pixels wider than the 440 wrap width; for example, text measured at
            // 300×45 with no padding gives a 304×49 label.
            textSize = new Size(textSize.Width + lblMsg.Padding.Horizontal + 4, textSize.Height + lblMsg.Padding.Vertical + 4);
            lblMsg.Size = textSize;
            lblMsg.Location = new Point(0, 0);

            // Panel height is capped at the screen working-area height minus 200, but never below
            // 100; a 1040-pixel working area gives a cap of 840.
            int maxPanelHeight = Math.Max(100, Screen.FromControl(dlg).WorkingArea.Height - 200);
            int panelHeight = Math.Min(textSize.Height, maxPanelHeight);
            int panelWidth = textSize.Width;
            // Only when the label is taller than the capped panel does the panel widen by the
            // vertical scrollbar width, so that the bar does not cover text.
            if (textSize.Height > panelHeight)
            {
                panelWidth += SystemInformation.VerticalScrollBarWidth;
            }

            int buttonsWidth = 0;
            int buttonHeight = BTN_MIN_HEIGHT;
            foreach (Button btn in buttons)
            {
                Size btnText = TextRenderer.MeasureText(btn.Text, btn.Font, Size.Empty, TextFormatFlags.NoPrefix);
                // Each button is at least 89×35; otherwise it is the caption width plus 24 and the
                // caption height plus 14. The tallest caption sets one shared height for all
                // buttons.
                btn.Width = Math.Max(BTN_MIN_WIDTH, btnText.Width + 24);
                buttonHeight = Math.Max(buttonHeight, btnText.Height + 14);
                buttonsWidth += btn.Width;
            }
            // Gaps are counted only between buttons: two buttons add one 26-pixel gap, and a
            // single button adds none.
            buttonsWidth += BTN_GAP * (buttons.Count - 1);

            // Example with the 304×49 label and two 89-wide buttons (204 in total): client width =
            // max(300, 304 + 40) = 344, the panel sits at x 20, and the buttons start at x 70 and
            // 185.
            int clientWidth = Math.Max(300, Math.Max(panelWidth, buttonsWidth) + MARGIN * 2);
            pnlMsg.Bounds = new Rectangle((clientWidth - panelWidth) / 2, MARGIN, panelWidth, panelHeight);
            int btnTop = pnlMsg.Bottom + MARGIN;
            int x = (clientWidth - buttonsWidth) / 2;
            foreach (Button btn in buttons)
            {
                btn.Bounds = new Rectangle(x, btnTop, btn.Width, buttonHeight);
                x += btn.Width + BTN_GAP;
            }
            // Continuing the example: the panel spans y 20 to 69, the buttons sit at y 89, and the
            // client height becomes 89 + 35 + 20 = 144.
            dlg.ClientSize = new Size(clientWidth, btnTop + buttonHeight + MARGIN);
        }

        protected override CreateParams CreateParams // ちらつき防止
        {
            // The getter demands unmanaged-code permission from its callers under code access
            // security.
            [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams cp = base.CreateParams;
                // The base parameters are kept and one extra class-style bit is OR'd in each time
                // the window handle is created; the other bits stay unchanged.
                cp.ClassStyle = cp.ClassStyle | 0x0200;
                return cp;
            }
        }
    }
}
