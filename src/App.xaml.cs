/*
 * Runs a tray-resident WPF app that routes mouse button events to profile-based actions. OnStartup
 * installs handlers for UI, AppDomain and task exceptions, then InitializeApp builds the profile
 * manager, mouse hook and button mapper, copies saved settings into the hook, links the hook to
 * the mapper, starts the chosen notifiers and builds the tray icon and its menu. The static
 * accessors read the instances InitializeApp creates, so they return null if read before it has
 * run. The menu Exit item and OnExit both dispose the tray icon and stop the hook and notifiers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using H.NotifyIcon;
using ClickForge.Core;
using ClickForge.Models;
using ClickForge.Services;

namespace ClickForge
{
    public partial class App : System.Windows.Application
    {
        private TaskbarIcon? _trayIcon;
        private MouseHookManager? _mouseHook;
        private ButtonMapper? _buttonMapper;
        private ProfileManager? _profileManager;
        private StartupManager? _startupManager;
        private LowBatteryNotifier? _lowBatteryNotifier;
        private CapsLockNotifier? _capsLockNotifier;
        private NumLockNotifier? _numLockNotifier;
        private MicMuteNotifier? _micMuteNotifier;
        private MainWindow? _mainWindow;

        public static ProfileManager ProfileMgr => ((App)Current)._profileManager!;
        public static MouseHookManager MouseHook => ((App)Current)._mouseHook!;
        public static ButtonMapper Mapper => ((App)Current)._buttonMapper!;
        /// <summary>
        /// Every read calls SettingsPersistence.Load again; nothing is cached here, so callers get
        /// a fresh object each time.
        /// </summary>
        public static AppSettings Settings => SettingsPersistence.Load();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Catch unhandled UI thread exceptions
            DispatcherUnhandledException += (s, ev) =>
            {
                AppLogger.Error($"Unhandled UI exception: {ev.Exception}");
                System.Windows.MessageBox.Show("Error: " + ev.Exception.Message, "ClickForge Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after the message box
                // instead of letting WPF end the process.
                ev.Handled = true;
            };

            // Catch unhandled background thread exceptions
            AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
            {
                // ExceptionObject is typed as object, so a thrown value that is not an Exception
                // is not logged.
                if (ev.ExceptionObject is Exception ex)
                    AppLogger.Error($"Unhandled domain exception: {ex}");
            };

            // Catch unobserved task exceptions
            TaskScheduler.UnobservedTaskException += (s, ev) =>
            {
                AppLogger.Error($"Unobserved task exception: {ev.Exception}");
                // SetObserved marks the task exception as observed so it is not raised again as
                // unobserved.
                ev.SetObserved();
            };

            try
            {
                InitializeApp();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Startup failed: {ex}");
                System.Windows.MessageBox.Show("Startup failed: " + ex.Message, "ClickForge Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown leads to OnExit, whose null-conditional calls stop whatever
                // InitializeApp created before it failed.
                Shutdown();
            }
        }

        private void InitializeApp()
        {
            _profileManager = new ProfileManager();
            _mouseHook = new MouseHookManager();
            // The mapper gets a lambda rather than a profile, so each Execute reads the profile
            // active at that moment and profile switches need no new mapper.
            _buttonMapper = new ButtonMapper(() => _profileManager.ActiveProfile);

            _startupManager = new StartupManager();

            // If start-with-Windows is already on, SetEnabled(true) is called again. If it is off,
            // nothing changes.
            if (_startupManager.IsEnabled)
            {
                _startupManager.SetEnabled(true);
            }

            // Load persisted settings
            var settings = Services.SettingsPersistence.Load();
            _mouseHook.ScrollSpeedVertical = settings.ScrollSpeedVertical;
            _mouseHook.ScrollSpeedHorizontal = settings.ScrollSpeedHorizontal;
            _mouseHook.HorizontalScrollEnabled = settings.HorizontalScrollEnabled;
            _mouseHook.SwapScrollDirection = settings.SwapScrollDirection;
            _mouseHook.MouseSpeed = settings.MouseSpeed;
            _mouseHook.AdvancedMouseSpeedEnabled = settings.AdvancedMouseSpeedEnabled;
            _mouseHook.MouseAcceleration = settings.MouseAcceleration;
            _mouseHook.DebugMode = settings.DebugMode;

            // The callback is assigned before Start so that button events arriving right after the
            // hook starts already reach the mapper.
            _mouseHook.OnButtonEvent = (buttonNumber) => _buttonMapper.Execute(buttonNumber);
            _mouseHook.Start();

            // Initialize notification services
            _lowBatteryNotifier = new LowBatteryNotifier();
            _capsLockNotifier = new CapsLockNotifier();
            _numLockNotifier = new NumLockNotifier();
            _micMuteNotifier = new MicMuteNotifier();

            // Start notification watchers based on settings
            ApplyNotificationSettings(settings);

            _trayIcon = new TaskbarIcon
            {
                ToolTipText = "ClickForge",
                Icon = CreateTrayIcon()
            };

            _trayIcon.TrayMouseDoubleClick += (s, ev) => ShowMainWindow();

            var menu = new System.Windows.Controls.ContextMenu();
            var openItem = new System.Windows.Controls.MenuItem { Header = "Open Settings" };
            openItem.Click += (s, ev) => ShowMainWindow();
            menu.Items.Add(openItem);
            // The header is set from IsRunning after Start, so it shows "Stop Monitor" only if the
            // hook actually started.
            var toggleItem = new System.Windows.Controls.MenuItem
            {
                Header = _mouseHook.IsRunning ? "Stop Monitor" : "Start Monitor"
            };
            toggleItem.Click += (s, ev) =>
            {
                if (_mouseHook.IsRunning) _mouseHook.Stop();
                else _mouseHook.Start();
                toggleItem.Header = _mouseHook.IsRunning ? "Stop Monitor" : "Start Monitor";
            };
            menu.Items.Add(toggleItem);
            menu.Items.Add(new System.Windows.Controls.Separator());
            // The menu starts as Open (0), toggle (1) and separator (2), so profile items go in
            // from index 3. The separator and Exit added next end up after them.
            RefreshProfileMenu(menu);
            menu.Items.Add(new System.Windows.Controls.Separator());
            var exitItem = new System.Windows.Controls.MenuItem { Header = "Exit" };
            exitItem.Click += (s, ev) =>
            {
                // Shutdown runs OnExit, which makes these same dispose and stop calls a second
                // time.
                _trayIcon?.Dispose();
                _mouseHook?.Stop();
                _lowBatteryNotifier?.Stop();
                _capsLockNotifier?.Stop();
                _numLockNotifier?.Stop();
                _micMuteNotifier?.Stop();
                System.Windows.Application.Current.Shutdown();
            };
            menu.Items.Add(exitItem);
            // Rebuilding on every open shows profiles added, renamed or activated since the last
            // open, and resyncs the toggle label if the hook was started or stopped elsewhere.
            menu.Opened += (s, ev) =>
            {
                RefreshProfileMenu(menu);
                toggleItem.Header = _mouseHook.IsRunning ? "Stop Monitor" : "Start Monitor";
            };
            _trayIcon.ContextMenu = menu;
            // The icon is built in code rather than declared in XAML, so it is created explicitly
            // here to appear in the tray.
            _trayIcon.ForceCreate(false);

            AppLogger.Info("ClickForge started");
            ShowMainWindow();
        }

        /// <summary>
        /// The loop removes the profile items from the last build. It stops at index 3 when that
        /// item is not a MenuItem tagged "profile". The Separator is not a MenuItem, so the cast
        /// gives null and the loop stops. For example, with three profiles, the items at 3, 4 and 5
        /// are removed, then the separator moves to 3 and ends the loop. New items are then
        /// inserted at 3, 4 and 5 in Profiles order, and the item whose Id equals ActiveProfileID
        /// is checked.
        /// </summary>
        private void RefreshProfileMenu(System.Windows.Controls.ContextMenu menu)
        {
            if (_profileManager == null) return;

            // Remove old profile items — always starts at index 3, remove until a non-profile item is reached
            while (menu.Items.Count > 3)
            {
                var item = menu.Items[3] as System.Windows.Controls.MenuItem;
                if (item == null) break;
                if (item.Tag as string != "profile") break;
                menu.Items.RemoveAt(3);
            }

            int insertIndex = 3;
            foreach (var profile in _profileManager.Profiles)
            {
                var profileItem = new System.Windows.Controls.MenuItem
                {
                    Header = profile.Name,
                    IsChecked = profile.Id == _profileManager.ActiveProfileID,
                    Tag = "profile"
                };
                // Only the Id is captured, and the profile is looked up again when clicked. If it
                // was deleted in the meantime, FirstOrDefault returns null and the click does
                // nothing.
                var profileId = profile.Id;
                profileItem.Click += (s, ev) =>
                {
                    var p = _profileManager.Profiles.FirstOrDefault(p => p.Id == profileId);
                    if (p != null) _profileManager.SetActive(p);
                };
                menu.Items.Insert(insertIndex++, profileItem);
            }
        }

        public void ShowMainWindow()
        {
            // A window that was closed is no longer loaded and cannot be shown again, so a new
            // MainWindow is built in that case.
            if (_mainWindow == null || !_mainWindow.IsLoaded)
                _mainWindow = new MainWindow();
            _mainWindow.Show();
            _mainWindow.Activate();
            // Show and Activate do not restore a minimized window, so its state is set back to
            // Normal explicitly.
            if (_mainWindow.WindowState == WindowState.Minimized)
                _mainWindow.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Loads the 16×16 image from the .ico file next to the executable. The clone outlives the
        /// disposed original. If the file is missing or any step throws, it falls back to a 32×32
        /// bitmap with a dark circle and "CF" text, turned into an icon through GetHicon.
        /// </summary>
        private static System.Drawing.Icon CreateTrayIcon()
        {
            try
            {
                var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "Icons", "clickforge-logo.ico");
                if (System.IO.File.Exists(icoPath))
                {
                    using var icon = new System.Drawing.Icon(icoPath, new System.Drawing.Size(16, 16));
                    return (System.Drawing.Icon)icon.Clone();
                }
            }
            catch { }

            var bmp = new System.Drawing.Bitmap(32, 32);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(50, 50, 55));
            g.FillEllipse(brush, 1, 1, 30, 30);
            using var font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold);
            using var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 180, 255));
            var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            g.DrawString("CF", font, textBrush, new System.Drawing.RectangleF(0, 0, 32, 32), sf);
            return System.Drawing.Icon.FromHandle(bmp.GetHicon());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _trayIcon?.Dispose();
            _mouseHook?.Stop();
            _lowBatteryNotifier?.Stop();
            _capsLockNotifier?.Stop();
            _numLockNotifier?.Stop();
            _micMuteNotifier?.Stop();
            base.OnExit(e);
        }

        /// <summary>
        /// Called with the loaded settings at startup and public for later calls. Each flag starts
        /// or stops its own notifier. The null checks let it run before the notifiers exist, in
        /// which case it does nothing.
        /// </summary>
        public void ApplyNotificationSettings(AppSettings settings)
        {
            if (_lowBatteryNotifier != null)
            {
                if (settings.NotifyLowBattery) _lowBatteryNotifier.Start();
                else _lowBatteryNotifier.Stop();
            }
            if (_capsLockNotifier != null)
            {
                if (settings.NotifyCapsLock) _capsLockNotifier.Start();
                else _capsLockNotifier.Stop();
            }
            if (_numLockNotifier != null)
            {
                if (settings.NotifyNumLock) _numLockNotifier.Start();
                else _numLockNotifier.Stop();
            }
            if (_micMuteNotifier != null)
            {
                if (settings.NotifyMicMuteUnmute) _micMuteNotifier.Start();
                else _micMuteNotifier.Stop();
            }
        }
    }

    public static class EnumHelper
    {
        /// <summary>
        /// Enum.GetValues runs once when the class is first used, and every caller receives the
        /// same array instances.
        /// </summary>
        public static ButtonAction[] Actions { get; } = Enum.GetValues<ButtonAction>();
        public static ButtonModifierTrigger[] ModifierTriggers { get; } = Enum.GetValues<ButtonModifierTrigger>();
    }
}
