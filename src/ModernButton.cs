/*
 * Provides two owner-drawn controls that keep their look in bool fields, which mouse handlers set
 * and OnPaint reads. ModernButton tracks hover and a left-button press. While pressed it draws a
 * sunken, darkened rounded face, and while disabled it draws a flat grey face with grey text.
 * ModernCheckRow paints a rounded checkbox, a label and an optional right-aligned hint. A click on
 * it only raises Toggled: the box changes only when a handler assigns Checked, which repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolraDor
{
    public class ModernButton : Control
    {
        /// <summary>
        /// These flags affect only painting and are reset when the mouse leaves.
        /// </summary>
        private bool isHovered;
        private bool isPressed;
        public Color BaseColor { get; set; }
        public Color HoverColor { get; set; }
        public Color TextColor { get; set; }
        public Color BorderColor { get; set; }
        public float LogicalFontPx { get; set; }

        public ModernButton(string text, Color baseColor, Color hoverColor, float logicalFontPx = 13.3f)
        {
            this.Text = text;
            this.BaseColor = baseColor;
            this.HoverColor = hoverColor;
            this.TextColor = Color.White;
            // Color.Empty means no border, because OnPaint draws a border only when BorderColor
            // holds another value.
            this.BorderColor = Color.Empty;
            this.LogicalFontPx = logicalFontPx;
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Hand;
            this.BackColor = Color.FromArgb(15, 15, 18);
            this.MouseEnter += (s, e) => { isHovered = true; this.Invalidate(); };
            // Clearing isPressed here means a press dragged off the button loses its sunken look,
            // even if the pointer comes back with the button still held.
            this.MouseLeave += (s, e) => { isHovered = false; isPressed = false; this.Invalidate(); };
            // Only the left button sets the pressed look, but a MouseUp of any button clears it.
            this.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { isPressed = true; this.Invalidate(); } };
            this.MouseUp += (s, e) => { if (isPressed) { isPressed = false; this.Invalidate(); } };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color bg = isHovered ? HoverColor : BaseColor;
            if (isPressed && Enabled)
            {
                // The pressed shade is derived from BaseColor, not HoverColor, using a 0.14 weight
                // toward black. The pressed look is therefore the same whether or not the pointer
                // counts as hovering.
                bg = UiUtils.BlendColor(BaseColor, Color.Black, 0.14f);
            }

            // When disabled, a fixed grey face overrides both hover and press. The press look is
            // separately gated on Enabled.
            Color drawBg = Enabled ? bg : Color.FromArgb(38, 38, 44);
            int sunken = (isPressed && Enabled) ? 1 : 0;
            // While pressed, the face is inset by one pixel on every side. For example, a 100 x 30
            // button draws its face at (1,1) with size 97 x 27 instead of at (0,0) with size 99 x
            // 29, and the text below shifts down by one pixel to match.
            Rectangle buttonRect = new Rectangle(sunken, sunken, Width - 1 - sunken * 2, Height - 1 - sunken * 2);
            using (GraphicsPath p = UiUtils.RoundedRect(buttonRect, UiUtils.S(8)))
            using (SolidBrush b = new SolidBrush(drawBg))
            {
                g.FillPath(b, p);
                if (BorderColor != Color.Empty)
                {
                    // On hover the border switches to a fixed grey in place of BorderColor.
                    using (Pen bp = new Pen(isHovered ? Color.FromArgb(80, 80, 92) : BorderColor, 1))
                    {
                        g.DrawPath(bp, p);
                    }
                }
            }

            using (StringFormat sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            using (Font f = UiUtils.PxFont("Segoe UI Semibold", LogicalFontPx, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(Enabled ? TextColor : Color.FromArgb(115, 115, 125)))
            {
                // Text is centered in the full client area, so only the vertical sunken shift
                // follows the pressed inset.
                g.DrawString(Text, f, tb, new RectangleF(0, sunken, Width, Height), sf);
            }
        }
    }

    public class ModernCheckRow : Control
    {
        private bool isChecked;
        private bool isHovered;
        public string LabelText { get; set; }
        public string HintText { get; set; }
        /// <summary>
        /// Toggled is the only notification. It is raised on click and does not by itself change
        /// Checked.
        /// </summary>
        public event EventHandler Toggled;

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // The setter raises no event and repaints only on an actual change, so a Toggled
                // handler can assign Checked without triggering itself again.
                if (isChecked != value)
                {
                    isChecked = value;
                    this.Invalidate();
                }
            }
        }

        public ModernCheckRow(string labelText, string hintText, bool initialChecked)
        {
            this.LabelText = labelText;
            this.HintText = hintText;
            this.isChecked = initialChecked;
            this.Size = new Size(UiUtils.S(412), UiUtils.S(24));
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Hand;
            this.BackColor = Color.FromArgb(15, 15, 18);

            this.MouseEnter += (s, e) => { isHovered = true; this.Invalidate(); };
            this.MouseLeave += (s, e) => { isHovered = false; this.Invalidate(); };
            this.Click += (s, e) => { if (Toggled != null) Toggled(this, EventArgs.Empty); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int cbSize = UiUtils.S(15);
            // Centering the box vertically keeps it aligned however tall the row is made.
            int cbY = (Height - cbSize) / 2;
            Rectangle cbRect = new Rectangle(UiUtils.S(2), cbY, cbSize, cbSize);
            
            Color cbBg = isChecked ? Color.FromArgb(255, 107, 0) : Color.FromArgb(21, 21, 25);
            // When checked, fill and border share the accent color, so the box reads as one solid
            // square. Only the unchecked border reacts to hover.
            Color cbBorder = isChecked ? Color.FromArgb(255, 107, 0) : (isHovered ? Color.FromArgb(95, 95, 110) : Color.FromArgb(55, 55, 65));

            using (GraphicsPath p = UiUtils.RoundedRect(cbRect, UiUtils.S(4)))
            using (SolidBrush b = new SolidBrush(cbBg))
            using (Pen borderPen = new Pen(cbBorder, UiUtils.SF(1.2f)))
            {
                g.FillPath(b, p);
                g.DrawPath(borderPen, p);
            }

            if (isChecked)
            {
                using (Pen check = new Pen(Color.White, UiUtils.SF(1.8f)))
                {
                    check.StartCap = LineCap.Round;
                    check.EndCap = LineCap.Round;
                    check.LineJoin = LineJoin.Round;
                    // The check points are offsets from cbRect, so the tick moves with the box
                    // when the row height shifts it.
                    g.DrawLines(check, new PointF[] {
                        new PointF(cbRect.X + UiUtils.SF(3.5f), cbRect.Y + UiUtils.SF(7.5f)),
                        new PointF(cbRect.X + UiUtils.SF(6.3f), cbRect.Y + UiUtils.SF(10.5f)),
                        new PointF(cbRect.X + UiUtils.SF(11.5f), cbRect.Y + UiUtils.SF(4.5f))
                    });
                }
            }

            using (Font labelFont = UiUtils.PxFont("Segoe UI", 11.3f, FontStyle.Regular))
            using (Font hintFont = UiUtils.PxFont("Segoe UI", 10.3f, FontStyle.Regular))
            using (SolidBrush labelBrush = new SolidBrush(isHovered ? Color.FromArgb(235, 235, 242) : Color.FromArgb(185, 185, 198)))
            using (SolidBrush hintBrush = new SolidBrush(Color.FromArgb(105, 105, 118)))
            {
                // The label starts at 24, just past the box, and its width leaves 130 units at the
                // right side for the hint.
                using (StringFormat sfL = new StringFormat { LineAlignment = StringAlignment.Center })
                    g.DrawString(LabelText, labelFont, labelBrush, new RectangleF(UiUtils.SF(24f), 0, Width - UiUtils.SF(130f), Height), sfL);

                // The hint is skipped for null or empty text. Otherwise it is right-aligned 2
                // units in from the right edge, over the full row width.
                if (!string.IsNullOrEmpty(HintText))
                {
                    using (StringFormat sfH = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                        g.DrawString(HintText, hintFont, hintBrush, new RectangleF(0, 0, Width - UiUtils.SF(2f), Height), sfH);
                }
            }
        }
    }
}
