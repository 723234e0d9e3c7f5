/*
 * Classifies a DataTable column by the DataCaptureType kept in its "DataCaptureType" extended
 * property; a column without that property matches neither test.
 */
using System.Data;
using MelvoVia.DataModel.DocumentTree;

namespace MelvoVia.DataAccess
{
    public class Writer
    {
        /// <summary>
        /// Both Media and ImgRcg count as images.
        /// </summary>
        public static bool IsImage(DataColumn dc)
        {
            return dc.ExtendedProperties["DataCaptureType"] is DataCaptureType
                && 
                (
                ((DataCaptureType) dc.ExtendedProperties["DataCaptureType"] == DataCaptureType.Media) 
                ||  ((DataCaptureType)dc.ExtendedProperties["DataCaptureType"] == DataCaptureType.ImgRcg)
                );
        }
        public static bool IsHRef(DataColumn dc)
        {
            return dc.ExtendedProperties["DataCaptureType"] is DataCaptureType && ((DataCaptureType)dc.ExtendedProperties["DataCaptureType"] == DataCaptureType.Href);
        }
    }
}
