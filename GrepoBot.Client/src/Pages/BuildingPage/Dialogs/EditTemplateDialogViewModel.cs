/*
 * A dialog view model that renames a building template. Typed text lives in Name, apart from the
 * template, so the template changes only when SaveTemplate writes the normalized name back, marks
 * IsSaved and dismisses the dialog. Cancel dismisses without touching the template, so IsSaved
 * tells save from cancel.
 */
using GrepoBot.Lang;
using GrepoBot.Models.Bot;
using ReactiveUI;
using ReactiveUI.Primitives;
using SukiUI.Dialogs;

namespace GrepoBot.Client.Pages.BuildingPage.Dialogs;

public class EditTemplateDialogViewModel : Common.ViewModelBase
{
    private readonly ISukiDialog _sukiDialog;

    /// <summary>
    /// The editor works on <paramref name="template"/> itself; the caller passes a copy when the
    /// original must stay as it is until the dialog is saved.
    /// </summary>
    public EditTemplateDialogViewModel(ISukiDialog sukiDialog, BuildingTemplate template, TemplateEditorMode mode)
    {
        _sukiDialog = sukiDialog;
        Template = template;
        Mode = mode;
        // Editing starts from the template's current name.
        Name = template.Name;
        SaveTemplateCommand = ReactiveCommand.Create(SaveTemplate);
        CancelCommand = ReactiveCommand.Create(_sukiDialog.Dismiss);
    }

    /// <summary>
    /// Only SaveTemplate sets this; it stays false after cancel.
    /// </summary>
    public bool IsSaved { get; private set; }

    public TemplateEditorMode Mode { get; }

    public string Name
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public BuildingTemplate Template { get; }

    /// <summary>
    /// Any mode besides Edit and Duplicate gets the create title.
    /// </summary>
    public string Title => Mode switch
    {
        TemplateEditorMode.Edit => Resources.TemplateEditor_Title_Edit,
        TemplateEditorMode.Duplicate => Resources.TemplateEditor_Title_Duplicate,
        _ => Resources.TemplateEditor_Title_Create,
    };

    private void SaveTemplate()
    {
        Template.Name = BuildingTemplate.NormalizeName(Name);
        // Set before Dismiss, so the flag is already true once the dialog closes.
        IsSaved = true;
        _sukiDialog.Dismiss();
    }

    public ReactiveCommand<RxVoid, RxVoid> SaveTemplateCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
}
