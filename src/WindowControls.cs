/*
 * Owner-drawn buttons for the borderless window's title area. WindowControlButton draws one glyph
 * by kind: 0 a minimize bar, 2 a close cross, 3 its own Text (the language switch); hover lights
 * its face, and the close kind turns red. UpdateBadgeButton is an accent pill that stays hidden
 * until the form sets its Text to the newer version and makes it visible; RefreshTooltip relabels
 * its tooltip after a language switch.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolraDor
{
    public class WindowControlButton : Control
    {
        private readonly int kind;
        private bool isHovered;
        private readonly ToolTip tooltip = new ToolTip();

        public WindowControlButton(int kind, string tooltipText)
        {
            this.kind = kind;
            this.Size = new Size(UiUtils.S(30), UiUtils.S(28));
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Hand;
            this.BackColor = Color.FromArgb(15, 15, 18);
            SetTooltipText(tooltipText);
            this.MouseEnter += (s, e) => { isHovered = true; this.Invalidate(); };
            this.MouseLeave += (s, e) => { isHovered = false; this.Invalidate(); };
        }

        public void SetTooltipText(string text)
        {
            tooltip.SetToolTip(this, text);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            if (isHovered)
            {
                Color face = kind == 2 ? Color.FromArgb(200, 40, 48) : Color.FromArgb(36, 36, 44);
                using (GraphicsPath p = UiUtils.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), UiUtils.S(6)))
                using (SolidBrush b = new SolidBrush(face))
                {
                    g.FillPath(b, p);
                }
            }

            Color glyph = isHovered ? Color.White : Color.FromArgb(160, 160, 172);
            float cx = Width / 2f;
            float cy = Height / 2f;
            float r = UiUtils.SF(5f);
            if (kind == 3)
            {
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (Font f = UiUtils.PxFont("Segoe UI Semibold", 10.6f, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(glyph))
                {
                    g.DrawString(Text, f, tb, new RectangleF(0, 0, Width, Height), sf);
                }
                return;
            }
            using (Pen pen = new Pen(glyph, UiUtils.SF(1.5f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                if (kind == 2)
                {
                    g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                    g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
                }
                else
                {
                    g.DrawLine(pen, cx - r, cy, cx + r, cy);
                }
            }
        }
    }

    public class UpdateBadgeButton : Control
    {
        private bool isHovered;
        private readonly ToolTip tooltip = new ToolTip();

        public UpdateBadgeButton()
        {
            this.Size = new Size(UiUtils.S(102), UiUtils.S(26));
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Hand;
            this.BackColor = Color.FromArgb(15, 15, 18);
            this.Visible = false;
            RefreshTooltip();
            this.MouseEnter += (s, e) => { isHovered = true; this.Invalidate(); };
            this.MouseLeave += (s, e) => { isHovered = false; this.Invalidate(); };
        }

        public void RefreshTooltip()
        {
            tooltip.SetToolTip(this, Loc.Pick("Yeni sürümü indir ve kur", "Download and install the new version"));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color face = !Enabled ? Color.FromArgb(38, 38, 44) : isHovered ? Color.FromArgb(255, 130, 41) : Color.FromArgb(255, 107, 0);
            using (GraphicsPath p = UiUtils.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), (Height - 1) / 2))
            using (SolidBrush b = new SolidBrush(face))
            {
                g.FillPath(b, p);
            }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (Font f = UiUtils.PxFont("Segoe UI Semibold", 10.3f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(Enabled ? Color.FromArgb(9, 9, 12) : Color.FromArgb(115, 115, 125)))
            {
                g.DrawString(Text, f, tb, new RectangleF(0, 0, Width, Height), sf);
            }
        }
    }
}
