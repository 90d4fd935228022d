/*
 * Gathers operating system and machine identity into static fields that other code, such as the
 * session report, reads later. CollectSystemInfo runs independent steps, each in its own
 * try/catch, so a failing WMI query or registry read leaves only that field at its previous value
 * and the later steps still run. OS details come from Win32_OperatingSystem, and product number
 * and family come from root\wmi. The serial number and the UUID fallback come from root\cimv2
 * through WmiCall, and the manufacturer flag comes from a shared framework property.
 */
namespace SolutionsFrameworkService.ELRITRA.Utils
{
    using HP.SupportFramework.Common.Utilities;
    using Microsoft.Win32;
    using System;
    using System.Management;

    class SysInfo
    {
        /// <summary>
        /// Ends up as major.minor.sku.arch, for example 10.0.4.64. It keeps this initial text if
        /// the OS step fails before the assignment below.
        /// </summary>
        public static string OSVersion = "1.0.0.0";
        public static string ProductNumber = string.Empty;
        public static string SerialNumber = string.Empty;
        public static string ProductLineCode = string.Empty;
        public static string UUID = string.Empty;
        public static bool IsHPMachine = false;

        public static void CollectSystemInfo()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("CollectSystemInfo entered", DebugLog.IndentType.None);
            }

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    new ObjectQuery("SELECT * FROM Win32_OperatingSystem"));
                String sku = "";
                String osarch = "";
                String osver = "";

                // Each instance overwrites the three values, so the last one returned wins. A null
                // property makes ToString throw and the OS step is abandoned.
                using (searcher)
                using (ManagementObjectCollection osCollection = searcher.Get())
                foreach (ManagementObject os in osCollection)
                {
                    sku = os["OperatingSystemSKU"].ToString() + ".";
                    osarch = os["OSArchitecture"].ToString();
                    osver = os["Version"].ToString();
                }

                // Environment.OSVersion can report an older version than the real one for
                // applications without a matching compatibility manifest, which is why the WMI
                // Version text overrides it below.
                int major = Environment.OSVersion.Version.Major;
                int minor = Environment.OSVersion.Version.Minor;

                // Override .NET if wrong
                try
                {
                    // Version text such as 10.0.19045 gives major 10 and minor 0. An empty or
                    // malformed string throws, and the Environment values stay.
                    string[] verTokens = osver.Split('.');
                    major = Convert.ToInt32(verTokens[0]);
                    minor = Convert.ToInt32(verTokens[1]);
                }
                catch (Exception) { };

                // The SKU already ends with a dot from the loop above, so the parts join as
                // major.minor.sku.arch.
                OSVersion  = major.ToString() + "." + minor.ToString() + ".";

                OSVersion += sku;

                // Keeps only the first two characters, so "64-bit" becomes "64".
                if (osarch != null && osarch.Length > 2)
                {
                    osarch = osarch.Substring(0, 2);
                }
                OSVersion += osarch;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception getting OS version: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            try
            {
                IsHPMachine = HP.SupportFramework.Common.AppProperties.SupportAssistantCommon.IsHPMachine;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception getting Manufacturer: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            try
            {
                // MS_SystemInformation lives in root\wmi, not cimv2. If several instances come
                // back, the last one sets the fields.
                using (ManagementObjectCollection wmiCollection = WmiCall("wmi", "Select * from MS_SystemInformation"))
                foreach (ManagementObject wmi in wmiCollection)
                {
                    ProductNumber = wmi["SystemSKU"].ToString();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("product: " + ProductNumber, DebugLog.IndentType.None);
                    }

                    // SystemFamily contains the product line code
                    string systemFamily = wmi["SystemFamily"].ToString();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("SystemFamily: " + systemFamily, DebugLog.IndentType.None);
                    }

                    // The code is the two characters at indexes 9 and 10, so at least 11
                    // characters are needed. A shorter value leaves ProductLineCode as it was.
                    if (!String.IsNullOrEmpty(systemFamily) && systemFamily.Length >= 11)
                    {
                        ProductLineCode = systemFamily.Substring(9, 2);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception getting pn/pl: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            try
            {
                using (ManagementObjectCollection wmiCollection = WmiCall("cimv2", "Select * from Win32_BIOS"))
                foreach (ManagementObject wmi in wmiCollection)
                {
                    SerialNumber = wmi["SerialNumber"].ToString();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("serial: " + SerialNumber, DebugLog.IndentType.None);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception getting sn: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            try
            {
                RegistryKey postKey = Registry.LocalMachine.OpenSubKey(@"Software\" + HP.SupportFramework.Common.AppProperties.SharedCommon.Set64BitPath() + @"Hewlett-Packard\System Properties");
                if (postKey != null)
                {
                    // With no key or no value, UUID stays empty on a first run, which triggers the
                    // WMI fallback below.
                    Object u = postKey.GetValue("UUID");
                    UUID = u == null ? "" : u.ToString();
                    postKey.Close();
                }

                // Fallback just in case
                if (UUID == "")
                {
                    // Only the first instance is used.
                    using (ManagementObjectCollection wmiCollection = WmiCall("cimv2", "Select * from Win32_ComputerSystemProduct"))
                    foreach (ManagementObject wmi in wmiCollection)
                    {
                        UUID = wmi["UUID"].ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception getting OS version: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("SysInfo collected", DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Builds the scope from the namespace suffix, so "wmi" and "cimv2" select root\wmi and
        /// root\cimv2 on the local machine. Get runs the query, and the caller enumerates the
        /// returned collection.
        /// </summary>
        public static ManagementObjectCollection WmiCall(string nSpace, string query)
        {
            ManagementScope sc = new ManagementScope(@"\\localhost\root\" + nSpace);
            ObjectQuery q = new ObjectQuery(query);

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(sc, q))
                return searcher.Get();
        }
    }
}
