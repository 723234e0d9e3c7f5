/*
 * Lists tree-navigation axes that match XPath's child, parent, sibling and descendant axes.
 */
namespace MelvoVia.DataModel.DocumentTree
{
    public enum AxisType
    {
        Child,
        Parent,
        FollowingSibling,
        PrecedingSibling,
        Descendant
    }
}
