/*
 * Scrollable list that stacks HoverMenuEntry controls docked to the top and keeps one selected at
 * a time. It holds the three colors itself and copies them to each entry whenever one changes and
 * to every new entry. Each entry's selection change goes to one handler; when the sender has
 * become selected, that handler clears every other entry while their own handler is detached, so
 * the change does not re-enter.
 */
namespace ZalbeLio.Components.HoverMenu {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Linq;
	using System.Windows.Forms;

	public partial class HoverMenuList : UserControl {
		public HoverMenuList() {
			InitializeComponent();

			// No entries exist yet, so these setters only store the values.
			HoverColor = Color.WhiteSmoke;
			SelectedColor = Color.Khaki;
			NormalColor = Color.White;
		}

		private Color _hoverColor;
		private Color _normalColor;
		private Color _selectedColor;

		[Browsable(true), Category("Selected Colors")]
		public Color HoverColor {
			set {
				_hoverColor = value;

				UpdateColors();
			}
			get { return _hoverColor;  }
		}

		[Browsable(true), Category("Selected Colors")]
		public Color SelectedColor {
			set {
				_selectedColor = value;
				UpdateColors();
			}
			get { return _selectedColor; }
		}

		[Browsable(true), Category("Selected Colors")]
		public Color NormalColor {
			set {
				_normalColor = value;
				UpdateColors();
			}
			get { return _normalColor; }
		}

		/// <summary>
		/// Cast assumes every child control is a HoverMenuEntry; the array follows the Controls
		/// order.
		/// </summary>
		public HoverMenuEntry[] Entries {
			get { return Controls.Cast<HoverMenuEntry>().ToArray(); }
		}

		/// <summary>
		/// Returns the first selected entry in Controls order, or null when none is selected.
		/// </summary>
		public HoverMenuEntry Selected {
			get {
				foreach(HoverMenuEntry entry in Controls)
					if(entry.Selected) return entry;

				return null;
			}
		}

		private void UpdateColors() {
			foreach(HoverMenuEntry entry in Controls) {
				entry.NormalColor = NormalColor;
				entry.HoverColor = HoverColor;
				entry.SelectedColor = SelectedColor;
			}
		}

		public HoverMenuEntry AddEntry(string aHeadLine,string aSubLine, Image aImage) {
			// Suspending layout turns the add and the dock change into a single layout pass at
			// ResumeLayout.
			SuspendLayout();

			var entry = new HoverMenuEntry() {
				HeadLineText = aHeadLine,
				SubLineText = aSubLine,
				Image = aImage,

				SelectedColor = SelectedColor,
				HoverColor = HoverColor,
				NormalColor = NormalColor,

				Parent = this
			};
			entry.OnSelectionChanged += entry_OnSelectionChanged;
			entry.OnClick += entry_OnClick;
			
			Controls.Add(entry);
			entry.Dock = DockStyle.Top;

			ResumeLayout();

			return entry;
		}

		private void entry_OnClick( object sender, System.EventArgs e ) {
			
		}

		private void entry_OnSelectionChanged(object sender, EventArgs e) {
			// Example: A is selected and B is clicked; B turns true, this loop sets A to false
			// with A's handler detached, so only B stays selected. When the sender has turned
			// false, nothing changes and no entry may be selected.
			foreach (HoverMenuEntry entry in Controls) {
				if (((HoverMenuEntry)sender).Selected && entry != sender) {
					entry.OnSelectionChanged -= entry_OnSelectionChanged;
					entry.Selected = entry == sender;
					entry.OnSelectionChanged += entry_OnSelectionChanged;
				}
			}
		}
	}
}
