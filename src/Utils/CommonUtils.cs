using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using HP.SSF.Common;
using HP.SSF.WebService;
using Microsoft.Win32;
using System.IO;
using HP.SupportFramework.Common.Security;

namespace SolutionsFrameworkService.ELRITRA.Utils
{
    public class CommonUtils
    {
        public static int MaxUrlLength = 5012;

        public static bool Is64Bit()
        {
            // Off Windows there is no system directory, hence no WOW64.
            if (string.IsNullOrEmpty(Environment.SystemDirectory)) return false;
            var winDir = Path.GetPathRoot(Environment.SystemDirectory);
            var filePath = winDir + "windows\\syswow64\\notepad.exe";
            return File.Exists(filePath);
        }

        public static string Set64BitPath()
        {
            return Is64Bit() ? "Wow6432Node\\" : string.Empty;
        }

        public static string ProcessOwnerSID = null;
        public static string AppDataFolder = null;
        public static string DownloadsFolder = null;
        private static string ElritraUserKey = "\\Software\\MellaDor\\ELRITRA";
        public static string UserSettingsKeyPath = null;
        internal static string MetaDataFileName = "ELRITRAData.xml";
        internal static string ELRITRADataXmlFile = null;
        internal static string HistoryXmlFile = null;
        public static string ELRITRAPipeName = null;
        public static string SessionID = string.Empty;

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static void InitFolders(int pid = 0)
        {
            // With pid 0 the SID comes from this process's own token; otherwise it comes from the
            // given process, so a service can resolve folders for another user. An empty SID
            // leaves every path built below rooted at the bare key name.
            ProcessOwnerSID = ProcessAPI.GetSidFromPid(pid == 0 ? Process.GetCurrentProcess().Id : pid);
              
            // The pipe name carries the owner SID, so each user gets a separate pipe and two
            // users' instances never share one.
            ELRITRAPipeName = "SolutionsFrameworkService.ELRITRA@" + ProcessOwnerSID;
            UserSettingsKeyPath = ProcessOwnerSID + ElritraUserKey;
            // SessionID is only read when running for the current process; for another pid it
            // keeps whatever value it already had.
            if (pid == 0)
            {
                var userKey = Registry.Users.OpenSubKey(UserSettingsKeyPath);
                if (userKey != null)
                {
                    // Stays empty when the user key or the value is missing.
                    SessionID = (string)userKey.GetValue("SessionID", string.Empty);
                    userKey.Close();
                }
            }
            
            // Set default folder locations
            var appDataFolder = Path.GetTempPath();
            // Both folders fall back to the temp path, so a missing or unreadable Shell Folders
            // key still yields usable locations.
            var personalFolder = appDataFolder;

            // Any registry failure is swallowed, so the temp path defaults stay in force.
            try
            {
                var key = Registry.Users.OpenSubKey(ProcessOwnerSID + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders");
                if (key != null)
                {
                    appDataFolder = (string)key.GetValue("Local AppData", appDataFolder);
                    // The GUID value is tried first and "Personal" only if it is absent, so the
                    // Downloads folder ends up under whichever of the two is found first, and
                    // under the temp path if neither is.
                    personalFolder = (string)key.GetValue("{374DE290-123F-4565-9164-39C4925E467B}", (string)key.GetValue("Personal", personalFolder));
                    key.Close();
                }
            }
            catch 
            {
            }

            // Plain concatenation, not Path.Combine, so a folder value ending in a backslash gives
            // a doubled separator.
            AppDataFolder = appDataFolder + @"\MellaDor\ELRITRA";

            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
            }

            // This folder is not created here, unlike AppDataFolder.
            DownloadsFolder = personalFolder + @"\HP Downloads";
            ELRITRADataXmlFile = Path.Combine(AppDataFolder, MetaDataFileName);
            HistoryXmlFile = Path.Combine(AppDataFolder, "ELRITRAHistory.xml");
        }

        internal static bool IsFileSigned(string fileName, bool isInstaller)
        {
            // Only installers are checked; every other file counts as signed without any
            // verification.
            return (!isInstaller) || WinTrust.VerifyEmbeddedSignature(fileName);
        }

        public delegate bool IsYieldCancelled();
        public static bool YieldedDelay(int milliSecondsTimeout, IsYieldCancelled cancelAction = null)
        {
            // Sleeps in 10 ms steps and pumps the message loop so the UI stays responsive. Integer
            // division drops the remainder: 1005 ms gives 100 steps, and anything under 10 ms
            // never waits. The result is false only when cancelAction asks to stop.
            for (int x = 1; x <= milliSecondsTimeout / 10; x++)
            {
                Thread.Sleep(10);
                Application.DoEvents();
                if(cancelAction != null && cancelAction())
                {
                    return false;
                }
            }
 
            return true;
        }

        public static bool IsInternetConnected()
        {
            try
            {
                // No Network List Manager off Windows: the network interfaces answer instead.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                // This late-binds the Network List Manager COM object by CLSID. If it cannot be
                // created or queried, the catch reports no connection.
                var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                var nla = Activator.CreateInstance(type);
                return (bool) type.InvokeMember("IsConnectedToInternet", BindingFlags.GetProperty, null, nla, null);
            }
            catch
            {
            }            
            return false;
        }

        /// <summary>
        /// The timeout is counted in checks about one second apart, so 5 means up to 5 checks over
        /// roughly 5 s. Zero or a negative value means a single check with no wait.
        /// </summary>
        public static bool CheckForInternetWithWait(int timeout)
        {
            int tCount = 0;
            if (timeout > 0)
            {
                do
                {
                    if (IsInternetConnected())
                        return true;

                        // The delay is not cancellable, so each failed check blocks for the full
                        // second.
                        YieldedDelay(1000);
                    tCount += 1;
                } 
                while (tCount < timeout);
            }
            else
                return IsInternetConnected();
            
            return false;
        }

        /// <summary>
        /// True only if the drive holding the Windows directory has more than twice the requested
        /// size free; for example size 100 needs over 200 bytes free. If the drive is not found or
        /// WMI fails, the result is also true.
        /// </summary>
        public static bool HasMoreDiskSpace(double size)
        {
            ManagementClass mgmtClass = null;
            ManagementObjectCollection partitionCollection = null;
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection queryCollection = null;

            try
            {
                mgmtClass = new ManagementClass("Win32_DiskPartition");
                partitionCollection = mgmtClass.GetInstances();
                searcher = new ManagementObjectSearcher();
                var partitionName = "";
                // The drive letter of %windir%, such as "C". Contains() matches the DeviceID, such
                // as "C:", as a substring.
                var windowsDrive = Environment.GetEnvironmentVariable("windir").Substring(0, 1);

                foreach (ManagementObject partition in partitionCollection)
                {
                    partitionName = Convert.ToString(partition["Name"]);
                    // Backslashes and quotes are escaped so the partition name can sit inside the
                    // quoted WQL DeviceID literal.
                    var escapedDeviceId = partitionName.Replace("\\", "\\\\").Replace("'", "\\'");
                    // Maps each partition to the logical disks it holds, so free space can be read
                    // from the matching drive letter.
                    ObjectQuery query = new ObjectQuery("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + escapedDeviceId + "'} where AssocClass = Win32_LogicalDiskToPartition");
                    searcher.Query = query;
                    // Each pass reassigns queryCollection, so only the last collection is disposed
                    // in finally.
                    queryCollection = searcher.Get();
                    foreach (ManagementObject logicalDisk in queryCollection)
                    {
                        if (((string)logicalDisk["DeviceID"]).Contains(windowsDrive))
                        {
                            if (double.Parse(logicalDisk["FreeSpace"].ToString()) > size * 2)
                                return true;

                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                if (searcher != null)
                    searcher.Dispose();
                if (queryCollection != null)
                    queryCollection.Dispose();
                if (mgmtClass != null)
                    mgmtClass.Dispose();
                if (partitionCollection != null)
                    partitionCollection.Dispose();
            }
        }
    }

    internal class Localization
    {
        public static bool Initialized = false;
        public static Localization Instance = new Localization();
        public static string Language;
        public static string Country;

        private XmlNode transNode;

        public void Initialize(string lang = "", string country = "")
        {
            // Both arguments are lowered and kept in statics, which IsRTL reads later. A null
            // argument throws here.
            Language = lang.ToLower();
            Country = country.ToLower();

            string culture = string.Empty;
            switch (Language)
            {
                case "ar":
                    culture = "ar-SA";
                    break;
                case "bg":
                    culture = "bg-BG";
                    break;
                case "es":
                case "ca":
                case "gl":
                // Catalan, Galician and Basque all fall back to the Spain Spanish table.
                case "eu":  //Euskadi
                    culture = "es-ES";
                    break;
                case "pt":
                    // Only country "br" picks Brazilian Portuguese; every other country, empty
                    // included, gets Portugal.
                    culture = Country == "br" ? "pt-BR" : "pt-PT";
                    break;
                case "cs":
                    culture = "cs-CZ";
                    break;
                case "da":
                    culture = "da-DK";
                    break;
                case "et":
                    culture = "et-EE";
                    break;
                case "nl":
                    culture = "nl-NL";
                    break;
                case "fi":
                    culture = "fi-FI";
                    break;
                case "fr":
                    culture = "fr-FR";
                    break;
                case "de":
                    culture = "de-DE";
                    break;
                case "el":
                    culture = "el-GR";
                    break;
                case "he":
                    culture = "he-IL";
                    break;
                case "hr":
                    culture = "hr-HR";
                    break;
                case "hu":
                    culture = "hu-HU";
                    break;
                case "it":
                    culture = "it-IT";
                    break;
                case "ja":
                    culture = "ja-JP";
                    break;
                case "ko":
                    culture = "ko-KR";
                    break;
                case "lt":
                    culture = "lt-LT";
                    break;
                case "lv":
                    culture = "lv-LV";
                    break;
                case "nb":
                case "no":
                case "nn":
                    // All three Norwegian codes share the Bokmål table.
                    culture = "nb-NO";
                    break;
                case "pl":
                    culture = "pl-PL";
                    break;
                case "ro":
                    culture = "ro-RO";
                    break;
                case "ru":
                    culture = "ru-RU";
                    break;
                case "sk":
                    culture = "sk-SK";
                    break;
                case "sl":
                    culture = "sl-SI";
                    break;
                case "sr":
                    culture = "sr-BA";
                    break;
                case "zh":
                    switch (Country)
                    {
                        case "hk":
                            culture = "zh-HK";
                            break;
                        case "tw":
                            culture = "zh-TW";
                            break;
                        default:
                            culture = "zh-CN";
                            break;
                    }
                    break;
                case "sv":
                    culture = "sv-SE";
                    break;
                case "th":
                    culture = "th-TH";
                    break;
                case "tr":
                    culture = "tr-TR";
                    break;
                case "uk":
                    culture = "uk-UA";
                    break;
                case "zz":
                    culture = "zz-ZZ";
                    break;
                // Unlisted or empty language codes fall back to en-US.
                default:
                    culture = "en-US";
                    break;
            }

            SetTranslationNode(culture);
        }

        public string GetTranslationFromKey(string key)
        {
            try
            {
                var node = transNode.SelectSingleNode(key);
                // If a key is missing, or the table was never loaded (transNode null, which throws
                // and is caught), the key itself is returned, so callers always get a non-null
                // string.
                return (node == null) ? key : node.InnerText;
            }
            catch (Exception)
            {
                return key;
            }
        }
                        
        private void SetTranslationNode(string locale)
        {
            using (var stream = this.GetType().Assembly.GetManifestResourceStream("SolutionsFrameworkService.ELRITRA.Resources.Strings.ELRITRA_Trans.xml"))
            {
                var doc = new XmlDocument();
                doc.Load(stream);
                // The culture name is used directly as a child element name of the root. A culture
                // with no element falls back to en-US.
                transNode = doc.DocumentElement.SelectSingleNode(locale);
                if (transNode == null)
                {
                    transNode = doc.DocumentElement.SelectSingleNode("en-US");
                }
                Initialized = true;
            }
        }

        public bool IsRTL()
        {
            // Only Arabic and Hebrew are treated as right-to-left. This depends on Initialize
            // having set Language.
            return Language == "ar" || Language == "he";
        }

        public void SetRTLMode(Form targetWin)
        {
            if(IsRTL())
            {
                // Layout is suspended so that mirroring the form happens in one layout pass.
                targetWin.SuspendLayout();
                targetWin.RightToLeft = RightToLeft.Yes;
                targetWin.RightToLeftLayout = true;                
                targetWin.ResumeLayout();
            }
        }

    }
}
