/*
 * Dialog that runs a two-stage update with one action button: the first click asks the server for
 * a release newer than the running assembly, the next downloads and verifies the installer, and
 * later clicks open the folder holding it. The release and installer fields record the stage
 * reached, so RunAsync picks the stage from them rather than from the button text. Each run gets a
 * fresh cancellation source, which the Cancel button and a close attempt both trigger. Every
 * outcome, including cancellation and failure, is written to history before the controls are
 * reset.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal sealed class UpdateWindow : Form
    {
        private const string RepositoryUrl = "https://github.com/example-owner/pc-maintenance";

        private readonly string language;
        private readonly Label status;
        private readonly ProgressBar bar;
        private readonly Button action;
        private readonly Button cancel;
        /// <summary>
        /// Null until a check finds a newer version; once set, the next click downloads instead of
        /// checking again.
        /// </summary>
        private UpdateRelease release;
        /// <summary>
        /// Path of the verified download; when non-null, clicks open its folder and the progress
        /// bar stays visible.
        /// </summary>
        private string installer;
        /// <summary>
        /// Exists only during a run, because RunAsync disposes and clears it, so the cancel and
        /// closing handlers test it for null.
        /// </summary>
        private CancellationTokenSource source;
        /// <summary>
        /// True from the start of a run until its finally block, and blocks closing the window.
        /// </summary>
        private bool busy;

        internal UpdateWindow() : this("English")
        {
        }

        internal UpdateWindow(string language)
        {
            status = new Label { Dock = DockStyle.Fill, Padding = new Padding(12) };
            bar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Visible = false };
            action = new Button { Dock = DockStyle.Fill };
            cancel = new Button { Dock = DockStyle.Fill, Enabled = false };

            this.language = language;
            // All sizes below are scaled to this window's DPI through Palette.ScaleForDpi.
            int dpi = SettingsWindow.DpiOf(this);
            Text = "PC Maintenance - " + Localization.Text(language, "nav.updates");
            ClientSize = new Size(Palette.ScaleForDpi(600, dpi), Palette.ScaleForDpi(250, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(480, dpi), Palette.ScaleForDpi(240, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);

            // The status row takes the leftover height above fixed rows for the bar, the buttons
            // and the link; the action and cancel buttons split the width 70/30.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(22, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(36, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(31, dpi)));
            Controls.Add(layout);

            layout.Controls.Add(status, 0, 0);
            layout.SetColumnSpan(status, 2);
            layout.Controls.Add(bar, 0, 1);
            layout.SetColumnSpan(bar, 2);
            layout.Controls.Add(action, 0, 2);
            layout.Controls.Add(cancel, 1, 2);

            var repository = new LinkLabel
            {
                Text = "Open GitHub repository",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            repository.LinkClicked += (sender, e) => Open(RepositoryUrl);
            layout.Controls.Add(repository, 0, 3);
            layout.SetColumnSpan(repository, 2);

            action.Text = Localization.Text(language, "update.check");
            cancel.Text = Localization.Text(language, "update.cancel");
            action.Click += async (sender, e) => await RunAsync();
            // Only requests cancellation; the background work observes the token and RunAsync
            // reports the result.
            cancel.Click += (sender, e) =>
            {
                if (source != null)
                {
                    source.Cancel();
                    status.Text = "Canceling...";
                }
            };
            status.Text = Localization.Text(language, "update.intro");
            // Closing during a run is refused and cancellation is requested, so the user must
            // close again once the run has ended.
            FormClosing += (sender, e) =>
            {
                if (busy)
                {
                    e.Cancel = true;
                    if (source != null)
                    {
                        source.Cancel();
                    }
                }
            };
            Dashboard.FitToScreen(this);
        }

        private async Task RunAsync()
        {
            // With a verified installer already present, no network work is done.
            if (installer != null)
            {
                Open(Path.GetDirectoryName(installer));
                return;
            }

            busy = true;
            // Disabling the action button keeps a second click from starting an overlapping run.
            action.Enabled = false;
            source = new CancellationTokenSource();
            CancellationToken token = source.Token;
            try
            {
                // Check stage: it returns after updating the text, so downloading needs another
                // click.
                if (release == null)
                {
                    status.Text = "Checking the Hostinger update server...";
                    cancel.Enabled = true;
                    UpdateRelease found = await Task.Run(() => UpdateRelease.Check(token));
                    History.RecordCurrentUser("Update check", "OK", "server lists " + found.VersionText);
                    Version running = typeof(UpdateWindow).Assembly.GetName().Version;
                    // When the server's version is not newer, release stays null and a later click
                    // checks again.
                    if (!UpdateCore.IsNewer(found.Version, running))
                    {
                        // Returning here still runs the finally block.
                        status.Text = "You have the latest available version.";
                        return;
                    }
                    release = found;
                    status.Text = "Version " + release.VersionText + " is available (" + Readings.FormatBytes(release.Bytes) + ").";
                    action.Text = Localization.Text(language, "update.download");
                    return;
                }

                status.Text = "Downloading the installer...";
                bar.Value = 0;
                bar.Visible = true;
                cancel.Enabled = true;
                // Progress<T> is built on the UI thread, so ReportDownload calls are posted back
                // to it and may touch the controls.
                var progress = new Progress<long[]>(ReportDownload);
                // Assigned by Download inside the background lambda and read only after the await.
                string signature = null;
                UpdateRelease current = release;
                // If Download throws, installer stays null and the next click retries the download
                // of the same release.
                installer = await Task.Run(() => current.Download(token, progress, out signature));
                History.RecordCurrentUser("Update download", "OK", "verified " + release.VersionText);
                status.Text = "Verified: size and SHA-256 match. " + signature + " Close PC Maintenance, then run setup from the download folder.";
                action.Text = Localization.Text(language, "update.openFolder");
            }
            catch (OperationCanceledException)
            {
                History.RecordCurrentUser("Update operation", "CANCELED", "");
                status.Text = UpdateCore.RecoveryGuidance(UpdateCore.UpdateFailure.Canceled);
            }
            catch (UpdateException error)
            {
                // The exception's Kind selects the recovery guidance shown after its message.
                History.RecordCurrentUser("Update operation", "FAILED", error.Message);
                status.Text = error.Message + " " + UpdateCore.RecoveryGuidance(error.Kind);
            }
            catch (Exception error)
            {
                History.RecordCurrentUser("Update operation", "FAILED", error.Message);
                status.Text = "Update unavailable. " + error.Message + " " + UpdateCore.RecoveryGuidance(UpdateCore.UpdateFailure.Unknown);
            }
            finally
            {
                // Runs after the early returns too; the bar stays visible only after a successful
                // download.
                busy = false;
                action.Enabled = true;
                cancel.Enabled = false;
                bar.Visible = installer != null;
                // Clearing the source after disposal makes later cancel clicks and close attempts
                // skip it.
                source.Dispose();
                source = null;
            }
        }

        private void Open(string target)
        {
            try
            {
                // Shell execution lets a web address open in the browser and a folder in Explorer;
                // a failure is shown in the status label and not thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                status.Text = error.Message;
            }
        }

        private void ReportDownload(long[] progress)
        {
            // A posted progress update can arrive after the window has been disposed, so it is
            // then ignored.
            if (IsDisposed)
            {
                return;
            }
            // progress[0] is the byte count received so far, compared against the release's
            // expected size.
            int percent = UpdateCore.DownloadPercent(progress[0], release.Bytes);
            bar.Value = percent;
            status.Text = "Downloading: " + Readings.FormatBytes(progress[0]) + " of " + Readings.FormatBytes(release.Bytes) + " (" + percent + "%). Cancel is available.";
        }
    }
}
