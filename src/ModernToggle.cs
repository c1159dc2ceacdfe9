/*
 * Draws a card-style on/off switch and animates its change between states. The Checked setter, fed
 * by the Click handler, flips the state, starts a 15 ms timer and raises CheckedChanged. Each
 * timer tick eases animProgress toward 0 or 1 and repaints. OnPaint reads animProgress for every
 * state-dependent color and for the thumb position, so the border, icon, track and thumb move
 * together, while hover only swaps the panel fill.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolraDor
{
    public class ModernToggle : Control
    {
        /// <summary>
        /// Backing state. The constructor writes it directly, so the initial value raises no event
        /// and starts no animation.
        /// </summary>
        private bool isChecked;
        public event EventHandler CheckedChanged;
        private bool isHovered;
        /// <summary>
        /// Animation position, from 0 for off to 1 for on. It equals the target when idle, and
        /// after a state change it trails isChecked until the timer snaps it into place.
        /// </summary>
        private float animProgress;
        private System.Windows.Forms.Timer animTimer;

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public int IconKind { get; set; }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Assigning the same value does nothing, so CheckedChanged fires only on a real
                // change. The event is raised after the field is set, so a handler reading Checked
                // sees the new value.
                if (isChecked != value)
                {
                    isChecked = value;
                    animTimer.Start();
                    if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
                }
            }
        }

        public ModernToggle(string title, string subtitle, bool defaultChecked, int iconKind)
        {
            Title = title;
            Subtitle = subtitle;
            isChecked = defaultChecked;
            // Starting animProgress at its target means the first paint already shows the final
            // look, with no animation.
            animProgress = defaultChecked ? 1.0f : 0.0f;
            IconKind = iconKind;
            this.DoubleBuffered = true;
            this.Size = new Size(UiUtils.S(412), UiUtils.S(62));
            this.Cursor = Cursors.Hand;
            this.BackColor = Color.FromArgb(15, 15, 18);

            animTimer = new System.Windows.Forms.Timer { Interval = 15 };
            animTimer.Tick += (s, e) =>
            {
                // Each tick moves 35% of the remaining gap and snaps once the gap is under 0.05.
                // Going from 0 toward 1, the values are 0.35, 0.5775, 0.725, 0.821, 0.884, 0.925
                // and 0.951, and the eighth tick snaps to 1 and stops the timer. Flipping
                // mid-animation only reverses the target, and easing continues from the current
                // value.
                float target = isChecked ? 1.0f : 0.0f;
                float diff = target - animProgress;
                if (Math.Abs(diff) < 0.05f)
                {
                    animProgress = target;
                    animTimer.Stop();
                }
                else
                {
                    animProgress += diff * 0.35f;
                }
                this.Invalidate();
            };

            this.MouseEnter += (s, e) => { isHovered = true; this.Invalidate(); };
            this.MouseLeave += (s, e) => { isHovered = false; this.Invalidate(); };
            // Going through the Checked property, not the field, is what makes a click raise
            // CheckedChanged and start the animation.
            this.Click += (s, e) => { Checked = !Checked; };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Panel Background
            Color panelColor = isHovered ? Color.FromArgb(26, 26, 31) : Color.FromArgb(21, 21, 25);
            Color borderColor = UiUtils.BlendColor(Color.FromArgb(36, 36, 42), Color.FromArgb(62, 62, 74), animProgress);
            // The path is one pixel smaller than the control, so the 1-pixel border is drawn
            // inside the client area.
            using (GraphicsPath p = UiUtils.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), UiUtils.S(8)))
            using (SolidBrush b = new SolidBrush(panelColor))
            using (Pen borderPen = new Pen(borderColor, 1f))
            {
                g.FillPath(b, p);
                g.DrawPath(borderPen, p);
            }

            // Icon bg
            Rectangle iconRect = new Rectangle(UiUtils.S(14), UiUtils.S(13), UiUtils.S(36), UiUtils.S(36));
            Color iconBg = UiUtils.BlendColor(Color.FromArgb(28, 28, 34), Color.FromArgb(34, 34, 42), animProgress);
            using (GraphicsPath p = UiUtils.RoundedRect(iconRect, UiUtils.S(6)))
            using (SolidBrush b = new SolidBrush(iconBg))
            {
                g.FillPath(b, p);
            }

            // Icon Drawing
            Color iconColor = UiUtils.BlendColor(Color.FromArgb(130, 130, 142), Color.White, animProgress);
            using (Pen ip = new Pen(iconColor, UiUtils.SF(1.7f)))
            {
                ip.StartCap = LineCap.Round;
                ip.EndCap = LineCap.Round;
                ip.LineJoin = LineJoin.Round;

                // IconKind 0 draws the first picture. Every other value, including negatives,
                // falls through to the polygon with the tick inside.
                if (IconKind == 0)
                {
                    g.DrawRectangle(ip, UiUtils.S(23), UiUtils.S(22), UiUtils.S(18), UiUtils.S(18));
                    g.DrawEllipse(ip, UiUtils.SF(26f), UiUtils.SF(25f), UiUtils.SF(3f), UiUtils.SF(3f));
                    g.DrawLines(ip, new PointF[] {
                        new PointF(UiUtils.SF(24f), UiUtils.SF(37f)),
                        new PointF(UiUtils.SF(30f), UiUtils.SF(31f)),
                        new PointF(UiUtils.SF(34f), UiUtils.SF(35f)),
                        new PointF(UiUtils.SF(37f), UiUtils.SF(32f)),
                        new PointF(UiUtils.SF(40f), UiUtils.SF(36f))
                    });
                }
                else
                {
                    PointF[] shield = new PointF[] {
                        new PointF(UiUtils.SF(32f), UiUtils.SF(20f)),
                        new PointF(UiUtils.SF(40f), UiUtils.SF(23f)),
                        new PointF(UiUtils.SF(40f), UiUtils.SF(31f)),
                        new PointF(UiUtils.SF(32f), UiUtils.SF(41f)),
                        new PointF(UiUtils.SF(24f), UiUtils.SF(31f)),
                        new PointF(UiUtils.SF(24f), UiUtils.SF(23f))
                    };
                    g.DrawPolygon(ip, shield);
                    g.DrawLines(ip, new PointF[] {
                        new PointF(UiUtils.SF(29f), UiUtils.SF(30f)),
                        new PointF(UiUtils.SF(31.5f), UiUtils.SF(33f)),
                        new PointF(UiUtils.SF(36f), UiUtils.SF(27.5f))
                    });
                }
            }

            // Toggle Switch
            int toggleW = UiUtils.S(44);
            int toggleH = UiUtils.S(22);
            // The switch is anchored to the right edge and centered vertically, so a resized
            // control keeps it in the same relative place.
            int toggleX = Width - toggleW - UiUtils.S(16);
            int toggleY = (Height - toggleH) / 2;

            // Text Right Boundary (stopped before toggle)
            float textX = UiUtils.SF(60f);
            // Text stops 10 units before the switch. For example, with Width 412, toggleW 44 and a
            // right gap of 16, toggleX is 352 and textWidth is 352 - 60 - 10 = 282.
            float textWidth = toggleX - textX - UiUtils.SF(10f);

            // NoWrap together with ellipsis trimming keeps a long Title or Subtitle on one line,
            // cut with an ellipsis instead of running under the switch.
            using (StringFormat ellipsisFormat = new StringFormat() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            using (Font titleFont = UiUtils.PxFont("Segoe UI Semibold", 13.6f, FontStyle.Bold))
            using (Font descFont = UiUtils.PxFont("Segoe UI", 11.3f, FontStyle.Regular))
            using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(250, 250, 252)))
            using (SolidBrush descBrush = new SolidBrush(Color.FromArgb(142, 142, 154)))
            {
                g.DrawString(Title, titleFont, titleBrush, new RectangleF(textX, UiUtils.SF(10f), textWidth, UiUtils.SF(22f)), ellipsisFormat);
                g.DrawString(Subtitle, descFont, descBrush, new RectangleF(textX, UiUtils.SF(33f), textWidth, UiUtils.SF(20f)), ellipsisFormat);
            }

            Color toggleBg = UiUtils.BlendColor(Color.FromArgb(55, 55, 64), Color.FromArgb(255, 107, 0), animProgress);
            // A corner radius of half the track height gives the track its pill shape.
            using (GraphicsPath p = UiUtils.RoundedRect(new Rectangle(toggleX, toggleY, toggleW, toggleH), toggleH / 2))
            using (SolidBrush b = new SolidBrush(toggleBg))
            {
                g.FillPath(b, p);
            }

            // Thumb
            float thumbSize = UiUtils.SF(16f);
            // The inset centers the thumb vertically and leaves the same gap at both ends. With
            // toggleH 22 and thumbSize 16, the inset is 3. The thumb then travels from toggleX + 3
            // to toggleX + 25, and at animProgress 0.5 it sits at toggleX + 14.
            float thumbInset = (toggleH - thumbSize) / 2f;
            float startX = toggleX + thumbInset;
            float endX = toggleX + toggleW - thumbSize - thumbInset;
            float currentThumbX = startX + (endX - startX) * animProgress;
            float thumbY = toggleY + thumbInset;
            using (SolidBrush b = new SolidBrush(Color.White))
            {
                g.FillEllipse(b, currentThumbX, thumbY, thumbSize, thumbSize);
            }
        }
    }
}
