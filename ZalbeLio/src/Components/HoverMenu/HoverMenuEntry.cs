/*
 * Shows an icon, headline and subline inside a hover panel that itself stores the colors and
 * selection state; the entry's properties pass straight through to that panel. A click on any
 * child control goes to one handler, which selects the entry when SelectOnClick allows and then
 * raises OnClick with the child as sender. The Selected setter raises OnSelectionChanged only on a
 * real change, which HoverMenuList relies on to keep one entry selected.
 */
namespace ZalbeLio.Components.HoverMenu {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	public partial class HoverMenuEntry : UserControl {
		public delegate void NotifyEvent(object sender, EventArgs e);
		public event NotifyEvent OnSelectionChanged;
		public event NotifyEvent OnClick;

		public HoverMenuEntry() {
			InitializeComponent();

			// Runs after InitializeComponent, so these values replace the designer's, for example
			// NormalColor Empty becomes White.
			HoverColor = Color.WhiteSmoke;
			SelectedColor = Color.Khaki;
			Selected = false;
			SelectOnClick = true;
			NormalColor = Color.White;

			// Child controls receive their own clicks, so each is wired to the same handler to
			// make the whole entry clickable.
			pb_Icon.Click += InternalClickHandler;
			lbl_HeadLine.Click += InternalClickHandler;
			lbl_SubLine.Click += InternalClickHandler;
			pnl_Back.Click += InternalClickHandler;
		}

		[Category("Data")]
		[Browsable(true)]
		public string HeadLineText {
			get { return lbl_HeadLine.Text; }
			set { lbl_HeadLine.Text = value; }
		}

		[Category("Data")]
		[Browsable(true)]
		public bool SelectOnClick { get; set; }

		[Category("Data")]
		[Browsable(true)]
		public string SubLineText {
			get { return lbl_SubLine.Text; }
			set { lbl_SubLine.Text = value; }
		}

		[Browsable(true)]
		[Category("Data")]
		public Image Image {
			get { return pb_Icon.Image; }
			set { pb_Icon.Image = value; }
		}

		[Browsable( true ), Category( "Selected Colors" )]
		public Color HoverColor {
			get { return pnl_Back.HoverColor; }
			set { pnl_Back.HoverColor = value; }
		}

		[Browsable(true), Category("Selected Colors")]
		public Color SelectedColor {
			get { return pnl_Back.SelectedColor; }
			set { pnl_Back.SelectedColor = value; }
		}

		[Category("Selected Colors")]
		[Browsable(true)]
		public bool Selected {
			get { return pnl_Back.Selected; }
			set {
				// The old value is read first so that assigning the same value raises no event;
				// the event passes null as its arguments.
				bool oldSelected = pnl_Back.Selected;

				pnl_Back.Selected = value;

				if (oldSelected != value && OnSelectionChanged != null)
					OnSelectionChanged(this, null);
			}
		}

		[Browsable(true), Category("Selected Colors")]
		public Color NormalColor {
			get { return pnl_Back.NormalColor; }
			set { pnl_Back.NormalColor = value; }
		}

		[Browsable( false )]
		private Color BackColor { set { base.BackColor = value; } }
		
		private void InternalClickHandler( object sender, EventArgs e ) {
			// An entry that is already selected stays selected and raises no selection change, but
			// OnClick still fires.
			if (!Selected && SelectOnClick)
				Selected = true;

			if (OnClick != null)
				OnClick(sender, e);
		}
	}
}
