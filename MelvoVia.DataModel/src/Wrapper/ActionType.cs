/*
 * Lists action kinds. The aliases reuse the values of Document, DataCollecion, Paging and
 * ParentCollector, so, for example, Click equals Paging and both are stored as the same number.
 */
namespace MelvoVia.DataModel.Wrapper
{
    public enum ActionType
    {
        Init,

        Open,

        Iterate,

        Return,

        Document,

        OpenUrl = Document,

        BrowserCommand = Document,

        DataCollecion,

        Link = DataCollecion,

        LoadPage = DataCollecion,

        Child = DataCollecion,

        Paging,

        Iterator = Paging,

        Click = Paging,

        ParentCollector,

        BrowserBack = ParentCollector,

        Update
    }
}
