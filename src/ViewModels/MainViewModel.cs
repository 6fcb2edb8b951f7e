/*
 * Connects the main window to the app's shared profile manager and mouse hook, and handles
 * settings, profiles, button mappings and license-gated features. Initialize must run first. It
 * picks up the shared instances, works out the plan's feature flags, fills the profile list, loads
 * the saved settings limited by those flags, and subscribes to hook events. While it runs, an
 * initializing flag holds off saves and guard handlers. After that, most setting-change handlers
 * push their value into the hook and rewrite the settings file, while the theme, language and
 * notification handlers use suppression flags to undo locked changes without re-entering
 * themselves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using ClickForge.Core;
using ClickForge.Models;
using ClickForge.Services;

namespace ClickForge.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        [ObservableProperty] private string _selectedTab = "Buttons";
        [ObservableProperty] private string _selectedButtonsSubTab = "Buttons";
        [ObservableProperty] private bool _isMonitorRunning;
        [ObservableProperty] private string _activeProfileName = "Default";
        /// <summary>
        /// Replaced as a whole by RefreshProfiles rather than edited in place, so bindings see a
        /// new collection after every profile operation.
        /// </summary>
        [ObservableProperty] private ObservableCollection<TrackballProfile> _profiles = new();
        [ObservableProperty] private TrackballProfile _selectedProfile;
        /// <summary>
        /// Holds a copy of the active profile's mappings, rebuilt from the profile whenever the
        /// profile list is refreshed or the selection changes.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ButtonMapping> _currentMappings = new();
        [ObservableProperty] private double _scrollSpeedVertical = 1.0;
        [ObservableProperty] private double _scrollSpeedHorizontal = 1.0;
        [ObservableProperty] private bool _horizontalScrollEnabled;
        [ObservableProperty] private bool _swapScrollDirection;
        [ObservableProperty] private double _mouseSpeed = 1.0;
        [ObservableProperty] private bool _advancedMouseSpeedEnabled = true;
        [ObservableProperty] private double _mouseAcceleration = 0.6;
        [ObservableProperty] private string _themeSelection = "System";
        [ObservableProperty] private string _selectedLanguage = "English";
        [ObservableProperty] private bool _launchAtLogin;
        [ObservableProperty] private bool _debugMode;
        [ObservableProperty] private bool _notifyLowBattery = true;
        [ObservableProperty] private bool _notifyCapsLock = true;
        [ObservableProperty] private bool _notifyNumLock = true;
        [ObservableProperty] private bool _notifyMicMute = true;
        [ObservableProperty] private string _licenseKeyInput = "";
        [ObservableProperty] private string _licensePlanText = "";
        [ObservableProperty] private string _licenseStatusText = "";
        [ObservableProperty] private string _licenseDeviceCode = "";
        [ObservableProperty] private int _trialDaysRemaining;
        /// <summary>
        /// These feature flags are set only by RefreshLicenseState, from the current license plan.
        /// </summary>
        [ObservableProperty] private bool _canManageMultipleProfiles;
        [ObservableProperty] private bool _canImportExportBackup;
        [ObservableProperty] private bool _canChangeAppearance;
        [ObservableProperty] private bool _canConfigureNotifications;
        [ObservableProperty] private bool _hasUpdateAccess;
        [ObservableProperty] private bool _canBuyLicense;
        [ObservableProperty] private bool _isTrialPlan;
        [ObservableProperty] private bool _isExpiredTrial;
        [ObservableProperty] private string _lastEventInfo = "No events yet";
        /// <summary>
        /// int.MinValue means nothing is highlighted; it cannot clash with -1, which hook events
        /// use for "no button".
        /// </summary>
        [ObservableProperty] private int _highlightedButtonNumber = int.MinValue;

        private readonly LicenseService _licenseService = new();

        public ObservableCollection<string> AvailableLanguages { get; } = new()
        {
            "English",
            "Español"
        };

        /// <summary>
        /// Created in Initialize; clears the button highlight a fixed delay after the most recent
        /// button event.
        /// </summary>
        private DispatcherTimer? _highlightTimer;

        private ProfileManager? _profileManager;
        private MouseHookManager? _mouseHook;
        /// <summary>
        /// While true, SaveSettings does nothing and the appearance and notification guards return
        /// early, so loading values one by one neither rewrites the file nor reverts anything.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// These two flags are set around a handler's own revert assignment, so the nested change
        /// notification returns at once instead of running the guard again.
        /// </summary>
        private bool _suppressAppearanceGuards;
        private bool _suppressNotificationGuards;

        public void Initialize()
        {
            // Set before any property is assigned; each assignment below fires a generated change
            // handler.
            _isInitializing = true;
            _profileManager = App.ProfileMgr;
            // The hook is stored before settings load, so the change handlers below pass the
            // loaded speeds and scroll options into it even though saving is held off.
            _mouseHook = App.MouseHook;
            // Must come before RefreshProfiles and the settings load, because both read the
            // feature flags this call sets.
            RefreshLicenseState();
            RefreshProfiles();

            // Load settings
            var settings = SettingsPersistence.Load();
            ScrollSpeedVertical = settings.ScrollSpeedVertical;
            ScrollSpeedHorizontal = settings.ScrollSpeedHorizontal;
            HorizontalScrollEnabled = settings.HorizontalScrollEnabled;
            SwapScrollDirection = settings.SwapScrollDirection;
            MouseSpeed = settings.MouseSpeed;
            AdvancedMouseSpeedEnabled = settings.AdvancedMouseSpeedEnabled;
            MouseAcceleration = settings.MouseAcceleration;
            // Without appearance rights the stored theme and language are ignored. The guard
            // handlers return early during initialization, so theme and language are applied by
            // the explicit calls after this block.
            ThemeSelection = CanChangeAppearance ? settings.GeneralTheme : "System";
            SelectedLanguage = CanChangeAppearance
                ? LocalizationService.NormalizeLanguage(settings.GeneralLanguage)
                : "English";
            DebugMode = settings.DebugMode;
            // With notifications locked, a stored true is read as false.
            NotifyLowBattery = CanConfigureNotifications && settings.NotifyLowBattery;
            NotifyCapsLock = CanConfigureNotifications && settings.NotifyCapsLock;
            NotifyNumLock = CanConfigureNotifications && settings.NotifyNumLock;
            NotifyMicMute = CanConfigureNotifications && settings.NotifyMicMuteUnmute;
            // Read from StartupManager, not from the settings file. If it reports enabled, the
            // change handler calls SetEnabled(true) again.
            LaunchAtLogin = new StartupManager().IsEnabled;
            IsMonitorRunning = _mouseHook?.IsRunning ?? false;
            ApplyThemeSelection();
            LocalizationService.ApplyLanguage(SelectedLanguage);

            _highlightTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            // Stopping inside Tick makes the timer fire once per Start.
            _highlightTimer.Tick += (_, _) =>
            {
                _highlightTimer.Stop();
                HighlightedButtonNumber = int.MinValue;
            };

            // Subscribe to hook events
            if (_mouseHook != null)
            {
                // Keeps the running state and the last-event text in step with the hook.
                _mouseHook.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(MouseHookManager.IsRunning))
                        IsMonitorRunning = _mouseHook.IsRunning;
                    if (e.PropertyName == nameof(MouseHookManager.LastEvent) && _mouseHook.LastEvent != null)
                    {
                        var ev = _mouseHook.LastEvent;
                        LastEventInfo = $"[{ev.Type}] btn={ev.ButtonNumber} dx={ev.ScrollDeltaX} dy={ev.ScrollDeltaY}";

                        // Events with no button (reported as -1) update the text but do not
                        // highlight anything.
                        if (ev.ButtonNumber != -1)
                        {
                            HighlightedButtonNumber = ev.ButtonNumber;
                            // Stop then Start restarts the 800 ms countdown, so rapid presses keep
                            // the highlight until 800 ms after the last one.
                            _highlightTimer?.Stop();
                            _highlightTimer?.Start();
                        }
                    }
                };
            }

            _isInitializing = false;
            // Once the flag is cleared, one save writes the limited values back. For example, a
            // stored "Dark" theme under a trial plan becomes "System" in the file.
            SaveSettings();
        }

        /// <summary>
        /// Before Initialize sets the manager this does nothing. Without multi-profile rights only
        /// the first profile is listed. Selection prefers the manager's active profile and falls
        /// back to the first visible one. For example, with profiles A and B, B active and a trial
        /// plan, only A is listed and A is selected; if the selection changes,
        /// OnSelectedProfileChanged makes A the active profile.
        /// </summary>
        public void RefreshProfiles()
        {
            if (_profileManager == null) return;
            var visibleProfiles = CanManageMultipleProfiles
                ? _profileManager.Profiles.ToList()
                : _profileManager.Profiles.Take(1).ToList();
            Profiles = new ObservableCollection<TrackballProfile>(visibleProfiles);
            var active = visibleProfiles.FirstOrDefault(p => p.Id == _profileManager.ActiveProfileID)
                         ?? visibleProfiles.FirstOrDefault();
            SelectedProfile = active;
            ActiveProfileName = active?.Name ?? "Default";
            // With no visible profile the mappings list becomes empty instead of null.
            CurrentMappings = new ObservableCollection<ButtonMapping>(active?.Mappings ?? new List<ButtonMapping>());
        }

        #region Commands

        [RelayCommand]
        private void ToggleMonitor()
        {
            if (_mouseHook == null) return;
            // IsMonitorRunning is not set here; it follows the hook's own IsRunning change
            // notification.
            if (_mouseHook.IsRunning)
                _mouseHook.Stop();
            else
                _mouseHook.Start();
        }

        [RelayCommand]
        private void CreateProfile()
        {
            if (!CanManageMultipleProfiles)
            {
                NotificationService.Show("Plus $22 required for multiple profiles.", 2500);
                return;
            }
            // The name is based on the current count: with 3 profiles the new one is "Profile 4".
            // Unlike CreateProfileWithName, the new profile is not made active.
            _profileManager?.CreateProfile($"Profile {_profileManager.Profiles.Count + 1}");
            RefreshProfiles();
        }

        /// <summary>
        /// A name that is empty or only whitespace after trimming is ignored without a message.
        /// </summary>
        public void CreateProfileWithName(string name)
        {
            if (!CanManageMultipleProfiles)
            {
                NotificationService.Show("Plus $22 required for multiple profiles.", 2500);
                return;
            }
            if (_profileManager == null)
                return;

            var trimmedName = name.Trim();
            if (string.IsNullOrWhiteSpace(trimmedName))
                return;

            var created = _profileManager.CreateProfile(trimmedName);
            // The new profile is made active before the refresh so RefreshProfiles picks it as the
            // selection.
            _profileManager.SetActive(created);
            RefreshProfiles();
            // Selects the matching instance from the rebuilt collection by id, and keeps the
            // current selection if none matches.
            SelectedProfile = Profiles.FirstOrDefault(p => p.Id == created.Id) ?? SelectedProfile;
        }

        [RelayCommand]
        private void DuplicateProfile()
        {
            if (!CanManageMultipleProfiles)
            {
                NotificationService.Show("Plus $22 required for multiple profiles.", 2500);
                return;
            }
            // Acts on the selected profile, which OnSelectedProfileChanged keeps equal to the
            // active one.
            if (SelectedProfile != null)
            {
                _profileManager?.Duplicate(SelectedProfile);
                RefreshProfiles();
            }
        }

        [RelayCommand]
        private void DeleteProfile()
        {
            if (!CanManageMultipleProfiles)
            {
                NotificationService.Show("Plus $22 required for multiple profiles.", 2500);
                return;
            }
            if (SelectedProfile != null)
            {
                _profileManager?.Delete(SelectedProfile);
                RefreshProfiles();
            }
        }

        [RelayCommand]
        private void RenameProfile(string newName)
        {
            // Whitespace-only names are ignored, and the name is passed through untrimmed.
            if (SelectedProfile != null && !string.IsNullOrWhiteSpace(newName))
            {
                _profileManager?.Rename(SelectedProfile.Id, newName);
                RefreshProfiles();
            }
        }

        [RelayCommand]
        private void AddButton()
        {
            if (_profileManager == null) return;
            // Uses the manager's active profile, not SelectedProfile. Scroll virtual numbers and
            // numbers below 2 are left out; the highest remaining number plus one becomes the next
            // button. For example, numbers 1, 2 and 4 give 5, and with no number of 2 or more,
            // DefaultIfEmpty(1) gives 2.
            int nextBtn = _profileManager.ActiveProfile
                .Mappings
                .Where(m => m.ButtonNumber >= 2 && !ProfileManager.IsScrollVirtualButtonNumber(m.ButtonNumber))
                .Select(m => m.ButtonNumber)
                .DefaultIfEmpty(1).Max() + 1;
            _profileManager.AddExtraButtonMapping(nextBtn);
            RefreshProfiles();
        }

        [RelayCommand]
        private void AddScroll()
        {
            _profileManager?.AddScrollMappings();
            RefreshProfiles();
        }

        /// <summary>
        /// UpdateMapping, RemoveMapping and MoveMapping all target the active profile id, do
        /// nothing when there is no manager or no active id, and refresh afterwards so
        /// CurrentMappings reflects the change.
        /// </summary>
        public void UpdateMapping(ButtonMapping mapping)
        {
            if (_profileManager?.ActiveProfileID != null)
            {
                _profileManager.UpdateMapping(mapping, _profileManager.ActiveProfileID.Value);
                RefreshProfiles();
            }
        }

        public void RemoveMapping(ButtonMapping mapping)
        {
            if (_profileManager?.ActiveProfileID != null)
            {
                _profileManager.RemoveExtraMapping(mapping.Id, _profileManager.ActiveProfileID.Value);
                RefreshProfiles();
            }
        }

        public void MoveMapping(ButtonMapping mapping, bool up)
        {
            if (_profileManager?.ActiveProfileID != null)
            {
                // The up flag selects the direction of the move within the active profile's
                // mapping order.
                _profileManager.MoveMapping(mapping.Id, _profileManager.ActiveProfileID.Value, up);
                RefreshProfiles();
            }
        }

        [RelayCommand]
        private void ExportBackup()
        {
            if (!CanImportExportBackup)
            {
                NotificationService.Show("Plus $22 required for backup import/export.", 2500);
                return;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                FileName = "ClickForge_Backup.json"
            };
            // ShowDialog returns a nullable bool, and only true continues; cancelling returns
            // false.
            if (dialog.ShowDialog() == true)
            {
                // The backup takes its settings from what is stored on disk, not from this
                // object's properties.
                var settings = SettingsPersistence.Load();
                _profileManager?.ExportBackup(dialog.FileName, settings);
            }
        }

        [RelayCommand]
        private void ImportBackup()
        {
            if (!CanImportExportBackup)
            {
                NotificationService.Show("Plus $22 required for backup import/export.", 2500);
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "JSON files (*.json)|*.json" };
            if (dialog.ShowDialog() == true)
            {
                // Any exception thrown during the import is caught below and shown in a message
                // box.
                try
                {
                    var result = _profileManager?.ImportBackup(dialog.FileName);
                    if (result?.Settings != null)
                    {
                        // The backup's settings are saved first and then copied into the
                        // properties. Each assignment runs its change handler, which updates the
                        // hook and saves again, and the theme, language and notification guards
                        // still check the plan.
                        SettingsPersistence.Save(result.Settings);
                        var settings = result.Settings;
                        ScrollSpeedVertical = settings.ScrollSpeedVertical;
                        ScrollSpeedHorizontal = settings.ScrollSpeedHorizontal;
                        HorizontalScrollEnabled = settings.HorizontalScrollEnabled;
                        SwapScrollDirection = settings.SwapScrollDirection;
                        MouseSpeed = settings.MouseSpeed;
                        AdvancedMouseSpeedEnabled = settings.AdvancedMouseSpeedEnabled;
                        MouseAcceleration = settings.MouseAcceleration;
                        ThemeSelection = settings.GeneralTheme;
                        SelectedLanguage = LocalizationService.NormalizeLanguage(settings.GeneralLanguage);
                        DebugMode = settings.DebugMode;
                        NotifyLowBattery = settings.NotifyLowBattery;
                        NotifyCapsLock = settings.NotifyCapsLock;
                        NotifyNumLock = settings.NotifyNumLock;
                        NotifyMicMute = settings.NotifyMicMuteUnmute;
                    }
                    // Runs even when the backup carried no settings, so imported profiles always
                    // appear.
                    RefreshProfiles();
                    // Reports 0 when the import returned no result.
                    System.Windows.MessageBox.Show($"Imported {result?.ProfileCount ?? 0} profiles.", "Import Complete");
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Import failed: " + ex.Message, "Error");
                }
            }
        }

        [RelayCommand]
        private void ActivateLicense()
        {
            // On success the snapshot returned by activation is used directly instead of reading a
            // new one from the service.
            if (_licenseService.TryActivate(LicenseKeyInput, out var snapshot, out var message))
            {
                RefreshLicenseState(snapshot);
                // The number of visible profiles depends on the plan, so the list is rebuilt after
                // the flags change.
                RefreshProfiles();
                NotificationService.Show(message, 2500);
                // Rewrites the settings file under the new plan's flags; the values that were
                // locked are not reloaded from storage here.
                SaveSettings();
                return;
            }

            NotificationService.Show(message, 2500);
        }

        #endregion

        #region Settings Save

        /// <summary>
        /// Still does nothing while Initialize is running.
        /// </summary>
        public void ForceSaveSettings() => SaveSettings();

        /// <summary>
        /// Load, modify, save: any field this class does not assign keeps its stored value. Locked
        /// features are written as their defaults ("System", "English", notifications off).
        /// </summary>
        private void SaveSettings()
        {
            if (_isInitializing) return;
            var s = SettingsPersistence.Load();
            s.ScrollSpeedVertical = ScrollSpeedVertical;
            s.ScrollSpeedHorizontal = ScrollSpeedHorizontal;
            s.HorizontalScrollEnabled = HorizontalScrollEnabled;
            s.SwapScrollDirection = SwapScrollDirection;
            s.MouseSpeed = MouseSpeed;
            s.AdvancedMouseSpeedEnabled = AdvancedMouseSpeedEnabled;
            s.MouseAcceleration = MouseAcceleration;
            s.GeneralTheme = CanChangeAppearance ? ThemeSelection : "System";
            s.GeneralLanguage = CanChangeAppearance ? SelectedLanguage : "English";
            s.DebugMode = DebugMode;
            s.NotifyLowBattery = CanConfigureNotifications && NotifyLowBattery;
            s.NotifyCapsLock = CanConfigureNotifications && NotifyCapsLock;
            s.NotifyNumLock = CanConfigureNotifications && NotifyNumLock;
            s.NotifyMicMuteUnmute = CanConfigureNotifications && NotifyMicMute;
            s.LaunchAtLoginEnabled = LaunchAtLogin;
            SettingsPersistence.Save(s);
            // Passes the saved settings to the app only when the current application is an App
            // instance.
            if (System.Windows.Application.Current is App app)
            {
                app.ApplyNotificationSettings(s);
            }
        }

        /// <summary>
        /// Maps the plan to feature flags. Trial and Expired get none of the paid features, Pro15
        /// gets appearance and notifications, and Plus22 gets everything. Only Trial and Expired
        /// can buy a license. With no argument, the snapshot is read from the license service.
        /// </summary>
        private void RefreshLicenseState(LicenseSnapshot? snapshot = null)
        {
            snapshot ??= _licenseService.GetSnapshot();
            TrialDaysRemaining = snapshot.TrialDaysRemaining;
            LicenseDeviceCode = snapshot.InstallCode;
            IsTrialPlan = snapshot.Plan == LicensePlan.Trial;
            IsExpiredTrial = snapshot.Plan == LicensePlan.Expired;
            CanManageMultipleProfiles = snapshot.Plan == LicensePlan.Plus22;
            CanImportExportBackup = snapshot.Plan == LicensePlan.Plus22;
            CanChangeAppearance = snapshot.Plan == LicensePlan.Pro15 || snapshot.Plan == LicensePlan.Plus22;
            CanConfigureNotifications = snapshot.Plan == LicensePlan.Pro15 || snapshot.Plan == LicensePlan.Plus22;
            HasUpdateAccess = snapshot.Plan == LicensePlan.Plus22;
            CanBuyLicense = snapshot.Plan == LicensePlan.Trial || snapshot.Plan == LicensePlan.Expired;

            // Forces every notification toggle off while the guard is suppressed, so the handlers
            // neither show the lock message nor save.
            if (!CanConfigureNotifications)
            {
                _suppressNotificationGuards = true;
                NotifyLowBattery = false;
                NotifyCapsLock = false;
                NotifyNumLock = false;
                NotifyMicMute = false;
                _suppressNotificationGuards = false;
            }

            // Any plan not listed, including Trial, falls through to the trial wording.
            LicensePlanText = snapshot.Plan switch
            {
                LicensePlan.Pro15 => "Pro $15",
                LicensePlan.Plus22 => "Plus $22",
                LicensePlan.Expired => "Trial expired",
                _ => "Trial"
            };

            LicenseStatusText = snapshot.Plan switch
            {
                LicensePlan.Pro15 => "Core features unlocked. Updates not included.",
                LicensePlan.Plus22 => "Includes import/export, multi-profile, updates and support.",
                LicensePlan.Expired => "Trial expired. Activate a license to unlock paid features.",
                _ => $"{snapshot.TrialDaysRemaining} days remaining in your 14-day trial."
            };
        }

        private void ApplyThemeSelection()
        {
            // Any value other than "Dark" or "Light" maps to the system theme.
            ThemeManager.CurrentTheme = ThemeSelection switch
            {
                "Dark" => AppTheme.Dark,
                "Light" => AppTheme.Light,
                _ => AppTheme.System
            };
        }

        #endregion

        #region OnChanged
        partial void OnSelectedProfileChanged(TrackballProfile? value)
        {
            // A null selection, such as when the list is empty, leaves the manager's active
            // profile unchanged.
            if (value != null && _profileManager != null)
            {
                _profileManager.SetActive(value);
                ActiveProfileName = value.Name;
                CurrentMappings = new ObservableCollection<ButtonMapping>(value.Mappings);
            }
        }

        /// <summary>
        /// This handler and the hook-backed ones after it update the hook even during Initialize;
        /// only their save is held off then.
        /// </summary>
        partial void OnScrollSpeedVerticalChanged(double value)
        {
            if (_mouseHook != null) _mouseHook.ScrollSpeedVertical = value;
            SaveSettings();
        }

        partial void OnScrollSpeedHorizontalChanged(double value)
        {
            if (_mouseHook != null) _mouseHook.ScrollSpeedHorizontal = value;
            SaveSettings();
        }

        partial void OnHorizontalScrollEnabledChanged(bool value)
        {
            if (_mouseHook != null) _mouseHook.HorizontalScrollEnabled = value;
            SaveSettings();
        }

        partial void OnSwapScrollDirectionChanged(bool value)
        {
            if (_mouseHook != null) _mouseHook.SwapScrollDirection = value;
            SaveSettings();
        }

        partial void OnMouseSpeedChanged(double value)
        {
            if (_mouseHook != null) _mouseHook.MouseSpeed = value;
            SaveSettings();
        }

        partial void OnAdvancedMouseSpeedEnabledChanged(bool value)
        {
            if (_mouseHook != null) _mouseHook.AdvancedMouseSpeedEnabled = value;
            SaveSettings();
        }

        partial void OnMouseAccelerationChanged(double value)
        {
            if (_mouseHook != null) _mouseHook.MouseAcceleration = value;
            SaveSettings();
        }

        /// <summary>
        /// Setting ThemeSelection inside its own handler raises the handler again, and the suppress
        /// flag makes that nested call return at once. For example, a trial user who picks "Dark"
        /// is put back to "System" and shown the lock message.
        /// </summary>
        partial void OnThemeSelectionChanged(string value)
        {
            if (_isInitializing || _suppressAppearanceGuards) return;
            if (!CanChangeAppearance)
            {
                _suppressAppearanceGuards = true;
                ThemeSelection = "System";
                _suppressAppearanceGuards = false;
                NotificationService.Show("Theme and language are locked during trial.", 2500);
                return;
            }

            ApplyThemeSelection();
            SaveSettings();
        }

        /// <summary>
        /// Works the same way as the theme guard, but the fallback is "English" and the language is
        /// applied through LocalizationService.
        /// </summary>
        partial void OnSelectedLanguageChanged(string value)
        {
            if (_isInitializing || _suppressAppearanceGuards) return;
            if (!CanChangeAppearance)
            {
                _suppressAppearanceGuards = true;
                SelectedLanguage = "English";
                _suppressAppearanceGuards = false;
                NotificationService.Show("Theme and language are locked during trial.", 2500);
                return;
            }

            LocalizationService.ApplyLanguage(value);
            SaveSettings();
        }

        /// <summary>
        /// No initialization guard here: StartupManager is called even when Initialize assigns the
        /// value it just read.
        /// </summary>
        partial void OnLaunchAtLoginChanged(bool value)
        {
            new StartupManager().SetEnabled(value);
            SaveSettings();
        }

        partial void OnDebugModeChanged(bool value)
        {
            if (_mouseHook != null) _mouseHook.DebugMode = value;
            SaveSettings();
        }

        /// <summary>
        /// Only switching a notification on is blocked when notifications are locked; switching one
        /// off always saves.
        /// </summary>
        partial void OnNotifyLowBatteryChanged(bool value)
        {
            if (_isInitializing || _suppressNotificationGuards) return;
            if (!CanConfigureNotifications && value)
            {
                _suppressNotificationGuards = true;
                NotifyLowBattery = false;
                _suppressNotificationGuards = false;
                NotificationService.Show("Notifications are locked during trial.", 2500);
                return;
            }
            SaveSettings();
        }

        /// <summary>
        /// Same guard as for low battery: a locked plan turns a true value back to false and shows
        /// the lock message.
        /// </summary>
        partial void OnNotifyCapsLockChanged(bool value)
        {
            if (_isInitializing || _suppressNotificationGuards) return;
            if (!CanConfigureNotifications && value)
            {
                _suppressNotificationGuards = true;
                NotifyCapsLock = false;
                _suppressNotificationGuards = false;
                NotificationService.Show("Notifications are locked during trial.", 2500);
                return;
            }
            SaveSettings();
        }

        /// <summary>
        /// Same guard pattern, applied to the Num Lock notification.
        /// </summary>
        partial void OnNotifyNumLockChanged(bool value)
        {
            if (_isInitializing || _suppressNotificationGuards) return;
            if (!CanConfigureNotifications && value)
            {
                _suppressNotificationGuards = true;
                NotifyNumLock = false;
                _suppressNotificationGuards = false;
                NotificationService.Show("Notifications are locked during trial.", 2500);
                return;
            }
            SaveSettings();
        }

        /// <summary>
        /// Same guard pattern; the property is saved under the NotifyMicMuteUnmute setting.
        /// </summary>
        partial void OnNotifyMicMuteChanged(bool value)
        {
            if (_isInitializing || _suppressNotificationGuards) return;
            if (!CanConfigureNotifications && value)
            {
                _suppressNotificationGuards = true;
                NotifyMicMute = false;
                _suppressNotificationGuards = false;
                NotificationService.Show("Notifications are locked during trial.", 2500);
                return;
            }
            SaveSettings();
        }

        #endregion
    }
}
