/*
 * Describes one extracted field: the document paths that locate it, an optional regex Filter that
 * trims its raw Data, and flags for required, hidden and input use. A tag links back to its owning
 * DataGroup, and through that group's Template it finds any TemplateAction bound to it, which
 * decides whether the tag is collected. Input values come from the tag's own Data and from an
 * optional file, one value per line. The static helpers clone tag lists and work out the leading
 * path elements that all of a set of tags share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using MelvoVia.DataModel.DocumentTree;

namespace MelvoVia.DataModel.Wrapper
{
    [DataContract(IsReference = true)]
    public class DataTag : DataField
    {
        /// <summary>
        /// Unlike the other two constructors, this one leaves Required at its default rather than
        /// setting it explicitly.
        /// </summary>
        public DataTag()
        {
            this.Paths = new List<PathContainer>();
            this.IsHidden = false;
            this.AllowHiddenState = false;
        }

        public DataTag(List<PathContainer> paths)
        {
            this.Paths = paths;
            this.Required = false;
            this.IsHidden = false;
            this.AllowHiddenState = false;
        }

        /// <summary>
        /// Wraps a single element path into a one-item Paths list.
        /// </summary>
        public DataTag(List<PathElement> path)
        {
            this.Paths = new List<PathContainer>();
            this.Paths.Add(new PathContainer(path));
            this.Required = false;
            this.IsHidden = false;
            this.AllowHiddenState = false;
        }

        /// <summary>
        /// Back-reference to the owning group. Clone sets it to null, and DataGroup.Clone is what
        /// restores it.
        /// </summary>
        [DataMember]
        public DataGroup DataGroup { get; set; }

        [DataMember]
        public int Priority { get; set; }

        /// <summary>
        /// The regular expression filter that filters out unwanted data from the data value
        /// </summary>
        [DataMember]
        public string Filter { get; set; } // for filtering out unwanted targeted data

        /// <summary>
        /// The hyper link if applicable
        /// </summary>
        [DataMember]
        public string HRef { get; set; }

        [DataMember]
        public bool Required { get; set; }

        [DataMember]
        public List<PathContainer> Paths { get; set; }

        /// <summary>
        /// If set to true, the group this data tag belongs to, will be saved when its value is empty
        /// </summary>
        /// 
        [DataMember]
        public bool AllowHiddenState { get; set; }

        [DataMember]
        public string InputValuesFile { get; set; }

        public bool IsHidden { get; set; }

        /// <summary>
        /// Computed on each read from the current Data and Filter, so nothing cached can go stale.
        /// </summary>
        public string ProcessedData
        {
            get 
            { 
                return GetProcessedData(this.Data, this.Filter); 
            }
        }

        /// <summary>
        /// With no filter the data comes back unchanged. If the pattern has capture groups beyond
        /// group 0, the value of the first successful group is returned. Otherwise the whole match
        /// is returned. Example: filter "(\d+)" on "Price 42 units" gives "42", and so does "\d+".
        /// With no match, or if any exception is thrown (an invalid pattern, or null data), the
        /// result is "". IgnorePatternWhitespace means literal spaces in the pattern are ignored,
        /// so they must be escaped to match.
        /// </summary>
        public static string GetProcessedData(string data, string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return data;
            }
            else
            {
                string result = "";
                try
                {
                    Regex r = new Regex(filter, RegexOptions.IgnorePatternWhitespace);
                    Match m = r.Match(data);

                    // GetGroupNames always contains "0" for the whole match, so a length above 1
                    // means the pattern defines its own groups.
                    if (r.GetGroupNames().Length > 1)
                    {
                        int groupIndex = 0;
                        foreach (Group g in m.Groups)
                        {
                            if (groupIndex > 0 && g.Success)
                            {
                                result += g.Value;
                                break;
                            }
                            groupIndex++;
                        }
                    }
                    else
                    {
                        result = m.Value;
                    }
                }
                catch
                { }
                return result;
            }
        }

        /// <summary>
        /// Reads only the first path. It skips that path's last element and returns the Data of the
        /// nearest earlier element that has non-empty text. Example: elements with Data "Name", "",
        /// and then the target give "Name". It returns null when there are no paths or no such
        /// element.
        /// </summary>
        public string PromptData
        {
            get
            {
                if ((this.Paths == null) || (!this.Paths.Any())) return null;
                else
                {
                    
                    var p = this.Paths.FirstOrDefault<PathContainer>();
                    if (p != null)
                    {
                        return p.Path.Take(p.Path.Count - 1).Where(pe => (!string.IsNullOrEmpty(pe.Data))).Select(pe => pe.Data).LastOrDefault<string>();
                    } 
                    else
                    {
                        return null;
                    }
                }
            }

        }

        /// <summary>
        /// A one-line label of at most 80 characters: newlines become spaces, then the text is cut.
        /// Example: a 100-character "Title: ..." string keeps its first 80 characters.
        /// </summary>
        public string FieldNameData
        {
            get
            {
                string fn = this.FieldName + ": " + this.Data;
                fn = fn.Replace(Environment.NewLine, " ");
                return fn.Substring(0, Math.Min(fn.Length, 80));

            }
        }

        public string AttachedActionDescription
        {
            get
            {
                var ta = this.AttachedAction;
                if (ta == null)
                {
                    return null;
                }
                else
                {
                    return ta.ActionType.ToString();
                }
            }
        }

        /// <summary>
        /// Searches the owning group's template for the first action whose Element has this tag's
        /// Id. Because it matches by Id, a cloned tag still finds its action.
        /// </summary>
        public TemplateAction AttachedAction
        {
            get
            {
                if ((this.DataGroup == null) || (this.DataGroup.Template == null)) return null;
                return DataGroup.Template.TemplateActions.Where(ta => ta.Element != null && ta.Element.Id == this.Id).FirstOrDefault();
            }
        }

        /// <summary>
        /// A tag is collected as data only when no action is bound to it and it is neither an Input
        /// nor a Helper tag.
        /// </summary>
        public bool IsCollectable
        {
            get
            {
                if (this.AttachedAction != null) return false;
                if (this.DataCaptureType == DataCaptureType.Input || this.DataCaptureType == DataCaptureType.Helper)
                {
                    return false;
                }
   
                return true;

            }
        }

        /// <summary>
        /// Paths are cloned through PathContainer.Clone; the rest of the members are copied over by
        /// assignment. DataGroup is left null for the caller to set.
        /// </summary>
        public DataTag Clone()
        {
            return new DataTag
            {
                Id = this.Id,
                FieldName = this.FieldName,
                Paths = PathContainer.Clone(this.Paths),
                Filter = this.Filter,
                DataCaptureType = this.DataCaptureType,
                Data = this.Data,
                Priority = this.Priority,
                DataGroup = null,
                HRef = this.HRef,
                Required = this.Required,
                AllowHiddenState = this.AllowHiddenState,
                InputValuesFile = this.InputValuesFile
                
            };
        }

        public static List<DataTag> Clone(List<DataTag> dataTags)
        {
            List<DataTag> clones = new List<DataTag>();
            foreach (DataTag dt in dataTags)
            {
                clones.Add(dt.Clone());
            }
            return clones;
        }



        /// <summary>
        /// Joins the XcPath of every path with ", ", between the field name and the data.
        /// </summary>
        public override string ToString()
        {
            string path = "";
            this.Paths.ForEach(pc => { path += string.IsNullOrEmpty(path) ? pc.XcPath : ", " + pc.XcPath; });
            return FieldName + ": \t" + path + ": " + Data;
        }

        /// <summary>
        /// Re-evaluated on every read, and the file is read from disk each time. Inline Data lines
        /// count only for Input tags and come first; the file's lines follow. Splitting on each
        /// newline character with RemoveEmptyEntries handles both "\r\n" and "\n" and drops blank
        /// lines.
        /// </summary>
        public List<string> InputStrings
        { 
            get 
            {
                List<string> inputStrings = new List<string>();
                if (this.DataCaptureType == DataCaptureType.Input && (!string.IsNullOrEmpty(this.Data)))
                {
                    inputStrings.AddRange(this.Data.Split(Environment.NewLine.ToArray(), StringSplitOptions.RemoveEmptyEntries));
                }
                if (!string.IsNullOrEmpty(this.InputValuesFile) && File.Exists(this.InputValuesFile))
                {
                    string ivData = File.ReadAllText(this.InputValuesFile);
                    if (!string.IsNullOrWhiteSpace(ivData))
                    {
                        inputStrings.AddRange(ivData.Split(Environment.NewLine.ToArray(), StringSplitOptions.RemoveEmptyEntries));
                    }
                }
                return inputStrings;
            }
        }

 
        /// <summary>
        /// Returns int.MaxValue when no tag has any path. GetCommonPath then stops on its first
        /// pass because no element is found.
        /// </summary>
        private static int GetShortestPathLength(List<DataTag> dataTags)
        {
            int shortestPathLength = int.MaxValue;
            foreach (var dt in dataTags)
            {
                foreach (var path in dt.Paths)
                {
                    var pathLength = path.Path.Count;
                    if (pathLength < shortestPathLength)
                    {
                        shortestPathLength = pathLength;
                    }
                }
            }
            return shortestPathLength;
        }

        /// <summary>
        /// Walks index by index up to the shortest path length and keeps an element only while
        /// every path of every tag has an equal element at that index (by IsEqualTo). It stops at
        /// the first mismatch. Example: paths html/body/div/a and html/body/span give html/body.
        /// The kept element is a clone taken from the first path seen.
        /// </summary>
        public static List<PathElement> GetCommonPath(List<DataTag> dataTags)
        {
            List<PathElement> commonPath = new List<PathElement>();
            int shortestPathLength = GetShortestPathLength(dataTags);
            for (int i = 0; i < shortestPathLength; i++)
            {
                PathElement commonElement = null;
                foreach (var path in dataTags.SelectMany(dt => dt.Paths))
                {
                    var pathElem = path.Path[i];
                    if (commonElement == null)
                    {
                        commonElement = pathElem.Clone();
                    }
                    else
                    {
                        if (commonElement.IsEqualTo(pathElem) == false)
                        {
                            commonElement = null;
                            break;
                        }
                    }
                }

                if (commonElement == null) break;

                commonPath.Add(commonElement);

            }
            return commonPath;
        }
    }
}
