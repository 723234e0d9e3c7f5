namespace MelvoVia.DataModel.DocumentTree
{
    /// <summary>
    /// Kind of value a data tag captures; columns copy it from their tag.
    /// </summary>
    public enum DataCaptureType
    {
        Text,
        Image,
        Link,
        HTML,
        Input,
        File,
        Snapshot,
        Helper,
        Url
    }
}
