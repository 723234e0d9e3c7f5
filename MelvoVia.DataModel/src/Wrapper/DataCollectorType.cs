/*
 * Lists data collector kinds; Memory is the only one.
 */
namespace MelvoVia.DataModel.Wrapper
{
    public enum DataCollectorType
    {
        Memory
    }
}
