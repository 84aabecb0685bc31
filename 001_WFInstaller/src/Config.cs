/*
 * A WinForms dialog that manages Tempus versions: it lists local copies on a Local tab and cloud
 * copies on a Cloud tab, and offers download, delete, install, uninstall, purge and launch, plus
 * buttons that open the settings and download folders in the shell. Each action that changes state
 * calls into TempusVersion and then RefreshAll. RefreshAll updates the installed-version label and
 * the Uninstall button, enumerates both lists again, redraws the list boxes and sets which buttons
 * are enabled. A selection change only sets which buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBLAVAN.Tempus;

namespace WFInstaller
{
    public class Config : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button btnBrowseSettings;
        private GroupBox grpFiles;
        private Button btnResetSettings;
        private GroupBox grpVersions;
        private Button btnDelete;
        private Button btnPurge;
        private Button btnDownload;
        private Button btnInstall;
        private Button btnLaunch;
        private Button btnClose;
        private Button btnRefresh;
        private TabControl tabVersions;
        private TabPage tabInstalled;
        private TabPage tabAvailable;
        private ListBox lstInstalled;
        private ListBox lstAvailable;
        private Button btnBrowseDownloads;
        private Label lblInstalledVersion;
        private Button btnUninstall;

        /// <summary>
        /// Snapshots from the last enumeration, replaced whole by RefreshLists; Purge and its
        /// enable check read these, not the disk.
        /// </summary>
        List<TempusVersion> InstalledVersions { get; set; } = new();
        List<TempusVersion> AvailableVersions { get; set; } = new();
        /// <summary>
        /// Install and Purge are offered only from the visible Local tab; Delete, Download and
        /// Install act on their own list's selection.
        /// </summary>
        bool IsInstalledTabSelected => tabVersions.SelectedTab == tabInstalled;
        /// <summary>
        /// Reads only the active tab's list box, so it is null when nothing is selected there even
        /// if the other tab has a selection.
        /// </summary>
        TempusVersion? SelectedVersion => IsInstalledTabSelected ? lstInstalled.SelectedItem as TempusVersion : lstAvailable.SelectedItem as TempusVersion;

        public Config()
        {
            InitializeComponent();
            // RefreshAll writes to controls, so it must run after InitializeComponent has created
            // them.
            RefreshAll();
        }

        private void btnBrowseSettings_Click(object sender, EventArgs e)
        {
            // Opens the folder that holds the machine settings default file; the null-forgiving
            // operator assumes that file has a parent directory.
            ExploreFiles(OBLAVAN.Tempus.Config.MachineSettings.DefaultFile.ParentDirectory!.PathedName);
        }

        private void btnResetSettings_Click(object sender, EventArgs e)
        {
            OBLAVAN.Tempus.Config.MachineSettings.Reset();
            OBLAVAN.Tempus.Config.UserSettings.Reset();
            // Detection runs after both resets and before RefreshAll, so the redraw reads whatever
            // detection leaves behind.
            TempusVersion.Detect();
            RefreshAll();
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            ((TempusVersion)lstAvailable.SelectedItem).Download();
            RefreshAll();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            ((TempusVersion)lstInstalled.SelectedItem).Delete();
            RefreshAll();
        }

        private void btnPurge_Click(object sender, EventArgs e)
        {
            // Uninstalls the current version first, then deletes every item from the cached
            // snapshot before the lists are read again.
            TempusVersion.Installed?.Uninstall();
            foreach (var item in InstalledVersions)
            {
                item.Delete();
            }
            RefreshAll();
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            // Removes any current install before installing the selected one, so the new install
            // never lands on top of another.
            TempusVersion.Installed?.Uninstall();
            ((TempusVersion)lstInstalled.SelectedItem).Install();
            RefreshAll();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnLaunch_Click(object sender, EventArgs e)
        {
            // The button is enabled only while Installed is non-null, which the null-forgiving
            // operator relies on.
            TempusVersion.Installed!.Launch();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Enumerates both lists again but leaves the label and the Uninstall button unchanged.
            RefreshLists();
        }

        private void RefreshEnabled()
        {
            btnLaunch.Enabled = TempusVersion.Installed != null;
            btnDelete.Enabled = lstInstalled.SelectedItem != null;
            btnDownload.Enabled = lstAvailable.SelectedItem != null;
            // Install is disabled when the selected Local item's Version equals the installed
            // one's; with nothing installed the right side is null, so any selection enables it.
            btnInstall.Enabled = IsInstalledTabSelected && SelectedVersion != null && SelectedVersion.Version != TempusVersion.Installed?.Version;
            btnPurge.Enabled = IsInstalledTabSelected && InstalledVersions.Any();
        }
        private void RefreshAll()
        {
            // Shows "None" when nothing is installed.
            lblInstalledVersion.Text = "Installed Version: " + (TempusVersion.Installed?.ToString() ?? "None");
            btnUninstall.Visible = TempusVersion.Installed != null;
            RefreshLists();
            RefreshEnabled();
        }
        private void RefreshLists()
        {
            // Both lists are materialised here so RenderListBox and the Purge checks work from the
            // same snapshot.
            InstalledVersions = TempusVersion.EnumerateInstalled().ToList();
            AvailableVersions = TempusVersion.EnumerateAvailable().ToList();
            RenderListBox();
        }

        private void RenderListBox()
        {
            // Clearing first stops items from piling up across refreshes; it also drops the
            // current selection.
            lstInstalled.Items.Clear();
            lstAvailable.Items.Clear();

            lstInstalled.Items.AddRange(InstalledVersions.ToArray());
            lstAvailable.Items.AddRange(AvailableVersions.ToArray());
        }

        private void btnBrowseDownloads_Click(object sender, EventArgs e)
        {
            ExploreFiles(OBLAVAN.Tempus.Env.MachineSettings.DownloadDirectory);
        }

        #region Private Helpers
        private static void ExploreFiles(string path)
        {
            // Environment variables in the path are expanded before parsing, and the folder is
            // created if it is missing so the shell has something to open.
            var folder = Spin.Pillars.FileSystem.OS.OsDirectory.Parse(Environment.ExpandEnvironmentVariables(path));
            if (!folder.Exists())
                folder.Create();

            using Process fileBrowser = new();
            // With UseShellExecute, the OS opens the directory with its default handler instead of
            // trying to run it as a program.
            fileBrowser.StartInfo = new ProcessStartInfo(folder.PathedName)
            {
                UseShellExecute = true
            };
            fileBrowser.Start();
        }


        #endregion

        private void lstInstalled_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A selection change only affects which buttons are enabled.
            RefreshEnabled();
        }

        private void lstAvailable_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshEnabled();
        }

        private void btnUninstall_Click(object sender, EventArgs e)
        {
            // The button is visible only while Installed is non-null, as set by RefreshAll.
            TempusVersion.Installed!.Uninstall();
            RefreshAll();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout: the Local tab holds lstInstalled and the Cloud tab holds lstAvailable;
        /// RefreshAll replaces the placeholder label text.
        /// </summary>
        private void InitializeComponent()
        {
            btnBrowseSettings = new Button();
            grpFiles = new GroupBox();
            btnResetSettings = new Button();
            grpVersions = new GroupBox();
            btnBrowseDownloads = new Button();
            tabVersions = new TabControl();
            tabInstalled = new TabPage();
            lstInstalled = new ListBox();
            tabAvailable = new TabPage();
            lstAvailable = new ListBox();
            btnRefresh = new Button();
            btnInstall = new Button();
            btnDownload = new Button();
            btnDelete = new Button();
            btnPurge = new Button();
            btnLaunch = new Button();
            btnClose = new Button();
            lblInstalledVersion = new Label();
            btnUninstall = new Button();
            grpFiles.SuspendLayout();
            grpVersions.SuspendLayout();
            tabVersions.SuspendLayout();
            tabInstalled.SuspendLayout();
            tabAvailable.SuspendLayout();
            SuspendLayout();
            // 
            // btnBrowseSettings
            // 
            btnBrowseSettings.Location = new Point(15, 22);
            btnBrowseSettings.Name = "btnBrowseSettings";
            btnBrowseSettings.Size = new Size(75, 23);
            btnBrowseSettings.TabIndex = 0;
            btnBrowseSettings.Text = "Browse";
            btnBrowseSettings.UseVisualStyleBackColor = false;
            btnBrowseSettings.Click += btnBrowseSettings_Click;
            // 
            // grpFiles
            // 
            grpFiles.Controls.Add(btnResetSettings);
            grpFiles.Controls.Add(btnBrowseSettings);
            grpFiles.Location = new Point(12, 38);
            grpFiles.Name = "grpFiles";
            grpFiles.Size = new Size(258, 66);
            grpFiles.TabIndex = 1;
            grpFiles.TabStop = false;
            grpFiles.Text = "Settings";
            // 
            // btnResetSettings
            // 
            btnResetSettings.Location = new Point(106, 22);
            btnResetSettings.Name = "btnResetSettings";
            btnResetSettings.Size = new Size(75, 23);
            btnResetSettings.TabIndex = 1;
            btnResetSettings.Text = "Reset";
            btnResetSettings.UseVisualStyleBackColor = true;
            btnResetSettings.Click += btnResetSettings_Click;
            // 
            // grpVersions
            // 
            grpVersions.Controls.Add(btnBrowseDownloads);
            grpVersions.Controls.Add(tabVersions);
            grpVersions.Controls.Add(btnRefresh);
            grpVersions.Controls.Add(btnInstall);
            grpVersions.Controls.Add(btnDownload);
            grpVersions.Controls.Add(btnDelete);
            grpVersions.Controls.Add(btnPurge);
            grpVersions.Location = new Point(12, 120);
            grpVersions.Name = "grpVersions";
            grpVersions.Size = new Size(258, 202);
            grpVersions.TabIndex = 2;
            grpVersions.TabStop = false;
            grpVersions.Text = "Versions";
            // 
            // btnBrowseDownloads
            // 
            btnBrowseDownloads.Location = new Point(174, 167);
            btnBrowseDownloads.Name = "btnBrowseDownloads";
            btnBrowseDownloads.Size = new Size(75, 23);
            btnBrowseDownloads.TabIndex = 10;
            btnBrowseDownloads.Text = "Browse";
            btnBrowseDownloads.UseVisualStyleBackColor = true;
            btnBrowseDownloads.Click += btnBrowseDownloads_Click;
            // 
            // tabVersions
            // 
            tabVersions.Controls.Add(tabInstalled);
            tabVersions.Controls.Add(tabAvailable);
            tabVersions.Location = new Point(11, 24);
            tabVersions.Name = "tabVersions";
            tabVersions.SelectedIndex = 0;
            tabVersions.Size = new Size(157, 166);
            tabVersions.TabIndex = 9;
            // 
            // tabInstalled
            // 
            tabInstalled.Controls.Add(lstInstalled);
            tabInstalled.Location = new Point(4, 24);
            tabInstalled.Name = "tabInstalled";
            tabInstalled.Padding = new Padding(3);
            tabInstalled.Size = new Size(149, 138);
            tabInstalled.TabIndex = 0;
            tabInstalled.Text = "Local";
            tabInstalled.UseVisualStyleBackColor = true;
            // 
            // lstInstalled
            // 
            lstInstalled.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstInstalled.FormattingEnabled = true;
            lstInstalled.ItemHeight = 15;
            lstInstalled.Location = new Point(0, 0);
            lstInstalled.Name = "lstInstalled";
            lstInstalled.Size = new Size(149, 139);
            lstInstalled.TabIndex = 7;
            lstInstalled.SelectedIndexChanged += lstInstalled_SelectedIndexChanged;
            // 
            // tabAvailable
            // 
            tabAvailable.Controls.Add(lstAvailable);
            tabAvailable.Location = new Point(4, 24);
            tabAvailable.Name = "tabAvailable";
            tabAvailable.Padding = new Padding(3);
            tabAvailable.Size = new Size(149, 138);
            tabAvailable.TabIndex = 1;
            tabAvailable.Text = "Cloud";
            tabAvailable.UseVisualStyleBackColor = true;
            // 
            // lstAvailable
            // 
            lstAvailable.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstAvailable.FormattingEnabled = true;
            lstAvailable.ItemHeight = 15;
            lstAvailable.Location = new Point(0, -2);
            lstAvailable.Name = "lstAvailable";
            lstAvailable.Size = new Size(149, 139);
            lstAvailable.TabIndex = 8;
            lstAvailable.SelectedIndexChanged += lstAvailable_SelectedIndexChanged;
            // 
            // btnRefresh
            // 
            btnRefresh.Location = new Point(174, 138);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(75, 23);
            btnRefresh.TabIndex = 8;
            btnRefresh.Text = "Refresh";
            btnRefresh.UseVisualStyleBackColor = true;
            btnRefresh.Click += btnRefresh_Click;
            // 
            // btnInstall
            // 
            btnInstall.Location = new Point(174, 109);
            btnInstall.Name = "btnInstall";
            btnInstall.Size = new Size(75, 23);
            btnInstall.TabIndex = 7;
            btnInstall.Text = "Install";
            btnInstall.UseVisualStyleBackColor = true;
            btnInstall.Click += btnInstall_Click;
            // 
            // btnDownload
            // 
            btnDownload.Location = new Point(174, 22);
            btnDownload.Name = "btnDownload";
            btnDownload.Size = new Size(75, 23);
            btnDownload.TabIndex = 6;
            btnDownload.Text = "Download";
            btnDownload.UseVisualStyleBackColor = true;
            btnDownload.Click += btnDownload_Click;
            // 
            // btnDelete
            // 
            btnDelete.Location = new Point(174, 51);
            btnDelete.Name = "btnDelete";
            btnDelete.Size = new Size(75, 23);
            btnDelete.TabIndex = 4;
            btnDelete.Text = "Delete";
            btnDelete.UseVisualStyleBackColor = true;
            btnDelete.Click += btnDelete_Click;
            // 
            // btnPurge
            // 
            btnPurge.Location = new Point(174, 80);
            btnPurge.Name = "btnPurge";
            btnPurge.Size = new Size(75, 23);
            btnPurge.TabIndex = 3;
            btnPurge.Text = "Purge";
            btnPurge.UseVisualStyleBackColor = true;
            btnPurge.Click += btnPurge_Click;
            // 
            // btnLaunch
            // 
            btnLaunch.Location = new Point(199, 336);
            btnLaunch.Name = "btnLaunch";
            btnLaunch.Size = new Size(75, 23);
            btnLaunch.TabIndex = 3;
            btnLaunch.Text = "Launch";
            btnLaunch.UseVisualStyleBackColor = true;
            btnLaunch.Click += btnLaunch_Click;
            // 
            // btnClose
            // 
            btnClose.Location = new Point(12, 336);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(75, 23);
            btnClose.TabIndex = 4;
            btnClose.Text = "Cancel";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += btnClose_Click;
            // 
            // lblInstalledVersion
            // 
            lblInstalledVersion.AutoSize = true;
            lblInstalledVersion.Location = new Point(23, 9);
            lblInstalledVersion.Name = "lblInstalledVersion";
            lblInstalledVersion.Size = new Size(140, 15);
            lblInstalledVersion.TabIndex = 5;
            lblInstalledVersion.Text = "Installed Version: adasdas";
            // 
            // btnUninstall
            // 
            btnUninstall.Location = new Point(186, 5);
            btnUninstall.Name = "btnUninstall";
            btnUninstall.Size = new Size(75, 23);
            btnUninstall.TabIndex = 11;
            btnUninstall.Text = "Uninstall";
            btnUninstall.UseVisualStyleBackColor = true;
            btnUninstall.Click += btnUninstall_Click;
            // 
            // Config
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(298, 382);
            Controls.Add(btnUninstall);
            Controls.Add(lblInstalledVersion);
            Controls.Add(btnClose);
            Controls.Add(btnLaunch);
            Controls.Add(grpVersions);
            Controls.Add(grpFiles);
            Name = "Config";
            Text = "Configure Tempus";
            grpFiles.ResumeLayout(false);
            grpVersions.ResumeLayout(false);
            tabVersions.ResumeLayout(false);
            tabInstalled.ResumeLayout(false);
            tabAvailable.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
