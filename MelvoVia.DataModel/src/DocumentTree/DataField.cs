using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MelvoVia.DataModel.Wrapper;

namespace MelvoVia.DataModel.DocumentTree
{
    /// <summary>
    /// IsReference keeps shared objects as one instance on serialization, so back references do not
    /// loop.
    /// </summary>
    [DataContract(IsReference = true)]
    public class DataField
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataField"/> class.
        /// </summary>
        public DataField()
        {
            Id = Guid.NewGuid();
            DataCaptureType = DataCaptureType.Text;
            IsInvalid = false;
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        ///  The id.
        /// </value>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the field.
        /// </summary>
        /// <value>
        /// The name of the field.
        /// </value>
        [DataMember]
        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the type of the data capture.
        /// </summary>
        /// <value>
        /// The type of the data capture.
        /// </value>
        [DataMember]
        public DataCaptureType DataCaptureType { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// OriginalData and IsInvalid carry no DataMember, so they are not saved and reset on load.
        /// </summary>
        public string OriginalData { get; set; }

        public bool IsInvalid { get; set; }
    }

    public class DataItem : DataField
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataItem"/> class.
        /// </summary>
        public DataItem() : base()
        {
            Path = new List<PathElement>();
        }
        /// <summary>
        /// Gets or sets the data tag id.
        /// </summary>
        /// <value> The data tag id.</value>
        public Guid? DataTagId { get; set; }

        /// <summary>
        /// Gets or sets the node.
        /// </summary>
        /// <value>
        /// The node.
        /// </value>
        public TreeNode Node { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public List<PathElement> Path { get; set; }
        
        /// <summary>
        /// Items match on tag id and raw data only; IsInvalid is ignored here, unlike in
        /// DataRow.AreEqual.
        /// </summary>
        public static bool AreEqual(DataItem di1, DataItem di2)
        {
            if ((di1.DataTagId != di2.DataTagId) || (di1.Data != di2.Data))
                return false;
            return true;
        }
    }

    public class DataRow
    {
        public Guid Id { get; set; }
        public Guid? ParentDataRowId { get; set; }
        public Guid? DataGroupId { get; set; }

        public DataRow()
        {
            this.Id = Guid.NewGuid();
            DataItems = new List<DataItem>();
        }
        public List<DataItem> DataItems { get; set; }

        /// <summary>
        /// The item list is copied but items are shared, and the Id is kept, so the clone counts as
        /// the same row.
        /// </summary>
        public DataRow Clone()
        {
            return new DataRow
            {
                DataItems = DataItems.ToList(),
                Id = Id,
                DataGroupId = DataGroupId,
                ParentDataRowId = ParentDataRowId
            };
        }

        /// <summary>
        /// A row is valid when it has items, no required item is invalid, and enough items are
        /// valid.
        /// </summary>
        public bool IsValidRow(DataGroupAttributes spec)
        {
            if (DataItems.Count == 0)
                return false;
            var itemCount = 0;
            foreach (var di in DataItems)
            {
                // Items without a tag id never count toward the valid total and are never checked
                // as required.
                if (di.DataTagId.HasValue)
                {
                    if (spec.RequiredItems.Contains(di.DataTagId.Value) && di.IsInvalid)
                        return false;
                    if (!di.IsInvalid)
                        itemCount++;
                }
            }
            // The minimum is rounded up and never below 1; e.g. 5 items at 0.5 quality need 3
            // valid items, and 0.1 quality still needs 1.
            var minCount = (int)Math.Ceiling(DataItems.Count() * spec.MinDataQuality);
            return (itemCount >= (minCount > 1 ? minCount : 1));
        }

        /// <summary>
        /// Rows match when every item in the first has a same-tag item in the second with the same
        /// data; invalid items compare as null, so two invalid values are equal.
        /// </summary>
        public static bool AreEqual(DataRow row1, DataRow row2)
        {
            if (row1 == row2)
                return true;
            if ((row1 == null) || (row2 == null))
                return false;
            // With equal counts, items matched one way are enough; duplicate tag ids in one row
            // can still make unequal rows match.
            if (row1.DataItems.Count != row2.DataItems.Count)
                return false;

            foreach (var di1 in row1.DataItems)
            {
                var tagFound = false;
                foreach (var di2 in row2.DataItems)
                {
                    if (di1.DataTagId == di2.DataTagId)
                    {
                        tagFound = true;
                        // Every item sharing the tag must agree, not just the first one found.
                        var d1 = di1.IsInvalid ? null : di1.Data;
                        var d2 = di2.IsInvalid ? null : di2.Data;
                        if (d1 != d2)
                            return false;
                    }
                }
                if (!tagFound)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Lists match when they have the same count and every row of the first has an equal row in
        /// the second; rows are not paired off, so duplicates can hide a difference.
        /// </summary>
        public static bool AreEqual(List<DataRow> rows1, List<DataRow> rows2)
        {
            if (rows1 == rows2)
                return true;
            if ((rows1 == null) || (rows2 == null))
                return false;
            if (rows1.Count != rows2.Count)
                return false;

            foreach (var dr1 in rows1)
            {
                var hasEqualRow = false;
                foreach (var dr2 in rows2)
                {
                    if (DataRow.AreEqual(dr1, dr2))
                        hasEqualRow = true;
                }
                if (!hasEqualRow)
                    return false;
            }
            return true;
        }
    }
}
