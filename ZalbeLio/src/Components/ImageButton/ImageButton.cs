/*
 * Switches a picture box's image as pointer and enabled state change. Each mouse or enable event
 * updates the _hovered and _down flags and calls UpdateImage, which picks an image by priority:
 * disabled, pressed, hovered, normal. Leaving the control clears both flags, so a press dragged
 * off the control no longer shows as pressed.
 */
namespace ZalbeLio.Components {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// A PictureBox used as a button: it shows NormalImage, HoverImage, DownImage or DisabledImage
	/// by its state, falling back to NormalImage where a state has no image.
	/// </summary>
	public class ImageButton : PictureBox {
		private Image _normalImage;
		private Image _hoverImage;
		private Image _downImage;
		private Image _disabledImage;
		private bool _hovered;
		private bool _down;

		public ImageButton() {
			Cursor = Cursors.Hand;
		}

		[Browsable(true), Category("Images")]
		public Image NormalImage {
			get { return _normalImage; }
			set { _normalImage = value; UpdateImage(); }
		}

		[Browsable(true), Category("Images")]
		public Image HoverImage {
			get { return _hoverImage; }
			set { _hoverImage = value; UpdateImage(); }
		}

		[Browsable(true), Category("Images")]
		public Image DownImage {
			get { return _downImage; }
			set { _downImage = value; UpdateImage(); }
		}

		[Browsable(true), Category("Images")]
		public Image DisabledImage {
			get { return _disabledImage; }
			set { _disabledImage = value; UpdateImage(); }
		}

		protected override void OnMouseEnter(EventArgs e) {
			_hovered = true;
			UpdateImage();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e) {
			_hovered = false;
			_down = false;
			UpdateImage();
			base.OnMouseLeave(e);
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			// Only the left button shows the pressed image; any other button clears the flag.
			_down = e.Button == MouseButtons.Left;
			UpdateImage();
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			_down = false;
			UpdateImage();
			base.OnMouseUp(e);
		}

		protected override void OnEnabledChanged(EventArgs e) {
			UpdateImage();
			base.OnEnabledChanged(e);
		}

		private void UpdateImage() {
			Image lImage;
			if (!Enabled)
				lImage = _disabledImage;
			else if (_down)
				lImage = _downImage;
			else if (_hovered)
				lImage = _hoverImage;
			else
				lImage = _normalImage;
			// A null choice falls back to NormalImage; for example, a disabled button with no
			// DisabledImage shows NormalImage.
			Image = lImage ?? _normalImage;
		}
	}
}
