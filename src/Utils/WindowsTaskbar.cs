/*
 * Shows progress on a form's taskbar button through the shell's ITaskbarList3 COM interface. One
 * lazily created Windows7Taskbar instance holds the COM object, initialised once by HrInit, and it
 * and the OS check both use double-checked locking on one shared lock. The Form extension methods
 * are the entry points: they return at once before Windows version 6.1 and swallow any exception,
 * so progress display never breaks the caller.
 */
namespace SolutionsFrameworkService.ELRITRA.Utils
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    partial class Windows7Taskbar
    {
        private static readonly object syncLock = new object();

        private ITaskbarList3 _taskbar;

        private static bool? isAvailable = null;
        public static bool IsAvailable
        {
            get
            {
                if (isAvailable == null)
                {
                    lock (syncLock)
                    {
                        if (isAvailable == null)
                        {
                            var version = Environment.OSVersion.Version;

                            // Compared against 6.1, so for example 10.0 gives true and 6.0 gives
                            // false. The result is cached for the life of the process.
                            isAvailable = version >= new Version(6, 1);
                        }
                    }
                }

                return (bool)isAvailable;
            }
        }

        /// <summary>
        /// Methods are declared in the native vtable order, since COM calls are dispatched by slot,
        /// so reordering or removing one would call the wrong method. With PreserveSig and void
        /// returns, failure HRESULTs are dropped.
        /// </summary>
        [ComImport]
        [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            [PreserveSig]
            void HrInit();

            [PreserveSig]
            void AddTab(IntPtr hwnd);

            [PreserveSig]
            void DeleteTab(IntPtr hwnd);

            [PreserveSig]
            void ActivateTab(IntPtr hwnd);

            [PreserveSig]
            void SetActiveAlt(IntPtr hwnd);

            [PreserveSig]
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);

            [PreserveSig]
            void SetProgressValue(IntPtr hwnd, UInt64 ullCompleted, UInt64 ullTotal);

            [PreserveSig]
            void SetProgressState(IntPtr hwnd, Windows7TaskbarState state);
        }

        private static Windows7Taskbar instance;
        public static Windows7Taskbar Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncLock)
                    {
                        if (instance == null)
                        {
                            instance = new Windows7Taskbar();
                        }
                    }
                }

                return instance;
            }
        }


        /// <summary>
        /// Private so Instance is the only way to create one. HrInit runs before any other call on
        /// the COM object.
        /// </summary>
        private Windows7Taskbar()
        {
            _taskbar = (ITaskbarList3)new CTaskbarList();
            _taskbar.HrInit();
        }

        internal void SetProgressState(IntPtr hwnd, Windows7TaskbarState state)
        {
            if (!IsAvailable) return;
            if (hwnd == IntPtr.Zero) return;
            Instance._taskbar.SetProgressState(hwnd, state);
        }
        internal void SetProgressValue(IntPtr hwnd, double value, double max)
        {
            if (!IsAvailable) return;
            if (hwnd == IntPtr.Zero) return;
            // The casts truncate fractions, so value 42.7 of max 100.0 shows as 42 of 100.
            Instance._taskbar.SetProgressValue(hwnd, (ulong)value, (ulong)max);
        }
    }
    public static class Windows7TaskbarExtension
    {
        public static void SetProgressState(this Form window, Windows7TaskbarState state)
        {
            if (!Windows7Taskbar.IsAvailable) return;
            try
            {
                Windows7Taskbar.Instance.SetProgressState(window.Handle, state);

            }
            catch { }
        }
        public static void SetProgressValue(this Form window, double value, double max)
        {
            if (!Windows7Taskbar.IsAvailable) return;
            try
            {
                Windows7Taskbar.Instance.SetProgressValue(window.Handle, value, max);

            }
            catch { }
        }


    }

    public enum Windows7TaskbarState
    {
        NoProgress = 0,
        Indeterminate = 1,
        Normal = 2,
        Error = 4,
        Paused = 8
    }

    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class CTaskbarList
    {
    }
}
