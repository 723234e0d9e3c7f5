namespace MelvoVia.Wpf.ViewModels
{
    /// <summary>
    /// The tabs of the template editor's three grids.
    /// </summary>
    public enum TemplateEditorTab
    {
        DataTags,
        Actions,
        DataGroups
    }
}
