namespace ZalbeLio.Components.HoverMenu {
	partial class HoverMenuList {
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// HoverMenuList
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.White;
			this.Name = "HoverMenuList";
			this.Size = new System.Drawing.Size(558, 217);
			this.ResumeLayout(false);
		}
	}
}
