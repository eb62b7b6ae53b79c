namespace mapUpdate
{
    partial class dlg2Buttons
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlMsg = new System.Windows.Forms.Panel();
            this.lblMsg = new System.Windows.Forms.Label();
            this.btn1 = new System.Windows.Forms.Button();
            this.btn2 = new System.Windows.Forms.Button();
            this.btn3 = new System.Windows.Forms.Button();
            this.pnlMsg.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMsg
            // 
            this.pnlMsg.AutoScroll = true;
            this.pnlMsg.Controls.Add(this.lblMsg);
            this.pnlMsg.Location = new System.Drawing.Point(20, 20);
            this.pnlMsg.Name = "pnlMsg";
            this.pnlMsg.Size = new System.Drawing.Size(344, 80);
            this.pnlMsg.TabIndex = 0;
            // 
            // lblMsg
            // 
            this.lblMsg.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblMsg.Location = new System.Drawing.Point(0, 0);
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.Size = new System.Drawing.Size(344, 80);
            this.lblMsg.TabIndex = 0;
            this.lblMsg.Text = "lblMsg";
            this.lblMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblMsg.UseMnemonic = false;
            // 
            // btn1
            // 
            this.btn1.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btn1.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.btn1.Location = new System.Drawing.Point(90, 120);
            this.btn1.Name = "btn1";
            this.btn1.Size = new System.Drawing.Size(89, 35);
            this.btn1.TabIndex = 1;
            this.btn1.Text = "はい";
            this.btn1.UseMnemonic = false;
            this.btn1.UseVisualStyleBackColor = true;
            this.btn1.Click += new System.EventHandler(this.btn_Click);
            // 
            // btn2
            // 
            this.btn2.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btn2.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.btn2.Location = new System.Drawing.Point(205, 120);
            this.btn2.Name = "btn2";
            this.btn2.Size = new System.Drawing.Size(89, 35);
            this.btn2.TabIndex = 3;
            this.btn2.Text = "いいえ";
            this.btn2.UseMnemonic = false;
            this.btn2.UseVisualStyleBackColor = true;
            this.btn2.Click += new System.EventHandler(this.btn_Click);
            // 
            // btn3
            // 
            this.btn3.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.btn3.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.btn3.Location = new System.Drawing.Point(205, 120);
            this.btn3.Name = "btn3";
            this.btn3.Size = new System.Drawing.Size(89, 35);
            this.btn3.TabIndex = 2;
            this.btn3.Text = "btn3";
            this.btn3.UseMnemonic = false;
            this.btn3.UseVisualStyleBackColor = true;
            this.btn3.Visible = false;
            this.btn3.Click += new System.EventHandler(this.btn_Click);
            // 
            // dlg2Buttons
            // 
            this.AcceptButton = this.btn1;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 175);
            this.Controls.Add(this.pnlMsg);
            this.Controls.Add(this.btn1);
            this.Controls.Add(this.btn2);
            this.Controls.Add(this.btn3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "dlg2Buttons";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "地図更新ツール";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.dlg_FormClosing);
            this.Load += new System.EventHandler(this.dlg_Load);
            this.pnlMsg.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel pnlMsg;
        private System.Windows.Forms.Label lblMsg;
        private System.Windows.Forms.Button btn1;
        private System.Windows.Forms.Button btn2;
        private System.Windows.Forms.Button btn3;
    }
}
