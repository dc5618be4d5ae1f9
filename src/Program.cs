/*
 * Checks the URL, SIZE and PATH arguments, then runs a small window whose bar follows
 * LauncherDownload.Fetch. The fetch starts only once the window is shown. Its byte counts become
 * percentages, and web, data or IO failures are shown in a message box and give exit code 1.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows.Forms;

internal static class Program
{
    private static readonly TimeSpan TimeLimit = TimeSpan.FromHours(1);

    /// <summary>
    /// Downloads URL, SIZE bytes long, to the partial file PATH, resuming from what it holds.
    /// Exits 0 when the file is complete, 1 after a failure has been shown, 2 on bad arguments.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        long size;
        // NumberStyles.None refuses signs, spaces and separators, so "-5" fails to parse, while
        // "0" parses and is refused by the size check.
        if (args.Length != 3 || !long.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) || size <= 0)
        {
            Console.Error.WriteLine("Usage: Launcher URL SIZE PATH");
            return 2;
        }

        int exitCode = 0;
        using (Form window = new Form { Text = "Launcher", ClientSize = new Size(400, 24) })
        using (DownloadBar bar = new DownloadBar { Dock = DockStyle.Fill })
        {
            window.Controls.Add(bar);
            window.Shown += async delegate
            {
                bar.ShowProgress(null);
                try
                {
                    // The percent is bytes times 100 over size: 50 of 200 bytes gives 25.
                    await LauncherDownload.Fetch(args[0], args[2], size, TimeLimit,
                        new Progress<long>(bytes => bar.ShowProgress((int)(bytes * 100 / size))));
                }
                catch (Exception e) when (e is WebException || e is InvalidDataException || e is IOException)
                {
                    MessageBox.Show(window, e.Message, window.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    exitCode = 1;
                }
                // Closing on success and failure alike ends Application.Run, so Main can return
                // the exitCode the handler set.
                window.Close();
            };
            Application.Run(window);
        }
        return exitCode;
    }
}
