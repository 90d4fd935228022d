/*
 * The main window: an overall status label and, in an auto-scrolling panel, one row per
 * ELRITRAFile of ELRITRAData.xml (file label, progress bar, progress label, action button), each
 * joined to its own WebDownloaderVM.
 */
namespace SolutionsFrameworkService.ELRITRA.Views
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using HP.SupportFramework.Common.Utilities;
    using SolutionsFrameworkService.ELRITRA.Controls;
    using SolutionsFrameworkService.ELRITRA.Models;
    using SolutionsFrameworkService.ELRITRA.Resources.Controls;
    using SolutionsFrameworkService.ELRITRA.Utils;
    using SolutionsFrameworkService.ELRITRA.ViewModels;

    internal class frmMain : Form
    {
        public bool IsFormCloseNow;
        public bool IsRestartFromRunOnce;
        public bool IsInstallAll;
        public bool IsWindowsEnding;
        public ToolTip tlpProgress = new ToolTip();
        internal readonly List<WebDownloaderVM> ViewModels = new List<WebDownloaderVM>();
        private readonly Label lblOverallStatus = new Label();
        private readonly AutoScrollFlowlayoutControl pnlFiles = new AutoScrollFlowlayoutControl();
        private readonly NotifyIcon notifyIcon = new NotifyIcon();

        public frmMain()
        {
            Text = Application.ProductName;
            ClientSize = new Size(560, 360);
            lblOverallStatus.Dock = DockStyle.Top;
            lblOverallStatus.Height = 40;
            pnlFiles.Dock = DockStyle.Fill;
            pnlFiles.FlowDirection = FlowDirection.TopDown;
            pnlFiles.WrapContents = false;
            pnlFiles.AutoScroll = true;
            Controls.Add(pnlFiles);
            Controls.Add(lblOverallStatus);
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = Application.ProductName;
            notifyIcon.Visible = true;
            Localization.Instance.SetRTLMode(this);
            FormClosing += frmMain_FormClosing;
            Load += (s, e) => LoadFiles();
        }

        public bool IsAnyInstalling
        {
            get { return ViewModels.Exists(vm => vm.Downloader.InstallStatus == WebDownloaderInstaller.InstallStatusType.Installing); }
        }

        public void SetNotifyBalloon(int timeout, string text, ToolTipIcon icon)
        {
            notifyIcon.ShowBalloonTip(timeout * 1000, Application.ProductName, text, icon);
        }

        // Adds a row for each file of ELRITRAData.xml that has none yet.
        public void LoadFiles()
        {
            XmlDocument doc = null;
            XmlUtils.LoadOrSaveXMLDoc(ref doc, CommonUtils.ELRITRADataXmlFile);
            XmlNodeList files = doc.DocumentElement.SelectNodes("ELRITRAFiles/ELRITRAFile");
            WebDownloaderVM.IsMultipleDownload = files.Count > 1;
            foreach (XmlNode fileNode in files)
            {
                string url = fileNode.SelectSingleNode("DownloadUrl").InnerText;
                if (!ViewModels.Exists(vm => vm.Downloader.RemoteFileUrl == url))
                    AddFile(fileNode);
            }
        }

        private void AddFile(XmlNode fileNode)
        {
            var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 2, Width = 520, Height = 70 };
            var fileText = new Label { AutoSize = false, Width = 500, Height = 20 };
            var progressBar = new HPProgressBar { Width = 380, Height = 26 };
            var progressText = new Label { AutoSize = false, Width = 380, Height = 20 };
            var button = new HPButton { Width = 120, Height = 30 };
            row.Controls.Add(fileText, 0, 0);
            row.SetColumnSpan(fileText, 2);
            row.Controls.Add(progressBar, 0, 1);
            row.Controls.Add(button, 1, 1);
            pnlFiles.Controls.Add(row);
            pnlFiles.Controls.Add(progressText);

            var vm = new WebDownloaderVM(this, fileNode, button, progressBar, progressText, fileText, lblOverallStatus);
            ViewModels.Add(vm);
            button.Click += (s, e) => ActionButton_Click(vm);
            vm.OnDownloadComplete += sender => Reporting.SendIISLog(vm.Downloader, (int)vm.AttemptTypeValue);
            vm.OnInstallComplete += sender => Reporting.SendIISLog(vm.Downloader, (int)vm.AttemptTypeValue);
            vm.OnDownloadProgress += sender =>
            {
                this.SetProgressState(Windows7TaskbarState.Normal);
                this.SetProgressValue(vm.ProgressBarStatus.Value, 100);
            };
            vm.StartDownload();
        }

        // The button does what its text says for the state the VM set.
        private void ActionButton_Click(WebDownloaderVM vm)
        {
            string text = vm.ActionButton.Text;
            if (text == Localization.Instance.GetTranslationFromKey("Button_CancelDownload"))
                vm.CancelDownload();
            else if (text == Localization.Instance.GetTranslationFromKey("Button_Retry"))
                vm.StartDownload(true);
            else
                new System.Threading.Thread(() => vm.InstallOrOpen(text == Localization.Instance.GetTranslationFromKey("Button_Reinstall"))).Start();
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            IsFormCloseNow = true;
            IsWindowsEnding = e.CloseReason == CloseReason.WindowsShutDown;
            foreach (var vm in ViewModels)
            {
                if (vm.Downloader.DownloadStatus == WebDownloaderInstaller.DownloadStatusType.Downloading)
                    vm.ForceCancelDownload();
            }
            int feedbackResponse = -1;
            string feedbackComment = string.Empty;
            try
            {
                XmlDocument doc = null;
                XmlUtils.LoadOrSaveXMLDoc(ref doc, CommonUtils.ELRITRADataXmlFile);
                int.TryParse(doc.DocumentElement.SelectSingleNode("Properties/FeedbackResponse").InnerText, out feedbackResponse);
                if (doc.DocumentElement.SelectSingleNode("Properties/FeedbackResponse").InnerText == string.Empty) feedbackResponse = -1;
                feedbackComment = doc.DocumentElement.SelectSingleNode("Properties/FeedbackComment").InnerText;
            }
            catch { }
            string errorText = string.Join(";", ViewModels.ConvertAll(vm => vm.Downloader.ErrorText).FindAll(t => !string.IsNullOrEmpty(t)));
            // Under Mono the report's request needs pool threads, which rows' timers hold while they
            // wait in Invoke for this thread; so it runs on its own thread while this one pumps.
            var report = new Thread(() => Reporting.SendIISLog(ViewModels.Count, feedbackResponse, feedbackComment, errorText));
            report.Start();
            while (report.IsAlive)
                CommonUtils.YieldedDelay(100);
            notifyIcon.Visible = false;
        }
    }
}
