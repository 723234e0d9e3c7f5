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
        Url,
        Zonal,
        ImgRcg,
        Screenshot,
        Variable,
        ElementText,
        ElementValue,
        AttributeClass,
        AttributeHRef,
        AttributeSrc,
        AttributeHeightWidth,
        AttributeAlt,
        Media = Image,
        Href = Link,
        HRef = Link,
        Html = HTML,
        TagContent = HTML,
        UserInput = Input,
        InputValues = Input
    }
}
