/*
 * Serializable output options for a project: where images go, whether their original names are
 * kept, the target data file, a row limit and an append-or-overwrite switch. The constructor
 * starts with images stored with the data, original names kept, no file, MaxRows 0 and overwrite
 * mode. ImageLocationItem pairs a location value with display text.
 */
using System.Runtime.Serialization;

namespace MelvoVia.DataModel.Wrapper
{
    [DataContract]
    public class OutputSettings
    {
        public OutputSettings()
        {
            this.ImageLocation = ImageLocation.Data;
            this.DataFile = null;
            this.KeepOriginalImageNames = true;
            this.MaxRows = 0;
            this.Append = false;
        }

        [DataMember]
        public ImageLocation ImageLocation { get; set; }

        [DataMember]
        public bool KeepOriginalImageNames { get; set; } 

        [DataMember]
        public string DataFile { get; set; }

        [DataMember]
        public int MaxRows { get; set; }

        /// <summary>
        ///Append data to the file, otherwise overwrite the file
        /// </summary>
        [DataMember]
        public bool Append { get; set; } 
    }

    [DataContract]
    public class ImageLocationItem
    {
        [DataMember]
        public ImageLocation Location { get; set; }

        [DataMember]
        public string LocationDescription { get; set; }
    }
}
