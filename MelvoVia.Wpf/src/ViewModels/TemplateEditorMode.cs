/*
 * Off has value zero, so an unset field of this type reads Off.
 */
namespace MelvoVia.Wpf.ViewModels
{
    public enum TemplateEditorMode
    {
        Off,
        Auto,
        Iterator,
        Prompt
    }
}
