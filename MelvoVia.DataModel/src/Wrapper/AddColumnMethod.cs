/*
 * Column-adding modes; AllUniqueValues and RenameAll share the values of SingleColumn and
 * MutipleColumns.
 */
namespace MelvoVia.DataModel.Wrapper

{
    public enum AddColumnMethod
    {
        Default,
        None,
        SingleColumn,
        MutipleColumns,
        AllUniqueValues = SingleColumn,
        RenameAll = MutipleColumns
    }
}
