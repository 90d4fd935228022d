/*
 * Drives the download and install of one file listed in the data file, and shows its state in one
 * row of the main window. The constructor restores saved state from the file's XML node, builds
 * the local path and hooks the downloader's events. StartDownload then chooses a path. Downloader
 * events flow into UpdateUI, which updates the row's controls on the UI thread, raises this
 * class's own events and writes the state back through UpdateELRITRAFileNode. Every instance
 * shares one static lock, so only one row at a time reads, changes and saves the data file.
 */
using HP.SupportFramework.Common.Utilities;
using SolutionsFrameworkService.ELRITRA.Controls;
using SolutionsFrameworkService.ELRITRA.Models;
using SolutionsFrameworkService.ELRITRA.Utils;
using SolutionsFrameworkService.ELRITRA.Views;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using XmlUtils = HP.SupportFramework.Common.Utilities.XmlUtils;
namespace SolutionsFrameworkService.ELRITRA.ViewModels
{
internal class WebDownloaderVM : IDisposable
{
/// <summary>
/// Stored in the data file as its integer value, so members keep their order; a saved value above
/// the last member is ignored when the node is read back.
/// </summary>
public enum AttemptType
{
Download,
ReDownload,
Install,
ReInstall,
InstallAll,
ReInstallAll
}
public WebDownloaderInstaller Downloader;
public frmMain mainForm;
public HPProgressBar ProgressBarStatus;
public Label ProgressTextLabel;
/// <summary>
/// Last reported download percentage, kept in the range 0 to 100 when it is restored; the Cancelled
/// state redraws the bar from it.
/// </summary>
private int DownloadProgress;
public bool WasDownloading;
public Label FileTextLabel;
private Label OverallStatus;
public HPButton ActionButton;
public AttemptType AttemptTypeValue;
public bool IsInstallationCompleted;
/// <summary>
/// Static and shared by all rows, so one setting switches every row's header text to the plural
/// form.
/// </summary>
public static bool IsMultipleDownload;
// The rows of one window load, change and save the data file in turn.
private static readonly object dataFileLock = new object();
/// <summary>
/// Icon used by SetProgressText for balloons, so each UpdateUI case sets it before calling
/// SetProgressText.
/// </summary>
public ToolTipIcon TrayIcon;
/// <summary>
/// Localized template whose "{0}" is replaced by the received and total sizes on each progress
/// report.
/// </summary>
public string DownloadText;
public delegate void DownloaderVMEventHandler(object sender);
public event DownloaderVMEventHandler OnInstallInit;
public event DownloaderVMEventHandler OnDownloadComplete;
public event DownloaderVMEventHandler OnInstallComplete;
public event DownloaderVMEventHandler OnDownloadProgress;
private string fileNameOnly;
/// <summary>
/// DownloadUrl, FileTitle, LaunchPoint and CallingProcess must exist in the node: for a missing one
/// SelectSingleNode returns null and reading InnerText throws out of the constructor. The other
/// child nodes are optional.
/// </summary>
public WebDownloaderVM(frmMain owner, System.Xml.XmlNode elritraFileNode, HPButton actionButton, HPProgressBar progressBar, Label progressText, Label fileText, Label overallStatus)
{
mainForm = owner;
Downloader = new WebDownloaderInstaller();
// The lambda reads IsFormCloseNow each time the downloader asks, so closing the form is seen while
// work is under way.
Downloader.AbortAction = new CommonUtils.IsYieldCancelled(() => mainForm.IsFormCloseNow);
Downloader.RemoteFileUrl = elritraFileNode.SelectSingleNode("DownloadUrl").InnerText;
// A size from an earlier run, or 0 when none is found, gives a size before the server reports one.
Downloader.DownloadSizeAdvisory = GetFileSizeFromHistoryFile(Downloader.RemoteFileUrl);
Downloader.FileTitle = elritraFileNode.SelectSingleNode("FileTitle").InnerText;
Downloader.LaunchPoint = elritraFileNode.SelectSingleNode("LaunchPoint").InnerText;
Downloader.CallingProcess = elritraFileNode.SelectSingleNode("CallingProcess").InnerText;
Downloader.FtpTrackingInfo = "&source=ELRITRA";
Downloader.RetryDelay = 10;
if (elritraFileNode.SelectSingleNode("DownloadJobId") != null)
{
try
{
// A DownloadJobId that is not a valid GUID is dropped by the empty catch, and the job id keeps its
// previous value.
Downloader.DownloadJobId = new Guid(elritraFileNode.SelectSingleNode("DownloadJobId").InnerText);
}
catch { }
}
XmlNode downloadSizeNode = elritraFileNode.SelectSingleNode("DownloadSize");
if (downloadSizeNode != null)
ulong.TryParse(downloadSizeNode.InnerText, out Downloader.DownloadSize);
XmlNode downloadStatusNode = elritraFileNode.SelectSingleNode("DownloadStatus");
if (downloadStatusNode != null)
{
// Convert.ToInt16 is outside any try here, so non-numeric text throws out of the constructor.
int val = Convert.ToInt16(downloadStatusNode.InnerText);
if (val <= (int)Enum.GetValues(typeof(WebDownloaderInstaller.DownloadStatusType)).Cast<WebDownloaderInstaller.DownloadStatusType>().Max())
Downloader.DownloadStatus = (WebDownloaderInstaller.DownloadStatusType)val;
// Statuses up to Downloading are treated as not yet finished, so the download is resumed; StartDownload
// and the completion event use the same boundary.
WasDownloading = Downloader.DownloadStatus <= WebDownloaderInstaller.DownloadStatusType.Downloading;
}
XmlNode downloadProgressNode = elritraFileNode.SelectSingleNode("DownloadProgress");
if (downloadProgressNode != null)
{
int progress = Convert.ToInt16(downloadProgressNode.InnerText);
// A value outside 0 to 100 is ignored, and the progress stays 0.
if (progress >= 0 && progress <= 100)
DownloadProgress = progress;
}
XmlNode downloadStartXmlNode = elritraFileNode.SelectSingleNode("DownloadStart");
if (downloadStartXmlNode != null)
{
try
{
string downloadStart = downloadStartXmlNode.InnerText;
// The date is read by fixed position in the "MM/dd/yyyy HH:mm:ss" layout that
// UpdateELRITRAFileNode writes, e.g. "03/07/2021 14:05:09" gives month 3, day 7, year 2021. Any
// other layout throws and the start time is left unchanged.
Downloader.DownloadStart = new System.DateTime(Convert.ToInt16(downloadStart.Substring(6, 4)), Convert.ToInt16(downloadStart.Substring(0, 2)), Convert.ToInt16(downloadStart.Substring(3, 2)), Convert.ToInt16(downloadStart.Substring(11, 2)), Convert.ToInt16(downloadStart.Substring(14, 2)), Convert.ToInt16(downloadStart.Substring(17, 2)));
}
catch { }
}

XmlNode installStartXmlNode = elritraFileNode.SelectSingleNode("InstallStart");
if (installStartXmlNode != null)
{
try
{
string installStart = installStartXmlNode.InnerText;
// Parsed by the same fixed positions as DownloadStart above.
Downloader.InstallStart = new System.DateTime(Convert.ToInt16(installStart.Substring(6, 4)), Convert.ToInt16(installStart.Substring(0, 2)), Convert.ToInt16(installStart.Substring(3, 2)), Convert.ToInt16(installStart.Substring(11, 2)), Convert.ToInt16(installStart.Substring(14, 2)), Convert.ToInt16(installStart.Substring(17, 2)));
}
catch { }
}
XmlNode attemptTypeNode = elritraFileNode.SelectSingleNode("AttemptType");
if (attemptTypeNode != null)
{
int val = Convert.ToInt16(attemptTypeNode.InnerText);
// A value above the last AttemptType member is ignored, so the attempt type keeps its default,
// Download.
if (val <= (int)Enum.GetValues(typeof(AttemptType)).Cast<AttemptType>().Max())
AttemptTypeValue = (AttemptType)val;
}
XmlNode installStatusNode = elritraFileNode.SelectSingleNode("InstallStatus");
if (installStatusNode != null)
{
int val = Convert.ToInt16(installStatusNode.InnerText);
if (val <= (int)Enum.GetValues(typeof(WebDownloaderInstaller.InstallStatusType)).Cast<WebDownloaderInstaller.InstallStatusType>().Max())
{
Downloader.InstallStatus = (WebDownloaderInstaller.InstallStatusType)val;
// Set installation completed flag here since UpdateUI() will not set this if it detects app restart
IsInstallationCompleted = (Downloader.InstallStatus > WebDownloaderInstaller.InstallStatusType.Installing);
}
}
XmlNode mainExitCodeNode = elritraFileNode.SelectSingleNode("MainExitCode");
if (mainExitCodeNode != null)
{
try
{
Downloader.MainExitCode = mainExitCodeNode.InnerText;
}
catch { }
}
XmlNode subExitCodeNode = elritraFileNode.SelectSingleNode("SubExitCode");
if (subExitCodeNode != null)
{
try
{
Downloader.SubExitCode = subExitCodeNode.InnerText;
}
catch { }
}
fileNameOnly = Downloader.RemoteFileUrl.Substring(Downloader.RemoteFileUrl.LastIndexOf("/") + 1);

// Determine if the file is an installer to control download code path
if (fileNameOnly.Contains("."))
{
// Only the part after the last dot counts: "setup.EXE" gives "exe" and is an installer, while
// "pack.exe.zip" gives "zip" and is not.
string extension = fileNameOnly.Substring(fileNameOnly.LastIndexOf(".") + 1).ToLower();
foreach (string exeTag in new string[] { "exe", "msi", "msp", "msu", "p2" })
{
if (exeTag == extension)
{
Downloader.IsInstaller = true;
}
}
}

// The local name comes from CreateLocalFilename, with invalid characters already replaced.
Downloader.LocalfilePath = CommonUtils.DownloadsFolder + @"\" + CreateLocalFilename(Downloader.FileTitle, fileNameOnly);
FileTextLabel = fileText;
OverallStatus = overallStatus;
FileTextLabel.Text = Downloader.FileTitle + " (" + fileNameOnly + ")";
mainForm.tlpProgress.SetToolTip(FileTextLabel, FileTextLabel.Text);
ActionButton = actionButton;
ProgressBarStatus = progressBar;
ProgressTextLabel = progressText;
DownloadText = Localization.Instance.GetTranslationFromKey("ProgressStatus_Downloading");
// Add Download Manager events
Downloader.OnDownloadInit += Downloader_OnDownloadEvent;
// All download lifecycle events share one handler, because UpdateUI reads the current
// DownloadStatus rather than the event.
Downloader.OnDownloadStart += Downloader_OnDownloadEvent;
Downloader.OnDownloadSizeRetrieved += Downloader_OnDownloadSizeRetrieved;
Downloader.OnDownloadProgress += Downloader_OnDownloadProgress;
Downloader.OnDownloadCancel += Downloader_OnDownloadEvent;
Downloader.OnDownloadComplete += Downloader_OnDownloadEvent;
Downloader.OnDownloadExists += Downloader_OnDownloadEvent;
Downloader.OnDownloadError += Downloader_OnDownloadEvent;
Downloader.OnInstallInit += Downloader_OnInstallEvent;
Downloader.OnInstallComplete += Downloader_OnInstallEvent;
Downloader.OnInstallError += Downloader_OnInstallEvent;
Downloader.OnInstallFileNotFound += Downloader_OnInstallEvent;
}
/// <summary>
/// Chooses a path from the saved state: a retry always downloads again; an install that started or
/// finished only refreshes the UI; a status up to Downloading downloads; anything else is shown as
/// already downloaded.
/// </summary>
public void StartDownload(bool isRetry = false)
{
Downloader.TransferType = 0; // BITS download, WebClient when BITS can't be had
bool bDownload = false;
if (isRetry)
{
bDownload = true;
}
else if (Downloader.InstallStatus >= WebDownloaderInstaller.InstallStatusType.Installing)
{
if (Downloader.InstallStatus == WebDownloaderInstaller.InstallStatusType.Installing)
{
SetProgressPercentage(100);
// The last argument turns off events, and updateXml is false, so restoring the row neither raises
// events nor rewrites the data file.
UpdateUI(false, false, false, false);
// Check if the WebDownloaderVM became orphaned, like during RunOnce flow
if (!mainForm.IsRestartFromRunOnce) Downloader.CheckInstallerProcessAndAsyncWait();
}
else
{
// A finished or failed install is shown as saved, with no balloon.
UpdateUI(false, false, false, false);
}
}
else if (Downloader.DownloadStatus <= WebDownloaderInstaller.DownloadStatusType.Downloading) // Remote file will be downloaded
bDownload = true;
else // File has already been downloaded
UpdateUI(true, false, false, false);

if (bDownload)
{
AttemptTypeValue = isRetry ? AttemptType.ReDownload : AttemptType.Download;

string navUrl = Downloader.RemoteFileUrl.ToLower().Substring(8, Downloader.RemoteFileUrl.IndexOf("/", 8) - 8);
bool bUseHTTPS = Downloader.RemoteFileUrl.ToLower().StartsWith("https");
// Only hosts ending in one of these two suffixes are accepted.
bool bUsePublic = (navUrl.EndsWith(".vendor.example") || navUrl.EndsWith(".vendor-corp.example"));
if (bUseHTTPS && bUsePublic)
{
// Make sure the folder exists
if (!Directory.Exists(CommonUtils.DownloadsFolder))
Directory.CreateDirectory(CommonUtils.DownloadsFolder);
Downloader.DownloadFileAsync();
}
else
{
// The code tells a non-HTTPS URL ("DIA_Prot") apart from an HTTPS URL on a host outside the
// allowed list ("DIA_Domain").
Downloader.ErrorCode = bUseHTTPS ? "DIA_Domain" : "DIA_Prot";
Downloader.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
// Shown as a normal failed download, so a balloon appears, OnDownloadComplete fires and the status
// is saved.
UpdateUI(true, true, true);
}
}
}
/// <summary>
/// The two cancel methods differ only in the flag passed to the downloader's CancelDownload.
/// </summary>
public void CancelDownload()
{
Downloader.CancelDownload(false);
}
public void ForceCancelDownload()
{
Downloader.CancelDownload(true);
}
/// <summary>
/// The attempt type is chosen from the retry flag and from whether the main form is installing all.
/// It is saved before the installer starts, so the data file records this attempt first.
/// </summary>
internal void InstallOrOpen(bool isRetry)
{
if (isRetry)
{
AttemptTypeValue = mainForm.IsInstallAll ? AttemptType.ReInstallAll : AttemptType.ReInstall;
}
else
{
AttemptTypeValue = mainForm.IsInstallAll ? AttemptType.InstallAll : AttemptType.Install;
}
UpdateELRITRAFileNode();
Downloader.InstallOrOpen();
}
internal void ForceInstallComplete(bool showBalloon, bool updateXml)
{
Downloader.InstallStatus = WebDownloaderInstaller.InstallStatusType.Installed;
// Whole seconds since InstallStart, e.g. a start at 14:05:09 and a call at 14:07:09 give 120.
Downloader.InstallTime = (ulong)((DateTime.Now - Downloader.InstallStart).TotalSeconds);
UpdateUI(false, showBalloon, updateXml);
}
/// <summary>
/// Each character from Path.GetInvalidFileNameChars is replaced, e.g. "Driver: v1/2" with ' ' gives
/// "Driver  v1 2".
/// </summary>
private string MakeSafeFilename(string filename, char replaceChar)
{
// Replace all invalid path characters with replaceChar
foreach (char inv in Path.GetInvalidFileNameChars())
filename = filename.Replace(inv, replaceChar);
return filename;
}

// When we have to create a local filename we would prefer to use the FileTitle when it makes sense.
// This produces a more readable name in the Downloads folder than what some suppliers are using.
private string CreateLocalFilename(string fileTitle, string fileName)
{
string strTempFileName = "";
// For these languages only the file name from the URL is used. Other languages get title, dash and
// file name, e.g. "Audio Driver - sp123.exe".
if (Localization.Language == "ar" || Localization.Language == "he" || Localization.Language == "ru" || Localization.Language == "zh" || Localization.Language == "ko" || Localization.Language == "th" || Localization.Language == "ja")
strTempFileName = fileName;
else
strTempFileName = fileTitle + " - " + fileName;
return MakeSafeFilename(strTempFileName, ' ');
}
private void Downloader_OnDownloadSizeRetrieved(object sender, EventArgs e)
{
// Save away download size
UpdateELRITRAFileNode();
}
private void Downloader_OnDownloadProgress(object sender, WebDownloaderInstaller.DownloadProgress e)
{
// Both values are passed on, and SetProgress stores the percentage for a later cancel.
SetProgress(e.BytesReceived, e.ProgressPercentage);
}
private void Downloader_OnDownloadEvent(object sender, EventArgs e)
{
// Download events show a balloon and save the state.
UpdateUI(true, true, true);
}
private void Downloader_OnInstallEvent(object sender, EventArgs e)
{
// Install events also show a balloon and save, but UpdateUI reads InstallStatus instead of
// DownloadStatus.
UpdateUI(false, true, true);
}
/// <summary>
/// isDownloadEvent selects which status is shown. sendEvents controls the OnDownloadComplete,
/// OnInstallInit and OnInstallComplete events, and updateXml controls the final save. The
/// AppClosing case clears both for that call.
/// </summary>
private void UpdateUI(bool isDownloadEvent, bool showBalloon, bool updateXml, bool sendEvents = true)
{
if (isDownloadEvent)
{
switch (Downloader.DownloadStatus)
{
case WebDownloaderInstaller.DownloadStatusType.Initializing:
SetOverallStatus(Localization.Instance.GetTranslationFromKey("App_Header_SwDownloading_one"));
// The plural header replaces the singular one set just above when several downloads run.
if (IsMultipleDownload)
SetOverallStatus(Localization.Instance.GetTranslationFromKey("App_Header_SwDownloading_more"));
TrayIcon = ToolTipIcon.Info;
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_Initializing"), false);
if (showBalloon)
mainForm.SetNotifyBalloon(5, Localization.Instance.GetTranslationFromKey("SysTrayBalloon_Downloading") + " " + Downloader.FileTitle, ToolTipIcon.Info);
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_CancelDownload"), true);
SetProgressPercentage(0);
break;
case WebDownloaderInstaller.DownloadStatusType.Downloading:
SetOverallStatus(Localization.Instance.GetTranslationFromKey("App_Header_SwDownloading_one"));
if (IsMultipleDownload)
SetOverallStatus(Localization.Instance.GetTranslationFromKey("App_Header_SwDownloading_more"));
UpdateELRITRAFileNode(); // Needed on downloader restarts to completion (Progress value is reset to 0, not set to 100 on app exit)
break;
case WebDownloaderInstaller.DownloadStatusType.Cancelled:
TrayIcon = ToolTipIcon.Warning;
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_Cancelled"), showBalloon);
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"), true);
// The bar goes back to the last reported percentage, not 0, so the partial progress stays visible.
SetProgressPercentage(DownloadProgress);
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Paused);
break;
case WebDownloaderInstaller.DownloadStatusType.Failed:
TrayIcon = ToolTipIcon.Error;
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_DownloadFailed"), showBalloon);
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"), true);
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Error);
break;
case WebDownloaderInstaller.DownloadStatusType.FileNotFound:
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_FileNotFound"), showBalloon);
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"), true);
SetProgressPercentage(0);
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Error);
break;
case WebDownloaderInstaller.DownloadStatusType.NoEnoughDiskSpace:
TrayIcon = ToolTipIcon.Error;
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_DiskFull"), showBalloon);
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"), true);
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Error);
break;
case WebDownloaderInstaller.DownloadStatusType.Downloaded:
TrayIcon = System.Windows.Forms.ToolTipIcon.Info;
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_Downloaded"), showBalloon, " " + WebDownloaderInstaller.SizeSuffix(Downloader.DownloadSize));
if (Downloader.IsInstaller)
SetActionButton((!mainForm.IsInstallAll && !mainForm.IsAnyInstalling), Localization.Instance.GetTranslationFromKey("Button_InstallNow"), false);
else
SetActionButton(true, Localization.Instance.GetTranslationFromKey("SysTrayMenu_Open"), true);
if (Downloader.DownloadStatus == WebDownloaderInstaller.DownloadStatusType.Downloaded)
{
SetProgressPercentage(100);
}
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.NoProgress);
break;
case WebDownloaderInstaller.DownloadStatusType.AlreadyDownloaded:
TrayIcon = System.Windows.Forms.ToolTipIcon.Info;
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_FileExists"), showBalloon, " " + WebDownloaderInstaller.SizeSuffix(Downloader.DownloadSize));
if (Downloader.IsInstaller)
SetActionButton((!mainForm.IsInstallAll && !mainForm.IsAnyInstalling), Localization.Instance.GetTranslationFromKey("Button_InstallNow"), false);
else
SetActionButton(true, Localization.Instance.GetTranslationFromKey("SysTrayMenu_Open"), true);
// Need to set 100%, because the file is already downloaded but the bar value is any value but 100
SetProgressPercentage(100);
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.NoProgress);
break;
}
if (sendEvents)
{
DebugLog.LogDebugMessage("UpdateUI-sendEvents: " + Downloader.DownloadStatus);
// Download statuses after Downloading are final, whether they succeeded or failed.
if (Downloader.DownloadStatus > WebDownloaderInstaller.DownloadStatusType.Downloading && OnDownloadComplete != null)
OnDownloadComplete(this);
}
}
else // Installer event
{
// The installing header is set for every install status, finished or failed ones included.
SetOverallStatus(Localization.Instance.GetTranslationFromKey("App_Header_SwInstalling") + Environment.NewLine + Localization.Instance.GetTranslationFromKey("App_Header_SwInstallingNote"));
switch (Downloader.InstallStatus)
{
case WebDownloaderInstaller.InstallStatusType.Installing:
TrayIcon = ToolTipIcon.Info;
SetProgressText(Localization.Instance.GetTranslationFromKey("Button_Installing") + ":", showBalloon, " " + WebDownloaderInstaller.SizeSuffix(Downloader.DownloadSize));
SetActionButton(false, Localization.Instance.GetTranslationFromKey("Button_InstallNow"), false);
// The bar shows an installing message instead of a percentage while the installer runs.
SetProgressMessage("..." + Localization.Instance.GetTranslationFromKey("Button_Installing") + "...");
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Indeterminate);
break;
case WebDownloaderInstaller.InstallStatusType.Installed:
if (Downloader.IsInstaller) // We do not report installer completion for HTML file openings
{
TrayIcon = ToolTipIcon.Info;
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_InstallComplete"), showBalloon, " " + WebDownloaderInstaller.SizeSuffix(Downloader.DownloadSize));
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Reinstall"), true);
}
SetProgressPercentage(100);
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.NoProgress);
break;
default:
TrayIcon = ToolTipIcon.Error;
// Default covers every install status other than Installing and Installed.
if (Downloader.InstallStatus == WebDownloaderInstaller.InstallStatusType.FileNotFound)
{
SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_FileNotFound"), showBalloon);
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"), true);
SetProgressPercentage(0);
}
else if (Downloader.InstallStatus == WebDownloaderInstaller.InstallStatusType.AppClosing && mainForm.IsWindowsEnding)
{
// When the app closes because Windows is ending, nothing is shown, raised or saved, so the data
// file keeps the status it had before shutdown.
sendEvents = false;
updateXml = false;
}
else
{
string label_installFailed = Localization.Instance.GetTranslationFromKey("ProgressStatus_InstallFailed");
// With an exit code the "{0}" in the template gets the code, e.g. "1603" in "... ({0})" gives "...
// (1603)". With no exit code the whole "({0})" is removed.
SetProgressText(Downloader.MainExitCode == null ? label_installFailed.Replace("({0})", string.Empty) : label_installFailed.Replace("{0}", Downloader.MainExitCode), showBalloon);
SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Reinstall"), true);
SetProgressPercentage(100);
}
Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Error);
break;
}
if (sendEvents)
{
// Install statuses after Installing are final, so the row is marked complete; Installing itself
// raises OnInstallInit.
if (Downloader.InstallStatus > WebDownloaderInstaller.InstallStatusType.Installing)
{
IsInstallationCompleted = true;
if (OnInstallComplete != null)
OnInstallComplete(this);
}
else if (OnInstallInit != null)
OnInstallInit(this);
}
}
// The save runs after the events have been raised and the controls updated.
if (updateXml)
UpdateELRITRAFileNode();
}
private void SetOverallStatus(string text)
{
try
{
// Invoke runs the change on the label's UI thread. Any exception it throws is swallowed, so the
// header may simply stay unchanged.
OverallStatus.Invoke(new Action(() =>
{
OverallStatus.Text = text;
}));
}
catch { }
}
private void SetActionButton(bool enabled, string text, bool isLink = false)
{
// A button or bar with no Parent is skipped, so a row removed from the window is not touched.
if (ActionButton != null && ActionButton.Parent != null)
{
try
{
ActionButton.Invoke(new Action(() =>
{
ActionButton.Enabled = enabled;
ActionButton.IsLinkButton = isLink;
ActionButton.Text = text;
}));
}
catch { }
}
}
/// <summary>
/// RTL languages show total then received, joined by a backslash. Others show received then total,
/// joined by "/". OnDownloadProgress fires after the controls are updated.
/// </summary>
public void SetProgress(ulong bytesReceived, int progressPercentage)
{
DownloadProgress = progressPercentage;
string downloaded = string.Empty;
if (Localization.Instance.IsRTL())
downloaded = WebDownloaderInstaller.SizeSuffix(Downloader.DownloadSize) + @"\" + WebDownloaderInstaller.SizeSuffix(bytesReceived);
else
downloaded = WebDownloaderInstaller.SizeSuffix(bytesReceived) + "/" + WebDownloaderInstaller.SizeSuffix(Downloader.DownloadSize);
SetProgressText(DownloadText.Replace("{0}", downloaded), false);
SetProgressPercentage(progressPercentage);
if (OnDownloadProgress != null)
OnDownloadProgress(this);
}
private void SetProgressPercentage(int progressPercentage)
{
if (ProgressBarStatus != null && ProgressBarStatus.Parent != null)
{
try
{
ProgressBarStatus.Invoke(new Action(() =>
{
// Clearing Text removes a message set by SetProgressMessage, so the bar shows its value again.
ProgressBarStatus.Text = "";
ProgressBarStatus.Value = progressPercentage;
}));
}
catch { }
}
}
private void SetProgressMessage(string message)
{
if (ProgressBarStatus != null && ProgressBarStatus.Parent != null)
{
try
{
ProgressBarStatus.Invoke(new Action(() =>
{
ProgressBarStatus.Text = message;
}));
}
catch { }
}
}
/// <summary>
/// The label gets prefix plus size, but the balloon gets prefix plus file title and uses the
/// current TrayIcon.
/// </summary>
private void SetProgressText(string prefix, bool showBalloon, string size = "")
{
if (ProgressTextLabel != null && ProgressTextLabel.Parent != null)
{
try
{
ProgressTextLabel.Invoke(new Action(() =>
{
ProgressTextLabel.Text = prefix + size;
if (showBalloon)
mainForm.SetNotifyBalloon(3, prefix + " " + Downloader.FileTitle, TrayIcon);
}));
}
catch { }
}
}
/// <summary>
/// Under the shared lock, the first LoadOrSaveXMLDoc call, with a null document, is used to load
/// the data file, and the second writes it back. Only the ELRITRAFile entry whose DownloadUrl
/// equals this URL is changed. When none matches, the file is written back unchanged.
/// </summary>
internal void UpdateELRITRAFileNode()
{
try
{
lock (dataFileLock)
{
XmlDocument elritraDataFile = null;
XmlUtils.LoadOrSaveXMLDoc(ref elritraDataFile, CommonUtils.ELRITRADataXmlFile);
// The URL is placed inside a quoted XPath literal, and the match is exact and case-sensitive,
// unlike the history lookup.
XmlNode elritraFileNode = elritraDataFile.DocumentElement.SelectSingleNode("ELRITRAFiles/ELRITRAFile[DownloadUrl='" + Downloader.RemoteFileUrl + "']");
if (elritraFileNode != null)
{
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "AttemptType", Convert.ToInt16(AttemptTypeValue).ToString(), elritraFileNode);
// An empty job id is not written, so an earlier saved id is kept.
if (Downloader.DownloadJobId != Guid.Empty)
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "DownloadJobId", Downloader.DownloadJobId.ToString(), elritraFileNode);
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "DownloadStatus", Convert.ToInt16(Downloader.DownloadStatus).ToString(), elritraFileNode);
// Dates are written in the "MM/dd/yyyy HH:mm:ss" invariant layout that the constructor reads back
// by position.
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "DownloadStart", Downloader.DownloadStart.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), elritraFileNode);
// Progress is read from the bar's current value, not from DownloadProgress.
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "DownloadProgress", ProgressBarStatus.Value.ToString(), elritraFileNode);
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "DownloadSize", Downloader.DownloadSize.ToString(), elritraFileNode);
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "InstallStatus", Convert.ToInt16(Downloader.InstallStatus).ToString(), elritraFileNode);
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "InstallStart", Downloader.InstallStart.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), elritraFileNode);
if (Downloader.MainExitCode != null)
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "MainExitCode", Downloader.MainExitCode.ToString(), elritraFileNode);
if (Downloader.SubExitCode != null)
XmlUtils.AddOrUpdateXmlNode(ref elritraDataFile, "SubExitCode", Downloader.SubExitCode.ToString(), elritraFileNode);
}
XmlUtils.LoadOrSaveXMLDoc(ref elritraDataFile, CommonUtils.ELRITRADataXmlFile);
}
CommonUtils.YieldedDelay(20, null);
}
catch (Exception)
{
// No logging due to chance of high volume logged errors. Most common failure is a timing condition on multi-threaded operations.
}
}
/// <summary>
/// Looks through the history file for entries with this URL, ignoring case, and returns the first
/// DownloadSize above 0. A missing file, no match or any exception gives 0. E.g. entries with sizes
/// "" and "1048576" give 1048576: the first parse fails and leaves 0, so the loop goes on.
/// </summary>
private ulong GetFileSizeFromHistoryFile(string RemoteFileUrl)
{
if (DebugLog.IsDebug)
DebugLog.LogDebugMessage("GetFileSizeFromHistoryFile for " + RemoteFileUrl);
// Default is do not have a valid size
ulong dwFileSize = 0;
try
{
string pastHistoryXMLPath = CommonUtils.HistoryXmlFile;
XmlDocument pastHistoryXML = null;
if (File.Exists(pastHistoryXMLPath))
{
XmlUtils.LoadOrSaveXMLDoc(ref pastHistoryXML, pastHistoryXMLPath);
// translate lowercases only A to Z in the stored URL, and the URL passed in is lowercased to
// match.
foreach (XmlNode elritraFileNode in pastHistoryXML.DocumentElement.SelectNodes("//ELRITRAFile[translate(DownloadUrl, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz') = '" + RemoteFileUrl.ToLower() + "']"))
{
XmlNode downloadSize = elritraFileNode.SelectSingleNode("DownloadSize");
if (downloadSize != null)
{
ulong.TryParse(downloadSize.InnerText, out dwFileSize);
if (dwFileSize > 0) break;
}
}
}
else
{
if (DebugLog.IsDebug)
DebugLog.LogDebugMessage("File not found: " + pastHistoryXMLPath);
}
}
catch (Exception ex)
{
if (DebugLog.IsDebug)
DebugLog.LogDebugMessage("GetFileSizeFromHistoryFile exception: " + ex.Message);
}
if (DebugLog.IsDebug)
DebugLog.LogDebugMessage("GetFileSizeFromHistoryFile returning " + dwFileSize);
return dwFileSize;
}
public void Dispose()
{
// Disposes the downloader created in the constructor.
Downloader.Dispose();
}
}
}
