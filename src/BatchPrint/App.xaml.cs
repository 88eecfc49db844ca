/*
 * Keeps one running copy through a named system mutex taken at startup; a later launch restores
 * and focuses the existing copy's main window, then shuts itself down. Only the copy that owns the
 * mutex releases it on exit.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace BatchPrint
{
    public partial class App : Application
    {
        private const string MutexName = "SelroLix_B39BBD19-D460-4A45-9AEE-4C8951F2A949";
        private static Mutex _mutex;
        private static bool _instance_owner;

        /// <summary>
        /// Run Single Instance
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // isNew is false when another process already holds this name, so this launch doesn't
            // own the mutex.
            _mutex = new Mutex(true, MutexName, out bool isNew);
            if (!isNew)
            {
                Process current_process = Process.GetCurrentProcess();
                Process[] processByName = Process.GetProcessesByName(current_process.ProcessName);

                foreach (Process process in processByName)
                {
                    // The name lookup also returns this process, so its own Id is skipped.
                    if (process.Id != current_process.Id)
                    {
                        ShowWindowAsync(process.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(process.MainWindowHandle);

                        break;
                    }
                }

                // Returning before base.OnStartup keeps this copy from opening its window.
                Shutdown();    // close app
                return;
            }

            _instance_owner = true;
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A non-owner calling ReleaseMutex would throw, so only the owning copy releases it.
            if (_instance_owner)
            {
                _mutex?.ReleaseMutex();
                _mutex?.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Restore a window and bring it to the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        private const int SW_RESTORE = 9;
    }
}
