/*
 * PathElement describes one step of a path through a document tree: tag, id, class, text data, an
 * axis, and a zero-based Index among matching siblings. Parse reads one step written as
 * "Axis::tag#id.class[key=value][n]", and ParseXcPath splits a slash-separated path into such
 * steps. XcPath writes steps back in bracket form, and SizzlePath writes a jQuery-style selector.
 * Static helpers deep-copy paths, find shared prefixes and collect prefixes that end at frame
 * elements. TreeNode builds these lists from nodes and resolves them back to nodes.
 */
using MelvoVia.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelvoVia.DataModel.DocumentTree
{
    public class PathElement
    {
        /// <summary>
        /// With the Child axis and Index 0, XcPath prints a new step as its bare tag, with no axis
        /// prefix and no "[n]".
        /// </summary>
        public PathElement()
        {
            Axis = AxisType.Child;
            Index = 0;
        }
        public string TagName { get; set; }
        public string ClassName { get; set; }
        public string Id { get; set; }
        public AxisType Axis { get; set; }
        /// <summary>
        /// Zero-based count of earlier matching siblings. Parse turns a one-based "[3]" into 2, and
        /// XcPath writes Index + 1 back.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Node text for this step. XcPath writes it as [text="..."], and it is compared against
        /// NodeContent.GetNodeData().
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Two steps are equal when IsSameTypeAs holds and their Index matches; Axis is ignored.
        /// Any other object, including null, reaches object.Equals, which compares references, so
        /// the result is false.
        /// </summary>
        public bool IsEqualTo(Object obj)
        {
            if (obj is PathElement)
            {
                PathElement other = (PathElement)obj;
                return IsSameTypeAs(other) && Index == other.Index;
            }
            return base.Equals(obj);
        }
        /// <summary>
        /// Compares all four fields case-insensitively, with null treated as "", so a null
        /// ClassName equals an empty one. Axis and Index play no part. Example: "DIV" with
        /// ClassName null matches "div" with ClassName "".
        /// </summary>
        public bool IsSameTypeAs(PathElement pe)
        {
            if (pe == null)
            {
                return false;
            }
            if ((TagName ?? "").ToLower() == (pe.TagName ?? "").ToLower() && (Data ?? "").ToLower() == (pe.Data ?? "").ToLower() && (Id ?? "").ToLower() == (pe.Id ?? "").ToLower() && (ClassName ?? "").ToLower() == (pe.ClassName ?? "").ToLower())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Unlike the PathElement overload, an empty Data, Id or ClassName on this step acts as a
        /// wildcard, so the step "div" matches every div node whatever its class. TagName must
        /// always match. GetPath relies on this rule when it counts Index, and GetChild relies on
        /// it when it resolves Index.
        /// </summary>
        public bool IsSameTypeAs(NodeContent node)
        {
            if (node == null)
            {
                return false;
            }
            if ((TagName ?? "").ToLower() == (node.TagName ?? "").ToLower() &&
                ((Data ?? "").ToLower() == (node.GetNodeData() ?? "").ToLower() || (Data ?? "") == "") &&
                ((Id ?? "").ToLower() == (node.Id ?? "").ToLower() || (Id ?? "") == "") &&
                ((ClassName ?? "").ToLower() == (node.ClassName ?? "").ToLower() || (ClassName ?? "") == "")
                )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Copies every field, so changing the copy leaves this step untouched.
        /// </summary>
        public PathElement Clone()
        {
            return new PathElement
            {
                TagName = TagName,
                ClassName = ClassName,
                Id = Id,
                Index = Index,
                Data = Data,
                Axis = Axis
            };
        }
        /// <summary>
        /// Deep copy: each inner list and each step is new, so callers can edit the result freely.
        /// </summary>
        public static List<List<PathElement>> Clone(List<List<PathElement>> paths)
        {
            List<List<PathElement>> newPaths = new List<List<PathElement>>();
            foreach (List<PathElement> path in paths)
            {
                newPaths.Add(Clone(path));
            }
            return newPaths;
        }
        public static List<PathElement> Clone(List<PathElement> path)
        {
            List<PathElement> newPath = new List<PathElement>();
            foreach (PathElement pe in path)
            {
                newPath.Add(pe.Clone());
            }
            return newPath;
        }
        /// <summary>
        /// Copies at most numberOfElements steps from startPosition and stops at the end of the
        /// list; a start at or past Count gives an empty list. Example: with 5 steps, start 3 and
        /// count 4, steps 3 and 4 are copied.
        /// </summary>
        public static List<PathElement> Clone(List<PathElement> path, int startPosition, int numberOfElements)
        {
            List<PathElement> newPath = new List<PathElement>();
            if (startPosition >= path.Count)
            {
                return newPath;
            }
            for (int j = startPosition; j < startPosition + numberOfElements && j < path.Count; j++)
            {
                newPath.Add(path[j].Clone());
            }
            return newPath;
        }
        /// <summary>
        /// Keys stay the same, and each value list is deep-copied through Clone(List).
        /// </summary>
        public static Dictionary<string, List<PathElement>> Clone(Dictionary<string, List<PathElement>> paths)
        {
            Dictionary<string, List<PathElement>> newPaths = new Dictionary<string, List<PathElement>>();
            foreach (var pair in paths)
            {
                newPaths.Add(pair.Key, Clone(pair.Value));
            }
            return newPaths;
        }
        /// <summary>
        /// Steps run in a fixed order: the "Axis::" prefix is cut off, then each bracket group is
        /// read, then the tag#id.class text before the first "[" is read. The shorthand is applied
        /// last, so it overrides bracket values. Example:
        /// "FollowingSibling::div#main.box[text='Hi'][2]" gives Axis FollowingSibling, TagName
        /// "div", Id "main", ClassName "box", Data "Hi" and Index 1.
        /// </summary>
        public static PathElement Parse(string xelement)
        {
            PathElement pathElement = new PathElement();
            xelement = xelement.Trim();
            string shorthand;
            // Default axis name when no "::" is present, so the TryParse below yields Child.
            string axis = System.Enum.GetName(typeof(AxisType), AxisType.Child);
            var attrs = new Dictionary<string, string>();

            if (xelement.Contains("::"))
            {
                // Text before "::" is the axis name, and text after it replaces xelement for the
                // rest of the parsing.
                axis = Regex.Match(xelement, @"^([^::]*)\:\:").Groups[1].Value;
                xelement = Regex.Match(xelement, @"\:\:(.*)$").Groups[1].Value;
            }

            if (xelement.Contains("["))
            {
                foreach (Match match in Regex.Matches(xelement, @"\[\s?([^\]]*)\s?]"))
                {
                    string item = match.Groups[1].Value;
                    int index = 1;

                    // A bracket that holds only an integer is a one-based position, so "[3]" sets
                    // Index to 2.
                    if (int.TryParse(item, out index))
                    {
                        pathElement.Index = index - 1;
                    }
                    else
                    {
                        /*
                         * this ugly mess is just to parse the contents of the brackets, and takes into account quotes around attribute values
                         * the out come is a set of dictionaries, containing the key/values of the attributes
                         */
                        string pattern = @"
((?:[\s,]*)             # zero to many spaces start the attribute
 (?<Key>[^=]+)       # Name/key of the attribute
 (?:=)               # Equals sign needs to be matched, but not captured.
 
(?([\x22\x27])              # If quotes are found
  (?:[\x22\x27])
  (?<Value>[^\x22\x27]+)    # Place the value into named Capture
  (?:[\x22\x27])
 |                          # Else no quotes
   (?<Value>[^\s,]*)       # Place the value into named Capture
 )
)+                 # -- One to many attributes found!";
                        // Within one match, the pattern collects Key and Value captures in pairs,
                        // and the Join pairs the i-th key with the i-th value. Only the first
                        // match is used. A key repeated inside one bracket makes ToDictionary
                        // throw.
                        var attrsDict = Regex.Matches(item, pattern, RegexOptions.IgnorePatternWhitespace).Cast<Match>()
                                    .Select(mt => mt.Groups["Key"].Captures.Cast<Capture>().Select((a, i) => new { Value = a.Value, i })
                                        .Join(mt.Groups["Value"].Captures.Cast<Capture>().Select((b, i) => new { Value = b.Value, i }),
                                                cpKey => cpKey.i,
                                                cpValue => cpValue.i,
                                                (cpKey, cpValue) => new KeyValuePair<string, string>(cpKey.Value, cpValue.Value))
                                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value))
                                    .FirstOrDefault();
                        if (attrsDict != null)
                        {
                            foreach (KeyValuePair<string, string> attrKv in attrsDict)
                            {
                                var attr = attrKv.Key;
                                if (attr != null)
                                {
                                    // Keys are lowercased and trimmed. attrs is shared by every
                                    // bracket of the step, so the first value seen for a key wins:
                                    // "[id=a][id=b]" keeps "a".
                                    attr = attr.ToLower().Trim();
                                    if (!attrs.ContainsKey(attr))
                                        attrs.Add(attr, attrKv.Value);
                                }
                            }
                        }

                        // Only class, id, text and data, plain or with "@", are used; other keys
                        // are ignored. Later checks overwrite earlier ones, so "data" beats "text"
                        // and an "@" form beats its plain form.
                        if (attrs.ContainsKey("class"))
                            pathElement.ClassName = attrs["class"];
                        if (attrs.ContainsKey("id"))
                            pathElement.Id = attrs["id"];
                        if (attrs.ContainsKey("text"))
                            pathElement.Data = attrs["text"];
                        if (attrs.ContainsKey("data"))
                            pathElement.Data = attrs["data"];

                        if (attrs.ContainsKey("@class"))
                            pathElement.ClassName = attrs["@class"];
                        if (attrs.ContainsKey("@id"))
                            pathElement.Id = attrs["@id"];
                        if (attrs.ContainsKey("@text"))
                            pathElement.Data = attrs["@text"];
                        if (attrs.ContainsKey("@data"))
                            pathElement.Data = attrs["@data"];
                    }
                }
                // The shorthand is everything before the first "[".
                shorthand = Regex.Match(xelement, @"^([^[]*)\[").Groups[1].Value;
            }
            else
            {
                shorthand = xelement;
            }

            // The tag runs up to the first "#" or "."; the id follows "#" up to a "."; the class
            // follows "." up to the next "." or "#". Only the first class is read, so "div.a.b"
            // gives "a". Shorthand that starts with "#" or "." does not match at all, and the
            // fields are left unchanged.
            var groups = Regex.Match(shorthand, @"^(?<tag>[^#.]+)(?<id>#[^.]+)?(?<class>[.][^.#]+)?").Groups;
            // Each field is replaced only when the shorthand supplied it, so values from brackets
            // survive otherwise.
            pathElement.TagName = !string.IsNullOrEmpty(groups["tag"].Value) ? groups["tag"].Value : pathElement.TagName;
            pathElement.ClassName = !string.IsNullOrEmpty(groups["class"].Value) ? groups["class"].Value.Replace(".", "") : pathElement.ClassName;
            pathElement.Id = !string.IsNullOrEmpty(groups["id"].Value) ? groups["id"].Value.Replace("#", "") : pathElement.Id;

            AxisType axisType = AxisType.Child;
            // When the name is not recognised, Enum.TryParse sets axisType to default(AxisType),
            // replacing the Child assigned above.
            System.Enum.TryParse(axis, true, out axisType);
            pathElement.Axis = axisType;

            return pathElement;
        }
        public override string ToString()
        {
            return this.XcPath();
        }
        /// <summary>
        /// Attributes appear in id, class, text order. Example: tag "div", ClassName "box", Index 2
        /// gives div[class="box"][3].
        /// </summary>
        public string XcPath()
        {
            // The Child axis gets no prefix and Index 0 gets no "[n]". Double quotes inside values
            // are written as "&quot".
            return (Axis == AxisType.Child ? "" : Axis.ToString() + "::") + TagName + (string.IsNullOrEmpty(Id) ? "" : "[id=\"" + Id.Replace("\"", "&quot") + "\"]") + (string.IsNullOrEmpty(ClassName) ? "" : "[class=\"" + ClassName.Replace("\"", "&quot") + "\"]") + (string.IsNullOrEmpty(Data) ? "" : "[text=\"" + Data.Replace("\"", "&quot") + "\"]") + (Index > 0 ? "[" + (Index + 1) + "]" : "");
        }
        /// <summary>
        /// Spaces in ClassName become dots, so "a b" gives ".a.b". The axis call comes next, then
        /// ":contains" with escaped quotes for Data, and ":eq" always ends the step with the
        /// zero-based Index. Example: tag div, Id "x", ClassName "a b", Index 1 gives
        /// div#x.a.b:eq(1).
        /// </summary>
        public string SizzlePath()
        {
            return TagName + (string.IsNullOrEmpty(Id) ? "" : "#" + Id) + (string.IsNullOrEmpty(ClassName) ? "" : "." + ClassName.Replace(" ", ".")) + AxisToCss(Axis) + (string.IsNullOrEmpty(Data) ? "" : ":contains(\"" + Data.Replace("\"", "\\\"") + "\")") + ":eq(" + Index + ")";
        }
        /// <summary>
        /// Maps an axis to a jQuery traversal call. Child, Descendant and any other value give an
        /// empty string.
        /// </summary>
        private string AxisToCss(AxisType axis)
        {
            string css = "";
            switch (axis)
            {
                case AxisType.Child:
                    css = "";
                    break;
                case AxisType.FollowingSibling:
                    css = ".nextAll()";
                    break;
                case AxisType.PrecedingSibling:
                    css = ".prevAll()";
                    break;
                case AxisType.Parent:
                    css = ".parent()";
                    break;
                default:
                    break;
            }
            return css;
        }
        /// <summary>
        /// Used by GetFrames to record an exception before rethrowing it.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Prefixes each step with "/": [html, body, div] gives "/html/body/div". A null or empty
        /// list gives "".
        /// </summary>
        public static string XcPath(List<PathElement> path)
        {
            StringBuilder sb = new StringBuilder();
            if (path != null)
                foreach (PathElement pathElement in path)
                {
                    sb.Append("/" + pathElement.ToString());
                }
            return sb.ToString();
        }
        /// <summary>
        /// Throws when any step carries a class, id, data or non-Child axis. Otherwise the text
        /// holds only tags and "[n]", identical to XcPath.
        /// </summary>
        public static string XPath(List<PathElement> path)
        {
            if (!IsXPath(path))
            {
                throw new Exception("Path is not strict XPath: " + PathElement.XcPath(path));
            }
            return PathElement.XcPath(path);
        }
        /// <summary>
        /// A step breaks plain XPath when it has a ClassName, Id or Data, or an axis other than
        /// Child. An empty list counts as XPath.
        /// </summary>
        public static bool IsXPath(List<PathElement> path)
        {
            return path.Where(e => !string.IsNullOrEmpty(e.ClassName) || !string.IsNullOrEmpty(e.Id) || !string.IsNullOrEmpty(e.Data) || e.Axis != AxisType.Child).Count() == 0;
        }
        public static List<PathElement> ParseXcPath(string xpath)
        {
            List<PathElement> path = new List<PathElement>();
            // Splits on "/" only when an even number of double quotes follows, which keeps slashes
            // inside quoted values. Example: /div[text="a/b"]/span gives "", div[text="a/b"] and
            // span. Single quotes are not considered.
            string[] xelements = Regex.Split(xpath, "/(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
            
            foreach (var item in xelements)
            {
                // The leading "/" produces an empty first item, which is skipped here.
                if (!string.IsNullOrEmpty(item))
                {
                    var p = Parse(item);
                    if (p != null)
                    {
                        path.Add(p);
                    }
                }
            }
            return path;
        }
        /// <summary>
        /// Returns the segments up to and including the last one that contains "frame" in any case,
        /// anywhere in the segment, attribute text included. With no such segment it returns "".
        /// Example: "/html/body/iframe[2]/div" gives "/html/body/iframe[2]". The split ignores
        /// quotes.
        /// </summary>
        public static string FrameXcPath(string xpath)
        {
            string frameXpath = "";

            int frameIndex = -1;
            var xItems = xpath.Split(new char[] { '/' });
            for (int i = 0; i < xItems.Length; i++)
            {
                var item = xItems[i];
                if (!string.IsNullOrEmpty(item) && item.ToLower().Contains("frame"))
                {
                    frameIndex = i;
                }
            }

            for (int i = 0; i <= frameIndex; i++)
            {
                if (!string.IsNullOrEmpty(xItems[i]))
                {
                    frameXpath += "/" + xItems[i];
                }
            }
            return frameXpath;
        }
        /// <summary>
        /// Tags ending in "frame" count, so both frame and iframe do.
        /// </summary>
        public static bool HasFrames(List<PathElement> path)
        {
            // A step with no TagName, such as one read from bracket filters only, is no frame.
            return path.Where(p => p.TagName != null && p.TagName.ToLower().EndsWith("frame")).Count() > 0;
        }
        /// <summary>
        /// For each path, scans from the deepest step toward the root and adds every prefix that
        /// ends at a frame tag, deepest first. Prefixes are compared as XcPath text, so class, id,
        /// data, axis and index all count.
        /// </summary>
        public static List<List<PathElement>> GetFrames(List<List<PathElement>> paths)
        {
            List<List<PathElement>> framePaths = new List<List<PathElement>>();
            try
            {
                List<string> frameXpaths = new List<string>();
                foreach (var path in paths)
                {
                    for (int i = path.Count - 1; i >= 0; i--)
                    {
                        if (path[i].TagName != null && path[i].TagName.ToLower().EndsWith("frame"))
                        {
                            var framePath = path.Take(i + 1).ToList();
                            
                            string framePathKey = PathElement.XcPath(framePath);
                            if (frameXpaths.Contains(framePathKey))
                            {
                                // A prefix that was already collected had all its shorter frame
                                // prefixes added at that time, so scanning further would only find
                                // duplicates.
                                break;
                            }

                            framePaths.Add(framePath);
                            frameXpaths.Add(framePathKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so callers still receive it.
                log.Error(ex);
                throw;
            }
            return framePaths;
        }

        /// <summary>
        /// Steps are joined with the "&gt;" child combinator, and the first step has no prefix. A
        /// null or empty list gives "".
        /// </summary>
        public static string SizzlePath(List<PathElement> path)
        {
            StringBuilder sb = new StringBuilder();
            if(path != null)
                foreach (PathElement pathElement in path)
                {
                    if (sb.Length == 0)
                        sb.Append(pathElement.SizzlePath());
                    else
                        sb.Append(">" + pathElement.SizzlePath());
                }
            return sb.ToString();
        }
        /// <summary>
        /// Longest shared prefix by IsEqualTo (type and Index, axis ignored). The returned steps
        /// are path1's objects, not copies. Example: [html, body, div[2]] and [html, body, div[3]]
        /// give [html, body].
        /// </summary>
        public static List<PathElement> GetCommonPath(List<PathElement> path1, List<PathElement> path2)
        {
            List<PathElement> result = new List<PathElement>();
            for (int i = 0; i < path1.Count && i < path2.Count; i++)
            {
                if (!path1[i].IsEqualTo(path2[i]))
                {
                    break;
                }
                result.Add(path1[i]);
            }
            return result;
        }
        /// <summary>
        /// At each depth, every path is compared with the first path's step, and the result holds
        /// the first path's objects. Min throws on an empty list, so at least one path is needed.
        /// </summary>
        public static List<PathElement> GetCommonPath(List<List<PathElement>> paths)
        {
            List<PathElement> result = new List<PathElement>();
            int pathSize = paths.Select(p => p.Count).Min();
            for(int i = 0; i < pathSize; i++)
            {
                PathElement commonPathEl = null;
                foreach(var path in paths)
                {
                    PathElement pathEl = path[i];
                    if(commonPathEl == null)
                    {
                        commonPathEl = pathEl;
                    }
                    if(!pathEl.IsEqualTo(commonPathEl))
                    {
                        commonPathEl = null;
                        break;
                    }
                }
                if(commonPathEl == null)
                {
                    break;
                }
                result.Add(commonPathEl);
            }
            return result;
        }
    }
}
