/*
 * Names two toast display lengths, carrying no time values themselves.
 */
namespace MelvoVia.Wpf
{
    public enum ToastDuration
    {
        Short,
        Long
    }
}
