/*
 * Lists recurrence intervals, from hourly to monthly.
 */
namespace MelvoVia.DataModel.Wrapper
{
    public enum Frequency
    {
        Hourly,

        Daily,

        Weekly,

        Monthly
    }
}
