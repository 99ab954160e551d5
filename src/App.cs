/*
 * Lets only one copy of the app run per session, then starts settings, theme, zoom, the main
 * window, clipboard history and a tray icon. A named mutex decides which process runs. A later
 * launch signals a named auto-reset event and shuts down. The running copy waits on that event on
 * a thread-pool thread and moves the restore onto the UI thread. When launched with --updated, the
 * new process waits up to 15 seconds for the old one to let go of the mutex. A right-click on the
 * tray icon opens a menu anchored to a hidden 1x1 window at the cursor.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia
{
    public partial class App : Application
    {
        /// <summary>
        /// -1 is the Win32 ASFW_ANY value, which lets whichever process handles the activation
        /// signal bring its window to the front.
        /// </summary>
        private const int AsfwAny = -1;
        /// <summary>
        /// These SetWindowPos flags only move the host window: its size, z-order and activation
        /// stay the same.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;

        private System.Windows.Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// The static field keeps the mutex referenced for the whole process, so its ownership
        /// lasts until exit.
        /// </summary>
        private static Mutex? _instance;
        private static EventWaitHandle? _activate;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // If the name already exists, initiallyOwned is ignored and createdNew is false, so
            // this process does not own the mutex.
            _instance = new Mutex(true, "Local\\fensaTia.Instance", out bool createdNew);
            bool updated = e.Args.Contains("--updated");
            if (!createdNew && updated)
            {
                // 업데이트 직후에는 이전 버전이 끝날 때까지 잠시 기다립니다.
                try
                {
                    createdNew = _instance.WaitOne(TimeSpan.FromSeconds(15));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still passes ownership to this wait, so the update
                    // proceeds as the sole instance.
                    createdNew = true;
                }
            }

            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\fensaTia.Activate");
            if (!createdNew)
            {
                // 이미 실행 중인 창을 앞으로 불러오고 이 프로세스는 끝냅니다.
                AllowSetForegroundWindow(AsfwAny);
                _activate.Set();
                // Shutdown does not stop this method, so the return skips the rest of startup.
                Shutdown();
                return;
            }

            // A timeout of -1 waits forever, and executeOnlyOnce false keeps the wait registered
            // for every later launch. The callback runs on a pool thread, so the restore is posted
            // to the dispatcher.
            ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) =>
            {
                Dispatcher.BeginInvoke(new Action(RestoreMainWindow));
            }, null, -1, false);

            // Registers the code-page encodings, which .NET does not provide by default beyond a
            // few built-in ones.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            AppSettings.Load();
            ThemeService.Apply(AppSettings.Current.Theme);
            EditorZoom.Apply(AppSettings.Current.EditorFontSize);
            // Marking the exception handled keeps the app running after the toast instead of
            // letting it terminate.
            DispatcherUnhandledException += (_, args) =>
            {
                Ui.Toast("문제가 생겨 작업을 끝내지 못했습니다: " + args.Exception.Message);
                args.Handled = true;
            };
            UpdateService.CleanUp();

            // Created only after settings, theme and zoom are applied, so the window opens with
            // them.
            MainWindow = new Views.MainWindow();
            MainWindow.Show();
            if (updated)
            {
                ((Views.MainWindow)MainWindow).ShowToast($"v{UpdateService.Current} 버전으로 업데이트했습니다.");
            }
            ClipboardHistory.Start(MainWindow);

            // The stream is only needed to build the Icon and is disposed when the using block
            // ends.
            using (System.IO.Stream stream = GetResourceStream(new Uri("pack://application:,,,/fensaTia;component/Assets/app.ico")).Stream)
            {
                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Text = "FensaTia",
                    Icon = new System.Drawing.Icon(stream, 32, 32),
                    Visible = true
                };
                _trayIcon.DoubleClick += (_, _) => RestoreMainWindow();
                _trayIcon.MouseUp += (_, args) =>
                {
                    if (args.Button == System.Windows.Forms.MouseButtons.Right)
                    {
                        ShowTrayMenu();
                    }
                };
            }
        }

        /// <summary>
        /// The Forms cursor position and SetWindowPos both use physical screen pixels, so the host
        /// is placed without a DPI conversion, which setting Left and Top in WPF units would
        /// require.
        /// </summary>
        private void ShowTrayMenu()
        {
            // 메뉴가 커서 위치에 뜨도록 보이지 않는 작은 창을 기준으로 삼습니다.
            Window host = new Window
            {
                Width = 1,
                Height = 1,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true
            };
            System.Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
            // SourceInitialized fires once the HWND exists, before the window first appears, so
            // the move happens before it is seen.
            host.SourceInitialized += (_, _) =>
            {
                SetWindowPos(new WindowInteropHelper(host).Handle, IntPtr.Zero, cursor.X, cursor.Y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
            };
            host.Show();
            host.Activate();

            // Top placement opens the menu above the cursor point.
            ContextMenu menu = new ContextMenu
            {
                PlacementTarget = host,
                Placement = PlacementMode.Top
            };
            menu.Items.Add(TrayItem("열기", RestoreMainWindow));
            menu.Items.Add(new Separator());
            menu.Items.Add(TrayItem("종료", () => ((Views.MainWindow)MainWindow).ExitApp()));
            // The host window closes whether the menu closes by a choice or by dismissal.
            menu.Closed += (_, _) => host.Close();
            menu.IsOpen = true;
        }

        private static MenuItem TrayItem(string header, Action click)
        {
            MenuItem item = new MenuItem { Header = header };
            item.Click += (_, _) => click();
            return item;
        }

        /// <summary>
        /// Show brings back a window that was hidden. A minimized window is set to Normal before
        /// Activate.
        /// </summary>
        private void RestoreMainWindow()
        {
            MainWindow.Show();
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            MainWindow.Activate();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                // The Icon was built here from the resource stream, so it is disposed along with
                // the NotifyIcon.
                _trayIcon.Icon?.Dispose();
                _trayIcon.Dispose();
            }
            base.OnExit(e);
        }
    }
}
