namespace ZalbeLio.Components.HoverPanel {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// A TableLayoutPanel whose back colour follows its state: SelectedColor while selected,
	/// HoverColor while the mouse is over it, NormalColor otherwise.
	/// </summary>
	public class HoverTableLayoutPanel : TableLayoutPanel {
		private Color _hoverColor;
		private Color _normalColor;
		private Color _selectedColor;
		private bool _selected;
		private bool _hovered;

		[Browsable(true), Category("Selected Colors")]
		public Color HoverColor {
			get { return _hoverColor; }
			set { _hoverColor = value; UpdateBackColor(); }
		}

		[Browsable(true), Category("Selected Colors")]
		public Color NormalColor {
			get { return _normalColor; }
			set { _normalColor = value; UpdateBackColor(); }
		}

		[Browsable(true), Category("Selected Colors")]
		public Color SelectedColor {
			get { return _selectedColor; }
			set { _selectedColor = value; UpdateBackColor(); }
		}

		[Browsable(true), Category("Selected Colors")]
		public bool Selected {
			get { return _selected; }
			set { _selected = value; UpdateBackColor(); }
		}

		protected override void OnMouseEnter(EventArgs e) {
			_hovered = true;
			UpdateBackColor();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e) {
			// Moving onto a child control leaves the panel, but the mouse is still over the entry.
			_hovered = ClientRectangle.Contains(PointToClient(Cursor.Position));
			UpdateBackColor();
			base.OnMouseLeave(e);
		}

		protected override void OnControlAdded(ControlEventArgs e) {
			e.Control.MouseEnter += (s, a) => OnMouseEnter(a);
			e.Control.MouseLeave += (s, a) => OnMouseLeave(a);
			base.OnControlAdded(e);
		}

		private void UpdateBackColor() {
			var lColor = _selected ? _selectedColor : _hovered ? _hoverColor : _normalColor;
			BackColor = lColor.IsEmpty ? Color.Transparent : lColor;
		}
	}
}
