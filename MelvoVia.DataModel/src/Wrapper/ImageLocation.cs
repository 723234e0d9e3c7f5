/*
 * Image locations; ProejctFolder, Library and Zip are aliases of Data, MyPictures and Web.
 */
namespace MelvoVia.DataModel.Wrapper
{
    public enum ImageLocation
    {
        Data,

        MyPictures,

        Web,

        ProejctFolder = Data,

        Library = MyPictures,

        Zip = Web
    }
}
