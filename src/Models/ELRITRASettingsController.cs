/*
 * Reads or writes the user's opt-in setting in a per-user key under HKEY_USERS. The constructor
 * sets up folders from the process behind the caller's connection and starts debug logging.
 * DefaultAction then stores Param.UserOptin when IsSetter is true, or reads it into Param
 * otherwise. It returns Param as the response either way. Run has no action and answers with HTTP
 * 404.
 */
using System;
using System.Net;
using System.Security.Permissions;
using System.Windows.Forms;
using HP.SSF.Common;
using SolutionsFrameworkService.ELRITRA.Utils;
using HP.SupportFramework.Common.Utilities;

namespace SolutionsFrameworkService.ELRITRA.Models
{
	public class ELRITRASettingsController : Controller<ELRITRASettings>
	{
        protected override string GetKey()
        {
            // Returns the same empty key for every request.
            return string.Empty;
        }

        public override void Run()
        {
            throw new System.Web.HttpException(404, "No default action.");
        }
        public override object DefaultAction()
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    // Logs "null" in place of a missing UserOptin, so the log line itself cannot
                    // throw.
                    DebugLog.LogDebugMessage("Param.IsSetter=" + Param.IsSetter.ToString() + "; Param.UserOptin=" + (Param.UserOptin == null ? "null" : Param.UserOptin.ToString()), DebugLog.IndentType.None);
                }

                if (Param.IsSetter)
                {
                    // A null UserOptin on a set request throws here inside the try. The exception
                    // is logged and Param comes back unchanged.
                    using (Microsoft.Win32.RegistryKey settingsKey = Microsoft.Win32.Registry.Users.CreateSubKey(CommonUtils.UserSettingsKeyPath))
                        settingsKey.SetValue("UserOptin", Param.UserOptin.ToString());
                }
                else
                {
                    // Reading gives an empty string when the value is absent. CreateSubKey also
                    // creates the key if it does not exist yet.
                    using (Microsoft.Win32.RegistryKey settingsKey = Microsoft.Win32.Registry.Users.CreateSubKey(CommonUtils.UserSettingsKeyPath))
                        Param.UserOptin = (String)settingsKey.GetValue("UserOptin", string.Empty);
                }
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in DefaultAction of ELRITRASettingsController: " + exp.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("returning from DefaultAction with : Param.IsSetter=" + Param.IsSetter.ToString() + "; Param.UserOptin=" + (Param.UserOptin == null ? "null" : Param.UserOptin.ToString()), DebugLog.IndentType.None);
                DebugLog.LogDebugMessage("============End session============\r\n", DebugLog.IndentType.None);
            }
            // Param is returned even after an exception, carrying whatever values it held at that
            // point.
            return Param;

        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        public ELRITRASettingsController(
            string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(queryString, cache, request)
        {
            // A port that maps to no process gives 0, and that 0 goes straight to InitFolders.
            // Run, by contrast, falls back to another PID in that case.
            CommonUtils.InitFolders(Winsock.MapLocalPortToProcessId(Request.RemoteEndPoint.Port));
            DebugLog.Init("SOFTWARE\\" + CommonUtils.Set64BitPath() + "\\MellaDor\\CPSS\\ActiveCheck", CommonUtils.AppDataFolder, this.GetType().Name, false);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion.ToString() + "============", DebugLog.IndentType.None);
                DebugLog.LogDebugMessage("queryString=" + queryString, DebugLog.IndentType.None);                
            }
        }
	}

    public class ELRITRASettings
    {
        public bool IsSetter { get; set; }
        public string UserOptin { get; set; }
    }
}
