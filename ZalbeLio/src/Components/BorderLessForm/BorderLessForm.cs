/*
 * Makes a Form drag-movable by its client area and edits its native window style bits through
 * user32 GetWindowLong/SetWindowLong. Moving works two ways, both gated by AllowFormMoving:
 * PerformMoveForm fakes a title-bar press, and WndProc, only when borderless, reports every point
 * as title bar. Style edits need a live handle, so they are skipped before the handle exists and
 * during disposal.
 */
namespace ZalbeLio.Components.BorderLessForm {
	using System;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;
	using ZalbeLio.Helpers;

	public class BorderLessForm : Form {
		/// <summary>
		/// WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat a press as a press on the title
		/// bar, which starts its own window move.
		/// </summary>
		private const int WM_NCLBUTTONDOWN = 0xA1;
		private const int HT_CAPTION = 0x2;
		/// <summary>
		/// GWL_STYLE selects the window style word; WS_SIZEBOX is the resizable-frame bit and
		/// WS_CAPTION the title-bar bits.
		/// </summary>
		private const int GWL_STYLE = (-16);
		private const int WS_BORDER = 0x00800000;
		private const int WS_SIZEBOX = 0x00040000;
		private const int WS_CAPTION = 0x00C00000;

		[DllImportAttribute("user32.dll", EntryPoint = "SendMessage")]
		private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		[DllImportAttribute("user32.dll", EntryPoint = "ReleaseCapture")]
		private static extern bool ReleaseCapture();


		[DllImport("user32.dll")]
		public static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int wFlags);

		[DllImport("USER32.DLL")]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("USER32.DLL")]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		bool mAllowFormMoving;
		
		/// <summary>
		/// Hides the title-bar buttons but keeps the taskbar entry.
		/// </summary>
		public BorderLessForm() {
			this.ControlBox = false;
			this.MaximizeBox = false; 
			this.MinimizeBox = false;
			this.ShowInTaskbar = true;
		}

		public bool AllowFormMoving { get { return mAllowFormMoving; } set { mAllowFormMoving = value; } }

		/// <summary>
		/// Hides rather than overrides, so code holding a plain Form reference sets the base
		/// property and skips the native style edit below.
		/// </summary>
		public new FormBorderStyle FormBorderStyle {
			get {
				return base.FormBorderStyle;
			}
			set {
				base.FormBorderStyle = value;
				// Without a handle only the base property is stored; reading Handle here would
				// otherwise force handle creation.
				if(IsHandleCreated && !this.Disposing && !this.IsDisposed) {
					if(value == FormBorderStyle.None) {
						// Masking with & ~ clears only the sizing bit and keeps every other style
						// bit; styles other than None and Sizable leave the bit untouched.
						SetWindowLong(this.Handle, GWL_STYLE, GetWindowLong(this.Handle, GWL_STYLE) & ~WS_SIZEBOX);
					} else if(value == FormBorderStyle.Sizable) {
						SetWindowLong(this.Handle, GWL_STYLE, GetWindowLong(this.Handle, GWL_STYLE) | WS_SIZEBOX);
					}
				}
			}
		}

		public bool ShowCaption {
			get {
				// True only when all WS_CAPTION bits are set in the live style word.
				return (GetWindowLong(this.Handle, GWL_STYLE) & WS_CAPTION) == WS_CAPTION;
			}
			set {
				if(IsHandleCreated && !this.Disposing && !this.IsDisposed) {
					if(value) {
						SetWindowLong(this.Handle, GWL_STYLE, GetWindowLong(this.Handle, GWL_STYLE) | WS_CAPTION);
					} else {
						SetWindowLong(this.Handle, GWL_STYLE, GetWindowLong(this.Handle, GWL_STYLE) & ~WS_CAPTION);
					}
				}
			}
		}

		public void LockFormSizing() {
			HelperFunctions.LockFormSizing(this);
		}

		public void PerformMoveForm() {
			if(AllowFormMoving) {
				// Releasing the mouse capture first lets the synthetic title-bar press take over
				// the current drag.
				ReleaseCapture();
				SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
			}
		}

		protected override void WndProc(ref Message m) {
			// Answering the hit test with HT_CAPTION makes the whole window act as a title bar, so
			// a drag anywhere moves it; every other message goes to the base handler.
			if(this.AllowFormMoving && FormBorderStyle == FormBorderStyle.None) {
				switch(m.Msg) {
					case 0x0084/*NCHITTEST*/ :
						m.Result = (IntPtr)HT_CAPTION;
						return;
				}
			}
			base.WndProc(ref m);
		}
	}
}
