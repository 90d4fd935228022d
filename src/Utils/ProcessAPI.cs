using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace SolutionsFrameworkService.ELRITRA.Utils
{
    [System.Security.SuppressUnmanagedCodeSecurity]
    public class ProcessAPI
    {
        private enum PROCESSINFOCLASS
        {
            /// <summary>
            /// Order matters: each member's position is its numeric info-class value passed to
            /// NtQueryInformationProcess, so do not insert or reorder members.
            /// </summary>
            ProcessBasicInformation, // 0, q: PROCESS_BASIC_INFORMATION, PROCESS_EXTENDED_BASIC_INFORMATION
            ProcessQuotaLimits, // qs: QUOTA_LIMITS, QUOTA_LIMITS_EX
            ProcessIoCounters, // q: IO_COUNTERS
            ProcessVmCounters, // q: VM_COUNTERS, VM_COUNTERS_EX
            ProcessTimes, // q: KERNEL_USER_TIMES
            ProcessBasePriority, // s: KPRIORITY
            ProcessRaisePriority, // s: ULONG
            ProcessDebugPort, // q: HANDLE
            ProcessExceptionPort, // s: PROCESS_EXCEPTION_PORT
            ProcessAccessToken, // s: PROCESS_ACCESS_TOKEN
            ProcessLdtInformation, // 10
            ProcessLdtSize,
            ProcessDefaultHardErrorMode, // qs: ULONG
            ProcessIoPortHandlers, // (kernel-mode only)
            ProcessPooledUsageAndLimits, // q: POOLED_USAGE_AND_LIMITS
            ProcessWorkingSetWatch, // q: PROCESS_WS_WATCH_INFORMATION[]; s: void
            ProcessUserModeIOPL,
            ProcessEnableAlignmentFaultFixup, // s: BOOLEAN
            ProcessPriorityClass, // qs: PROCESS_PRIORITY_CLASS
            ProcessWx86Information,
            ProcessHandleCount, // 20, q: ULONG
            ProcessAffinityMask, // s: KAFFINITY
            ProcessPriorityBoost, // qs: ULONG
            ProcessDeviceMap, // qs: PROCESS_DEVICEMAP_INFORMATION, PROCESS_DEVICEMAP_INFORMATION_EX
            ProcessSessionInformation, // q: PROCESS_SESSION_INFORMATION
            ProcessForegroundInformation, // s: PROCESS_FOREGROUND_BACKGROUND
            ProcessWow64Information, // q: ULONG_PTR
            ProcessImageFileName, // q: UNICODE_STRING
            ProcessLUIDDeviceMapsEnabled, // q: ULONG
            ProcessBreakOnTermination, // qs: ULONG
            ProcessDebugObjectHandle, // 30, q: HANDLE
            ProcessDebugFlags, // qs: ULONG
            ProcessHandleTracing, // q: PROCESS_HANDLE_TRACING_QUERY; s: size 0 disables, otherwise enables
            ProcessIoPriority, // qs: ULONG
            ProcessExecuteFlags, // qs: ULONG
            ProcessResourceManagement,
            ProcessCookie, // q: ULONG
            ProcessImageInformation, // q: SECTION_IMAGE_INFORMATION
            ProcessCycleTime, // q: PROCESS_CYCLE_TIME_INFORMATION
            ProcessPagePriority, // q: ULONG
            ProcessInstrumentationCallback, // 40
            ProcessThreadStackAllocation, // s: PROCESS_STACK_ALLOCATION_INFORMATION, PROCESS_STACK_ALLOCATION_INFORMATION_EX
            ProcessWorkingSetWatchEx, // q: PROCESS_WS_WATCH_INFORMATION_EX[]
            ProcessImageFileNameWin32, // q: UNICODE_STRING
            ProcessImageFileMapping, // q: HANDLE (input)
            ProcessAffinityUpdateMode, // qs: PROCESS_AFFINITY_UPDATE_MODE
            ProcessMemoryAllocationMode, // qs: PROCESS_MEMORY_ALLOCATION_MODE
            ProcessGroupInformation, // q: USHORT[]
            ProcessTokenVirtualizationEnabled, // s: ULONG
            ProcessConsoleHostProcess, // q: ULONG_PTR
            ProcessWindowInformation, // 50, q: PROCESS_WINDOW_INFORMATION
            ProcessHandleInformation, // q: PROCESS_HANDLE_SNAPSHOT_INFORMATION; since: WIN8
            ProcessMitigationPolicy, // s: PROCESS_MITIGATION_POLICY_INFORMATION
            ProcessDynamicFunctionTableInformation,
            ProcessHandleCheckingMode,
            ProcessKeepAliveCount, // q: PROCESS_KEEPALIVE_COUNT_INFORMATION
            ProcessRevokeFileHandles, // s: PROCESS_REVOKE_FILE_HANDLES_INFORMATION
            MaxProcessInfoClass
        };

        private const short SW_SHOW = 5;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
        private const int GENERIC_ALL_ACCESS = 0x10000000;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int STARTF_FORCEONFEEDBACK = 0x00000040;
        private const UInt32 CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        #region ParentProcessUtilities
        // These members must match PROCESS_BASIC_INFORMATION
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public UIntPtr UniqueProcessId;
            /// <summary>
            /// This field holds the parent PID. The layout must mirror the native structure for the
            /// current bitness, which is why pointer-sized fields are used.
            /// </summary>
            public UIntPtr InheritedFromUniqueProcessId;

            public int Size
            {
                get { return Marshal.SizeOf(typeof(ProcessBasicInformation)); }
            }
        }

        [DllImport("NTDLL.DLL", SetLastError = true)]
        private static extern int NtQueryInformationProcess(IntPtr hProcess,
                        PROCESSINFOCLASS pic,
                        ref ProcessBasicInformation pbi,
                        int cb,
                        out int pSize);
        #endregion

        #region ProcessAPIs

        #region PInvoked Functions
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, 
            string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes,
            ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
            uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken,
        uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpThreadAttributes,
        int ImpersonationLevel, int dwTokenType, ref IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle,
            uint DesiredAccess, ref IntPtr TokenHandle);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(
        ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(
            IntPtr lpEnvironment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32", CharSet = CharSet.Auto)]
        private static extern bool GetTokenInformation(IntPtr hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation, int tokenInfoLength, ref int reqLength);

        [DllImport("advapi32", CharSet = CharSet.Auto)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);
        #endregion

        #region PInvoke
        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        private static  bool LaunchProcessAsUser(string cmdLine, IntPtr token, IntPtr envBlock)
        {
            PROCESS_INFORMATION procInfo = new PROCESS_INFORMATION();
            SECURITY_ATTRIBUTES pSec = new SECURITY_ATTRIBUTES();
            SECURITY_ATTRIBUTES tSec = new SECURITY_ATTRIBUTES();
            pSec.nLength = (uint)Marshal.SizeOf(pSec);
            tSec.nLength = (uint)Marshal.SizeOf(tSec);

            STARTUPINFO startInfo = new STARTUPINFO();
            startInfo.cb = (uint)Marshal.SizeOf(startInfo);
            // Targets the interactive desktop so the new process is visible to the user.
            startInfo.lpDesktop = "WinSta0\\Default";
            startInfo.dwFlags = STARTF_USESHOWWINDOW | STARTF_FORCEONFEEDBACK;
            startInfo.wShowWindow = SW_SHOW;

            bool result = CreateProcessAsUser(token,
                            null,
                            cmdLine,
                            ref pSec, ref tSec,
                            false,
                            CREATE_UNICODE_ENVIRONMENT ,
                            envBlock,
                            null,
                            ref startInfo,
                            out procInfo);
            // The error text is built but never logged or returned; callers only see false.
            if (!result)
            {
                int error = Marshal.GetLastWin32Error();
                string message = String.Format("CreateProcessAsUser Error: {0}", error);
            }

            return result;
        }
        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        private static IntPtr GetPrimaryToken(int processId)
        {
            IntPtr token = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            System.Diagnostics.Process proc = null;

            // Get a handle to the user that the shell is running under - token
            try
            {
                proc = System.Diagnostics.Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                string error = string.Format("ProcessID {0} Not Available", processId);
                throw;
            }
            // Only TOKEN_DUPLICATE is requested, and that is enough for DuplicateTokenEx. The
            // original token is closed right after duplication.
            bool result = OpenProcessToken(proc.Handle,
                TOKEN_DUPLICATE, ref token);

            if (result)
            {
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                sa.nLength = (uint)Marshal.SizeOf(sa);

                // Convert the impersonation token into Primary token
                result = DuplicateTokenEx(
                    token,
                    TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY,
                    ref sa,
                    (int)SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    (int)TOKEN_TYPE.TokenPrimary,
                    ref primaryToken);

                // Close the Token that was previously opened.
                CloseHandle(token);
                if (!result)
                {
                    int error = Marshal.GetLastWin32Error();
                    string message = String.Format("DuplicateTokenEx Error: {0}", error);
                }
            }
            else
            {
                int error = Marshal.GetLastWin32Error();
                string message = String.Format("OpenProcessToken Error: {0}", error);
            }

            // IntPtr.Zero means failure. The caller owns a non-zero handle and must close it.
            return primaryToken;
        }
        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        private static IntPtr GetEnvironmentBlock(IntPtr token)
        {
            IntPtr envBlock = IntPtr.Zero;
            // bInherit false builds the block from the user's profile only, not from this
            // process's environment. Zero is returned on failure, and CreateProcessAsUser then
            // receives a null environment.
            bool result = CreateEnvironmentBlock(ref envBlock, token, false);
            if (!result)
            {
                int error = Marshal.GetLastWin32Error();
                string message = String.Format("CreateEnvironmentBlock Error: {0}", error);
            }
            return envBlock;
        }

        #region Launch

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static bool Launch(string appCmdLine, int processId)
        {
            bool result = false;

            // Pids 0 and 1 are rejected outright.
            if (processId > 1)
            {
                IntPtr primaryToken = GetPrimaryToken(processId);

                if (primaryToken != IntPtr.Zero)
                {
                    // The environment block is freed and the token closed whether or not the
                    // launch succeeds.
                    IntPtr envBlock = GetEnvironmentBlock(primaryToken);

                    result = LaunchProcessAsUser(appCmdLine, primaryToken, envBlock);

                    if (envBlock != IntPtr.Zero)
                        DestroyEnvironmentBlock(envBlock);

                    CloseHandle(primaryToken);
                }
            }

            return result;
        }

        #endregion

        #region Process Helper utils

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static string GetProcessNameById(int pid)
        {
            return System.Diagnostics.Process.GetProcessById(pid).ProcessName;
        }

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static System.Diagnostics.Process GetProcessByFileName(string fileName)
        {
            foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    // Reading MainModule throws for processes that cannot be accessed, such as
                    // other bitness or protected ones; those are skipped. The match is exact and
                    // case-sensitive. Only the first hit is returned.
                    if (proc.MainModule.FileName == fileName)
                    {
                        return proc;
                    }
                }
                catch
                {
                } 
            }
            return null;
        }

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static int GetExplorerPID(int forChildPid = 0)
        {
            int pid = 0;

            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("explorer"))
            {
                // With no child pid, the first explorer found is returned; with more than one
                // session, that is whichever the enumeration lists first.
                if (forChildPid == 0)
                {
                    pid = process.Id;
                    break;
                }
                else
                {
                    // Picks the explorer owned by the same user as the child. The child's SID is
                    // recomputed on every pass, and two empty SIDs from failed lookups also
                    // compare equal.
                    if (GetSidFromPid(process.Id) == GetSidFromPid(forChildPid))
                    {
                        pid = process.Id;
                        break;
                    }
                }
            }
            return pid;
        }

        #region internal use only

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static int GetProcessesCountByNameForUserSID(string ProcessName, string OwnerSID)
        {
            int count = 0;
            // Any failure, including an unknown pid from GetPrimaryToken, ends the count early and
            // returns the partial total.
            try
            {
                foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(ProcessName))
                {
                    if (GetSidFromPid(process.Id) == OwnerSID)
                    {
                        count += 1;
                    }
                }
            }
            catch
            {
            }
            return count;
        }
        #endregion

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static string GetSidFromPid(int pid)
        {
            // The primary token obtained here is never closed. An unknown pid throws from
            // GetPrimaryToken before the try block.
            IntPtr token = GetPrimaryToken(pid);
            string sSID = string.Empty;
            IntPtr TokenInformation = Marshal.AllocHGlobal(256);

            try
            {
                // A fixed 256-byte buffer; a TOKEN_USER larger than this makes the call fail, and
                // the result is an empty SID.
                int RequiredLength = 256;

                if (GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, TokenInformation, RequiredLength, ref RequiredLength))
                {
                    TOKEN_USER user = (TOKEN_USER)Marshal.PtrToStructure(TokenInformation, typeof(TOKEN_USER));
                    // The string buffer allocated for the SID by the native call is not freed
                    // here.
                    ConvertSidToStringSid(user.User.Sid, ref sSID);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Marshal.FreeHGlobal(TokenInformation);
            }

            return sSID;
        }

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static System.Diagnostics.Process GetParentProcess(System.Diagnostics.Process p)
        {
            return GetParentProcess(p.Handle);
        }
        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static System.Diagnostics.Process GetParentProcess(int pid)
        {
            var process = System.Diagnostics.Process.GetProcessById(pid);

            // GetProcessById throws for an unknown pid rather than returning null, so this branch
            // does not catch that case.
            if (process == null )
            {
                if (HP.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("GetParentProcess(id): Process is null for id " + pid, 
                        HP.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
                return null;
            }

            var parent = GetParentProcess(process.Handle);
            // Falls back to a Toolhelp snapshot when NtQueryInformationProcess fails, for example
            // on an access-denied handle.
            if (parent == null)
            {
                return GetParentProcessAlternate(pid);
            }

            return parent;
        }

        private static uint TH32CS_SNAPPROCESS = 0x00000002;

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        private static System.Diagnostics.Process GetParentProcessAlternate(int pid)
        {
            try
            {
                IntPtr handle = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
                // A failed snapshot returns INVALID_HANDLE_VALUE (-1), not zero, so this check
                // does not catch it. The snapshot handle is never closed.
                if (handle == IntPtr.Zero)
                {
                    return null;
                }

                PROCESSENTRY32 procEntry = new PROCESSENTRY32();
                // dwSize must be set before Process32First or the call fails.
                procEntry.dwSize = procEntry.Size;
                if (!Process32First(handle, ref procEntry))
                {
                    return null;
                }

                uint parentId = 0;

                do
                {
                    if (pid == procEntry.th32ProcessID)
                    {
                        parentId = procEntry.th32ParentProcessID;
                    }

                } while (parentId == 0 && Process32Next(handle, ref procEntry));

                if (parentId > 0)
                {
                    return System.Diagnostics.Process.GetProcessById((int)parentId);
                }
            }
            catch (Exception ex)
            {
                if (HP.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("GetParentProcessAlternate(pid) exception: " + ex.Message,
                        HP.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
            }
            return null;
        }

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static System.Diagnostics.Process GetParentProcess(IntPtr handle)
        {
            ProcessBasicInformation pbi = new ProcessBasicInformation();
            int status = 0;

            // status is passed both as the return length and as the result; the NTSTATUS return
            // overwrites it, and 0 means success.
            status = NtQueryInformationProcess(handle, PROCESSINFOCLASS.ProcessBasicInformation, 
                ref pbi, pbi.Size, out status);
            if (status == 0)
            {
                try
                {
                    // The parent pid may already have been reused by an unrelated process, or the
                    // parent may have exited; the catch logs and the method returns null.
                    return System.Diagnostics.Process.GetProcessById((int)pbi.InheritedFromUniqueProcessId.ToUInt32());
                }
                catch (Exception ex)
                {
                    if (HP.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    {
                        HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("GetParentProcess(handle) exception: " + ex.Message,
                            HP.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }
                }
            }
            return null;
        }

        [SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        public static List<System.Diagnostics.Process> GetChildren(System.Diagnostics.Process parent)
        {
            List<System.Diagnostics.Process> children = new List<System.Diagnostics.Process>();

            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
            {
                ProcessBasicInformation pbi = new ProcessBasicInformation();
                try
                {
                    int status = 0;

                    // process.Handle throws for processes this account cannot open; those are
                    // silently skipped. A matching pid can also belong to a process that started
                    // after the real parent exited.
                    status = NtQueryInformationProcess(process.Handle, PROCESSINFOCLASS.ProcessBasicInformation, 
                        ref pbi, pbi.Size, out status);
                    // The cast through uint matches the parent's int Id for the 32-bit range of
                    // pids.
                    if (status == 0 && (int)(uint)pbi.InheritedFromUniqueProcessId == parent.Id)
                    {
                        children.Add(process);
                    }
                }
                catch { }
            }
            return children;
        }

        #endregion

        #endregion

        #endregion

        public struct PROCESSENTRY32
        {
            public uint dwSize;

            public uint Size
            {
                get { return (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)); }
            }

            public uint cntUsage;
            public uint th32ProcessID;
            internal IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public Int32 pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// 260 is MAX_PATH, so the marshalled size matches the native PROCESSENTRY32 entry.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        };

        [DllImport(@"kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport(@"kernel32.dll")]
        private static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport(@"kernel32.dll")]
        private static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        private enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        private enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }
    }
}
