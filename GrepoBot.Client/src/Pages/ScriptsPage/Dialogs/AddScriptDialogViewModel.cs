/*
 * View model for a dialog that creates a new custom script or edits an existing one. For an edit,
 * the constructor copies the script's name and description and takes the code from initialCode.
 * Both save commands add or update the script through the script manager and differ only in the
 * autoInject flag. After a successful save, the optional callback receives the script and whether
 * it is new, and the dialog closes; Cancel only closes it.
 */
using GrepoBot.Models.Bot;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using SukiUI.Dialogs;
using System;
using System.Threading.Tasks;
using GrepoBot.Client.Common;

namespace GrepoBot.Client.Pages.ScriptsPage.Dialogs
{
    public class AddScriptDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Null means the dialog creates a new script; otherwise the existing script is updated and
        /// handed back to the callback.
        /// </summary>
        private readonly CustomScript? _existingScript;
        private readonly ILogger _logger;
        private readonly Action<CustomScript, bool>? _onComplete;
        private readonly IScriptManager _scriptManager;
        private readonly ISukiDialog _sukiDialog;

        public ReactiveCommand<string, RxVoid> CancelCommand { get; }
        public string Code
        {
            get => _code;
            set => this.RaiseAndSetIfChanged(ref _code, value);
        }
        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }
        /// <summary>
        /// True while a save is awaiting the manager; the finally blocks reset it even if the
        /// manager throws.
        /// </summary>
        private bool _isBusy = false;
        public bool IsBusy
        {
            get => _isBusy;
            set => this.RaiseAndSetIfChanged(ref _isBusy, value);
        }
        private string _code = string.Empty;
        private string _description = string.Empty;
        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }
        public ReactiveCommand<RxVoid, RxVoid> SaveCommand { get; }
        public ReactiveCommand<RxVoid, RxVoid> SaveOnlyCommand { get; }

        public AddScriptDialogViewModel(ILogger logger, ISukiDialog dialog, IScriptManager scriptManager, CustomScript? existingScript, Action<CustomScript, bool>? onComplete, string initialCode = "")
        {
            _logger = logger;
            _sukiDialog = dialog;
            _scriptManager = scriptManager;
            _existingScript = existingScript;
            _onComplete = onComplete;
            
            // With no existing script, all three fields stay empty and initialCode is ignored.
            if (existingScript != null)
            {
                Name        = existingScript.Name;
                Description = existingScript.Description;
                // The code comes from initialCode, not from the script, so with the default
                // argument an edit starts with empty code.
                Code        = initialCode;
            }
            
            SaveCommand     = ReactiveCommand.CreateFromTask(SaveAndInjectAsync);
            SaveOnlyCommand = ReactiveCommand.CreateFromTask(SaveOnlyAsync);
            CancelCommand   = CreateCommand(logger, Cancel);
        }

        private void Cancel() => _sukiDialog.Dismiss();

        private async Task SaveAndInjectAsync()
        {
            // A blank or whitespace-only name makes the save a no-op, and the dialog stays open.
            if (string.IsNullOrWhiteSpace(Name)) return;
            IsBusy = true;
            var isNew = false;
            try
            {
                CustomScript script;
                if (_existingScript == null)
                {
                    script = await _scriptManager.AddScriptAndInjectAsync(Name, Description, Code, autoInject: true);
                    isNew  = true;
                }
                else
                {
                    await _scriptManager.UpdateScriptAndInjectAsync(_existingScript, Name, Description, Code, autoInject: true);
                    // isNew stays false, so the callback receives the same instance it edited.
                    script = _existingScript;
                }
                _onComplete?.Invoke(script, isNew);
                // If the manager throws, neither the callback nor Dismiss runs, and the exception
                // leaves the command.
                _sukiDialog.Dismiss();
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Same flow as SaveAndInjectAsync, except that autoInject is false.
        /// </summary>
        private async Task SaveOnlyAsync()
        {
            if (string.IsNullOrWhiteSpace(Name)) return;
            IsBusy = true;
            var isNew = false;
            try
            {
                CustomScript script;
                if (_existingScript == null)
                {
                    script = await _scriptManager.AddScriptAndInjectAsync(Name, Description, Code, autoInject: false);
                    isNew  = true;
                }
                else
                {
                    await _scriptManager.UpdateScriptAndInjectAsync(_existingScript, Name, Description, Code, autoInject: false);
                    script = _existingScript;
                }
                _onComplete?.Invoke(script, isNew);
                _sukiDialog.Dismiss();
            }
            finally { IsBusy = false; }
        }
    }
}
