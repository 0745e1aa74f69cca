namespace GrepoBot.Client.Pages.BuildingPage.Dialogs;

/// <summary>
/// Why the template editor was opened; it picks the editor's title and the toast after saving.
/// </summary>
public enum TemplateEditorMode
{
    Create,
    Edit,
    Duplicate
}
