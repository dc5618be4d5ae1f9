/*
 * Checks a download progress control by drawing it into a bitmap and collecting which pixels of
 * its middle row have the fill colour. One test checks clamped percents and fill width, and the
 * other checks the null, moving-band state driven by the control's timer.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class DownloadBarTests
{
    /// <summary>
    /// Stored as an ARGB integer because Color equality also compares names, so only channel values
    /// are compared with bitmap pixels.
    /// </summary>
    private static readonly int Fill = Color.FromArgb(78, 191, 114).ToArgb();

    // The filled pixels of the bar's middle row.
    private static int[] Filled(DownloadBar bar)
    {
        using (Bitmap image = new Bitmap(bar.Width, bar.Height))
        {
            bar.DrawToBitmap(image, new Rectangle(0, 0, bar.Width, bar.Height));
            return Enumerable.Range(0, bar.Width).Where(x => image.GetPixel(x, bar.Height / 2).ToArgb() == Fill).ToArray();
        }
    }

    [Fact]
    public void ShowsTheClampedPercentAsFillInsideTheBorder()
    {
        using (DownloadBar bar = new DownloadBar { Width = 202, Height = 10 })
        {
            bar.ShowProgress(150);
            Assert.Equal("Download progress 100 percent", bar.AccessibleName);
            bar.ShowProgress(-5);
            Assert.Equal("Download progress 0 percent", bar.AccessibleName);
            bar.ShowProgress(37);
            // The 202-pixel width leaves 200 pixels inside a one-pixel border, so 37 percent fills
            // 74 of them, columns 1 through 74.
            Assert.Equal(Enumerable.Range(1, 74), Filled(bar));
        }
    }

    [Fact]
    public void NullStartsAMovingBandThatASecondNullLeavesInPlace()
    {
        using (DownloadBar bar = new DownloadBar { Width = 202, Height = 10 })
        {
            // Mono starts a timer only on a thread that has a message queue, as the launcher's has.
            Application.DoEvents();
            bar.ShowProgress(null);
            Assert.Equal("Working", bar.AccessibleName);
            Assert.Empty(Filled(bar));
            Stopwatch clock = Stopwatch.StartNew();
            // Pumping messages for 300 ms lets timer ticks run and repaint the band.
            while (clock.ElapsedMilliseconds < 300)
                Application.DoEvents();
            int[] band = Filled(bar);
            Assert.NotEmpty(band);

            bar.ShowProgress(null);
            // Matching the earlier band shows that the second null neither clears nor restarts it.
            Assert.Equal(band, Filled(bar));
        }
    }
}
