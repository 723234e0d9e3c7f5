/*
 * Reads rows of data out of a tree of page nodes by following the element paths stored in each
 * data tag. Select handles either one record or a list. For a list, it finds the path prefix that
 * all tag paths share, walks each repeater position in that prefix, rewrites the index there for
 * every sibling, and recurses until the whole prefix is fixed; Fetch then reads one row. Fetch
 * resolves each tag to a node through GetTreeNode and marks items invalid by visibility, area and
 * filter rules. Index gaps between tags at a repeater level are kept as offsets, so tags in
 * neighbouring siblings move together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using OpenQA.Selenium;

namespace MelvoVia.WebAccess.Processor
{
    public class Selector
    {
        /// <summary>
        /// Group settings: whether a list is expected, the optional area element, and the id
        /// stamped on every returned row.
        /// </summary>
        DataGroupAttributes groupSpec;
        TreeNode rootNode = new TreeNode();
        /// <summary>
        /// Subtree that fetched nodes must lie under; when no area element is set, this is the
        /// whole tree.
        /// </summary>
        private TreeNode areaNode;
        List<DataTag> groupDataTags = new List<DataTag>();

        private Selector() { }

        public Selector(TreeNode root, List<DataTag> groupDataTags, DataGroupAttributes groupAttributes)
        {
            rootNode = root;
            groupSpec = groupAttributes;
            // Select rewrites path indexes on tags built by DataTag.Clone rather than on the
            // caller's list.
            this.groupDataTags=DataTag.Clone(groupDataTags);
            areaNode = groupSpec.AreaElement!=null?
                rootNode.GetTreeNode(groupSpec.AreaElement.Path):
                rootNode;
        }

        public List<DataRow> Select() 
        {
            List<DataRow> output = new List<DataRow>();
            
            //Single row
            if (!groupSpec.IsList)
            {
                // First tries the paths exactly as recorded.
                DataRow row = Fetch(groupDataTags);
                if (row == null || !row.IsValidRow(groupSpec))
                {
                    // If the recorded paths give no valid row, every repeater combination is tried
                    // and the first valid one is taken. If none is valid, the row from Fetch is
                    // kept. Fetch never returns null, so the assignment below always has a row.
                    IEnumerable<DataRow> rows = Select(groupDataTags, 0).Where(r => r.IsValidRow(groupSpec));
                    if (rows.Any())
                        row = rows.FirstOrDefault();
                }
                row.DataGroupId=groupSpec.DataGroupId;
                output.Add(row);
            }
            else //For multiple rows
            {
                // In list mode only rows that passed IsValidRow inside the recursion are returned.
                var rows = Select(groupDataTags, 0);
                rows.ForEach(dr => dr.DataGroupId = groupSpec.DataGroupId);
                output.AddRange(rows);
            }

            return output;
        }

        /// <summary>
        /// Recursive walk. The common path is recomputed from the current tags on each call, so
        /// indexes fixed at earlier positions narrow later levels. When repeaterPosition reaches
        /// the common path length, the tags point at one concrete row.
        /// </summary>
        private List<DataRow> Select(List<DataTag> dataTags, int repeaterPosition)
        {
            List<DataRow> rows = new List<DataRow>();
            List<PathElement> commonPath = GetCommonPath(dataTags);
            int commonPathLength = commonPath.Count;

            if (repeaterPosition < commonPathLength)
            {
                int siblingsCount = GetSiblingsCount(repeaterPosition, commonPath);
                // Each path's distance from the smallest index at this position, keyed by path Id.
                var relativeIndexes = GetElementsOffset(dataTags, repeaterPosition);

                for (int i = 0; i < siblingsCount; i++)
                {
                    List<DataTag> currentTags = DataTag.Clone(dataTags);
                    int maxOffset=0;
                    foreach (var dt in currentTags)
                    {
                        foreach (var path in dt.Paths)
                        {
                            // Example: two tags recorded at indexes 3 and 4 get offsets 0 and 1,
                            // so for i = 0 they read siblings 0 and 1, and for i = 2 they read
                            // siblings 2 and 3.
                            path.Path[repeaterPosition].Index = i + relativeIndexes[path.Id];
                            maxOffset = relativeIndexes[path.Id] > maxOffset ? relativeIndexes[path.Id] : maxOffset;
                        }
                    }

                    List<DataRow> currentRows = Select(currentTags, repeaterPosition + 1);
                    if (currentRows.Count > 0)
                    {
                        rows.AddRange(currentRows);
                        // After a hit, the siblings used by that row's higher offsets are skipped.
                        // With maxOffset 1 and a hit at i = 0, the next try is i = 2, so sibling 1
                        // does not start a new row.
                        i = i + maxOffset;
                    }
                    currentTags.Clear();
                }
            }
            else
            {
                DataRow row = Fetch(dataTags);
                if (row != null && row.IsValidRow(groupSpec)) rows.Add(row);                
            }

            return rows;
        }

        /// <summary>
        /// Counts siblings of the repeater element. The prefix is cloned up to that position and
        /// its index is set to 0 before counting under the parent.
        /// </summary>
        private int GetSiblingsCount(int repeaterPosition, List<PathElement> commonPath)
        {
            List<PathElement> path = PathElement.Clone(commonPath, 0, repeaterPosition + 1);
            path[repeaterPosition].Index = 0;

            int siblingsCount = GetSiblingsCount(path, repeaterPosition);
            path.Clear();
            return siblingsCount;
        }

        /// <summary>
        /// Builds one DataItem per tag, in tag order, even when no node is found. In that case Data
        /// is null, Path is empty and the item is invalid.
        /// </summary>
        public DataRow Fetch(List<DataTag> dataTags)
        {
            DataRow row = new DataRow();

            foreach (DataTag dt in dataTags)
            {
                bool isInvalid = true;
                TreeNode node = GetTreeNode(dt);
                string data = null;
                List<PathElement> path = new List<PathElement>();
                if (node != null)
                {
                    data = DataTag.GetProcessedData(node.GetNodeData(dt.DataCaptureType),dt.Filter);
                    path = node.GetPath();
                    // Hidden nodes are invalid unless the tag allows the hidden state.
                    isInvalid = node.IsHidden && !dt.AllowHiddenState;

                    // A node outside the area subtree is always invalid, whatever its visibility.
                    if (!node.IsSuccessorOf(areaNode))
                    {
                        isInvalid = true;
                    }

                    // A required tag with a filter is invalid when filtering leaves only
                    // whitespace or nothing.
                    if (dt.Required && !string.IsNullOrWhiteSpace(dt.Filter) && string.IsNullOrWhiteSpace(data))
                    {
                        isInvalid = true;
                    }
                }

                row.DataItems.Add(new DataItem()
                {
                    DataTagId=dt.Id,                    
                    FieldName = dt.FieldName,
                    Data = data,
                    Path = path,
                    DataCaptureType=dt.DataCaptureType,
                    IsInvalid=isInvalid,
                    Node=node
                });
            }

            return row;
        }

        /// <summary>
        /// Three passes over the tag's alternative paths. First, the first path whose node yields
        /// non-empty processed data. Second, the first path that resolves to any node. Third, for
        /// single-row groups only, a search by the last path element anywhere in the tree.
        /// </summary>
        private TreeNode GetTreeNode(DataTag dt)
        {
            TreeNode node = null;

            //Trying to find data node with non empty data
            foreach (PathContainer path in dt.Paths)
            {
                TreeNode currentNode = rootNode.GetTreeNode(path.Path);
                if (currentNode != null && !string.IsNullOrEmpty(DataTag.GetProcessedData(currentNode.GetNodeData(dt.DataCaptureType), dt.Filter)))
                {
                    node = currentNode;
                    break;
                }
            }

            //If non empty data was not found, find node ignoring data
            if (node == null)
            {
                foreach (PathContainer path in dt.Paths)
                {
                    node = rootNode.GetTreeNode(path.Path);
                    if (node != null) break;
                }
            }

            //If node has not been found structurally, and this a single row record, we can try to find a node with same content on another  place in tree
            if (node == null && !groupSpec.IsList)
            {
                foreach (PathContainer path in dt.Paths)
                {
                    if (path.Path.Any())
                    {
                        // The fallback search runs only if the last element has data, an id or a
                        // class name to match on.
                        if (!string.IsNullOrEmpty(path.Path.Last().Data) || !string.IsNullOrEmpty(path.Path.Last().Id) || !string.IsNullOrEmpty(path.Path.Last().ClassName))
                        {
                            node = rootNode.FindByLastPathElement(path.Path);                            
                        }
                    }

                    if (node != null) break;
                }
            }

            return node;
        }

        private int GetSiblingsCount(List<PathElement> path, int treePosition)
        {
            // Position 0 is the root, which has exactly one instance.
            if (treePosition == 0)
                return 1;

            List<PathElement> parentPath = PathElement.Clone(path, 0, treePosition);
            TreeNode parentNode = rootNode.GetTreeNode(parentPath);
            parentPath.Clear();

            // A missing parent gives 0, so the repeater loop in Select makes no iterations.
            if (parentNode == null)
                return 0;

            int siblingsCount = 0;
            foreach (TreeNode childNode in parentNode.ChildNodes)
            {
                // Only children of the same element type as the path element count as siblings.
                if (path[treePosition].IsSameTypeAs(childNode)) siblingsCount++;
            }

            return siblingsCount;
        }

        private int GetShortestPathLength(List<DataTag> dataTags)
        {
            // Starts at Int32.MaxValue, so with no paths the common-path loop finds no element and
            // stops at once.
            int length=Int32.MaxValue;
            foreach (DataTag dt in dataTags)
            {
                foreach (var path in dt.Paths)
                {
                    int count = path.Path.Count;
                    if (count < length)
                        length = count;
                }
            }
            return length;
        }
        
        /// <summary>
        /// Determine common path for all tags. 
        /// This path contains ALL page elements around which repeater is created
        /// </summary>
        /// <param name="dataTags"></param>
        /// <returns></returns>
        private List<PathElement> GetCommonPath(List<DataTag> dataTags)
        {
            // Compares paths position by position. It stops at the first position where element
            // types differ. At the first position where types match but elements are not equal,
            // the repeater candidate is tested, and the result ends there either way.
            List<PathElement> commonPath = new List<PathElement>();
            int shortestPathLength=GetShortestPathLength(dataTags);

            for (int i = 0; i < shortestPathLength; i++)
            {
                PathElement commonElement = null;
                bool diffFound = false;
                foreach (var path in dataTags.SelectMany(dt=>dt.Paths))
                {
                    PathElement element = path.Path[i];
                    if (commonElement == null)
                    {
                        // The common element takes its values, including its index, from the first
                        // path.
                        commonElement = element.Clone();
                    }
                    else
                    {
                        if (!commonElement.IsEqualTo(element))
                        {
                            if (commonElement.IsSameTypeAs(element))
                                diffFound = true;
                            else
                            {
                                commonElement = null;
                                break;
                            }
                        }
                    }
                }

                if (commonElement == null)
                    break;
                else
                    commonPath.Add(commonElement);
                
                if (diffFound)
                {
                    // A candidate repeater needs at least twice as many same-type siblings as
                    // there are tags; for 3 tags, that means 6 siblings. Otherwise the element is
                    // dropped.
                    if (GetSiblingsCount(commonPath, i) >= dataTags.Count * 2)
                    {
                        var offsetStatistics = GetOffsetStatistics(dataTags, i);
                        // If the number of distinct offsets equals the tag count, the candidate is
                        // dropped. Otherwise it is kept as the last element of the common path.
                        if (offsetStatistics.Count == dataTags.Count)
                        {
                            commonPath.Remove(commonElement);
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        commonPath.Remove(commonElement);
                        break;
                    }
                }
            }

            return commonPath;
        }

        /// <summary>
        /// By comparing repeater positions and repeater minimal indexes for different tags, calculate the offset for this specific tag.
        /// This is used when calculating repeater siblings count because some tags may have a gap.
        /// </summary>
        /// <param name="dataTags"></param>
        /// <param name="repeaterPosition"></param>
        /// <returns></returns>
        private Dictionary<Guid, int> GetElementsOffset(List<DataTag> dataTags, int repeaterPosition)
        {
            // Offset is index minus the smallest index at this position. Indexes 5, 6 and 5 give
            // offsets 0, 1 and 0. A repeated path Id makes Dictionary.Add throw.
            int minIndex = GetMinIndex(dataTags, repeaterPosition);

            Dictionary<Guid, int> offset = new Dictionary<Guid, int>();
            foreach (var path in dataTags.SelectMany(dt => dt.Paths))
            {
                offset.Add(path.Id, path.Path[repeaterPosition].Index - minIndex);
            }

            return offset;
        }

        /// <summary>
        /// Maps each offset to the number of paths that have it. Indexes 5, 6 and 5 give {0: 2, 1:
        /// 1}.
        /// </summary>
        private Dictionary<int, int> GetOffsetStatistics(List<DataTag> dataTags, int repeaterPosition)
        {
            int minIndex = GetMinIndex(dataTags, repeaterPosition);

            Dictionary<int, int> statistics = new Dictionary<int, int>();
            foreach (var path in dataTags.SelectMany(dt => dt.Paths))
            {
                int offset=path.Path[repeaterPosition].Index - minIndex;
                if (statistics.ContainsKey(offset))
                {
                    statistics[offset]++;
                }
                else
                {
                    statistics.Add(offset,1);
                }
            }

            return statistics;
        }

        /// <summary>
        /// Smallest index at the position across all paths. It returns 0 when there are no paths
        /// and throws if element types differ at that position.
        /// </summary>
        private static int GetMinIndex(List<DataTag> dataTags, int repeaterPosition)
        {
            PathElement firstElement = null;
            int minIndex = 0;
            foreach (var path in dataTags.SelectMany(dt => dt.Paths))
            {
                PathElement element = path.Path[repeaterPosition];

                if (firstElement == null)
                {
                    minIndex = element.Index;
                    firstElement = element;
                }
                else
                {
                    if (!element.IsSameTypeAs(firstElement))
                        throw new Exception("Procedure GetOffsetStatistics cannot be called used for repeater with muliple tag types");

                    if (element.Index < minIndex)
                        minIndex = element.Index;
                }
            }

            return minIndex;
        }
    }
}
