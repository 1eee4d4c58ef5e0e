/*
 * Paints each item of the held combo box itself: a filled background, indigo when selected and
 * dark otherwise, then bold light text. cmb must be set before DrawItem runs.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MarketplaceHubClient
{
    static partial class Program
    {
        internal sealed partial class MarketplaceHubDesktopForm : Form
        {
            internal sealed partial class ComboBoxHolder
            {
                public ComboBox cmb;

                public void DrawItem(object sender, DrawItemEventArgs e)
                {
                    // An index of -1 or one past the list means there is nothing to draw, so
                    // nothing is painted.
                    if (e.Index < 0 || e.Index >= cmb.Items.Count) return;
                    bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                    Color back = selected ? Color.FromArgb(79, 70, 229) : Color.FromArgb(20, 23, 36);
                    using var b = new SolidBrush(back);
                    e.Graphics.FillRectangle(b, e.Bounds);
                    // Null items draw as empty text.
                    string text = Convert.ToString(cmb.Items[e.Index] ?? "") ?? "";
                    using var fg = new SolidBrush(Color.FromArgb(244, 244, 246));
                    using var font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    // Text sits 6 pixels right and 3 down inside the item bounds.
                    e.Graphics.DrawString(text, font, fg, e.Bounds.X + 6, e.Bounds.Y + 3);
                }
            }
        }
    }
}
