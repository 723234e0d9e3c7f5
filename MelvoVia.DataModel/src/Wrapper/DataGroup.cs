/*
 * Holds one named group of data tags with the settings that control how its extracted values are
 * saved (save method, column handling, separator, minimum quality, priority). The constructor
 * fills every setting with a default, and Clone builds a new group whose tags are cloned one by
 * one and re-pointed at the new group. CompareTo orders groups by Priority and then by GroupName.
 * DataGroupAttributes hands out a small snapshot of the settings plus the Ids of the required
 * tags, built on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using MelvoVia.DataModel.DocumentTree;


namespace MelvoVia.DataModel.Wrapper
{
    [DataContract(IsReference = true)]
    public class DataGroup: IComparable
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public string TableName { get; set; }

        [DataMember]
        public List<DataTag> DataTags { get; set; }
        
        [DataMember]
        public Template Template { get; set; }
       
        [DataMember]
        public bool IsList { get; set; }

        [DataMember]
        public float MinDataQuality { get; set; }

        [DataMember]
        public int Priority { get; set; }

        [DataMember]
        public SaveDataMethod SaveDataMethod { get; set; }

        [DataMember]
        public AddColumnMethod AddColumnMethod { get; set; }

        [DataMember]
        public bool SaveUrl { get; set; }

        [DataMember]
        public string DataSeparator { get; set; }

        [DataMember]
        public PathContainer AreaElement { get; set; }

        [DataMember]
        public int RowCount { get; set; }

        /// <summary>
        /// Defaults: a fresh Id, an empty tag list, a 0.3 quality threshold, list mode on, rows
        /// added on save, values separated by the platform newline, and an area element rooted at
        /// "/html".
        /// </summary>
        public DataGroup()
        {
            this.Id = Guid.NewGuid();
            this.DataTags = new List<DataTag>();
            this.MinDataQuality = 0.3F;
            this.IsList = true;
            this.GroupName = "";
            this.SaveDataMethod = SaveDataMethod.AddRows;
            this.AddColumnMethod = AddColumnMethod.Default;
            this.SaveUrl = false;
            this.DataSeparator = Environment.NewLine;
            this.TableName = null;
            this.AreaElement = new PathContainer("/html");
            this.RowCount = 0;


        }
        /// <summary>
        /// The clone keeps the same Id, so it still compares and matches as the same group. Only
        /// DataTags gets new objects; every other member is assigned as it stands.
        /// </summary>
        public DataGroup Clone()
        {
            DataGroup dg = new DataGroup
                               {
                                   Id = this.Id,
                                   GroupName = this.GroupName,
                                   IsList = this.IsList,
                                   MinDataQuality = this.MinDataQuality,
                                   DataTags = this.DataTags.Select(a => a.Clone()).ToList(),
                                   Priority = this.Priority,
                                   Template = this.Template,
                                   SaveDataMethod = this.SaveDataMethod,
                                   AddColumnMethod = this.AddColumnMethod,
                                   SaveUrl = this.SaveUrl,
                                   DataSeparator = this.DataSeparator,
                                   TableName = this.TableName,
                                   AreaElement = this.AreaElement,
                               };
            // DataTag.Clone leaves DataGroup null, so each cloned tag must be pointed back at the
            // new group here. Without this step AttachedAction and similar lookups on the cloned
            // tags would find no template.
            dg.DataTags.ForEach(dt => dt.DataGroup = dg);
            return dg;
           
        }

        public override string ToString()
        {
            return GroupName;
        }

        /// <summary>
        /// Follows the non-generic IComparable rule that null sorts before any instance. A
        /// non-DataGroup argument throws. Example: Priority 1 against Priority 2 gives a negative
        /// result, so the first sorts earlier. With equal priorities, "Alpha" sorts before "Beta"
        /// by string comparison of the names.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            
            var otherDg = obj as DataGroup;
            if (otherDg != null)
            {
                int result = this.Priority.CompareTo(otherDg.Priority);
                if (result == 0)
                {
                    return this.GroupName.CompareTo(otherDg.GroupName);
                }
                else
                {
                    return result;
                }
            }
            else
            {
                 throw new ArgumentException("Object is not a DataGroup");
            }
        }

        /// <summary>
        /// A new object is built on every read. RequiredItems lists only the Ids of tags whose
        /// Required flag is set, in tag-list order. Changes made to the snapshot afterwards do not
        /// flow back into the group.
        /// </summary>
        public DataGroupAttributes DataGroupAttributes
        {
           get { return new DataGroupAttributes(this.Id, this.DataTags.Where(dt => dt.Required).Select(dt => dt.Id).ToList(), this.MinDataQuality, this.IsList, this.AreaElement); }  
        }

    }

    /// <summary>
    /// A flat carrier for the group settings that apply to a whole extracted record: the group Id,
    /// the list flag, the quality threshold, the area element and the required tag Ids.
    /// </summary>
    public class DataGroupAttributes
    {
        public Guid DataGroupId { get; set; }
        public bool IsList { get; set; }
        public List<Guid> RequiredItems { get; set; }
        public float MinDataQuality { get; set; }
        public PathContainer AreaElement { get; set; }

        public DataGroupAttributes(Guid id, List<Guid> requiredItems, float minDataQuality, bool isList, PathContainer areaElement)
        {
            this.DataGroupId = id;
            this.RequiredItems = requiredItems;
            this.MinDataQuality = minDataQuality;
            this.IsList = isList;
            this.AreaElement = areaElement;
        }
    }
}
