/*
 * Code-behind that binds the window to a MainViewModel and splits the current mappings into button
 * rows and scroll rows. Edits in a row's controls become UpdateMapping, MoveMapping or
 * RemoveMapping calls. Each row control carries its ButtonMapping as DataContext, which the
 * handlers read. The shortcut box records a key press together with its modifiers, and settings
 * are saved when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ClickForge.Core;
using ClickForge.Models;
using ClickForge.ViewModels;

namespace ClickForge
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            // Subscribed before Initialize, so any CurrentMappings change raised during Initialize
            // already refreshes the rows.
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.CurrentMappings)) ShowMappings();
            };
            _viewModel.Initialize();
            // Fills the rows with the state Initialize left, whether or not it raised a change.
            ShowMappings();
            Closed += (s, e) => _viewModel.ForceSaveSettings();
        }

        /// <summary>Buttons in the Buttons sub-tab, scroll mappings in the Scroll sub-tab.</summary>
        private void ShowMappings()
        {
            // ToList builds new lists, so every call replaces the rows even when the mapping
            // objects are unchanged.
            ButtonRows.ItemsSource = _viewModel.CurrentMappings.Where(m => !ProfileManager.IsScrollVirtualButtonNumber(m.ButtonNumber)).ToList();
            ScrollRows.ItemsSource = _viewModel.CurrentMappings.Where(m => ProfileManager.IsScrollVirtualButtonNumber(m.ButtonNumber)).ToList();
        }

        /// <summary>
        /// The cast throws if the sender's DataContext is not a ButtonMapping.
        /// </summary>
        private static ButtonMapping MappingOf(object sender) => (ButtonMapping)((FrameworkElement)sender).DataContext;

        private void NewProfile_Click(object sender, RoutedEventArgs e) => _viewModel.CreateProfileWithName(ProfileNameBox.Text);

        private void Mapping_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The binding has already set the new value; a row being filled in or taken down is no edit.
            if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0 && sender is FrameworkElement { DataContext: ButtonMapping mapping })
                _viewModel.UpdateMapping(mapping);
        }

        private void ShortcutBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled so the key is never typed into the box or acted on by the window.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier pressed alone records nothing; the box waits for the key it modifies.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
                return;

            var modifiers = Keyboard.Modifiers;
            // Backspace alone clears the shortcut to Key 0; with a modifier it is recorded like
            // any other key. Example: Ctrl+Shift+C gives Key 0x43 with Ctrl and Shift set.
            var shortcut = key == Key.Back && modifiers == ModifierKeys.None
                ? new CustomShortcut()
                : new CustomShortcut
                {
                    Key = KeyInterop.VirtualKeyFromKey(key),
                    Ctrl = modifiers.HasFlag(ModifierKeys.Control),
                    Shift = modifiers.HasFlag(ModifierKeys.Shift),
                    Alt = modifiers.HasFlag(ModifierKeys.Alt),
                    Win = modifiers.HasFlag(ModifierKeys.Windows)
                };

            var mapping = MappingOf(sender);
            // A Tag of "Secondary" selects SecondaryShortcut. Any other string Tag, or no Tag,
            // selects the primary shortcut.
            if ((string)((FrameworkElement)sender).Tag == "Secondary")
                mapping.SecondaryShortcut = shortcut;
            else
                mapping.Shortcut = shortcut;
            _viewModel.UpdateMapping(mapping);
        }

        private void AppPath_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox { DataContext: ButtonMapping mapping } box) return;
            // Compared after trimming, so leaving the box without a change saves nothing.
            var path = box.Text.Trim();
            if (path == mapping.AppPath) return;
            mapping.AppPath = path;
            _viewModel.UpdateMapping(mapping);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*" };
            // A cancelled dialog leaves the mapping untouched.
            if (dialog.ShowDialog(this) != true) return;
            var mapping = MappingOf(sender);
            mapping.AppPath = dialog.FileName;
            _viewModel.UpdateMapping(mapping);
        }

        /// <summary>
        /// true moves the mapping up, false moves it down.
        /// </summary>
        private void MoveUp_Click(object sender, RoutedEventArgs e) => _viewModel.MoveMapping(MappingOf(sender), true);

        private void MoveDown_Click(object sender, RoutedEventArgs e) => _viewModel.MoveMapping(MappingOf(sender), false);

        private void Remove_Click(object sender, RoutedEventArgs e) => _viewModel.RemoveMapping(MappingOf(sender));
    }
}
