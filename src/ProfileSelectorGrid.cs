/*
 * The four connection presets as a 2 x 2 grid of cards. A click on a card selects it and raises
 * SelectionChanged; the form saves the choice. Titles holds each preset's name in the current
 * language and EngineArgs its engine arguments, both indexed 0 to 3. The card at RecommendedIndex
 * (the ISP lookup's hint, -1 for none) carries a small mark. ApplyRemoteProfiles replaces names and
 * arguments with the manifest's, slot by slot, and RefreshLocalizedLabels relabels after a
 * language switch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolraDor
{
    public class ProfileSelectorGrid : Control
    {
        private readonly string[] titlesTr = { "Standart", "Alternatif", "Güçlü", "Saf Tünel" };
        private readonly string[] titlesEn = { "Standard", "Alternative", "Strong", "Relay Mode" };
        private int hoverIndex = -1;

        public string[] Titles { get; private set; }
        public string[] EngineArgs { get; private set; }
        public int SelectedIndex { get; set; }
        public int RecommendedIndex { get; set; }
        public event EventHandler SelectionChanged;

        public ProfileSelectorGrid()
        {
            Titles = new string[4];
            EngineArgs = new[] { "-5", "-6", "-7 __TUNNEL__", "__TUNNEL__" };
            RecommendedIndex = -1;
            this.Size = new Size(UiUtils.S(412), UiUtils.S(120));
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Hand;
            this.BackColor = Color.FromArgb(15, 15, 18);
            RefreshLocalizedLabels();

            this.MouseMove += (s, e) =>
            {
                int idx = CardAt(e.Location);
                if (idx != hoverIndex) { hoverIndex = idx; this.Invalidate(); }
            };
            this.MouseLeave += (s, e) => { hoverIndex = -1; this.Invalidate(); };
            this.MouseClick += (s, e) =>
            {
                int idx = CardAt(e.Location);
                if (idx < 0 || e.Button != MouseButtons.Left) return;
                SelectedIndex = idx;
                this.Invalidate();
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            };
        }

        public void RefreshLocalizedLabels()
        {
            for (int i = 0; i < 4; i++) Titles[i] = Loc.Pick(titlesTr[i], titlesEn[i]);
            this.Invalidate();
        }

        public void ApplyRemoteProfiles(List<RemoteProfile> profiles)
        {
            for (int i = 0; i < 4 && i < profiles.Count; i++)
            {
                RemoteProfile p = profiles[i];
                if (p == null) continue;
                if (!string.IsNullOrWhiteSpace(p.nameTr)) titlesTr[i] = p.nameTr.Trim();
                if (!string.IsNullOrWhiteSpace(p.nameEn)) titlesEn[i] = p.nameEn.Trim();
                if (!string.IsNullOrWhiteSpace(p.args)) EngineArgs[i] = p.args.Trim();
            }
            RefreshLocalizedLabels();
        }

        private Rectangle CardRect(int index)
        {
            int gap = UiUtils.S(8);
            int w = (Width - gap) / 2;
            int h = (Height - gap) / 2;
            return new Rectangle((index % 2) * (w + gap), (index / 2) * (h + gap), w - 1, h - 1);
        }

        private int CardAt(Point p)
        {
            for (int i = 0; i < 4; i++)
            {
                if (CardRect(i).Contains(p)) return i;
            }
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            string[] hints =
            {
                Loc.Pick("Seçici tünel", "Selective tunnel"),
                Loc.Pick("Seçici tünel • yedek uç", "Selective tunnel • backup edge"),
                Loc.Pick("Tam tünel", "Full tunnel"),
                Loc.Pick("Tam tünel • en dayanıklı", "Full tunnel • most resilient")
            };
            using (StringFormat ellipsisFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            using (Font titleFont = UiUtils.PxFont("Segoe UI Semibold", 12.6f, FontStyle.Bold))
            using (Font hintFont = UiUtils.PxFont("Segoe UI", 10.3f, FontStyle.Regular))
            using (Font markFont = UiUtils.PxFont("Segoe UI Semibold", 8.6f, FontStyle.Bold))
            using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(250, 250, 252)))
            using (SolidBrush hintBrush = new SolidBrush(Color.FromArgb(142, 142, 154)))
            using (SolidBrush accentBrush = new SolidBrush(Color.FromArgb(255, 107, 0)))
            {
                for (int i = 0; i < 4; i++)
                {
                    Rectangle r = CardRect(i);
                    bool selected = i == SelectedIndex;
                    Color face = i == hoverIndex ? Color.FromArgb(26, 26, 31) : Color.FromArgb(21, 21, 25);
                    Color border = selected ? Color.FromArgb(255, 107, 0) : Color.FromArgb(38, 38, 45);
                    using (GraphicsPath p = UiUtils.RoundedRect(r, UiUtils.S(8)))
                    using (SolidBrush b = new SolidBrush(face))
                    using (Pen pen = new Pen(border, selected ? UiUtils.SF(1.6f) : 1f))
                    {
                        g.FillPath(b, p);
                        g.DrawPath(pen, p);
                    }

                    float textW = r.Width - UiUtils.SF(24f);
                    g.DrawString(Titles[i] ?? "", titleFont, selected ? accentBrush : titleBrush, new RectangleF(r.X + UiUtils.SF(12f), r.Y + UiUtils.SF(9f), textW, UiUtils.SF(20f)), ellipsisFormat);
                    g.DrawString(hints[i], hintFont, hintBrush, new RectangleF(r.X + UiUtils.SF(12f), r.Y + UiUtils.SF(30f), textW, UiUtils.SF(18f)), ellipsisFormat);

                    if (i == RecommendedIndex)
                    {
                        string mark = Loc.Pick("ÖNERİLEN", "RECOMMENDED");
                        SizeF ms = g.MeasureString(mark, markFont);
                        g.DrawString(mark, markFont, accentBrush, r.Right - ms.Width - UiUtils.SF(8f), r.Y + UiUtils.SF(6f));
                    }
                }
            }
        }
    }
}
