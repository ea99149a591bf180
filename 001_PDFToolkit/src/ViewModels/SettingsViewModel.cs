/*
 * Holds editable copies of the application settings as bindable properties for the settings
 * window. The constructor copies values in from the shared AppSettings, and only SaveSettings
 * writes them back and persists them, so Cancel discards every edit. The context-menu commands
 * call the shell extension service and change IsContextMenuRegistered only when that call
 * succeeds. A language change is saved at once, but because it takes effect at startup, the user
 * is offered a restart after the window has closed.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ookii.Dialogs.Wpf;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Models;

namespace PDFToolkit.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// This is the shared settings object that Save persists. Edits made in this window reach
        /// it only through SaveSettings.
        /// </summary>
        private readonly AppSettings          _settings;
        private readonly ShellExtensionService _shellExtension = new();

        [ObservableProperty]
        private string _defaultOutputPath;

        [ObservableProperty]
        private string _ocrLanguage;

        [ObservableProperty]
        private string _lastRegexPattern;

        [ObservableProperty]
        private string _lastKeyword;

        [ObservableProperty]
        private bool _isDarkTheme;

        [ObservableProperty]
        private bool _enableOCR;

        [ObservableProperty]
        private bool _isContextMenuRegistered;

        [ObservableProperty]
        private bool _isArabic;

        public SettingsViewModel(AppSettings settings)
        {
            // The backing fields are assigned directly, so no change notifications fire during
            // construction.
            _settings              = settings;
            _defaultOutputPath     = settings.DefaultOutputPath;
            _ocrLanguage           = settings.OcrLanguage;
            _lastRegexPattern      = settings.LastRegexPattern;
            _lastKeyword           = settings.LastKeyword;
            // The theme comparison is ordinal and case-sensitive, so "dark", null or any other
            // value starts the window in light mode.
            _isDarkTheme           = settings.Theme == "Dark";
            _enableOCR             = settings.EnableOCR;
            // Registration state comes from the shell extension service, not from saved settings,
            // so it reflects the current state of the system.
            _isContextMenuRegistered = _shellExtension.IsRegistered;
            // The language comparison ignores case, so "AR" also selects Arabic. Any other value,
            // including null, means English.
            _isArabic              = string.Equals(settings.Language, "ar", StringComparison.OrdinalIgnoreCase);
        }

        [RelayCommand]
        private void BrowseOutputPath()
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = Loc.T("Select default output folder")
            };

            // ShowDialog returns a nullable bool. Cancelling the dialog returns false and leaves
            // the current path unchanged.
            if (dialog.ShowDialog() == true)
            {
                DefaultOutputPath = dialog.SelectedPath;
            }
        }

        [RelayCommand]
        private void RegisterContextMenu()
        {
            try
            {
                _shellExtension.Register();
                // This line is reached only if Register did not throw, so a failed registration
                // leaves the flag as it was.
                IsContextMenuRegistered = true;
                AppMessage.Show(
                    "PDF Toolkit context menu has been registered.\n\n" +
                    "Right-click any PDF file in Explorer to see it.",
                    "Context Menu",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppMessage.Show(
                    $"Failed to register context menu:\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void UnregisterContextMenu()
        {
            try
            {
                _shellExtension.Unregister();
                // As with registration, the flag is cleared only after Unregister returns without
                // an exception.
                IsContextMenuRegistered = false;
                AppMessage.Show(
                    "PDF Toolkit context menu has been removed.",
                    "Context Menu",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppMessage.Show(
                    $"Failed to unregister context menu:\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void SaveSettings(Window window)
        {
            _settings.DefaultOutputPath    = DefaultOutputPath;
            _settings.OcrLanguage          = OcrLanguage;
            _settings.LastRegexPattern     = LastRegexPattern;
            _settings.LastKeyword          = LastKeyword;
            _settings.Theme                = IsDarkTheme ? "Dark" : "Light";
            _settings.EnableOCR            = EnableOCR;
            var newLang = IsArabic ? "ar" : "en";
            // The new choice is compared with the language currently in use (Loc.Language), not
            // with the previously saved value. For example, if the app is running in "en" and
            // Arabic is ticked, "ar" differs and a restart is offered.
            bool langChanged = newLang != Loc.Language;
            _settings.Language             = newLang;
            _settings.Save();

            // WPF allows DialogResult to be set only on a window opened with ShowDialog, so this
            // command expects a modal window as its parameter.
            window.DialogResult = true;
            window.Close();

            // Interface language is applied at startup, so a change needs a
            // restart — offered straight away rather than silently deferred.
            if (langChanged)
            {
                // The prompt is written in the newly chosen language, with right-to-left reading
                // and alignment for Arabic. Yes is the default button. The app restarts only if
                // the user answers Yes and the running application is an App.
                bool ar = newLang == "ar";
                if (MessageBox.Show(ar
                        ? "ستتحوّل الواجهة إلى العربية بعد إعادة تشغيل البرنامج.\n\nإعادة التشغيل الآن؟"
                        : "The interface switches to English when PDF Toolkit restarts.\n\nRestart now?",
                        "PDF Toolkit", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes,
                        ar ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None) == MessageBoxResult.Yes
                    && System.Windows.Application.Current is App app)
                    app.Restart();
            }
        }

        [RelayCommand]
        private void Cancel(Window window)
        {
            window.DialogResult = false;
            window.Close();
        }

        [RelayCommand]
        private void ResetToDefaults()
        {
            // Resetting changes only the bound properties. Nothing is persisted until SaveSettings
            // runs, and the context-menu registration is left as it is.
            DefaultOutputPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            OcrLanguage       = "eng";
            LastRegexPattern  = @"Invoice\s+#(\d+)";
            LastKeyword       = "Invoice";
            IsDarkTheme       = false;
            EnableOCR         = false;
            IsArabic          = false;
        }
    }
}
