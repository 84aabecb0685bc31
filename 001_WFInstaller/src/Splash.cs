/*
 * A borderless splash screen that shows an image, a status line and a progress bar while a
 * thread-pool thread runs TempusVersion.Update. When the splash is shown it subscribes to the
 * shared WebClient's progress and completion events. Each handler uses Invoke to update the
 * controls on the UI thread. The splash closes either when Update returns true or after a download
 * finishes or fails. Dispose unsubscribes from the events.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using OBLAVAN.Tempus;

namespace WFInstaller
{
    public class Splash : Form
    {
        private System.ComponentModel.IContainer components = null;
        private PictureBox picSplash;
        private Label lblStatus;
        private ProgressBar prgDownload;

        public Splash()
        {
            InitializeComponent();
            // Once the label's parent is the picture box, its Transparent background shows the
            // image rather than the form; the picture box sits at 0,0, so the label keeps its
            // position.
            lblStatus.Parent = picSplash;
            lblStatus.BackColor = Color.Transparent;
            lblStatus.ForeColor = Color.White;
            lblStatus.Text = "Loading...";

            // The progress bar gets the same parent so it draws over the image.
            prgDownload.Parent = picSplash;
        }

        /// <summary>
        /// This runs once, when the splash is first shown: it adds the handlers and queues the
        /// check.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            TempusVersion.WebClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            TempusVersion.WebClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
            // Running Update off the UI thread keeps the splash painting, and this is why
            // UpdateTempus and the handlers reach controls only through Invoke.
            ThreadPool.QueueUserWorkItem(x =>
            {
                UpdateTempus();
            });
            base.OnShown(e);
        }

        /// <summary>
        /// The splash closes here only when TempusVersion.Update returns true;
        /// otherwise it waits for the download events.
        /// </summary>
        private void UpdateTempus()
        {
            if (TempusVersion.Update())
            {
                // Close is marshalled to the UI thread because this runs on a thread-pool thread.
                Invoke(Close);
            }
        }

        private void WebClient_DownloadFileCompleted(object? sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Refresh forces a repaint now, because the handler goes on with blocking work before
            // it returns.
            Invoke((System.Action)(() =>
            {
                prgDownload.Visible = false;
                lblStatus.Text = "Installing...";
                Refresh();
            }));
            // A failed or cancelled download leaves no archive to install.
            if (e.Error != null || e.Cancelled)
                Invoke((System.Action)(() => MessageBox.Show(this, e.Error?.Message ?? "The download was cancelled.", Text)));
            else
            {
                // Finishes the desired version's download, then runs Update a second time with the
                // download in place.
                TempusVersion.Desired!.FinishDownloadAsync();
                TempusVersion.Update();
            }
            // Closes in both branches; in the error branch this happens only after the message box
            // is dismissed.
            Invoke(Close);
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Invoke((System.Action)(() =>
            {
                // The first progress event switches the splash from its loading state to showing
                // the bar.
                if (!prgDownload.Visible)
                {
                    prgDownload.Visible = true;
                    lblStatus.Text = "Downloading...";
                }
                // ProgressPercentage runs from 0 to 100, which matches the bar's default range;
                // for example, 42 fills the bar to 42%.
                prgDownload.Value = e.ProgressPercentage;
                Refresh();
            }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The web client is shared and outlives the splash.
            TempusVersion.WebClient.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
            TempusVersion.WebClient.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout; the constructor replaces the label's placeholder text and colour.
        /// </summary>
        private void InitializeComponent()
        {
            picSplash = new PictureBox();
            lblStatus = new Label();
            prgDownload = new ProgressBar();
            ((System.ComponentModel.ISupportInitialize)picSplash).BeginInit();
            SuspendLayout();
            // 
            // picSplash
            // 
            picSplash.Image = WFInstaller.Properties.Resources.tempus_splash_modified_copy;
            picSplash.Location = new Point(0, 0);
            picSplash.Name = "picSplash";
            picSplash.Size = new Size(614, 614);
            picSplash.SizeMode = PictureBoxSizeMode.StretchImage;
            picSplash.TabIndex = 0;
            picSplash.TabStop = false;
            // 
            // lblStatus
            // 
            lblStatus.BackColor = Color.Transparent;
            lblStatus.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            lblStatus.ForeColor = SystemColors.ButtonFace;
            lblStatus.Location = new Point(0, 534);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(614, 21);
            lblStatus.TabIndex = 1;
            lblStatus.Text = "This is a status message";
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // prgDownload
            // 
            prgDownload.Location = new Point(126, 574);
            prgDownload.Name = "prgDownload";
            prgDownload.Size = new Size(368, 23);
            prgDownload.TabIndex = 2;
            prgDownload.Visible = false;
            // 
            // Splash
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(613, 611);
            Controls.Add(prgDownload);
            Controls.Add(lblStatus);
            Controls.Add(picSplash);
            FormBorderStyle = FormBorderStyle.None;
            Name = "Splash";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Splash Screen";
            ((System.ComponentModel.ISupportInitialize)picSplash).EndInit();
            ResumeLayout(false);
        }
        #endregion
    }
}
