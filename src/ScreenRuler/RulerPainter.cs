/*
 * Fills the strip in the style colour and draws millimetre and centimetre ticks from its top or
 * left end at pxmm pixels per millimetre, plus centimetre numbers and an optional centre line, all
 * in black or white depending on the fill's brightness.
 */
using System;
using System.Drawing;

namespace ScreenRuler
{
    /// <summary>Kreslí lištu: výplň, mm a cm dílky od začátku pásu, čísla cm a středovou čáru.</summary>
    internal static class RulerPainter
    {
        public static void Paint(Graphics g, Rectangle r, bool horizontal, RulerStyle st, double pxmm)
        {
            Color c = st.RulerColor;
            // The weights sum to 1000, so the threshold is a brightness of 140 out of 255. Yellow
            // (255, 255, 0) scores 225930 and gets black ink; (0, 120, 215) scores 94950 and gets
            // white.
            Color ink = c.R * 299 + c.G * 587 + c.B * 114 > 140000 ? Color.Black : Color.White;   // kontrast dle jasu
            using (SolidBrush bg = new SolidBrush(c)) g.FillRectangle(bg, r);
            int len = horizontal ? r.Width : r.Height, th = horizontal ? r.Height : r.Width;
            using (Pen pen = new Pen(ink))
            using (SolidBrush ib = new SolidBrush(ink))
            using (Font f = new Font("Segoe UI", 7f))
            {
                for (int i = 0; i * pxmm < len; i++)
                {
                    int a = (int)Math.Round(i * pxmm);
                    bool cm = i % 10 == 0;
                    // Every tenth millimetre is a centimetre; with TicksCm off, that tick falls
                    // back to the millimetre length. At a thickness of 20, the ticks are 10 and 5
                    // px long.
                    int t = cm && st.TicksCm ? Math.Min(th / 2, 16) : st.TicksMm ? Math.Min(th / 4, 7) : 0;
                    if (t > 0)
                    {
                        if (horizontal) g.DrawLine(pen, r.X + a, r.Y, r.X + a, r.Y + t);
                        else g.DrawLine(pen, r.X, r.Y + a, r.X + t, r.Y + a);
                    }
                    if (cm && i > 0 && st.Numbers)
                    {
                        // With pxmm 3.78, the "1" label sits at round(37.8) = 38 px; zero is never
                        // labelled.
                        if (horizontal) g.DrawString((i / 10).ToString(), f, ib, r.X + a + 1, r.Y + 1);
                        else g.DrawString((i / 10).ToString(), f, ib, r.X + 1, r.Y + a + 1);
                    }
                }
                if (st.CenterLine)
                {
                    if (horizontal) g.DrawLine(pen, r.X, r.Y + th / 2, r.Right, r.Y + th / 2);
                    else g.DrawLine(pen, r.X + th / 2, r.Y, r.X + th / 2, r.Bottom);
                }
            }
        }
    }
}
