/*
 * Builds one borderless window that can be dragged from anywhere. It holds a hover menu with two
 * entries, the second preselected, above a themed close button. The WinForms message loop then
 * runs until that button closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalbeLio.Components;
using ZalbeLio.Components.BorderLessForm;
using ZalbeLio.Components.HoverMenu;
using ZalbeLio.Components.Theming;

namespace ZalbeLioExample
{
    /// <summary>
    /// ZalbeLio's controls together: a borderless form that drags from anywhere, a hover menu and a
    /// themed image button (Data/Themes/&lt;Theme&gt;/Button*.png) that closes the form.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var form = new BorderLessForm { AllowFormMoving = true, Size = new Size(420, 300), Text = "ZalbeLio" };
            form.FormBorderStyle = FormBorderStyle.None;

            var menu = new HoverMenuList { Dock = DockStyle.Fill };
            menu.AddEntry("Connect", "Connect to the fastest server", null);
            // AddEntry gives back the new entry, so the second one is marked selected in the same
            // statement.
            menu.AddEntry("Settings", "Change how the client behaves", null).Selected = true;

            var close = new ImageButton { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.SteelBlue };
            Theming.LoadButtonGraphics(close);
            close.Click += (s, e) => form.Close();

            // The Fill menu is added first because WinForms docks from the end of the collection
            // back. The button claims its 40 pixels at the bottom, and the menu fills what is
            // left.
            form.Controls.Add(menu);
            form.Controls.Add(close);
            form.Shown += (s, e) => Console.WriteLine("Shown: {0} entries, theme {1}", menu.Entries.Length, Theming.ThemeName);
            Application.Run(form);
        }
    }
}
