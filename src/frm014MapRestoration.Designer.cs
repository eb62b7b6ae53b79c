namespace mapUpdate
{
    partial class frm014MapRestoration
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm014MapRestoration));
            this.prgRestoration = new System.Windows.Forms.ProgressBar();
            this.lblRestorationFileNum = new System.Windows.Forms.Label();
            this.lblRestorationComp = new System.Windows.Forms.Label();
            this.lblRestoration = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // prgRestoration
            // 
            this.prgRestoration.Location = new System.Drawing.Point(135, 45);
            this.prgRestoration.Name = "prgRestoration";
            this.prgRestoration.Size = new System.Drawing.Size(183, 23);
            this.prgRestoration.TabIndex = 12;
            // 
            // lblRestorationFileNum
            // 
            this.lblRestorationFileNum.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblRestorationFileNum.Location = new System.Drawing.Point(327, 50);
            this.lblRestorationFileNum.Name = "lblRestorationFileNum";
            this.lblRestorationFileNum.Size = new System.Drawing.Size(47, 12);
            this.lblRestorationFileNum.TabIndex = 10;
            this.lblRestorationFileNum.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblRestorationComp
            // 
            this.lblRestorationComp.AutoSize = true;
            this.lblRestorationComp.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblRestorationComp.Location = new System.Drawing.Point(259, 50);
            this.lblRestorationComp.Name = "lblRestorationComp";
            this.lblRestorationComp.Size = new System.Drawing.Size(29, 12);
            this.lblRestorationComp.TabIndex = 7;
            this.lblRestorationComp.Text = "完了";
            // 
            // lblRestoration
            // 
            this.lblRestoration.AutoSize = true;
            this.lblRestoration.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            this.lblRestoration.Location = new System.Drawing.Point(25, 50);
            this.lblRestoration.Name = "lblRestoration";
            this.lblRestoration.Size = new System.Drawing.Size(87, 12);
            this.lblRestoration.TabIndex = 6;
            this.lblRestoration.Text = "地図データ復元：";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.Red;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(279, 12);
            this.label1.TabIndex = 5;
            this.label1.Text = "更新作業中です。地図SDカードを抜かないでください";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold);
            this.label2.ForeColor = System.Drawing.Color.Red;
            this.label2.Location = new System.Drawing.Point(83, 83);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(177, 12);
            this.label2.TabIndex = 13;
            this.label2.Text = "バックアップ復元は中止できません";
            // 
            // frm014MapRestoration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 112);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.prgRestoration);
            this.Controls.Add(this.lblRestorationFileNum);
            this.Controls.Add(this.lblRestorationComp);
            this.Controls.Add(this.lblRestoration);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frm014MapRestoration";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "frmMapRestoration";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frm014MapRestoration_FormClosing);
            this.Shown += new System.EventHandler(this.frm014MapRestoration_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar prgRestoration;
        private System.Windows.Forms.Label lblRestorationFileNum;
        private System.Windows.Forms.Label lblRestorationComp;
        private System.Windows.Forms.Label lblRestoration;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
    }
}
