namespace ZalbeLio.Components.HoverMenu {
	partial class HoverMenuEntry {
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.pnl_Back = new ZalbeLio.Components.HoverPanel.HoverTableLayoutPanel();
			this.lbl_HeadLine = new System.Windows.Forms.Label();
			this.pb_Icon = new System.Windows.Forms.PictureBox();
			this.lbl_SubLine = new System.Windows.Forms.Label();
			this.pnl_Back.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pb_Icon)).BeginInit();
			this.SuspendLayout();
			// 
			// pnl_Back
			// 
			this.pnl_Back.ColumnCount = 2;
			this.pnl_Back.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.pnl_Back.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.pnl_Back.Controls.Add(this.lbl_HeadLine, 1, 0);
			this.pnl_Back.Controls.Add(this.pb_Icon, 0, 0);
			this.pnl_Back.Controls.Add(this.lbl_SubLine, 1, 1);
			this.pnl_Back.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnl_Back.HoverColor = System.Drawing.Color.WhiteSmoke;
			this.pnl_Back.Location = new System.Drawing.Point(0, 0);
			this.pnl_Back.Name = "pnl_Back";
			this.pnl_Back.NormalColor = System.Drawing.Color.Empty;
			this.pnl_Back.Padding = new System.Windows.Forms.Padding(10, 20, 0, 0);
			this.pnl_Back.RowCount = 2;
			this.pnl_Back.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 45.23809F));
			this.pnl_Back.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 54.76191F));
			this.pnl_Back.Selected = false;
			this.pnl_Back.SelectedColor = System.Drawing.Color.Khaki;
			this.pnl_Back.Size = new System.Drawing.Size(664, 70);
			this.pnl_Back.TabIndex = 17;
			// 
			// lbl_HeadLine
			// 
			this.lbl_HeadLine.AutoSize = true;
			this.lbl_HeadLine.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lbl_HeadLine.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lbl_HeadLine.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lbl_HeadLine.Location = new System.Drawing.Point(50, 20);
			this.lbl_HeadLine.Margin = new System.Windows.Forms.Padding(0);
			this.lbl_HeadLine.Name = "lbl_HeadLine";
			this.lbl_HeadLine.Size = new System.Drawing.Size(614, 22);
			this.lbl_HeadLine.TabIndex = 0;
			this.lbl_HeadLine.Text = "Default";
			// 
			// pb_Icon
			// 
			this.pb_Icon.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pb_Icon.Location = new System.Drawing.Point(10, 20);
			this.pb_Icon.Margin = new System.Windows.Forms.Padding(0);
			this.pb_Icon.Name = "pb_Icon";
			this.pnl_Back.SetRowSpan(this.pb_Icon, 2);
			this.pb_Icon.Size = new System.Drawing.Size(40, 50);
			this.pb_Icon.TabIndex = 1;
			this.pb_Icon.TabStop = false;
			// 
			// lbl_SubLine
			// 
			this.lbl_SubLine.AutoSize = true;
			this.lbl_SubLine.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lbl_SubLine.Location = new System.Drawing.Point(50, 42);
			this.lbl_SubLine.Margin = new System.Windows.Forms.Padding(0);
			this.lbl_SubLine.Name = "lbl_SubLine";
			this.lbl_SubLine.Size = new System.Drawing.Size(184, 13);
			this.lbl_SubLine.TabIndex = 2;
			this.lbl_SubLine.Text = "Lorem Ipsum blabla selct lorem bla";
			// 
			// HoverMenuEntry
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.pnl_Back);
			this.Name = "HoverMenuEntry";
			this.Size = new System.Drawing.Size(664, 212);
			this.pnl_Back.ResumeLayout(false);
			this.pnl_Back.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pb_Icon)).EndInit();
			this.ResumeLayout(false);
		}

		private ZalbeLio.Components.HoverPanel.HoverTableLayoutPanel pnl_Back;
		private System.Windows.Forms.Label lbl_HeadLine;
		private System.Windows.Forms.PictureBox pb_Icon;
		private System.Windows.Forms.Label lbl_SubLine;
	}
}
