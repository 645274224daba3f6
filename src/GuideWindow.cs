/*
 * Holds the shared look of the guide's windows. Palette keeps the colours that every control and
 * notice reads. GuideWindow is a base form with a fixed width that paints a header band with the
 * centred title and an accent line beneath it. Its helpers create a label or button at given
 * coordinates, add it to Controls and return it so the caller can wire it up.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanveTix
{
    /// <summary>
    /// The dark colours shared by the window, its controls and its notices.
    /// </summary>
    public static class Palette {
        public static readonly Color Accent = Color.FromArgb(64, 210, 236);
        public static readonly Color Muted = Color.FromArgb(128, 136, 142);
        public static readonly Color RowBorder = Color.FromArgb(52, 56, 61);
        public static readonly Color Text = Color.FromArgb(232, 235, 237);
        public static readonly Color SubText = Color.FromArgb(178, 185, 190);
        public static readonly Color Error = Color.FromArgb(255, 110, 110);
        public static readonly Color Done = Color.FromArgb(88, 214, 120);
        public static readonly Color Todo = Color.FromArgb(255, 186, 80);
    }

    /// <summary>
    /// The fixed-size dark window. The band above y 230 is the header that shows the title; the
    /// content is laid out below it, from x 18 to 608.
    /// </summary>
    public class GuideWindow : Form {
        /// <summary>
        /// The header fill and the accent line under it both use this height, so changing it moves
        /// both together.
        /// </summary>
        private const int HeaderHeight = 220;
        private readonly string title;

        public GuideWindow(string title, int height) {
            this.title = title;
            Text = title;
            // Only the height comes from the caller; every guide window is 626 pixels wide.
            ClientSize = new Size(626, height);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(17, 18, 20);
            ForeColor = Palette.Text;
            Font = new Font("Microsoft JhengHei UI", 9F);
            // Double buffering keeps the custom header paint from flickering when the form
            // redraws.
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e) {
            // The base call runs first, so Paint handlers fire before the header band is drawn
            // over the top of the client area.
            base.OnPaint(e);
            using (Brush header = new SolidBrush(Color.FromArgb(26, 28, 31))) { e.Graphics.FillRectangle(header, 0, 0, ClientSize.Width, HeaderHeight); }
            using (Pen line = new Pen(Palette.Accent, 2F)) { e.Graphics.DrawLine(line, 0, HeaderHeight, ClientSize.Width, HeaderHeight); }
            using (Font font = new Font("Microsoft JhengHei UI", 22F, FontStyle.Bold)) {
                TextRenderer.DrawText(e.Graphics, title, font, new Rectangle(0, 0, ClientSize.Width, HeaderHeight), Palette.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected Label LabelAt(string text, int x, int y, int w, int h, float fontSize, Color color, bool bold) {
            // The label takes the form's background colour and has mnemonics turned off, so an
            // ampersand in its text shows as typed.
            Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), ForeColor = color, BackColor = BackColor, UseMnemonic = false, Font = new Font("Microsoft JhengHei UI", fontSize, bold ? FontStyle.Bold : FontStyle.Regular) };
            Controls.Add(label); return label;
        }

        protected PatcherButton ButtonAt(string text, int x, int y, int w, int h, bool primary) {
            PatcherButton button = new PatcherButton(primary) { Text = text, Location = new Point(x, y), Size = new Size(w, h) };
            Controls.Add(button); return button;
        }
    }
}
