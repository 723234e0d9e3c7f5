/*
 * Lists the kinds of data that can be captured. The later members are aliases that share an
 * earlier member's value, so they compare equal, and ToString may return either name.
 */
namespace MelvoVia.DataModel.DocumentTree
{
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
        ElementValue,
        AttributeClass,
        AttributeHeightWidth,
        AttributeAlt,
        Media = Image,
        AttributeSrc = Image,
        ElementText = Text,
        Href = Link,
        HRef = Link,
        AttributeHRef = Link,
        Html = HTML,
        TagContent = HTML,
        UserInput = Input,
        InputValues = Input
    }
}
