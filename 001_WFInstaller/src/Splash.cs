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
        private PictureBox pictureBox1;
        private Label label1;
        private ProgressBar progressBar1;

        public Splash()
        {
            InitializeComponent();
            // The label is reparented onto the picture so its Transparent background shows the
            // image, not the form.
            label1.Parent = pictureBox1;
            label1.BackColor = Color.Transparent;
            label1.ForeColor = Color.White;
            label1.Text = "Loading...";

            progressBar1.Parent = pictureBox1;
        }

        /// <summary>
        /// This runs once, when the splash is first shown: it adds the handlers and queues the
        /// check.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            TempusVersion.WebClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            TempusVersion.WebClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
            // The check runs on a pool thread, so UI changes from it go through Invoke.
            ThreadPool.QueueUserWorkItem(x =>
            {
                Update();
            });
            base.OnShown(e);
        }

        /// <summary>
        /// This hides Control.Update. The splash closes here only when Update returns true;
        /// otherwise it waits for the download events.
        /// </summary>
        private void Update()
        {
            if (TempusVersion.Update())
            {
                Invoke(Close);
            }
        }

        private void WebClient_DownloadFileCompleted(object? sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            Invoke((System.Action)(() =>
            {
                progressBar1.Visible = false;
                label1.Text = "Installing...";
                // This paints the new status at once, before the install steps below run.
                Refresh();
            }));
            // A failed or cancelled download leaves no archive to install.
            if (e.Error != null || e.Cancelled)
                Invoke((System.Action)(() => MessageBox.Show(this, e.Error?.Message ?? "The download was cancelled.", Text)));
            else
            {
                TempusVersion.Desired!.FinishDownloadAsync();
                TempusVersion.Update();
            }
            Invoke(Close);
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Invoke((System.Action)(() =>
            {
                if (!progressBar1.Visible)
                {
                    progressBar1.Visible = true;
                    label1.Text = "Downloading...";
                }
                // ProgressPercentage runs 0–100, which matches the bar's default range.
                progressBar1.Value = e.ProgressPercentage;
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
        private void InitializeComponent()
        {
            pictureBox1 = new PictureBox();
            label1 = new Label();
            progressBar1 = new ProgressBar();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // pictureBox1
            // 
            pictureBox1.Image = WFInstaller.Properties.Resources.tempus_splash_modified_copy;
            pictureBox1.Location = new Point(0, 0);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(614, 614);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            // 
            // label1
            // 
            label1.BackColor = Color.Transparent;
            label1.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            label1.ForeColor = SystemColors.ButtonFace;
            label1.Location = new Point(0, 534);
            label1.Name = "label1";
            label1.Size = new Size(614, 21);
            label1.TabIndex = 1;
            label1.Text = "This is a status message";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // progressBar1
            // 
            progressBar1.Location = new Point(126, 574);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(368, 23);
            progressBar1.TabIndex = 2;
            progressBar1.Visible = false;
            // 
            // Splash
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(613, 611);
            Controls.Add(progressBar1);
            Controls.Add(label1);
            Controls.Add(pictureBox1);
            FormBorderStyle = FormBorderStyle.None;
            Name = "Splash";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Splash Screen";
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
        }
        #endregion
    }
}
