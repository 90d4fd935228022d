/*
 * Handles a download request arriving over HTTP. It finds the process that connected and its
 * parent, sets up per-user folders and logging, and records the requested URL in an XML metadata
 * file. It then either launches the executable that holds this assembly or, when such a process
 * already runs for the same user, sends it the URL over a named pipe. Run always reports a result,
 * with Status "OK" or "Error". CreateDownloadRequest can also be called on its own, and it sets up
 * folders itself when they are not ready.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using SolutionsFrameworkService.ELRITRA.Utils;
using HP.SSF.Common;
using HP.SupportFramework.Common.Utilities;

namespace SolutionsFrameworkService.ELRITRA.Models
{
    public class ELRITRAController : Controller<ELRITRAParams>
    {
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlThread)]
        public override void Run()
        {
            ELRITRAResults results = new ELRITRAResults();
            results.Status = "OK";
            results.ErrorText = string.Empty;

            try
            {
                // The PID returned here is kept as a fallback for when the caller cannot be
                // identified from its socket.
                int explorerPid = ProcessAPI.GetExplorerPID(0);
                // The caller is found by mapping the remote port of the HTTP connection to the
                // process that owns it. A result of 0 means no process was found.
                Param.CallerPid = Winsock.MapLocalPortToProcessId(Request.RemoteEndPoint.Port);

                if (Param.CallerPid == 0)
                {
                    // With no known caller, both the caller and its parent become the fallback
                    // PID. Folder setup and the later launch then use that process.
                    Param.CallerPid = explorerPid;
                    Param.CallerParentPid = Param.CallerPid;
                }
                else
                {
                    System.Diagnostics.Process callerParent = ProcessAPI.GetParentProcess(Param.CallerPid);
                    // When the parent process cannot be found, GetExplorerPID is asked for a PID
                    // related to the caller instead.
                    Param.CallerParentPid = callerParent == null ? ProcessAPI.GetExplorerPID(Param.CallerPid) : callerParent.Id;
                }
                // Folder setup must run first. DebugLog.Init reads AppDataFolder on the next line,
                // and CreateDownloadRequest uses the data file path.
                CommonUtils.InitFolders(Param.CallerParentPid);

                DebugLog.Init("SOFTWARE\\" + CommonUtils.Set64BitPath() + "\\MellaDor\\CPSS\\ActiveCheck", CommonUtils.AppDataFolder, this.GetType().Name, false);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion.ToString() + "============", DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("Request.LocalEndPoint.Port=" + Request.LocalEndPoint.Port.ToString() + "; CallerPid=" + Param.CallerPid.ToString() + "; CallerParentPid=" + Param.CallerParentPid.ToString() + "; procOwnerSID=" + CommonUtils.ProcessOwnerSID + "; appDataFolder=" + CommonUtils.AppDataFolder, DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("Param.RemoteFile=" + Param.RemoteFile + "; Param.FileTitle=" + Param.FileTitle + "; Param.Source=" + Param.Source + "; Param.LC=" + Param.LC + "; Param.CC=" + Param.CC, DebugLog.IndentType.None);
                }
                // The metadata entry is written before the launch or the pipe hand-off, using this
                // request's Param.
                CreateDownloadRequest(null);

                string Location = Assembly.GetExecutingAssembly().Location;

                string elritraProcess = Path.GetFileNameWithoutExtension(Location);

                // Only processes owned by the same user SID are counted, so another user's running
                // instance does not stop a launch for this one.
                int existingExeCount = ProcessAPI.GetProcessesCountByNameForUserSID(elritraProcess, CommonUtils.ProcessOwnerSID);
                // Under Mono each program's process bears the runtime's name; its command line names the assembly.
                if (Type.GetType("Mono.Runtime") != null)
                    existingExeCount = System.Diagnostics.Process.GetProcesses().Count(p => { try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0').Any(a => Path.GetFileName(a) == Path.GetFileName(Location)) && ProcessAPI.GetSidFromPid(p.Id) == CommonUtils.ProcessOwnerSID; } catch { return false; } }); // a process may end while it is counted
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("existingExeCount=" + existingExeCount.ToString()  + "; elritraProcess=" + elritraProcess , DebugLog.IndentType.None);                    
                }
                // The path is quoted so that a location containing spaces stays one argument. The
                // process is launched in relation to the caller's parent PID.
                if (existingExeCount == 0)
                {
                    ProcessAPI.Launch("\"" + Location + "\"", Param.CallerParentPid);
                }
                else
                {
                    //Pass information to existing ELRITRA.exe via Named Pipe
                    WriteToELRITRAPipe(Param.RemoteFile);
                }                
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Run:" + exc.Message + "\r\n" + exc.StackTrace, DebugLog.IndentType.None);
                }
                // Outside debug mode the client gets only the word "Exception", with no message or
                // stack trace.
                results.Status = "Error";
                results.ErrorText = "Exception" + (DebugLog.IsDebug ? (exc.Message + "\r\n" + exc.StackTrace) : string.Empty);
            }
            // Reporting the result has its own try with an empty catch, so a failure here never
            // escapes Run.
            try                
            {
                SetResults(100, DateTime.Now, results);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Returning results, Status: " + results.Status + ";ErrorText=" + results.ErrorText, DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("============End session============\r\n", DebugLog.IndentType.None);
                }
            }
            catch { }

        }

        /// <summary>
        /// Sends the URL to the already running instance over a local, write-only pipe. Connect
        /// throws after timeout milliseconds (5000 by default) if no server is listening. Every
        /// exception is only logged, so Run still reports Status "OK" when the hand-off fails.
        /// </summary>
        public void WriteToELRITRAPipe(string urlRequest, int timeout = 5000)
        {
            try
            {
                using (NamedPipeClientStream pipeClient =
                    new NamedPipeClientStream(".", CommonUtils.ELRITRAPipeName,
                      PipeDirection.Out, PipeOptions.WriteThrough))
                {

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Connecting to server pipe" , DebugLog.IndentType.None);
                    }

                    pipeClient.Connect(timeout);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("sending " + urlRequest, DebugLog.IndentType.None);
                    }
                    // Encoding.ASCII turns each non-ASCII character into '?'. No length prefix or
                    // terminator is written, so the message ends only when the using block closes
                    // the pipe.
                    byte[] buffer = System.Text.Encoding.ASCII.GetBytes(urlRequest);
                    pipeClient.Write(buffer, 0, buffer.Length);    

                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in WriteToELRITRAPipe: " + exc.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Builds a key from all five request fields, lowercased except LC and CC, joined by "_".
        /// For example, "A.exe", "Tool", "en", "us", "Web" gives "a.exe_tool_en_us_web". Each of
        /// these fields must be non-null.
        /// </summary>
        protected override string GetKey()
        {
            return Param.RemoteFile.ToLower() + "_" + Param.FileTitle.ToLower() + "_" + Param.LC.ToString() + "_" + Param.CC.ToString() + "_" + Param.Source.ToLower();
        }

        public string Version()
        {
            return Application.ProductVersion;
        }

        public ELRITRAController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(queryString, cache, request)
        {
        }

        /// <summary>
        /// Adds an entry for the requested URL to the metadata XML file, creating the file first if
        /// it is missing. When inParams is null, the controller's own Param is used.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        public void CreateDownloadRequest(ELRITRAParams inParams = null)
        {
            if (inParams == null)
            {
                inParams = Param;
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("CreateDownloadRequest entered", DebugLog.IndentType.IndentAndExit);
            }
            XmlDocument doc = null;
            XmlNode rootNode = null;
            XmlNode downloadFilesNode = null;
            // This lets the method run outside Run, before any folders have been set up. It then
            // sets them up with PID 0.
            if (CommonUtils.ProcessOwnerSID == null)
            {
                CommonUtils.InitFolders(0);
            }

            if (System.IO.File.Exists(CommonUtils.ELRITRADataXmlFile))
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(CommonUtils.ELRITRADataXmlFile + " already exists", DebugLog.IndentType.None);
                }
                // Here doc is still null, which is the loading case of this helper.
                XmlUtils.LoadOrSaveXMLDoc(ref doc, CommonUtils.ELRITRADataXmlFile);
                rootNode = doc.DocumentElement;
                downloadFilesNode = rootNode.SelectSingleNode("ELRITRAFiles");
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(CommonUtils.ELRITRADataXmlFile + " doesnt exist yet, creaating new", DebugLog.IndentType.None);
                }

                // A new file gets an ELRITRAData root with a Properties block and an empty
                // ELRITRAFiles list.
                doc = new XmlDocument();
                rootNode = XmlUtils.AddXmlNode(ref doc, "ELRITRAData", null, doc);
                XmlNode infoNode = XmlUtils.AddXmlNode(ref doc, "Properties", null, rootNode);

                string sessionId = Guid.NewGuid().ToString();
                // The same new session id goes both into the user's settings key under HKEY_USERS
                // and into the file, so the two stay in step.
                using (RegistryKey settingsKey = Registry.Users.CreateSubKey(CommonUtils.UserSettingsKeyPath)) settingsKey.SetValue("SessionID", sessionId);
                XmlUtils.AddXmlNode(ref doc, "SessionID", sessionId, infoNode);
                XmlUtils.AddXmlNode(ref doc, "AppVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(), infoNode);
                // The start time is stored in UTC with the invariant culture, so the text does not
                // depend on the machine's locale.
                XmlUtils.AddXmlNode(ref doc, "Start", DateTime.Now.ToUniversalTime().ToString("MM/dd/yyyy HH:mm:ss UTC", System.Globalization.CultureInfo.InvariantCulture), infoNode);
                XmlUtils.AddXmlNode(ref doc, "Language", inParams.LC, infoNode);
                XmlUtils.AddXmlNode(ref doc, "Country", inParams.CC, infoNode);
                XmlUtils.AddXmlNode(ref doc, "FeedbackResponse", string.Empty, infoNode);
                XmlUtils.AddXmlNode(ref doc, "FeedbackComment", string.Empty, infoNode);

                downloadFilesNode = XmlUtils.AddXmlNode(ref doc, "ELRITRAFiles", null, rootNode);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Checking if passed url already exists in metadata file", DebugLog.IndentType.None);
            }
            XmlNode downloadFileNode = null;
            // URLs are matched on DownloadUrl alone, after lowercasing both sides. A repeat
            // request with a different FileTitle or Source reuses the first entry unchanged.
            string remoteFileLower = inParams.RemoteFile.ToLower();
            foreach (XmlNode urlNode in downloadFilesNode.SelectNodes("ELRITRAFile/DownloadUrl"))
            {
                if (string.Equals(urlNode.InnerText.ToLower(), remoteFileLower, StringComparison.Ordinal))
                {
                    // This variable holds the matching DownloadUrl node here but a new ELRITRAFile
                    // element below. After the loop it is only tested for null.
                    downloadFileNode = urlNode;
                    break;
                }
            }

            if (downloadFileNode == null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Passed url doesnt exist in metadata file, creating new entry", DebugLog.IndentType.None);
                }
                downloadFileNode = XmlUtils.AddXmlNode(ref doc, "ELRITRAFile", string.Empty, downloadFilesNode);

                XmlUtils.AddXmlNode(ref doc, "CallingProcess", ProcessAPI.GetProcessNameById(inParams.CallerPid), downloadFileNode);                    
                // The Browser field is empty when the method runs without an HTTP request.
                XmlUtils.AddXmlNode(ref doc, "Browser", Request == null ? string.Empty : Request.UserAgent, downloadFileNode);
                XmlUtils.AddXmlNode(ref doc, "LaunchPoint", inParams.Source, downloadFileNode);
                XmlUtils.AddXmlNode(ref doc, "DownloadUrl", inParams.RemoteFile, downloadFileNode);
                XmlUtils.AddXmlNode(ref doc, "FileTitle", inParams.FileTitle, downloadFileNode);
                // A new entry starts with AttemptType and DownloadStatus both set to "0".
                XmlUtils.AddXmlNode(ref doc, "AttemptType", "0", downloadFileNode);
                XmlUtils.AddXmlNode(ref doc, "DownloadStatus", "0", downloadFileNode);
            }
            else if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Passed url already exists in metadata file, not creating new entry", DebugLog.IndentType.None);
            }
            // The same helper is called again with doc now set. This happens on both the new-entry
            // path and the existing-entry path.
            XmlUtils.LoadOrSaveXMLDoc(ref doc, CommonUtils.ELRITRADataXmlFile);
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("CreateDownloadRequest exiting", DebugLog.IndentType.Exit);
            }
        }
    }

    public class ELRITRAParams
    {
        public string RemoteFile { get; set; }
        public string FileTitle { get; set; }
        public string LC { get; set; }
        public string CC { get; set; }
        public string Source { get; set; }
        public int CallerPid { get; set; }
        public int CallerParentPid { get; set; }

        /// <summary>
        /// Joins the string hash codes of RemoteFile, FileTitle and Source, each after a dot.
        /// Unlike the controller's key, it leaves out LC and CC. All three fields must be non-null.
        /// </summary>
        public string GetKey()
        {
            return string.Format(".{0}.{1}.{2}", RemoteFile.GetHashCode(), FileTitle.GetHashCode(), Source.GetHashCode());
        }
    }
    public class ELRITRAResults
    {
        /// <summary>
        /// Run sets Status to "OK" or "Error" and leaves ErrorText empty on success.
        /// </summary>
        public string Status { get; set; }
        public string ErrorText { get; set; }
    }

    public class ELRITRAVersionController : HP.SSF.Common.IController
    {
        /// <summary>
        /// Reports the assembly version, which is not the same value as the
        /// Application.ProductVersion returned by ELRITRAController.Version.
        /// </summary>
        public object DefaultAction()
        {
            return new HP.SSF.WebService.Models.VersionResult(
                Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        public HttpListenerRequest Request
        {
            // Always null, because this controller is not bound to any request.
            get { return null; }
        }
    }

}
