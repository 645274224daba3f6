/*
 * Custom-drawn WinForms controls for the guide window: a flat button styled as filled or outlined,
 * a step row that paints a numbered ring with a title, a detail line and a state badge, and a thin
 * progress bar. The row and the bar turn on user paint and double buffering and draw themselves in
 * OnPaint. Callers change them only through Set or Value, which store the new state and call
 * Invalidate. All colours come from Palette, so each StepState maps to one shared colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VersionUpgrade;

namespace LanveTix
{
    /// <summary>
    /// The flat button: the primary one is filled with the accent colour, the plain one is
    /// outlined.
    /// </summary>
    public sealed class PatcherButton : Button {
        public PatcherButton(bool primary) {
            FlatStyle = FlatStyle.Flat;
            // With mnemonics off, an ampersand in the button text is shown as a literal character,
            // not an access-key underline.
            UseMnemonic = false;
            Cursor = Cursors.Hand;
            Font = new Font("Microsoft JhengHei UI", primary ? 11F : 10F, primary ? FontStyle.Bold : FontStyle.Regular);
            BackColor = primary ? Palette.Accent : Color.FromArgb(34, 37, 41);
            ForeColor = primary ? Color.FromArgb(12, 20, 24) : Palette.Text;
            FlatAppearance.BorderColor = primary ? Palette.Accent : Palette.RowBorder;
            FlatAppearance.BorderSize = 1;
        }
    }

    /// <summary>
    /// One step of the guide: its number, title, a detail line and a badge coloured by its state.
    /// </summary>
    public sealed class StepRow : Control {
        /// <summary>
        /// A new row starts in Waiting, which falls to the default branch of StateColor and paints
        /// muted.
        /// </summary>
        private StepState state = StepState.Waiting;
        private string detail = "", badge = "";

        public string Number { get; set; }
        public string Title { get; set; }

        public StepRow() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(23, 25, 28);
        }

        public void Set(StepState value, string detailText, string badgeText) {
            // Null texts become empty so OnPaint can measure and draw them. Invalidate schedules
            // the repaint, because nothing else reacts to these fields changing.
            state = value; detail = detailText ?? ""; badge = badgeText ?? ""; Invalidate();
        }

        private Color StateColor {
            get {
                switch (state) {
                    case StepState.Working: return Palette.Accent;
                    case StepState.Todo: return Palette.Todo;
                    case StepState.Done: return Palette.Done;
                    case StepState.Error: return Palette.Error;
                    default: return Palette.Muted;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            using (Pen border = new Pen(Palette.RowBorder)) { g.DrawRectangle(border, 0, 0, Width - 1, Height - 1); }
            Color color = StateColor;
            // The 28-pixel ring is centred vertically: at a height of 60 it spans y 16 to 44, and
            // the number is centred in the same box.
            using (Pen ring = new Pen(color, 2F)) { g.DrawEllipse(ring, 14, Height / 2 - 14, 28, 28); }
            using (Font numberFont = new Font("Microsoft JhengHei UI", 11F, FontStyle.Bold))
            using (Font titleFont = new Font("Microsoft JhengHei UI", 10.5F, FontStyle.Bold))
            using (Font detailFont = new Font("Microsoft JhengHei UI", 9F))
            using (Font badgeFont = new Font("Microsoft JhengHei UI", 9F, FontStyle.Bold)) {
                TextRenderer.DrawText(g, Number, numberFont, new Rectangle(14, Height / 2 - 14, 28, 28), color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                Size badgeSize = TextRenderer.MeasureText(badge, badgeFont);
                // The badge takes its measured text width plus 16 pixels of padding and ends 14
                // pixels from the right edge; a 40-pixel text on a 500-wide row gives x 430 to
                // 486.
                Rectangle badgeBox = new Rectangle(Width - badgeSize.Width - 30, Height / 2 - 12, badgeSize.Width + 16, 24);
                using (Pen outline = new Pen(color)) { g.DrawRectangle(outline, badgeBox); }
                TextRenderer.DrawText(g, badge, badgeFont, badgeBox, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Title and detail start at x 54 and stop 8 pixels before the badge, so a longer
                // badge narrows them and EndEllipsis trims what no longer fits.
                int textWidth = badgeBox.Left - 62;
                TextRenderer.DrawText(g, Title, titleFont, new Rectangle(54, 8, textWidth, 22), Palette.Text, TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, detail, detailFont, new Rectangle(54, 31, textWidth, 20), Palette.SubText, TextFormatFlags.EndEllipsis);
            }
        }
    }

    /// <summary>
    /// A thin progress bar; Value runs from 0 to 100.
    /// </summary>
    public sealed class CyanProgress : Control {
        private int value;

        public CyanProgress() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            BackColor = Color.FromArgb(40, 44, 48);
        }

        public int Value {
            get { return value; }
            // Out-of-range values are clamped, not rejected: setting 150 stores 100, and setting
            // -5 stores 0.
            set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            // Integer arithmetic multiplies before dividing, so a 250-wide bar at 33 fills 82
            // pixels instead of losing the percentage to rounding.
            using (Brush fill = new SolidBrush(Palette.Accent)) { e.Graphics.FillRectangle(fill, 0, 0, Width * value / 100, Height); }
        }
    }
}
