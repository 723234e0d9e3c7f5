/*
 * Save modes, where AddRows is zero and is OutputTable's default; SingleRow and ExportToOne are
 * aliases of AddColumns and AddTable.
 */
namespace MelvoVia.DataModel.Wrapper

{
    public enum SaveDataMethod
    {
        AddRows,
        AddColumns,
        AddTable,
        SingleRow = AddColumns,
        ExportToOne = AddTable
    }
}
