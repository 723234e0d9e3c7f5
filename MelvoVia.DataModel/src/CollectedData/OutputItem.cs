/*
 * Holds one collected value and links it to its OutputColumn and OutputRow. The string is kept
 * only as bytes from Compress.Zip, and every read runs Compress.Unzip again; null passes through
 * unchanged in both directions.
 */
using System;
using System.Linq;
using MelvoVia.Utilities;

namespace MelvoVia.DataModel.CollectedData
{
    public class OutputItem
    {
        /// <summary>
        /// Backing store for Data. Only the setter writes it, so it is null exactly when Data was
        /// last set to null or never set.
        /// </summary>
        private byte[] data;
        public Guid Id { get; set; }
        public virtual OutputColumn OutputColumn { get; set; }
        public String Data 
        { 
            get 
            {
                if (data != null)
                {
                    return Compress.Unzip(data);
                }
                return null;
            } 

            set
            {
                data = value == null ?  null : Compress.Zip(value);
            }
        }
        public virtual OutputRow OutputRow { get; set; }
    }
}
