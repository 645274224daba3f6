/*
 * Builds a dark modal message box in code. NoticeKind picks the colour of the left strip and the
 * heading, and the word-wrapped body is measured up front to set its height. Up to three buttons
 * are laid out from the right margin. Each button click calls Press with the button's 1-based
 * slot, which asks KeepOpen first, then records Choice and closes with an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanveTix
{
    /// <summary>
    /// A modal notice with up to three buttons; a null text leaves that button out. Choice is 1, 2
    /// or 3 for the button pressed, and 0 when the notice was closed another way. When KeepOpen
    /// returns true for the pressed button, the notice stays open.
    /// </summary>
    public sealed class GuideNotice : Form {
        private const int Pad = 24, NoticeWidth = 520;

        public int Choice { get; private set; }
        public Func<int, bool> KeepOpen { get; set; }

        public GuideNotice(string title, string message, string first, string second, string third, NoticeKind kind) {
            // Only Error, Warning and Success get their own colour; every other kind falls through
            // to the accent colour.
            Color color = kind == NoticeKind.Error ? Palette.Error : kind == NoticeKind.Warning ? Palette.Todo : kind == NoticeKind.Success ? Palette.Done : Palette.Accent;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(23, 25, 28);
            ForeColor = Palette.Text;
            Font = new Font("Microsoft JhengHei UI", 9.5F);
            Panel strip = new Panel { Location = new Point(0, 0), Size = new Size(6, 2000), BackColor = color };
            Controls.Add(strip);
            Label heading = new Label { Text = title, Location = new Point(Pad, Pad), Size = new Size(NoticeWidth - 2 * Pad, 30), ForeColor = color, Font = new Font("Microsoft JhengHei UI", 13F, FontStyle.Bold), UseMnemonic = false };
            Controls.Add(heading);
            // Measuring with zero height and WordBreak returns the height the wrapped message
            // needs, so the body label and everything below it grow with the text; a null message
            // measures as empty.
            Size measured = TextRenderer.MeasureText(message ?? "", Font, new Size(NoticeWidth - 2 * Pad, 0), TextFormatFlags.WordBreak);
            Label body = new Label { Text = message, Location = new Point(Pad, Pad + 40), Size = new Size(NoticeWidth - 2 * Pad, measured.Height + 8), ForeColor = Palette.SubText, UseMnemonic = false };
            Controls.Add(body);
            int top = body.Bottom + 20, right = NoticeWidth - Pad;
            List<PatcherButton> buttons = new List<PatcherButton>();
            string[] texts = { first, second, third };
            for (int i = 0; i < texts.Length; i++) {
                if (texts[i] == null) { continue; }
                // The slot number comes from the original position, so with first null and second
                // set, the one shown button still reports 2.
                int number = i + 1;
                // Only the first button actually shown gets the primary style. Each button is at
                // least 110 pixels wide, or its text width plus 32 if that is more.
                PatcherButton button = new PatcherButton(buttons.Count == 0) { Text = texts[i], Size = new Size(Math.Max(110, TextRenderer.MeasureText(texts[i], Font).Width + 32), 36) };
                button.Click += (sender, e) => Press(number);
                buttons.Add(button);
            }
            // The buttons stand right-aligned in their given order.
            for (int i = buttons.Count - 1; i >= 0; i--) {
                right -= buttons[i].Width; buttons[i].Location = new Point(right, top); right -= 10;
                Controls.Add(buttons[i]);
            }
            // Enter presses the first shown button, which is also the primary one.
            if (buttons.Count > 0) { AcceptButton = buttons[0]; }
            // The height covers the body, the 36-pixel button row and the bottom padding, whether
            // or not any button is shown.
            ClientSize = new Size(NoticeWidth, top + 36 + Pad);
        }

        private void Press(int number) {
            // When KeepOpen accepts the number, Choice and DialogResult stay as they were, so a
            // caller can act on a press while the notice remains open.
            if (KeepOpen != null && KeepOpen(number)) { return; }
            Choice = number; DialogResult = DialogResult.OK; Close();
        }
    }
}
