/*
 * Holds a flat snapshot of one document element: tag, class, id, input type and value, inner text,
 * links, sources and a hidden flag. It turns that snapshot into a data string for a capture type.
 * GetNodeData picks a default DataCaptureType from the tag and input type when none is given.
 * Text, Helper and Input captures go through GetElementValue, which reads InputValue for inputs,
 * InnerText for most other tags, and for select elements under Input capture the option marked
 * with a leading "*". CopyContent, AreEqual and ConvertToString copy, compare and print the same
 * properties. InputTypeGroups supplies the type lists used by the default-type and action-node
 * tests.
 */
using System;
using System.Linq;
using System.Text;

namespace MelvoVia.DataModel.DocumentTree
{
    /// <summary>
    /// These arrays are searched with Contains, which matches exactly and case-sensitively, so an
    /// input type of "Text" is in none of them.
    /// </summary>
    public static class InputTypeGroups
    {
        public static string[] TextTypes = new string[] { "text", "email", "password", "search", "number", "tel", "date" };
        public static string[] ButtonTypes = new string[] { "submit", "button", "reset" };
        public static string[] CheckboxTypes = new string[] { "checkbox", "radio" };
    }
    public class NodeContent
    {

        /// <summary>
        /// Overwrites the destination's properties with the source's, and returns at once on a null
        /// source. A null destination with a non-null source throws. IsBlock is not copied, so the
        /// destination keeps its own. IsHidden is set through the virtual property, so any override
        /// runs.
        /// </summary>
        public static void CopyContent(NodeContent source, NodeContent destination)
        {
            if (source == null)
                return;
            destination.Checked = source.Checked;
            destination.ClassName = source.ClassName;
            destination.Content = source.Content;
            destination.Id = source.Id;
            destination.InnerText = source.InnerText;
            destination.InputType = source.InputType;
            destination.InputValue = source.InputValue;
            destination.Name = source.Name;
            destination.HRef = source.HRef;
            destination.NodeHRef = source.NodeHRef;
            destination.Source = source.Source;
            destination.NodeSource = source.NodeSource;
            destination.TagName = source.TagName;
            destination.IsHidden = source.IsHidden;
            destination.Url = source.Url;
            
        }

        /// <summary>
        /// Writes each non-empty property as "Name: value" followed by a newline, wrapped in
        /// braces. For example, a node with only TagName "a" and IsHidden false gives "{IsHidden:
        /// False", a newline, "TagName: a", a newline, then "}".
        /// </summary>
        public string ConvertToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("{");
            if (!string.IsNullOrEmpty(this.Checked))
                stringBuilder.Append("Checked: " + this.Checked + Environment.NewLine);
            if (!string.IsNullOrEmpty(this.ClassName))
                stringBuilder.Append("ClassName: " + this.ClassName + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.Content))
                stringBuilder.Append("Content: " + this.Content + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.Id))
                stringBuilder.Append("Id: " + this.Id + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.InnerText))
                stringBuilder.Append("InnerText: " + this.InnerText + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.InputType))
                stringBuilder.Append("InputType: " +this.InputType + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.InputValue))
                stringBuilder.Append("InputValue: " +this.InputValue + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.Name))
                stringBuilder.Append("Name: " +this.Name + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.HRef))
                stringBuilder.Append("HRef: " + this.HRef + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.NodeHRef))
                stringBuilder.Append("NodeHRef: " + this.NodeHRef + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.Source))
                stringBuilder.Append("Source: " + this.Source + Environment.NewLine);
            if(!string.IsNullOrEmpty(this.NodeSource))
                stringBuilder.Append("NodeSource: " + this.NodeSource + Environment.NewLine);
            // A bool never converts to an empty string, so the IsHidden line is written for every
            // node.
            if (!string.IsNullOrEmpty(this.IsHidden.ToString()))
                stringBuilder.Append("IsHidden: " + this.IsHidden.ToString() + Environment.NewLine);
            if (!string.IsNullOrEmpty(this.TagName))
                stringBuilder.Append("TagName: " + this.TagName + Environment.NewLine);
            if (!string.IsNullOrEmpty(this.Url))
                stringBuilder.Append("Url: " + this.Url + Environment.NewLine);

            stringBuilder.Append("}");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Same reference, including both null, is equal, and exactly one null is unequal. Strings
        /// are compared by value and case-sensitively. Url and IsBlock take no part, so nodes
        /// differing only there count as equal.
        /// </summary>
        public static bool AreEqual(NodeContent node1, NodeContent node2)
        {
            if (node1 == node2)
                return true;
            if ((node1 == null) || (node2 == null))
                return false;
            if ((node1.Checked == node2.Checked) &&
                (node1.ClassName == node2.ClassName) &&
                (node1.Content == node2.Content) &&
                (node1.Id == node2.Id) &&
                (node1.InnerText == node2.InnerText) &&
                (node1.InputType == node2.InputType) &&
                (node1.InputValue == node2.InputValue) &&
                (node1.Name == node2.Name) &&
                (node1.HRef == node2.HRef) &&
                (node1.NodeHRef == node2.NodeHRef) &&
                (node1.Source == node2.Source) &&
                (node1.TagName == node2.TagName) &&
                (node1.IsHidden == node2.IsHidden)
                )
                return true;
            return false;
        }
        public string Checked { get; set; }
        public string Content { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public string HRef { get; set; }
        public string TagName { get; set; }
        public string ClassName { get; set; }
        public string Id { get; set; }
        public string InputType { get; set; }
        public string InputValue { get; set; }
        public string InnerText { get; set; }
        public string Url { get; set; }
        public bool IsBlock { get; set; }
        /// <summary>
        /// The protected backing field lets subclasses that override IsHidden still read and store
        /// the plain value.
        /// </summary>
        protected bool isHidden;
        public virtual bool IsHidden {
            get
            {
                return isHidden;
            }
            set
            {
                isHidden = value;
            }
        }
        public string NodeHRef { get; set; }
        public string NodeSource { get; set; }
        /// <summary>
        /// Extracts the data of a node, using the default DataCaptureType based on the Tagname of a node and type attribute (if it's an input node)
        /// </summary>
        /// <returns></returns>
        public string GetNodeData()
        {
            return GetNodeData(GetDefaultDataCaptureType(TagName, InputType));
        }

        /// <summary>
        /// Only tagName and the "image" check are lowercased; the list lookups are case-sensitive.
        /// So ("INPUT", "checkbox") gives Input, while ("input", "Checkbox") gives Text. A null
        /// tagName throws, as does a null inputType when the tag is input. For ("select", null) the
        /// input checks short-circuit and the result is Input.
        /// </summary>
        public static DataCaptureType GetDefaultDataCaptureType(string tagName, string inputType)
        {
            if (tagName.ToLower() == "img" || (tagName.ToLower() == "input" && inputType.ToLower() == "image"))
                return DataCaptureType.Image;
            if (tagName.ToLower() == "input" && (InputTypeGroups.TextTypes.Contains(inputType) || InputTypeGroups.CheckboxTypes.Contains(inputType)))
                return DataCaptureType.Input;
            else if (tagName.ToLower() == "select")
                return DataCaptureType.Input;
            return DataCaptureType.Text;
        }

        /// <summary>
        /// True for any button tag, or an input whose type is exactly submit, button or reset. A
        /// null TagName throws.
        /// </summary>
        public virtual bool IsActionNode()
        {
            return (TagName.ToLower() == "button" || (TagName.ToLower() == "input" && InputTypeGroups.ButtonTypes.Contains(InputType)));
        }


        /// <summary>
        /// Extracts the data of a node, based on the provided DataCaptureType
        /// </summary>
        /// <param name="captureType">Type of the capture.</param>
        /// <returns></returns>
        public string GetNodeData(DataCaptureType captureType)
        {
            string nodeData = null;
            // Text and Helper results are trimmed and Input results are not, so an input value
            // keeps its leading and trailing spaces.
            switch (captureType)
            {
                case DataCaptureType.Text:
                case DataCaptureType.Helper:
                    nodeData = GetElementValue(captureType);
                    nodeData = (nodeData == null) ? null : nodeData.Trim();
                    break;
                case DataCaptureType.Input:
                    nodeData = GetElementValue(captureType);
                    break;
                case DataCaptureType.Image:
                    nodeData = NodeSource;
                    break;
                case DataCaptureType.Link:
                    nodeData = NodeHRef;
                    break;
                case DataCaptureType.File:
                    nodeData = NodeHRef;
                    break;
                case DataCaptureType.Url:
                    nodeData = Url;
                    break;
                case DataCaptureType.Snapshot:
                    // Snapshot yields the enum's own name, "Snapshot", not any content of the
                    // node.
                    nodeData = DataCaptureType.Snapshot.ToString();
                    break;
                default:
                    // Any capture type not listed above falls back to the raw, untrimmed
                    // InnerText.
                    nodeData = InnerText;
                    break;

            }
            return nodeData;
        }
        /// <summary>
        /// Evaluates what value to return for a matched node, based on the node type and the value capture type.
        /// </summary>
        /// <param name="captureType">Type of the capture.</param>
        /// <returns></returns>
        private string GetElementValue(DataCaptureType captureType)
        {
            string value = "";
            // The lowercased tag decides the source, so "SELECT" and "select" behave alike. A null
            // TagName throws here.
            switch (TagName.ToLower())
            {
                case "input":
                    value = InputValue;
                    break;
                case "select":
                    // Under Input capture a select gives only its marked option. Under Text or
                    // Helper it gives the whole InputValue option list.
                    if (captureType == DataCaptureType.Input)
                        value = ExtractSelectedValue(InputValue);
                    else
                        value = InputValue;
                    break;
                default:
                    value = InnerText;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Expects the options as lines separated by "\n", with the chosen one prefixed by "*". For
        /// example, "a\n*b\nc" gives "b". Only the first starred line counts. No starred line, or a
        /// null or empty input, gives null, and a line of just "*" gives "". With "\r\n" endings
        /// the "\r" stays on the result.
        /// </summary>
        private string ExtractSelectedValue(string options)
        {
            if (!string.IsNullOrEmpty(options))
            {
                var lines = options.Split(new string[] { "\n" }, StringSplitOptions.None);
                var selectedLine = lines.Where(s => s.StartsWith("*")).FirstOrDefault();
                if (selectedLine != null && selectedLine.Length > 0)
                    return selectedLine.Substring(1);
            }
            return null;
        }
    }
}
