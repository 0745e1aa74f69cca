/*
 * Exposes general settings as bindable properties that read and write straight through to the
 * configuration manager's shared config object. Toggling the status bar notifies listeners through
 * an event and saves at once. Picking a different language applies its culture to the running
 * process and saves it. A dialog then offers a restart so the new language takes effect
 * everywhere.
 */
using Avalonia.Controls.ApplicationLifetimes;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Models.Abstractions;
using ReactiveUI;
using SukiUI.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GrepoBot.Lang;

namespace GrepoBot.Client.Pages.SettingsPage.General
{
    public class GeneralSettingsViewModel : SettingsPageViewModelBase
    {
        /// <summary>
        /// Raised after the status bar setting changes and carries the new value, so a host view
        /// can show or hide the bar.
        /// </summary>
        public event Action<bool>? IsStatusBarVisibleChanged;
        private readonly IConfigurationManager _configurationManager;
        private readonly INotificationService _notificationService;
        private readonly ISukiDialogManager _dialogManager;
        
        public bool IsConsolePreciseTimeEnabled
        {
            get => _configurationManager.Config.General.IsConsolePreciseTimeEnabled;
            set
            {
                // Writes only to the in-memory config; no save is called here, so storing the
                // value depends on a later save.
                if (value == _configurationManager.Config.General.IsConsolePreciseTimeEnabled) return;

                _configurationManager.Config.General.IsConsolePreciseTimeEnabled = value;
                this.RaisePropertyChanged(nameof(IsConsolePreciseTimeEnabled));
            }
        }

        public bool IsStatusBarVisible
        {
            get => _configurationManager.Config.General.IsStatusBarVisible;
            set
            {
                // Equal values return early, so repeated bindings neither raise the event nor
                // rewrite the config file.
                if (value == _configurationManager.Config.General.IsStatusBarVisible) return;

                _configurationManager.Config.General.IsStatusBarVisible = value;
                this.RaisePropertyChanged(nameof(IsStatusBarVisible));
                this.IsStatusBarVisibleChanged?.Invoke(value);
                _configurationManager.SaveConfiguration();
            }
        }

        /// <summary>
        /// Selectable languages; the first entry is also the fallback when the configured code
        /// matches none.
        /// </summary>
        public List<LanguageModel> Languages { get; } =
        [
            new LanguageModel { Name = "English", Code = "en-US" },
            new LanguageModel { Name = "Čeština", Code = "cs-CZ" }
        ];

        private LanguageModel _selectedLanguage;
        public LanguageModel SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedLanguage, value);
                // Comparing against the config rather than the old field keeps a reselect of the
                // saved language from re-running the change and its dialog. The task is started
                // without being awaited.
                if (value != null && _configurationManager.Config.General.Language != value.Code)
                {
                    _ = ChangeLanguageAsync(value.Code);
                }
            }
        }

        public GeneralSettingsViewModel(IConfigurationManager configurationManager,
            INotificationService notificationService,
            ISukiDialogManager dialogManager)
        {
            _configurationManager = configurationManager;
            _notificationService = notificationService;
            _dialogManager = dialogManager;
            
            // Setting the backing field directly means construction never triggers a language
            // change. For example, a configured "de-DE" matches nothing, so English shows while
            // the config keeps "de-DE".
            var currentLang = _configurationManager.Config.General.Language;
            _selectedLanguage = Languages.FirstOrDefault(l => l.Code == currentLang) ?? Languages[0];
        }

        private async Task ChangeLanguageAsync(string languageCode)
        {
            var ci = new CultureInfo(languageCode);
            // Default cultures cover threads started later, current cultures cover this thread,
            // and the resource culture makes resource strings, including this dialog's text, use
            // the new language.
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            CultureInfo.CurrentCulture = ci;
            CultureInfo.CurrentUICulture = ci;
            
            Resources.Culture = ci;
            
            // Saved before the dialog, so a restart picks it up whichever button is chosen.
            _configurationManager.Config.General.Language = languageCode;
            await _configurationManager.SaveConfigurationAsync();

            await _dialogManager.CreateDialog()
                .WithTitle(Resources.Toast_LanguageChanged_Header)
                .WithContent(Resources.Settings_General_Restart_Content)
                .WithActionButton(Resources.Settings_General_Restart_Now, _ =>
                {
                    // Starts a new copy of the program, which reads the saved language, then
                    // closes this one.
                    if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        // Outside a classic desktop lifetime, this button only closes the dialog.
                        System.Diagnostics.Process.Start(Environment.ProcessPath!);
                        desktop.Shutdown();
                    }
                }, true)
                .WithActionButton(Resources.Settings_General_Restart_Later, _ => { }, true)
                .TryShowAsync();
        }
    }
}
