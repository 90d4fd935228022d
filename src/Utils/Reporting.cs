/*
 * Builds usage reports as query strings and sends each one as a single HTTP GET to a reporting
 * endpoint. One overload reports a single download or install attempt, and the other reports a
 * whole session. Both first check connectivity, waiting only when the caller asks, and otherwise
 * just log and return. Error text is cut to 200 characters and URL-encoded, status enums become
 * fixed numeric codes, and the request uses the default proxy and a ten-second timeout. Every
 * failure is swallowed and at most logged, so reporting never throws into the caller. The session
 * overload reads SysInfo's static fields, so SysInfo.CollectSystemInfo should run first.
 */
namespace SolutionsFrameworkService.ELRITRA.Utils
{
    using SolutionsFrameworkService.ELRITRA.Models;
    using System;
    using System.Net;
    using System.Text;
    using System.Web;
    using HP.SupportFramework.Common.Utilities;
    using HP.SupportFramework.Common.AppProperties;
    using System.Windows.Forms;

    class Reporting
    {
        public static bool IsIISReport = true;

        public static void SendIISLog(WebDownloaderInstaller downloader, int attemptType, bool waitForConnectivity = false)
        {
            // Passes 5 or 0 to the connectivity check, matching the "even after 5 seconds" note
            // logged below. When the check finds no connection, the report is skipped rather than
            // queued.
            if (CommonUtils.CheckForInternetWithWait(waitForConnectivity ? 5 : 0))
            {
                string URL = @"http://reporting.example/usage.html";
                // Caps the error text so the query stays short: a 350-character ErrorText is sent
                // as its first 200 characters, while shorter text goes as is.
                const int MaxErrorLength = 200;

                string trimmedError = String.Empty;
                HttpWebRequest request = null;
                try
                {
                    // ErrorText must not be null: a null here throws into the outer catch and no
                    // report is sent.
                    if (downloader.ErrorText.Length > MaxErrorLength)
                    {
                        trimmedError = downloader.ErrorText.Substring(0, MaxErrorLength);
                    }
                    else
                    {
                        trimmedError = downloader.ErrorText;
                    }

                    StringBuilder reportQuery = new StringBuilder();
                    // Fields go under fixed keys f1 to f17. SessionID, CallingProcess and
                    // LaunchPoint are appended without URL encoding, unlike the URL and title
                    // below.
                    reportQuery.Append("?f1=" + CommonUtils.SessionID);
                    reportQuery.Append("&f2=" + downloader.CallingProcess);
                    reportQuery.Append("&f3=" + downloader.LaunchPoint);

                    // Remote file URL
                    reportQuery.Append("&f4=" + HttpUtility.UrlEncode(downloader.RemoteFileUrl));

                    // File title
                    reportQuery.Append("&f5=" + HttpUtility.UrlEncode(downloader.FileTitle));

                    // Attempt type
                    reportQuery.Append("&f6=" + attemptType.ToString());

                    // Numeric download status
                    int status = -1;
                    // Maps the download outcome to a report code, for example Failed to 2 and
                    // AlreadyDownloaded to 3. Any state not listed keeps the default -1.
                    switch (downloader.DownloadStatus)
                    {
                        case WebDownloaderInstaller.DownloadStatusType.Cancelled:
                            status = 1;
                            break;
                        case WebDownloaderInstaller.DownloadStatusType.Failed:
                            status = 2;
                            break;
                        case WebDownloaderInstaller.DownloadStatusType.Downloaded:
                            status = 0;
                            break;
                        case WebDownloaderInstaller.DownloadStatusType.AlreadyDownloaded:
                            status = 3;
                            break;
                        case WebDownloaderInstaller.DownloadStatusType.NoEnoughDiskSpace:
                            status = 4;
                            break;
                    }
                    reportQuery.Append("&f7=" + status.ToString());

                    // Numeric install status
                    int installStatus = -1;
                    // Same idea for the install outcome. This switch never produces 1 or 2, and
                    // any unlisted state sends -1.
                    switch (downloader.InstallStatus)
                    {
                        case WebDownloaderInstaller.InstallStatusType.Installed:
                            installStatus = 0;
                            break;
                        case WebDownloaderInstaller.InstallStatusType.FileNotFound:
                            installStatus = 3;
                            break;
                        case WebDownloaderInstaller.InstallStatusType.Exception:
                            installStatus = 4;
                            break;
                        case WebDownloaderInstaller.InstallStatusType.InvalidSignature:
                            installStatus = 5;
                            break;
                        case WebDownloaderInstaller.InstallStatusType.AppClosing:
                            installStatus = 6;
                            break;
                    }
                    reportQuery.Append("&f8=" + installStatus.ToString());

                    // Download size
                    reportQuery.Append("&f9=" + downloader.DownloadSize.ToString());
                    // attemptType also picks the timing field. Values of 1 or less send
                    // DownloadTime as f10, and anything larger sends InstallTime as f11, so for
                    // example 2 reports an install duration.
                    if (attemptType <= 1)
                    {
                        reportQuery.Append("&f10=" + downloader.DownloadTime.ToString());
                    }
                    else
                    {
                        reportQuery.Append("&f11=" + downloader.InstallTime.ToString());
                    }

                    // Exit code
                    if (downloader.MainExitCode != null)
                        reportQuery.Append("&f12=" + downloader.MainExitCode);
                    if (downloader.SubExitCode != null)
                        reportQuery.Append("&f13=" + downloader.SubExitCode);

                    // Error text
                    if (!String.IsNullOrEmpty(trimmedError))
                        trimmedError = "&f14=" + HttpUtility.UrlEncode(trimmedError);

                    // BITS and HTTP
                    if (status == 0 || status == 1 || status == 2)  // downloaded, cancelled, failed
                    {
                        // Transfer details are sent only when a download actually ran (codes 0, 1,
                        // 2). AlreadyDownloaded (3), low disk space (4) and unmapped states (-1)
                        // leave out f15 to f17, and f17 is added only for failures.
                        reportQuery.Append("&f15=" + downloader.TransferType.ToString());
                        reportQuery.Append("&f16=" + downloader.BITSErrorCount.ToString());

                        // Error code so far just for BITS
                        if (status == 2)
                            reportQuery.Append("&f17=" + downloader.ErrorCode);
                    }

                    // trimmedError now holds either nothing or the complete encoded f14 pair, so
                    // it can be appended last, right before the trailing &end marker.
                    reportQuery.Append(trimmedError + "&end");

                    // The whole query, including identifiers, is written to the debug log only
                    // when debug logging is on.
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("SendIISLog for attempt: " + reportQuery, DebugLog.IndentType.None);
                    }

                    // Create the web request  
                    request = WebRequest.Create(URL + reportQuery) as HttpWebRequest;

                    request.Proxy = WebRequest.DefaultWebProxy;

                    // Timeout is in milliseconds, so the synchronous GetResponse below gives up
                    // after about ten seconds and blocks the calling thread until then.
                    request.Timeout = 10000;

                    try
                    {
                        // Only sending the request matters. The response is closed unread to
                        // release the connection, and errors such as a non-success status, which
                        // GetResponse raises as a WebException, are ignored.
                        request.GetResponse().Close();
                    }
                    catch { };
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in SendIISLog for attempt: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
                request = null;
            }
            else
            {
                // With no connection nothing is sent, and the report is not kept for later.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("SendIISLog for attempt: no Internet connectivity" + 
                        (waitForConnectivity ? " even after 5 seconds" : String.Empty), DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Reports one session: app version, SysInfo machine identity, download count, language and
        /// country, optional feedback and error text, and the installed versions of two vendor
        /// components read from the registry.
        /// </summary>
        public static void SendIISLog(int downloadCount, int feedbackResponse = -1, string feedbackComment = "", string errorText = "", bool waitForConnectivity = false)
        {
            if (CommonUtils.CheckForInternetWithWait(waitForConnectivity ? 5 : 0))
            {
                string URL = @"http://reporting.example/session.html";
                const int MaxErrorLength = 200;

                string trimmedError = String.Empty;
                HttpWebRequest request = null;
                try
                {
                    // errorText defaults to empty, but an explicit null throws here and ends in
                    // the outer catch with nothing sent.
                    if (errorText.Length > MaxErrorLength)
                    {
                        trimmedError = errorText.Substring(0, MaxErrorLength);
                    }
                    else
                    {
                        trimmedError = errorText;
                    }

                    StringBuilder reportQuery = new StringBuilder();
                    reportQuery.Append("?f1=" + CommonUtils.SessionID);
                    reportQuery.Append("&f2=" + Application.ProductVersion);
                    reportQuery.Append("&f3=" + SysInfo.OSVersion);
                    reportQuery.Append("&f4=" + SysInfo.UUID);
                    reportQuery.Append("&f5=" + HttpUtility.UrlEncode(SysInfo.ProductNumber));
                    // The manufacturer flag is sent as 1 or 0 rather than as True or False.
                    reportQuery.Append("&f6=" + (SysInfo.IsHPMachine ? 1 : 0).ToString());

                    reportQuery.Append("&f7=" + downloadCount.ToString());
                    reportQuery.Append("&f8=" + Localization.Language);
                    reportQuery.Append("&f9=" + Localization.Country);

                    // Feedback is optional. The default -1 leaves out both f10 and f11, while any
                    // value of 0 or more sends the response together with the encoded comment,
                    // even an empty one.
                    if (feedbackResponse >= 0)
                    {
                        reportQuery.Append("&f10=" + feedbackResponse.ToString());
                        reportQuery.Append("&f11=" + HttpUtility.UrlEncode(feedbackComment));
                    }

                    // Error text
                    if (trimmedError != String.Empty)
                        trimmedError = "&f12=" + HttpUtility.UrlEncode(trimmedError);

                    // Common versions
                    string ssfVersion = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + CommonUtils.Set64BitPath() + @"\Hewlett-Packard\HPSSF", "Version", String.Empty);
           
                    // Registry.GetValue returns the given empty default when the value is missing
                    // but null when the key does not exist. Either way f13 ends up empty, since
                    // concatenating null adds nothing.
                    reportQuery.Append("&f13=" + ssfVersion);
                    string hpsaVersion = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + CommonUtils.Set64BitPath() + @"\Hewlett-Packard\HPActiveSupport", "Version", String.Empty);
                    reportQuery.Append("&f14=" + hpsaVersion);

                    // Taken in UTC with the invariant culture so the text does not depend on the
                    // machine's time zone or regional settings. It is encoded because it holds a
                    // space and colons.
                    string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    reportQuery.Append("&f15=" + HttpUtility.UrlEncode(timestamp));

                    reportQuery.Append(trimmedError + "&end");

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("SendIISLog for session: " + reportQuery, DebugLog.IndentType.None);
                    }

                    // Create the web request  
                    request = WebRequest.Create(URL + reportQuery) as HttpWebRequest;

                    request.Proxy = WebRequest.DefaultWebProxy;

                    request.Timeout = 10000;

                    try
                    {
                        request.GetResponse().Close();
                    }
                    catch { };
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in SendIISLog for session: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
                request = null;
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("SendIISLog for session: no Internet connectivity" +
                        (waitForConnectivity ? " even after 5 seconds" : String.Empty), DebugLog.IndentType.None);
                }
            }
        }
    }
}
