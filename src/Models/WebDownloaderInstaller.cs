/*
 * Downloads one remote file to a local path, through a BITS job or through WebClient, and can then
 * run it as an installer or open it. DownloadFileAsync reads the transfer mode from the registry.
 * It then either checks an existing local file on a worker thread or starts a thread that checks
 * disk space and the server, creates or reattaches a BITS job, and falls back to WebClient when a
 * BITS step fails. A 500 ms timer polls the BITS job or reports WebClient progress, and both paths
 * end in RaiseCompletionEvent, which sends a tracking HEAD request, times the download and raises
 * the cancel, complete or error event. InstallOrOpen checks the signature, starts the file and,
 * for installers, polls the process until it exits. Status fields, ErrorCode and the job handles
 * are read and written from the caller's thread, worker threads, timer callbacks and WebClient
 * callbacks, and only SendFTPTracking takes a lock.
 */
using System;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using HP.SupportFramework.Common.Utilities;
using System.Timers;
using Microsoft.Win32;
using SolutionsFrameworkService.ELRITRA.Utils;
using HP.SupportFramework.ServiceManager.Utilities;
using SolutionsFrameworkService.ELRITRA.Bits;

namespace SolutionsFrameworkService.ELRITRA.Models
{
    /// <summary>
    /// Implements IDisposable so the polling timer and the WebClient can be released; Dispose does
    /// not cancel a BITS job or a running installer.
    /// </summary>
    public class WebDownloaderInstaller : IDisposable
    {
        /// <summary>
        /// Declaration order matters: DownloadFileSync treats any value numerically below Cancelled
        /// as still running, so reordering members changes when that wait ends.
        /// </summary>
        public enum DownloadStatusType
        {
            Initializing,
            NoEnoughDiskSpace,
            Downloading,
            Cancelled,
            Failed,
            FileNotFound,
            Downloaded,
            AlreadyDownloaded
        }

        /// <summary>
        /// Installing is set when a process is started or found running. Installed, Exception,
        /// InvalidSignature, FileNotFound and AppClosing are the end states that the install
        /// methods leave behind.
        /// </summary>
        public enum InstallStatusType
        {
            Idle,
            Installing,
            Installed,
            FileNotFound,
            Exception,
            InvalidSignature,
            AppClosing
        }

        public delegate void CompletedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Used only by OnDownloadProgress, whose DownloadProgress carries the byte count and the
        /// whole-number percentage.
        /// </summary>
        public delegate void WebDownloadEventHandler(object sender, WebDownloaderInstaller.DownloadProgress e);


        public string CallingProcess;

        public string LaunchPoint;
        /// <summary>
        /// Used only in debug log messages in this class.
        /// </summary>
        public string FileTitle;
        public string RemoteFileUrl;
        /// <summary>
        /// Appended directly after the jobId value in every download and tracking URL, so any
        /// further query parameters it carries need their own leading separator.
        /// </summary>
        public string FtpTrackingInfo = "";
        /// <summary>
        /// Serves as the BITS and WebClient target, the existence check, the path passed to
        /// Process.Start and the key for finding an already running process.
        /// </summary>
        public string LocalfilePath;
        /// <summary>
        /// When true, InstallOrOpen waits for the started process to exit and records its exit
        /// codes; when false, the file is reported Installed as soon as it starts. Also passed to
        /// every signature check.
        /// </summary>
        public bool IsInstaller;
        /// <summary>
        /// Reset to 0 by the starter thread, then set by the first known size reported by BITS or
        /// WebClient; it is the divisor for progress percentages.
        /// </summary>
        public ulong DownloadSize;
        /// <summary>
        /// A size known before the download; CheckDiskSpace and isValidLocalFile prefer it to a
        /// HEAD request, and SetDownloadProgress overwrites it with the first reported size.
        /// </summary>
        public ulong DownloadSizeAdvisory;
        public ulong BytesTransferred;
        /// <summary>
        /// Whole seconds from DownloadStart to RaiseCompletionEvent; InstallTime below is measured
        /// the same way from InstallStart.
        /// </summary>
        public ulong DownloadTime;
        /// <summary>
        /// The default value, year 1, means no start time yet; ValidateExistingDownload sets it
        /// only then.
        /// </summary>
        public DateTime InstallStart;
        public DateTime DownloadStart;
        public ulong InstallTime;
        /// <summary>
        /// Filled from the BITS job's own error count when the job reaches a final state; it stays
        /// at its last value on the WebClient path.
        /// </summary>
        public uint BITSErrorCount;
        /// <summary>
        /// A registry value overrides this on every DownloadFileAsync, values other than 0 and 1
        /// fall back to 0, and any failing BITS step switches it to 1.
        /// </summary>
        public short TransferType;        // 0 for BITS, 1 for WebClient
        /// <summary>
        /// Cast directly to BG_JOB_PRIORITY, and a BITSPriority registry value replaces it when
        /// readable.
        /// </summary>
        public short BITSPriority;

        /// <summary>
        /// Passed to BITS in seconds, as BITS takes it, and only when greater than 0; otherwise the
        /// job keeps the BITS default. NoProgressTimeout below follows the same rule.
        /// </summary>
        public uint RetryDelay;
        public uint NoProgressTimeout;
        /// <summary>
        /// Cached result of server validation: once any HEAD request returns a positive size,
        /// CheckCertificate skips further requests.
        /// </summary>
        public bool IsServerValid;
        public bool CheckSignatureBeforeInstall = true;

        public WebDownloaderInstaller.DownloadStatusType DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Initializing;
        public WebDownloaderInstaller.InstallStatusType InstallStatus = WebDownloaderInstaller.InstallStatusType.Idle;
        /// <summary>
        /// Exit code of the installer process as text; null when no installer was waited on or its
        /// exit code could not be read. InstallOrOpen returns this value.
        /// </summary>
        public string MainExitCode;
        /// <summary>
        /// Exit code of the first child process seen while waiting for the installer; null when
        /// none was seen or its code could not be read.
        /// </summary>
        public string SubExitCode;
        public string ErrorText = string.Empty;

        /// <summary>
        /// Either the process started by InstallOrOpen or one found running from LocalfilePath;
        /// WaitForInstallerToComplete polls it.
        /// </summary>
        private Process InstallerProcess;
        private WebClient webclient;

        private int BG_SIZE_UNKNOWN = -1;
        /// <summary>
        /// Guid.Empty means no BITS job; a non-empty value makes the starter thread reattach to
        /// that job with GetJob instead of creating a new one. RaiseCompletionEvent and
        /// DownloadByWebClient clear it.
        /// </summary>
        internal Guid DownloadJobId = Guid.Empty;
        /// <summary>
        /// Static, so all instances share one BITS manager; it is created lazily and set back to
        /// null whenever an instance switches to WebClient, so the next BITS download creates it
        /// again.
        /// </summary>
        private static IBackgroundCopyManager bcm;
        private IBackgroundCopyJob downloadJob;
        private System.Timers.Timer jobTimer;
        /// <summary>
        /// Passed to every wait loop and invoked directly after the installer wait, so it must be
        /// set before WaitForInstallerToComplete runs.
        /// </summary>
        public CommonUtils.IsYieldCancelled AbortAction;
        /// <summary>
        /// The id sent as jobId in download and tracking URLs: the BITS job id, or a fresh GUID for
        /// WebClient and low-disk cases.
        /// </summary>
        private string _downloadGUID = "";
        /// <summary>
        /// Set by CancelDownload; when true, SendFTPTracking starts its request without waiting for
        /// the response.
        /// </summary>
        private bool _isAppClosing = false;

        /// <summary>
        /// "0" is set when a download starts and means no error so far; RaiseCompletionEvent
        /// reports it as 200. Other values are prefixed codes written by whichever step failed
        /// last.
        /// </summary>
        public string ErrorCode = "";
        /// <summary>
        /// Consecutive GetState failures; a successful call resets it, and more than 60 in a row
        /// end the BITS job as an error.
        /// </summary>
        int ErrorCount;

        /// <summary>
        /// Events are raised on whichever thread reaches that step: the caller, a worker thread, a
        /// timer callback or a WebClient callback. Every event but OnDownloadProgress passes null
        /// EventArgs, so handlers read this object's fields.
        /// </summary>
        public event WebDownloadEventHandler OnDownloadProgress;
        public event CompletedEventHandler OnDownloadInit;
        public event CompletedEventHandler OnDownloadStart;
        public event CompletedEventHandler OnDownloadSizeRetrieved;
        public event CompletedEventHandler OnDownloadCancel;
        public event CompletedEventHandler OnDownloadError;
        public event CompletedEventHandler OnDownloadComplete;
        public event CompletedEventHandler OnDownloadExists;
        public event CompletedEventHandler OnInstallInit;
        public event CompletedEventHandler OnInstallComplete;
        public event CompletedEventHandler OnInstallFileNotFound;
        public event CompletedEventHandler OnInstallError;

        /// <summary>
        /// Serializes the tracking requests sent by SendFTPTracking.
        /// </summary>
        private object locker = new object();


        /// <summary>
        /// WebClient completion callback. On success the file must still pass isValidLocalFile
        /// (size and signature), or the status becomes Failed. On error the status stays
        /// Downloading unless cancelled, and RaiseCompletionEvent's default branch then turns it
        /// into Failed and raises OnDownloadError.
        /// </summary>
        private void OnFileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (this.isValidLocalFile())
                {
                    DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Downloaded;
                }
                else
                {
                    DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                }
            }
            else
            {
                // Both casts yield null for non-web errors or errors without an HTTP response, and
                // ErrorCode then keeps its earlier value.
                var webException = e.Error as WebException;
                var webResponse = webException != null ? webException.Response as HttpWebResponse : null;
                if(webResponse != null)
                {
                    // Stores the numeric HTTP status, for example 404 becomes "404", which is then
                    // sent as the tracking status.
                    ErrorCode = ((int)webResponse.StatusCode).ToString();
                }
                // A cancelled transfer replaces any HTTP code, and the Cancelled status makes
                // RaiseCompletionEvent delete the partial file and raise OnDownloadCancel.
                if (e.Cancelled)
                {
                    DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Cancelled;
                    ErrorCode = "DIA_WebRespNull";
                }
                ErrorText = "OnFileDownloadComplete: " + e.Error.Message;
            }

            // Reached on every completion, successful or not, so exactly one of the cancel,
            // complete or error events follows each WebClient transfer.
            RaiseCompletionEvent();
        }

        /// <summary>
        /// Shared end of both transfer paths. It clears the BITS job handle and id so the next
        /// download creates a fresh job, and it stops the timer so no more polls run.
        /// </summary>
        private void RaiseCompletionEvent()
        {
            try
            {
                downloadJob = null;

                DownloadJobId = System.Guid.Empty;
                if (jobTimer != null)
                {
                    jobTimer.Stop();
                }
                jobTimer = null;
            }
            catch
            {
                // Do nothing here
            }
            
            // The tracking status is the ErrorCode, with "0" sent as "200"; for example, a clean
            // download started with ErrorCode "0" reports status=200.
            SendFTPTracking(ErrorCode != "0" ? ErrorCode : "200");

            DownloadTime = (ulong)(DateTime.Now - DownloadStart).TotalSeconds;
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Total time taken for " + FileTitle + " is: " + DownloadTime.ToString(), DebugLog.IndentType.None);
            // Only Downloaded keeps the file. Cancelled deletes it and raises OnDownloadCancel,
            // and every other status, including a leftover Downloading, deletes it, becomes Failed
            // and raises OnDownloadError.
            switch (DownloadStatus)
            {
                case DownloadStatusType.Cancelled:
                    AttemptToDeleteFile(GetFileInfo());
                    if (this.OnDownloadCancel != null)
                    {
                        this.OnDownloadCancel(this, null);
                    }
                    break;
                case DownloadStatusType.Downloaded:
                    if (this.OnDownloadComplete != null)
                    {
                        this.OnDownloadComplete(this, null);
                    }
                    break;
                default:
                    AttemptToDeleteFile(GetFileInfo());
                    DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                    if (this.OnDownloadError != null)
                    {
                        this.OnDownloadError(this, null);
                    }
                    break;
            }
        }

        /// <summary>
        /// Late-bound calls to the Shell.Application COM object open the zip and the destination as
        /// shell folders and copy every item of the zip into the destination. No result is checked,
        /// so an error surfaces as an exception to the caller.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        public static void Extract(string sourceZip, string destinationFolder)
        {
            Type shellAppType = Type.GetTypeFromProgID("Shell.Application");
            object shell = Activator.CreateInstance(shellAppType);
            object sourceFolder = shellAppType.InvokeMember("NameSpace",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { sourceZip });

            object destinationFolders = shellAppType.InvokeMember("NameSpace",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { destinationFolder });

            object source = sourceFolder.GetType().InvokeMember("Items",
            System.Reflection.BindingFlags.InvokeMethod, null, sourceFolder, null);

            //Copy File to destination
            destinationFolders.GetType().InvokeMember("CopyHere",
            System.Reflection.BindingFlags.InvokeMethod, null, destinationFolders, new object[] { source, 4 });

        }


        static readonly string[] SizeSuffixes = { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        /// <summary>
        /// Picks the unit from the base-1024 logarithm and divides by 2 to the power 10 times that
        /// exponent. For example, 1,572,864 gives a logarithm of about 2.06, so the exponent is 2,
        /// the value is 1.5 and the text is "1.5 MB". Right-to-left layouts put the unit first. An
        /// input the table cannot index ends in the catch and returns an empty string.
        /// </summary>
        public static string SizeSuffix(ulong value)
        {
            try
            {
                int mag = (int)Math.Log(value, 1024);
                decimal adjustedSize = (decimal)value / (1L << (mag * 10));

                return string.Format(Localization.Instance.IsRTL() ? "{1} {0:n1}" : "{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);
            }
            catch { return ""; }
        }

        public class DownloadProgress : EventArgs
        {
            public ulong BytesReceived;
            public int ProgressPercentage;

            public DownloadProgress(ulong received, int percentage)
            {
                this.BytesReceived = received;
                this.ProgressPercentage = percentage;
            }
        }
        /// <summary>
        /// Runs only while Downloading, so nothing is recorded after a cancel. It passes false so
        /// only the size and byte count are stored; the 500 ms timer raises the progress event from
        /// those values.
        /// </summary>
        private void OnFileDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DownloadStatus == WebDownloaderInstaller.DownloadStatusType.Downloading)
            {
                try
                {
                    this.SetDownloadProgress((ulong)e.TotalBytesToReceive, (ulong)e.BytesReceived, false);
                }
                catch
                {
                    // Do nothing here
                }
            }
        }

        /// <summary>
        /// Records the total and transferred bytes and, when asked, raises OnDownloadProgress. A
        /// size of 0 skips everything, including the byte count.
        /// </summary>
        private void SetDownloadProgress(ulong size, ulong transferred, bool updateProgress)
        {
            try
            {
                if (size > 0)
                {
                    // BG_SIZE_UNKNOWN is -1, so the cast makes it 0xFFFFFFFFFFFFFFFF, the total that BITS
                    // gives when it is unknown and that WebClient's -1 becomes when cast. A reported
                    // total of that value is not taken as the size. Only the first known size is stored and
                    // raises OnDownloadSizeRetrieved.
                    if (DownloadSize == 0 && size != (ulong)BG_SIZE_UNKNOWN)
                    {
                        this.DownloadSize = size;
                        this.DownloadSizeAdvisory = size;
                        if (this.OnDownloadSizeRetrieved != null)
                        {
                            this.OnDownloadSizeRetrieved(this, null);
                        }
                    }

                    this.BytesTransferred = transferred;

                    if (updateProgress && transferred > 0)
                    {
                        int progress = 0;

                        // Multiplies before dividing so integer division keeps the percentage. For
                        // example, 50,000 of 200,000 bytes gives 5,000,000 / 200,000 = 25. If
                        // DownloadSize is still 0 the division throws, and the catch only logs it.
                        progress = (int)((this.BytesTransferred * 100) / this.DownloadSize);
                        if (this.OnDownloadProgress != null)
                        {
                            this.OnDownloadProgress(this, new DownloadProgress(this.BytesTransferred, progress));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetDownloadProgress(size=" + size.ToString() + ", trans=" + transferred.ToString() + ", updateProgress=" + updateProgress.ToString() + "): " + ex.Message + ex.StackTrace);
            }
        }


        /// <summary>
        /// Marks the download Cancelled first, so progress callbacks and the timer's transferring
        /// branch stop updating. A BITS job is cancelled and its CANCELLED state, seen by the next
        /// timer poll, finishes the download; if Cancel throws, completion is raised at once. A
        /// WebClient transfer finishes through OnFileDownloadComplete.
        /// </summary>
        public void CancelDownload(bool isAPPClosing = false)
        {
            this._isAppClosing = isAPPClosing;
            this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Cancelled;
            if (downloadJob != null)
            {
                try
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Canceling BITS job");
                    downloadJob.Cancel();
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception canceling BITS job: " + ex.Message);
                    RaiseCompletionEvent();
                }
            }
            if (webclient != null)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Canceling webclient job");
                ErrorCode = "DIA_Cancelled";
                webclient.CancelAsync();
            }
            if (this.jobTimer != null)
            {
                // Shortens the poll interval to 5 ms so the timer sees the cancelled job almost
                // immediately instead of up to 500 ms later.
                this.jobTimer.Interval = 5;
            }
        }

        /// <summary>
        /// Entry point for a download; it returns at once and the result arrives through the
        /// events.
        /// </summary>
        public void DownloadFileAsync()
        {            
            ErrorText = string.Empty;
            this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Initializing;
            try
            {
                // CreateSubKey opens the per-user settings key, creating it if absent. The current
                // TransferType is the default, so a missing value keeps it, and a non-numeric
                // value throws into the empty catch and also keeps it.
                using (RegistryKey settingsKey = Registry.Users.CreateSubKey(CommonUtils.UserSettingsKeyPath))
                    this.TransferType = Convert.ToInt16(settingsKey.GetValue("TransferType", this.TransferType.ToString()));
                if (this.TransferType != 0 && this.TransferType != 1)
                    this.TransferType = 0;
            }
            catch { }
            if (this.OnDownloadInit != null)
            {
                this.OnDownloadInit(this, null);
            }

            // An existing file is checked on its own thread because the check may send a HEAD
            // request, wait for the file to become writable and delete it; that thread starts a
            // download if the file is not valid.
            if (File.Exists(this.LocalfilePath))
            {
                new Thread(new ThreadStart(this.ValidateExistingDownload)).Start();
                return;
            }
            this.InitializeAndStartDownloadAsync();
        }

        /// <summary>
        /// Blocks the calling thread, polling every 100 ms until the status reaches Cancelled or a
        /// later value, or until YieldedDelay returns false; events are still raised on the other
        /// threads.
        /// </summary>
        public void DownloadFileSync()
        {
            DownloadFileAsync();
            while ((int)DownloadStatus < (int)WebDownloaderInstaller.DownloadStatusType.Cancelled)
            {
                if (!CommonUtils.YieldedDelay(100, AbortAction))
                    break;
            }
        }


        /// <summary>
        /// A process already running from LocalfilePath counts as a finished download without any
        /// size or signature check, because the || skips isValidLocalFile. A valid file is reported
        /// AlreadyDownloaded, and a running process is then treated as an install in progress.
        /// </summary>
        private void ValidateExistingDownload()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("ValidateExistingDownload: checking if local file is valid");

            this.InstallerProcess = ProcessAPI.GetProcessByFileName(LocalfilePath);

            if(this.InstallerProcess != null || this.isValidLocalFile())
            {
                // If we got here, the local file name appears to be a valid downloaded file
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("local file is valid, signaling already downloaded");
                this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.AlreadyDownloaded;
                // Records the known size as fully transferred without raising a progress event;
                // with DownloadSize 0 nothing is recorded.
                this.SetDownloadProgress(this.DownloadSize, this.DownloadSize, false);
                if (this.OnDownloadExists != null)
                {
                    this.OnDownloadExists(this, null);
                }
                if (this.InstallerProcess != null)
                {
                    this.InstallStatus = WebDownloaderInstaller.InstallStatusType.Installing;
                    if (this.InstallStart.Year == 1) this.InstallStart = DateTime.Now;
                    if (this.OnInstallInit != null)
                    {
                        this.OnInstallInit(this, null);
                    }
                    // Either reports the install complete, if the process has exited since it was
                    // found, or waits for it on another thread.
                    CheckInstallerProcessAndAsyncWait();
                }
            }
            else
            {
                // Not valid local file, attempt to download
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("local file is not valid, starting download async");
                // isValidLocalFile has already tried to delete an invalid file, so BITS or
                // WebClient writes a fresh copy.
                this.InitializeAndStartDownloadAsync();
            }
        }

        /// <summary>
        /// Creates the shared BITS manager once and switches this instance to WebClient if that
        /// fails, then moves the rest of the start-up onto a new thread so the caller is not
        /// blocked by network checks.
        /// </summary>
        private void InitializeAndStartDownloadAsync()
        {

            try
            {
                if (bcm == null)
                {
                    bcm = new BackgroundCopyManager() as IBackgroundCopyManager;
                }
            }
            catch (Exception bcmInstEx)
            {
                bcm = null;                                 // In case of an exception, a NULL object can result
                TransferType = 1;                           // If unable to instantiate BITS object, switch to WebClient
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("BackgroundCopyManager instantiation exception: " + bcmInstEx.Message);
            }

            new Thread(new ThreadStart(this.DownloadFileStarterThread)).Start();
        }


        /// <summary>
        /// Runs the start-up steps in order: disk space, server validation, BITS job creation or
        /// reattachment and configuration, WebClient fallback, then the polling timer. Each failed
        /// BITS step sets TransferType to 1, and the single DownloadByWebClient call below then
        /// takes over.
        /// </summary>
        private void DownloadFileStarterThread()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("In DownloadFileStarterThread");

            ulong size;
            // With too little space the download never starts: the status is NoEnoughDiskSpace,
            // ErrorCode is DIA_LowDisk, and subscribers of OnDownloadComplete must check
            // DownloadStatus to tell this from success.
            if (!CheckDiskSpace(out size))
            {
                _downloadGUID = Guid.NewGuid().ToString();
                ErrorCode = "DIA_LowDisk";
                DownloadStatus = WebDownloaderInstaller.DownloadStatusType.NoEnoughDiskSpace;
                this.OnDownloadComplete(this, null);
                return;
            }
            ErrorCode = "0";
            this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Downloading;
            // Cleared so that the first size reported by this transfer is taken as the total.
            this.DownloadSize = 0;
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Initiating server validation");
            // Succeeds when a HEAD request over https returns a positive size, or when an earlier
            // one already did.
            if (CheckCertificate(RemoteFileUrl))
            {
                if (TransferType == 0)
                {
                    // A job id kept from an earlier attempt is reattached with GetJob, so that
                    // transfer continues instead of starting over.
                    if (DownloadJobId == System.Guid.Empty)
                    {
                        DownloadStart = DateTime.Now;
                        try
                        {
                            // CreateJob fills both DownloadJobId and downloadJob through out
                            // parameters; the string is the job's display name in BITS.
                            bcm.CreateJob("Application Update", BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out DownloadJobId, out downloadJob);
                        }
                        catch (Exception bcmExp)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("BackgroundCopyManager CreateJob exception: " + bcmExp.Message);
                        }

                        if (downloadJob == null)
                        {
                            // In case of an exception, a NULL object can result
                            TransferType = 1;                           // If unable to instantiate BITS object, switch to WebClient
                        }
                        else
                        {
                            try
                            {
                                _downloadGUID = DownloadJobId.ToString();
                                // The URL is RemoteFileUrl, then "?jobId=" with the job id, then
                                // FtpTrackingInfo; the same id is sent again in the tracking
                                // request at completion.
                                string fileUrl = RemoteFileUrl + "?jobId=" + _downloadGUID + FtpTrackingInfo;
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("BITS Download URL = " + fileUrl);
                                downloadJob.AddFile(fileUrl, LocalfilePath);
                            }
                            catch (Exception bcmExp)
                            {
                                if(DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("BackgroundCopyManager AddFile exception: " + bcmExp.Message);
                                TransferType = 1;
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            Guid jobId = DownloadJobId;
                            bcm.GetJob(ref jobId, out downloadJob);
                        }
                        catch (Exception bcmExp)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("BackgroundCopyManager GetJob exception: " + bcmExp.Message);
                            TransferType = 1;
                        }
                    }

                    // Applies the priority, the optional retry delay and the optional no-progress
                    // timeout, then Resume starts the transfer; any failure here also switches to
                    // WebClient.
                    if (downloadJob != null)
                    {
                        try
                        {
                            BG_JOB_PRIORITY priority = (BG_JOB_PRIORITY)this.BITSPriority;
                            try
                            {
                                // A BITSPriority value in the per-user settings key overrides the
                                // configured priority; unreadable or missing values leave it
                                // unchanged.
                                using (RegistryKey settingsKey = Registry.Users.CreateSubKey(CommonUtils.UserSettingsKeyPath))
                                    priority = (BG_JOB_PRIORITY)Convert.ToInt16(settingsKey.GetValue("BITSPriority", Convert.ToInt16(priority).ToString()));
                            }
                            catch { }
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Using BG_JOB_PRIORITY = " + priority.ToString());
                            downloadJob.SetPriority(priority);
                            if (this.RetryDelay > 0)
                            {
                                downloadJob.SetMinimumRetryDelay(this.RetryDelay);
                            }
                            if (this.NoProgressTimeout > 0)
                            {
                                downloadJob.SetNoProgressTimeout(this.NoProgressTimeout);
                            }
                            downloadJob.Resume();
                        }
                        catch (Exception bcmExp)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception resuming download job: " + bcmExp.Message);
                            TransferType = 1;
                        }
                    }
                }
                // Called on every path where validation passed; it does nothing unless
                // TransferType is 1, so it is the one fallback point for every BITS failure above.
                DownloadByWebClient();
            }
            else
            {
                // Failed server validation is reported through OnDownloadComplete with status
                // Failed, without a tracking request and without starting the timer.
                this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Raising OnDownloadComplete event for failure of server validation");
                this.OnDownloadComplete(this, null);
                return;
            }

            // Started for both transfer types: for BITS each tick polls the job state, and for
            // WebClient it raises progress events from the counts the WebClient callback stores.
            jobTimer = new System.Timers.Timer(500);
            jobTimer.Elapsed += new System.Timers.ElapsedEventHandler(jobTimer_Elapsed);
            jobTimer.Start();
            if (OnDownloadStart != null)
            {
                OnDownloadStart(this, null);
            }
        }


        /// <summary>
        /// Timer callback every 500 ms. For BITS it reads the job state, handles the final states
        /// TRANSFERRED, ERROR and CANCELLED, and updates progress while transferring; other states
        /// such as queued or connecting leave the poll waiting. Any exception only sets ErrorText,
        /// so the next tick tries again.
        /// </summary>
        void jobTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (TransferType == 0)
                {
                    // If GetState throws, the state stays QUEUED, which the switch ignores, so the
                    // poll simply retries; after more than 60 failures in a row, about 30 seconds
                    // at 500 ms, the state is forced to ERROR with code DIA_Job.
                    BG_JOB_STATE downloadState = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                    _BG_JOB_PROGRESS progress = new _BG_JOB_PROGRESS();

                    try
                    {
                        downloadJob.GetState(out downloadState);
                        ErrorCount = 0;
                    }
                    catch (Exception bcmExp)
                    {
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in OnTimerCheck for GetState: " + bcmExp.Message + bcmExp.StackTrace + " ErrorCount= " + ErrorCount.ToString());

                        ErrorCount++;   
                        if(ErrorCount > 60)
                        {
                            downloadState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                            ErrorCode = "DIA_Job";
                        }
                    }

                    switch (downloadState)
                    {
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:

                            try
                            {
                                SetDownloadProgress(progress.BytesTotal, progress.BytesTotal, true);

                                // In BITS, the downloaded file becomes available at LocalfilePath
                                // only after Complete; the signature check below therefore runs on
                                // the committed file.
                                downloadJob.Complete();
                                this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Downloaded;

                                // An unsigned file is deleted here and reported as Failed with
                                // DIA_SIG, so RaiseCompletionEvent raises OnDownloadError.
                                if (!CommonUtils.IsFileSigned(LocalfilePath, IsInstaller))
                                {
                                    ErrorCode = "DIA_SIG";
                                    DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                                    AttemptToDeleteFile(GetFileInfo());
                                }

                            }
                            catch (Exception bcmExp)
                            {
                                this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Exception completing download job: " + bcmExp.Message);
                            }
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_ERROR:

                            try
                            {
                                // Reads the BITS error into ErrorCode unless the status is already
                                // Failed; then the job is cancelled so BITS does not keep it.
                                GetErrorCode();
                            }
                            catch(Exception bcmExp)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Exception in GetErrorCode: " + bcmExp.Message);
                            }

                            try
                            {
                                downloadJob.Cancel();
                            }
                            catch { }
                            this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                            break;

                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                            // Progress is read only while Downloading, so after CancelDownload the
                            // final state is awaited without further progress events.
                            if (this.DownloadStatus == DownloadStatusType.Downloading)
                            {
                                downloadJob.GetProgress(out progress);
                                SetDownloadProgress(progress.BytesTotal, progress.BytesTransferred, true);
                            }
                            break;

                        case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                            ErrorCode = "DIA_Cancelled";
                            this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Cancelled;
                            break;
                    }

                    // Any final state ends the job: its error count is read and logged, then the
                    // download either completes or falls back to WebClient.
                    if (downloadState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || downloadState == BG_JOB_STATE.BG_JOB_STATE_ERROR || downloadState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    {
                        try
                        {
                            downloadJob.GetErrorCount(out BITSErrorCount);
                        }
                        catch (Exception bcmExp)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception calling GetErrorCount: " + bcmExp.Message);
                        }
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("download job finished, downloadState=" + downloadState.ToString() + "; BITSErrorCount=" + BITSErrorCount.ToString());
                        // Only while ErrorCode still holds DIA_Job, meaning GetErrorCode did not
                        // replace it, does the download restart on WebClient. The timer keeps
                        // running and then takes the WebClient branch.
                        if (ErrorCode == "DIA_Job")
                        {
                            ErrorCode = "";
                            TransferType = 1;
                            DownloadByWebClient();

                        }
                        else
                        {
                            RaiseCompletionEvent();
                        }
                    }
                }
                else
                {
                    // WebClient branch: raises a progress event from the values stored by
                    // OnFileDownloadProgressChanged, once both are known.
                    if (this.DownloadSize > 0 && this.BytesTransferred > 0)
                    {
                        SetDownloadProgress(this.DownloadSize, this.BytesTransferred, true);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorText = "Exception in OnTimerCheck: " + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(ErrorText);

            }
        }

        /// <summary>
        /// Formats the BITS error code as lowercase hex after "BIT_". For example, the Int32
        /// -2147467259 prints as its two's complement, giving "BIT_80004005". Skipped when the
        /// status is already Failed, so an earlier code such as DIA_SIG is kept.
        /// </summary>
        private void GetErrorCode()
        {
            if (DownloadStatus != WebDownloaderInstaller.DownloadStatusType.Failed)
            {
                IBackgroundCopyError bcError;
                downloadJob.GetError(out bcError);
                BG_ERROR_CONTEXT bcErrCnxt;
                Int32 errorCode;
                bcError.GetError(out bcErrCnxt, out errorCode);
                ErrorCode = "BIT_" + errorCode.ToString("x");
            }
        }



        // A cancel in this method will cause the download to error out
        // When that happens, we will resume the download on WebClient
        private void DownloadByWebClient()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("TransferType = " + TransferType.ToString());

            // Acts only in WebClient mode. It clears every BITS handle, including the shared
            // manager, so later timer ticks take the WebClient branch and the next BITS download
            // builds a fresh manager.
            if (TransferType == 1)
            {
                try
                {
                    this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Downloading;
                    DownloadStart = DateTime.Now;
                    downloadJob = null;
                    DownloadJobId = System.Guid.Empty;
                    bcm = null;

                    // A new GUID stands in for the job id in the URL, so the tracking request can
                    // match this transfer.
                    _downloadGUID = System.Guid.NewGuid().ToString();
                    string fileUrl = RemoteFileUrl + "?jobId=" + _downloadGUID + FtpTrackingInfo;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Webclient Download URL = " + fileUrl);

                    Uri uri = new Uri(fileUrl);
                    // Handlers are attached before the transfer starts, and DownloadFileAsync
                    // returns at once; progress and completion arrive through those handlers.
                    this.webclient = new WebClient();
                    webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnFileDownloadProgressChanged);
                    webclient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnFileDownloadComplete);
                    webclient.DownloadFileAsync(uri, LocalfilePath);
                }
                catch(WebException wex)
                {
                    var webResponse = (HttpWebResponse)wex.Response;
                    ErrorCode = webResponse.StatusCode.ToString();
                }
                catch (Exception ex)
                {
                    // A failure to start the transfer is reported through OnDownloadComplete with
                    // status Failed, not through OnDownloadError.
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception initiating download: " + ex.Message);
                    this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                    this.OnDownloadComplete(this, null);
                }
            }
        }

        /// <summary>
        /// Starts the downloaded file after an optional signature check. For installers it waits on
        /// the calling thread until the process exits, so the call blocks and the return value is
        /// the installer's exit code. Other files are reported Installed as soon as they start, and
        /// null is returned.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        public string InstallOrOpen()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Install() entered for: " + FileTitle, DebugLog.IndentType.Increase);

            MainExitCode = null;
            SubExitCode = null;
            ErrorText = string.Empty;
            // A missing file sets both statuses to FileNotFound and raises only
            // OnInstallFileNotFound.
            if (File.Exists(LocalfilePath))
            {
                bool goodToGo = false;
                if (this.CheckSignatureBeforeInstall)
                {
                    if (CommonUtils.IsFileSigned(LocalfilePath, IsInstaller))
                    {
                        goodToGo = true;
                    }
                    else
                    {
                        // A file that fails the signature check is deleted before OnInstallError
                        // is raised, so a later install needs a new download.
                        AttemptToDeleteFile(GetFileInfo());
                        this.InstallStatus = WebDownloaderInstaller.InstallStatusType.InvalidSignature;
                        if (this.OnInstallError != null)
                        {
                            this.OnInstallError(this, null);
                        }
                    }
                }
                else
                {
                    goodToGo = true;
                }
                if (goodToGo)
                {
                    try
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("downloaded file exists, starting to launch");
                        this.InstallStatus = WebDownloaderInstaller.InstallStatusType.Installing;
                        this.InstallStart = DateTime.Now;

                        InstallerProcess = Process.Start(LocalfilePath);

                        if (this.IsInstaller)
                        {
                            if (this.OnInstallInit != null)
                            {
                                this.OnInstallInit(this, null);
                            }
                            WaitForInstallerToComplete();
                        }
                        else
                        {
                            this.InstallStatus = WebDownloaderInstaller.InstallStatusType.Installed;
                            // InstallTime here covers only the time to start the file, since
                            // nothing waits for it.
                            this.InstallTime = (ulong)(DateTime.Now - this.InstallStart).TotalSeconds;
                            if (this.OnInstallComplete != null)
                            {
                                this.OnInstallComplete(this, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorText = "Exception invoking downloaded exe: " + ex.Message;
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(ErrorText);
                        // Exceptions from Process.Start and from the event handlers called above
                        // all land here and are reported as InstallStatusType.Exception.
                        this.InstallTime = (ulong)(DateTime.Now - this.InstallStart).TotalSeconds;
                        this.InstallStatus = WebDownloaderInstaller.InstallStatusType.Exception;
                        if (this.OnInstallError != null)
                        {
                            this.OnInstallError(this, null);
                        }
                    }
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("downloaded file not found locally");
                this.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.FileNotFound;
                this.InstallStatus = WebDownloaderInstaller.InstallStatusType.FileNotFound;
                if (this.OnInstallFileNotFound != null)
                {
                    this.OnInstallFileNotFound(this, null);
                }
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Install() exiting for '" + FileTitle + "' returning " + (MainExitCode == null ? "null" : MainExitCode), DebugLog.IndentType.Decrease);
            return MainExitCode;
        }

        /// <summary>
        /// Finds a process running from LocalfilePath. If none is running, the install is reported
        /// complete at once; otherwise a new thread waits for it so the caller is not blocked.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        public void CheckInstallerProcessAndAsyncWait()
        {
            this.InstallerProcess = ProcessAPI.GetProcessByFileName(LocalfilePath);
            if(InstallerProcess == null)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Installer process is not running, raising complete event");
                InstallStatus = WebDownloaderInstaller.InstallStatusType.Installed;
                this.InstallTime = (ulong)(DateTime.Now - this.InstallStart).TotalSeconds;
                if (this.OnInstallComplete != null)
                {
                    this.OnInstallComplete(this, null);
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Installer process is running, spawning thread to wait");
                new Thread(new ThreadStart(this.WaitForInstallerToComplete)).Start();
            }
        }


        /// <summary>
        /// Polls the installer every 500 ms until it exits or YieldedDelay returns false. While
        /// polling it notes the first child process and reads its exit code once. It then records
        /// either AppClosing or the installer's exit code, and OnInstallComplete is raised in both
        /// cases, so handlers must check InstallStatus.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        private void WaitForInstallerToComplete()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("WaitForInstallerToComplete begin", DebugLog.IndentType.Increase);

            try
            {
                Process firstChildProc = null;
                bool firstChildProcessExited = false;
                while (!InstallerProcess.HasExited)
                {
                    // Children are looked up only until one is found; later children are never
                    // examined.
                    if (firstChildProc == null)
                    {
                        var childProcs = ProcessAPI.GetChildren(InstallerProcess);
                        if (childProcs.Count == 0)
                        {
                            childProcs = null;
                        }
                        else
                        {
                            firstChildProc = childProcs[0];
                        }
                    }
                    // The flag makes sure the first child's exit code is read and logged only
                    // once.
                    if (firstChildProc != null && firstChildProc.HasExited && !firstChildProcessExited)
                    {
                        firstChildProcessExited = true;
                        try
                        {
                            this.SubExitCode = firstChildProc.ExitCode.ToString();
                        }
                        catch (Exception ex)
                        {
                            this.ErrorText = "Exception getting exit code of first child: " + ex.Message;
                            if(DebugLog.IsDebug)
                                DebugLog.LogDebugMessage(this.ErrorText);
                        }
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("SubExitCode=" + this.SubExitCode);
                    }
                    if (!CommonUtils.YieldedDelay(500, AbortAction))
                        break;
                }
                // If the abort check reports true, the exit code is not read and the install is
                // marked AppClosing, which also leaves InstallTime unchanged.
                if(AbortAction.Invoke())
                {
                    this.InstallStatus = InstallStatusType.AppClosing;
                }
                else
                {
                    try
                    {
                        this.MainExitCode = InstallerProcess.ExitCode.ToString();
                    }
                    catch (Exception ex)
                    {
                        this.ErrorText = "Exception getting exit code of first child: " + ex.Message;
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(this.ErrorText);
                    }
                    this.InstallStatus = WebDownloaderInstaller.InstallStatusType.Installed;
                }
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("InstallerProcessId=" + InstallerProcess.Id.ToString() + "; MainExitCode= " + (this.MainExitCode == null ? "null" : this.MainExitCode) + (firstChildProc == null ? string.Empty : "; firstChildProc=" + firstChildProc.Id.ToString() + "; SubExitCode=" + (this.SubExitCode == null ? "null" : this.SubExitCode)));
                if (this.InstallStatus == WebDownloaderInstaller.InstallStatusType.Installed)
                {
                    this.InstallTime = (ulong)(DateTime.Now - this.InstallStart).TotalSeconds;
                }
                if (this.OnInstallComplete != null)
                {
                    this.OnInstallComplete(this, null);
                }
            }
            catch (Exception ex)
            {
                ErrorText = "Exception in WaitForInstallerToComplete: " + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(ErrorText);
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("WaitForInstallerToComplete end", DebugLog.IndentType.Decrease);
        }

        /// <summary>
        /// Waits for the file to be writable, trying up to 301 times 100 ms apart (about 30
        /// seconds), then tries up to 301 times to build a FileInfo. It returns null only if every
        /// attempt fails or YieldedDelay ends the wait first.
        /// </summary>
        private FileInfo GetFileInfo()
        {
            int retries = 0;
            while(!isFileWriteable(LocalfilePath))
            {
                if (!CommonUtils.YieldedDelay(100, AbortAction))
                    break;
                retries++;
                if (retries > 300)
                    break;
            }
            // It can still throw "File in Use" exception, so we retry several times
            retries = 0;
            FileInfo fi = null;
            do
            {
                try
                {
                    fi = new FileInfo(LocalfilePath);
                    break;
                }
                catch { }
                if (!CommonUtils.YieldedDelay(100, AbortAction))
                    break;
                retries++;
            } while (retries <= 300);
            return fi;
        }


        /// <summary>
        /// Opening a StreamWriter in append mode fails while another process holds the file. A
        /// missing file is created empty by this check.
        /// </summary>
        private bool isFileWriteable(string filePath)
        {
            try
            {
                StreamWriter wr = new StreamWriter(filePath, true);
                wr.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// A file is valid when it exists, its length equals the known or server-reported size, and
        /// it is signed; if no size can be found, it is accepted without any check. For example, an
        /// expected 10,485,760 bytes against a 5,000,000-byte file fails, and the file is deleted.
        /// </summary>
        private bool isValidLocalFile()
        {
            bool isValidFile = false;

            if (File.Exists(LocalfilePath))
            {
                FileInfo fi = null;
                // First we see if we can get a server file size
                ulong size = DownloadSizeAdvisory;
                // The advisory size avoids a HEAD request; GetFileSizeFromServer returns 0 on any
                // failure.
                if (size == 0)
                {
                    size = GetFileSizeFromServer(RemoteFileUrl);
                }

                if (size == 0)
                {
                    // Cannot get server file size, so we assume the local file is valid
                    isValidFile = true;
                }
                else
                {
                    // We got a valid server size, so we now validate that local file size matches

                    // SSM has crashed macros and issue guide where file has 'file in use' error. In such cases, FileInfo() throws an exception and left the 
                    // file there, creating inconsistent state, and stuck before SSM is deleted. Changed code to remove the file in catch block
                    try
                    {
                        fi = GetFileInfo();
                        // On a size match, the size is recorded and OnDownloadSizeRetrieved is
                        // raised even if the signature check below then rejects the file.
                        if (size == (ulong)fi.Length)
                        {
                            this.DownloadSize = size;
                            if(OnDownloadSizeRetrieved != null)
                            {
                                OnDownloadSizeRetrieved(this, null);
                            }
                            isValidFile = true;
                        }
                        //check file signature
                        if (!CommonUtils.IsFileSigned(LocalfilePath, IsInstaller))
                        {
                            isValidFile = false;
                            ErrorCode = "DIA_SIG";
                        }
                    }
                    catch(Exception ex)
                    {
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("isValidFile exception getting local file size: " + ex.Message);
                    }
                }
                // Deletion needs the FileInfo obtained above, so a file whose FileInfo could not
                // be got is left in place.
                if (!isValidFile && fi != null)
                {
                    AttemptToDeleteFile(fi);
                }
            }

            return isValidFile;
        }


        /// <summary>
        /// The id last used in a download URL, so callers can match tracking records to this
        /// download.
        /// </summary>
        public string DownloadGUID
        {
            get { return _downloadGUID; }
        }

        /// <summary>
        /// Tries up to 30 times, 100 ms apart, to delete the file, clearing attributes first so a
        /// read-only flag does not block the delete. After a successful delete it waits until the
        /// file no longer exists, limited only by YieldedDelay.
        /// </summary>
        private void AttemptToDeleteFile(FileInfo fileInfoObj)
        {
            // SSM has crashed macros and issue guide where file has 'file in use' error. In such cases, FileInfo() throws an exception and left the 
            // file there, creating inconsistent state, and stuck before SSM is deleted. Changed code to remove the file in catch block
            int retries = 0;
            do
            {
                try
                {
                    fileInfoObj.Attributes = FileAttributes.Normal;
                    fileInfoObj.Delete();
                    while (File.Exists(LocalfilePath))
                    {
                        if (!CommonUtils.YieldedDelay(100, AbortAction))
                            break;
                    }
                    break;
                }
                catch
                {
                    // Do nothing here
                }
                if (!CommonUtils.YieldedDelay(100, AbortAction))
                    break;
                retries++;
            } while (retries < 30);
        }


        /// <summary>
        /// Takes the size from the advisory value, else from the size already known, else from a
        /// HEAD request, and returns it through size. CommonUtils.HasMoreDiskSpace gives the
        /// answer, and a size of 0 from a failed request is passed on unchanged.
        /// </summary>
        public bool CheckDiskSpace(out ulong size)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("CheckDiskSpace");
            size = 0;

            if (this.DownloadSizeAdvisory != 0)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Using file size from history");
                size = this.DownloadSizeAdvisory;
            }
            else if (this.DownloadSize != 0)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Using already established download size");
                size = this.DownloadSize;
            }
            else
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Obtaining file size from server");
                size = GetFileSizeFromServer(RemoteFileUrl);
            }

            return CommonUtils.HasMoreDiskSpace(size);
        }



        /// <summary>
        /// Validates the server by requesting the file size: a positive size marks it valid for the
        /// rest of this object's life. Certificate checks happen within the HEAD request's
        /// validation scope.
        /// </summary>
        private bool CheckCertificate(string RemoteFileUrl)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("CheckCertificate: Begin - IsServerValid=" + IsServerValid.ToString(), DebugLog.IndentType.Increase);

            if (!this.IsServerValid)
            {
                if (GetFileSizeFromServer(RemoteFileUrl) > 0)
                {
                    this.IsServerValid = true;
                }
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("CheckCertificate: Returning IsServerValid=" + IsServerValid.ToString(), DebugLog.IndentType.Decrease);
            return IsServerValid;
        }

        /// <summary>
        /// Returns 0 without a connection (DIA_NoInet) or on an exception (DIA_GFS_Ex2); a positive
        /// size also marks the server valid.
        /// </summary>
        private ulong GetFileSizeFromServer(string RemoteFileUrl)
        {
            ulong size = 0;
            if (CommonUtils.IsInternetConnected())
            {
                try
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Calling GetFileSizeFromHEADRequest");
                    size = GetFileSizeFromHEADRequest(RemoteFileUrl);
                    if (size > 0)
                    {
                        this.IsServerValid = true;
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception: " + ex.Message);
                    ErrorCode = "DIA_GFS_Ex2";
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("No Internet detected");
                ErrorCode = "DIA_NoInet";
            }

            return size;
        }


        /// <summary>
        /// Sends a HEAD request with the default proxy and credentials, and only for https URLs;
        /// any other scheme sets DIA_Prot and returns 0. The response's ContentLength becomes the
        /// size.
        /// </summary>
        private ulong GetFileSizeFromHEADRequest(string RemoteFileUrl)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Enter GetFileSizeFromHEADRequest");

            ulong size = 0;
            if (RemoteFileUrl.ToLower().StartsWith("https"))
            {
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(RemoteFileUrl);
                webRequest.Proxy = WebRequest.DefaultWebProxy;
                webRequest.Method = "HEAD";
                webRequest.Credentials = CredentialCache.DefaultCredentials;
                ServerCertificateValidationScope scope = new ServerCertificateValidationScope(webRequest);
                using (scope)
                {
                    try
                    {
                        var webResponse = (HttpWebResponse)webRequest.GetResponse();
                        size = (ulong)webResponse.ContentLength;
                        webResponse.Close();
                    }
                    catch (WebException webExp)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("WebException - Status code: " + (int)webExp.Status);
                        // Records the numeric WebExceptionStatus, for example a status whose value
                        // is 7 gives "WEX_7".
                        this.ErrorCode = "WEX_" + (int)webExp.Status;
                    }
                    catch (Exception exp)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(exp.Message);
                        ErrorCode = "DIA_GFS_Ex1";
                    }
                    // Runs after the catch blocks, so any error type recorded by the validation
                    // scope replaces the code they set, using the prefix that matches that error
                    // type.
                    switch (scope.ErrorType)
                    {
                        case 1:
                            this.ErrorCode = "XCF_" + scope.X509ChainStatusFlagsError;
                            break;
                        case 2:
                            this.ErrorCode = "POL_" + scope.PolicyError;
                            break;
                        case 3:
                            this.ErrorCode = "DIA_Subj";
                            break;
                        case 4:
                            this.ErrorCode = "DIA_CEx";
                            break;
                        default:
                            break;
                    }
                }
                scope = null;
            }
            else
            {
                ErrorCode = "DIA_Prot";
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("ErrorCode = " + ErrorCode);
            }

            return size;
        }


        /// <summary>
        /// Reports the outcome with a HEAD request to the download URL plus "&amp;status=" and the
        /// code, for example RemoteFileUrl?jobId=&lt;id&gt;&amp;status=200 followed by
        /// FtpTrackingInfo. Normally it waits for and closes the response; while the app is closing
        /// it only starts the request, so closing is not delayed.
        /// </summary>
        private void SendFTPTracking(string errorCode)
        {
            lock(locker)
            {
                if (CommonUtils.IsInternetConnected())
                {
                    try
                    {
                        string fileUrl = RemoteFileUrl + "?jobId=" + this._downloadGUID + "&status=" + errorCode + FtpTrackingInfo;
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fileUrl);
                        request.Proxy = WebRequest.DefaultWebProxy;
                        request.Method = "HEAD";
                        request.Credentials = CredentialCache.DefaultCredentials;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("SendFTPTracking for error = " + fileUrl);
                        if (!_isAppClosing)
                            request.GetResponse().Close();
                        else
                            request.BeginGetResponse(null, null);
                    }
                    catch (WebException webExp)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("SendFTPTracking Exception = " + webExp.Message);
                    }
                }
            }            
        }

        /// <summary>
        /// Releases the timer and the WebClient; a BITS job keeps running in BITS until it is
        /// cancelled or completed elsewhere.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources
            Dispose(true);
            // Suppress finalization
            GC.SuppressFinalize(this);     
        } 

        /// <summary>
        /// Both resources are released whatever the value of disposing, and the fields are set to
        /// null so a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (jobTimer != null)
            {
                jobTimer.Dispose();
                jobTimer = null;
            }

            if(webclient != null)
            {
                webclient.Dispose();
                webclient = null;
            }
        }

    }
}
