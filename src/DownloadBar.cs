/*
 * Draws a progress bar that fills a fraction of its width when given a percentage, or slides an
 * animated band when the value is null. ShowProgress clamps the input and switches modes, the
 * timer only advances the band offset and repaints, and OnPaint draws from that state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class DownloadBar : Control
{
    private int? percent;
    private int offset;
    private readonly Timer timer = new Timer { Interval = 35 };
    public DownloadBar()
    {
        DoubleBuffered = true;
        // The offset wraps at width plus 100 so the band fully leaves the right edge before
        // restarting; Max(1, Width) keeps the modulus nonzero.
        timer.Tick += delegate { offset = (offset + 7) % (Math.Max(1, Width) + 100); Invalidate(); };
    }
    public void ShowProgress(int? value) { percent = value.HasValue ? Math.Max(0, Math.Min(100, value.Value)) : (int?)null; if (percent.HasValue) timer.Stop(); else if (!timer.Enabled) { offset = 0; timer.Start(); } AccessibleName = percent.HasValue ? "Download progress " + percent.Value + " percent" : "Working"; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        using (SolidBrush back = new SolidBrush(Color.FromArgb(45, 34, 54))) using (SolidBrush fill = new SolidBrush(Color.FromArgb(78, 191, 114)))
        {
            e.Graphics.FillRectangle(back, ClientRectangle);
            int maxWidth = Math.Max(0, Width - 2);
            int height = Math.Max(0, Height - 2);
            if (percent.HasValue)
            {
                e.Graphics.FillRectangle(fill, 1, 1, maxWidth * percent.Value / 100, height);
            }
            else
            {
                // The band spans offset−98 to offset, clipped to the inner width.
                int sectionStart = Math.Max(0, offset - 98);
                int sectionEnd = Math.Min(maxWidth, offset);
                if (sectionEnd > sectionStart) e.Graphics.FillRectangle(fill, 1 + sectionStart, 1, sectionEnd - sectionStart, height);
            }
        }
    }
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
