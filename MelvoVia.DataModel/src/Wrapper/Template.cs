using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MelvoVia.DataModel.DocumentTree;
using log4net;

namespace MelvoVia.DataModel.Wrapper
{
    [DataContract(IsReference = true)]
    public class Template
    {
        /// <summary>
        /// Default public constructor
        /// </summary>
        public Template()
        {
            // Constructor defaults apply to new templates; the DataContract serializer skips
            // constructors, so Init must repair fields missing from deserialized templates.
            Id = Guid.NewGuid();
            DataGroups = new List<DataGroup>();
            TemplateActions = new List<TemplateAction>();
            AsyncScriptDelay = 1.0;
            ExcludeDuplicates = true;
            // The name defaults to the Guid text so a new template always has a unique, non-null
            // name.
            TemplateName = Id.ToString();
            RandomDelay = 0.0;
            DecorateText = true;
        }

        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the template.
        /// </summary>
        /// <value>
        /// The name of the template.
        /// </value>
        [DataMember]
        public string TemplateName { get; set; }
        /// <summary>
        /// Gets or sets the wait time after async.
        /// </summary>
        /// <value>
        /// The wait time after async.
        /// </value>
        [DataMember]
        public double AsyncScriptDelay { get; set; }

        /// <summary>
        /// Gets or sets the random delay.
        /// </summary>
        /// <value>
        /// The random delay.
        /// </value>
        [DataMember]
        public double RandomDelay { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [decorate text].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [decorate text]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool DecorateText { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [exclude duplicates].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [exclude duplicates]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool ExcludeDuplicates { get; set; }

        /// <summary>
        /// Gets or sets the data groups.
        /// </summary>
        /// <value>
        /// The data groups.
        /// </value>
        [DataMember]
        public List<DataGroup> DataGroups { get; set; }

        /// <summary>
        /// Gets or sets the template actions.
        /// </summary>
        [DataMember]
        public List<TemplateAction> TemplateActions { get; set; }
        /// <summary>
        /// Determines whether to include frames when matching paths
        /// </summary>
        [DataMember]
        public bool ProcessFrames { get; set; }

        /// <summary>
        /// Gets the delay.
        /// </summary>
        /// <value>
        /// The delay.
        /// </value>
        public double Delay => AsyncScriptDelay + RandomDelay * new Random().NextDouble();

        /// <summary>
        /// Adds a default data group if the template has none.
        /// </summary>
        public void AddDefaultGroup()
        {
            // Existing groups are left untouched; only an empty template gets the default list
            // group.
            if (DataGroups.Any())
                return;
            DataGroups.Add(new DataGroup
            {
                GroupName = GetGroupName(),
                IsList = true,
                Priority = 0,
                Template = this
            });
        }

        /// <summary>
        /// Restores the back references and default values of the template.
        /// </summary>
        public void Init()
        {
            // Deserialized templates may carry a null name, and this restores the same Guid-based
            // default the constructor uses.
            TemplateName = TemplateName ?? Id.ToString();
            DataGroups.ForEach(g =>
            {
                // Back references are restored here because Init is the point where groups, tags
                // and actions get reattached to their owners after loading.
                g.Template = this;
                // The ordered copy only changes visiting order; the DataTags list itself is left
                // unsorted.
                g.DataTags.OrderBy(dt => dt.Priority).ToList().ForEach(d =>
                {
                    // A tag saved without paths gets an empty list, so later code can enumerate
                    // Paths without a null check.
                    d.Paths = d.Paths ?? new List<PathContainer>();
                    d.DataGroup = g;
                });
                // A group with no area element gets the whole document as its area.
                if (g.AreaElement == null)
                    g.AreaElement = new PathContainer("/html");
            });
            TemplateActions.ForEach(ta => ta.Template = this);

        }

        /// <summary>
        /// Gets all the descendants of this template.
        /// </summary>
        /// <param name="descendants">The list being filled, shared with the recursive calls.</param>
        /// <returns></returns>
        public List<Template> GetDescendants(List<Template> descendants = null)
        {
            descendants = descendants ?? new List<Template>();
            TemplateActions.ForEach(ta =>
            {
                // Skipping self-references and templates already listed stops a template calling
                // itself or reaching the same child twice, and ends a cycle of child templates
                // (one that leads back here lists this template too).
                if (ta.ChildTemplate != null && ta.ChildTemplate != this && !descendants.Contains(ta.ChildTemplate))
                {
                    descendants.Add(ta.ChildTemplate);
                    // Children's descendants go into the same list, so the result lists each
                    // reachable template once.
                    ta.ChildTemplate.GetDescendants(descendants);
                }
            });
            return descendants;
        }

        /// <summary>
        /// Gets the name of the group.
        /// </summary>
        /// <returns></returns>
        public string GetGroupName()
        {
            // Returns the next free "Group N" name, one above the highest number in use; e.g.
            // "Group 1" and "Group 4" give "Group 5".
            const string groupNamePrefix = "Group";
            var nextNumber = 1;
            foreach (var g in DataGroups)
            {
                if (!string.IsNullOrEmpty(g.GroupName) && g.GroupName.StartsWith(groupNamePrefix))
                {
                    var suffix = g.GroupName.Remove(0, groupNamePrefix.Length);
                    var groupNumber = 0;
                    // A suffix that does not parse leaves groupNumber at 0, so names like "Groupings"
                    // never raise the number.
                    int.TryParse(suffix.Trim(), out groupNumber);
                    if (groupNumber >= nextNumber)
                        nextNumber = groupNumber + 1;
                }
            }
            // The "#0" format prints the number with no grouping or padding.
            return groupNamePrefix + " " + nextNumber.ToString("#0");
        }

        /// <summary>
        /// Determines whether this instance has content.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance has content; otherwise, <c>false</c>.
        /// </returns>
        public bool HasContent()
        {
            // Any field in any group or any template action counts as content; empty groups alone
            // do not.
            return DataGroups.SelectMany(g => g.DataTags).Any() || TemplateActions.Any();
        }

        /// <summary>
        /// Determines whether this instance has input.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance has input; otherwise, <c>false</c>.
        /// </returns>
        public bool HasInput()
        {
            // True only when at least one field captures form input.
            return DataGroups.SelectMany(g => g.DataTags).Where(dt => dt.DataCaptureType == DataCaptureType.Input).Any();
        }
    }
}
