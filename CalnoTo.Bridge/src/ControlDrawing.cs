/*
 * Draws checkboxes, disabled buttons and captions by hand with GDI+ and TextRenderer. Every color
 * comes from the caller, and none of the helpers keeps state. A second helper adds placeholder
 * text to a text box, built from a label laid over it and three event handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// Plain GDI+ and TextRenderer drawing for the readable controls, so disabled states keep the
    /// contrast of the dark theme instead of the system's grey.
    /// </summary>
    internal static class ControlDrawing
    {
        /// <summary>
        /// Draws the box and its caption and returns the box rectangle. checkState follows
        /// CheckState: 0 unchecked, 1 checked, 2 indeterminate.
        /// </summary>
        internal static Rectangle Checkbox(Graphics graphics, Rectangle client, Rectangle content, Font font, string text, int checkState,
            Color back, Color fore, Color disabledBack, bool showKeyboardCues)
        {
            using (var brush = new SolidBrush(back)) graphics.FillRectangle(brush, client);
            // The box side is the font height plus 2, capped at the content height but never under
            // 14. A font height of 15 in a 24 px row gives a 17 px box with a top offset of (24 −
            // 17) / 2 = 3.
            int size = Math.Max(14, Math.Min(content.Height, font.Height + 2));
            var box = new Rectangle(content.Left + 1, content.Top + Math.Max(0, (content.Height - size) / 2), size, size);
            using (var brush = new SolidBrush(disabledBack)) graphics.FillRectangle(brush, box);
            // One pixel less in width and height, because a GDI+ outline draws one pixel past the
            // rectangle's right and bottom edges.
            using (var pen = new Pen(fore, 1)) graphics.DrawRectangle(pen, box.X, box.Y, box.Width - 1, box.Height - 1);
            if (checkState == 1)
            {
                var previous = graphics.SmoothingMode;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The stroke scales with the box but is never under 2: a 17 px box gives 17 / 7 ≈
                // 2.4 px. The three points are fractions of the box side.
                using (var pen = new Pen(fore, Math.Max(2f, size / 7f)))
                    graphics.DrawLines(pen, new[] { new PointF(box.Left + size * .22f, box.Top + size * .52f), new PointF(box.Left + size * .42f, box.Top + size * .72f), new PointF(box.Left + size * .78f, box.Top + size * .28f) });
                // Restored so the caller's later drawing keeps its own smoothing.
                graphics.SmoothingMode = previous;
            }
            else if (checkState == 2)
            {
                // The indeterminate fill is inset by a quarter of the side on each edge: 17 / 4 =
                // 4, leaving a 9 px square.
                using (var brush = new SolidBrush(fore)) graphics.FillRectangle(brush, Rectangle.Inflate(box, -size / 4, -size / 4));
            }
            var caption = new Rectangle(box.Right + 6, content.Top, Math.Max(0, content.Right - box.Right - 6), content.Height);
            // With keyboard cues, an ampersand underlines the next letter; without them the
            // underline is hidden, and the ampersand is still not drawn.
            var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | (showKeyboardCues ? TextFormatFlags.Default : TextFormatFlags.HidePrefix);
            TextRenderer.DrawText(graphics, text ?? "", font, caption, fore, flags);
            return box;
        }

        internal static void DisabledButton(Graphics graphics, Rectangle bounds, Font font, string text, Color back, Color fore)
        {
            using (var brush = new SolidBrush(back)) graphics.FillRectangle(brush, bounds);
            // The border is the text color at alpha 110, so it looks fainter than the text.
            using (var pen = new Pen(Color.FromArgb(110, fore), 1)) graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
            Caption(graphics, text, font, Rectangle.Inflate(bounds, -4, -2), fore, true, true, true);
        }

        internal static void Caption(Graphics graphics, string text, Font font, Rectangle bounds, Color color, bool center, bool wrap, bool ellipsis)
        {
            // NoPrefix draws ampersands literally here, unlike the checkbox caption.
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | (center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left)
                | (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine) | (ellipsis ? TextFormatFlags.EndEllipsis : TextFormatFlags.Default);
            TextRenderer.DrawText(graphics, text ?? "", font, bounds, color, flags);
        }
    }

    internal static class TextBoxCompatibility
    {
        /// <summary>
        /// TextBox.PlaceholderText does not exist on .NET Framework, so the cue text is a label
        /// laid over the empty, unfocused box.
        /// </summary>
        internal static void PlaceholderTextCompat(TextBox box, string text)
        {
            // Docked to fill the box's own Controls, so the label covers the whole client area;
            // the matching colors, font and I-beam cursor keep it looking like the box.
            var cue = new Label { Text = text, Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Font = box.Font, Cursor = Cursors.IBeam, TextAlign = ContentAlignment.MiddleLeft };
            cue.Click += delegate { box.Focus(); };
            // The label shows only while the box is empty and unfocused; the call below sets the
            // right state at the start.
            EventHandler update = delegate { cue.Visible = box.TextLength == 0 && !box.Focused; };
            box.TextChanged += update; box.GotFocus += update; box.LostFocus += update;
            box.Controls.Add(cue);
            update(box, EventArgs.Empty);
        }
    }
}
