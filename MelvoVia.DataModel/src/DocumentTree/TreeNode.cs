/*
 * TreeNode builds a DOM-like tree on top of NodeContent. Init must run on the root once ChildNodes
 * are filled. It links parents and siblings, turns empty strings into null, passes NodeHRef and
 * Url down, takes NodeSource from children, and builds InnerText bottom-up. GetPath turns a node
 * into a PathElement list with per-type indexes, and GetTreeNode and GetChild resolve such a list
 * back to a node, including parent and sibling steps. GetRelativePath and GetCombinedPath build
 * paths that start from another node. IsHidden and IsActionNode take their value from ancestors as
 * well as the node itself.
 */
using MelvoVia.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelvoVia.DataModel.DocumentTree
{
    public class TreeNode : NodeContent
    {
        public TreeNode()
        {
            ChildNodes = new List<TreeNode>();
            IsHidden = false;
        }

        /// <summary>
        /// Document order matters: GetPath indexes, GetChild matching and the sibling links all
        /// follow this list.
        /// </summary>
        public List<TreeNode> ChildNodes { get; set; }
        /// <summary>
        /// Set by Init and by CloneTree; null on the root.
        /// </summary>
        public TreeNode ParentNode { get; set; }

        /// <summary>
        /// Sibling links among children of the same parent, set by Init or CloneTree; the first and
        /// last child have null ends. The sibling axes in GetChild walk them.
        /// </summary>
        public TreeNode NextNode { get; set; }
        public TreeNode PreviousNode { get; set; }
        /// <summary>
        /// True when NodeContent marks this node or any ancestor, checked recursively up to the
        /// root.
        /// </summary>
        public override bool IsActionNode()
        {
            if (base.IsActionNode())
            {
                return true;
            }
            if (ParentNode == null)
            {
                return false;
            }
            return ParentNode.IsActionNode();
        }
        /// <summary>
        /// Reading combines this node's own flag with every ancestor's. Writing sets only this
        /// node's flag, so setting false under a hidden parent still reads true.
        /// </summary>
        public override bool IsHidden
        {
            get
            {
                if (base.IsHidden)
                {
                    return true;
                }
                if (ParentNode == null)
                {
                    return false;
                }
                return ParentNode.IsHidden;
            }

            set
            {
                base.IsHidden = value;
            }
        }
        /// <summary>
        /// Recursion depth equals the depth of the node.
        /// </summary>
        public TreeNode GetRoot()
        {
            return ParentNode != null ? ParentNode.GetRoot() : this;
        }
        /// <summary>
        /// Recurses depth-first: each child is fully initialized before its text is added here, so
        /// child.InnerText is final when it is joined.
        /// </summary>
        private void InitNode(TreeNode parent)
        {
            this.ParentNode = parent;

            string text = "";
            // TagName becomes "" so the ToLower calls later do not throw, while the other string
            // fields go the other way, from "" to null.
            TagName = TagName == null ? "" : TagName;
            InputType = InputType == "" ? null : InputType;
            HRef = HRef == "" ? null : HRef;
            Source = Source == "" ? null : Source;
            Id = Id == "" ? null : Id;
            Name = Name == "" ? null : Name;
            InputValue = InputValue == "" ? null : InputValue;
            ClassName = ClassName == "" ? null : ClassName;

            // NodeHRef takes the node's own HRef unless it equals Source, then keeps any value it
            // already has, and otherwise inherits the parent's. This runs before the child loop,
            // so children see the parent's final value. Example: an img inside an a with href "x"
            // gets NodeHRef "x".
            NodeHRef = !string.IsNullOrEmpty(HRef) && HRef != Source ? HRef : NodeHRef;
            if (string.IsNullOrEmpty(NodeHRef) && ParentNode != null)
            {
                NodeHRef = ParentNode.NodeHRef;
            }

            if (ParentNode != null)
            {
                // Every non-root node copies its parent's Url, so after Init the whole tree
                // carries the root's Url.
                this.Url = ParentNode.Url;
            }



            // Starts with the node's own Source. If that is empty, the first child in order that
            // has a NodeSource supplies it; because children are initialized first, the value can
            // come from deep below. Example: an a holding a span and an img with src "p" gets "p".
            NodeSource = this.Source;

            TreeNode priorChild = null;
            foreach (TreeNode child in ChildNodes)
            {
                child.InitNode(this);

                if (string.IsNullOrEmpty(NodeSource))
                {
                    NodeSource = child.NodeSource;
                }

                // A block child gets a newline unless its text already ends with one. An inline
                // child gets a space unless its text ends with a newline or a space. Example:
                // inline "Hello" and block "World" give "Hello World" plus a newline, which Trim
                // then removes.
                if (!string.IsNullOrEmpty(child.InnerText))
                {
                    string separator = "";
                    if (child.IsBlock && !child.InnerText.EndsWith(Environment.NewLine))
                    {
                        separator = Environment.NewLine;
                    }
                    if (!child.IsBlock && !child.InnerText.EndsWith(Environment.NewLine) && !child.InnerText.EndsWith(" "))
                    {
                        separator = " ";
                    }
                    text += child.InnerText + separator;
                }

                if (priorChild != null)
                {
                    child.PreviousNode = priorChild;
                    priorChild.NextNode = child;
                }
                priorChild = child;
            }
            try
            {
                // Existing InnerText is kept, so a second Init does not rebuild it. "#text" nodes
                // never take their children's text, and br always becomes a newline, since that
                // check comes last.
                if (string.IsNullOrEmpty(InnerText))
                {
                    if (TagName.ToLower() != "#text")
                    {
                        InnerText = text.Trim();
                    }

                    if (TagName.ToLower() == "br")
                    {
                        InnerText = Environment.NewLine;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Call this on the root once the tree is built. On any other node, it sets that node's
        /// ParentNode to null.
        /// </summary>
        public void Init()
        {
            InitNode(null);
        }
        /// <summary>
        /// Clears descendants first, then drops links and InnerText on every node. Other
        /// NodeContent fields are left as they are.
        /// </summary>
        public void Clear()
        {
            foreach (TreeNode child in ChildNodes)
            {
                child.Clear();
            }
            ChildNodes.Clear();
            ParentNode = null;
            this.InnerText = null;
            PreviousNode = null;
            NextNode = null;
        }
        /// <summary>
        /// Counts descendants only, not this node, so a leaf gives 0.
        /// </summary>
        public int Count()
        {
            int count = ChildNodes.Count;
            foreach (TreeNode child in ChildNodes)
            {
                count += child.Count();
            }
            return count;
        }
        /// <summary>
        /// NodeContent.CopyContent copies each node's content. Parent and sibling links are rebuilt
        /// in the same child order. The clone's root has no parent or siblings.
        /// </summary>
        public TreeNode CloneTree()
        {
            TreeNode clone = new TreeNode();
            NodeContent.CopyContent(this, clone);
            TreeNode priorChild = null;
            foreach (TreeNode child in ChildNodes)
            {
                TreeNode childClone = child.CloneTree();
                childClone.ParentNode = clone;
                clone.ChildNodes.Add(childClone);
                if (priorChild != null)
                {
                    childClone.PreviousNode = priorChild;
                    priorChild.NextNode = childClone;
                }
                priorChild = childClone;
            }
            return clone;
        }
        /// <summary>
        /// Two nulls or the same reference give true. Otherwise content is compared through
        /// NodeContent.AreEqual, and children are compared pairwise in order; parent and sibling
        /// links play no part.
        /// </summary>
        public static bool AreEqual(TreeNode node1, TreeNode node2)
        {
            if (node1 == node2)
            {
                return true;
            }
            if (node1 == null || node2 == null)
            {
                return false;
            }
            if (!NodeContent.AreEqual(node1, node2))
            {
                return false;
            }
            if (node1.ChildNodes.Count != node2.ChildNodes.Count)
            {
                return false;
            }
            for (int i = 0; i < node1.ChildNodes.Count; i++)
            {
                if (!TreeNode.AreEqual(node1.ChildNodes[i], node2.ChildNodes[i]))
                {
                    return false;
                }
            }
            return true;
        }
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds only tags and indexes, so the result always passes PathElement.IsXPath.
        /// </summary>
        public List<PathElement> GetPath()
        {
            return GetPath(false, false, false);
        }
        /// <summary>
        /// Walks from this node up to the root, then reverses the list so it starts at the root.
        /// Data is taken only for this node itself. TagName must be non-null on every node, as Init
        /// ensures, or ToLower throws.
        /// </summary>
        public List<PathElement> GetPath(bool includeClassName, bool includeId, bool includeNodeData)
        {
            List<PathElement> path = new List<PathElement>();
            TreeNode curr = this;
            while (curr != null)
            {
                TreeNode parent = curr.ParentNode;

                PathElement pe = new PathElement()
                {
                    Index = 0,
                    TagName = curr.TagName,
                    ClassName = includeClassName && !string.IsNullOrEmpty(curr.ClassName) ? curr.ClassName : null,
                    Id = includeId && !string.IsNullOrEmpty(curr.Id) ? curr.Id : null,
                    Data = includeNodeData && curr == this && !string.IsNullOrEmpty(curr.GetNodeData()) ? curr.GetNodeData() : null
                };

                // html and body steps never carry a class or id.
                if (pe.TagName.ToLower() == "html" || pe.TagName.ToLower() == "body")
                {
                    pe.ClassName = null;
                    pe.Id = null;
                }

                // Index counts earlier siblings that this step matches, using the wildcard rule.
                // Example: for children [div, p, div.x, div] with classes left out, the last div
                // gets Index 2. With classes included, div.x gets 0, since no earlier div has
                // class x.
                if (parent != null)
                {
                    foreach (TreeNode child in parent.ChildNodes)
                    {
                        if (curr == child)
                        {
                            break;
                        }
                        if (pe.IsSameTypeAs(child))
                        {
                            pe.Index += 1;
                        }
                    }
                }
                path.Add(pe);
                curr = parent;
            }
            path.Reverse();
            return path;
        }
        /// <summary>
        /// The first step must match this node itself, and its Index is ignored. Each later step is
        /// resolved from the previous node by GetChild. A null or empty path, or any step that
        /// fails to resolve, gives null.
        /// </summary>
        public TreeNode GetTreeNode(List<PathElement> path)
        {
            if (path == null)
            {
                return null;
            }
            if (path.Count == 0)
            {
                return null;
            }
            if (!path[0].IsSameTypeAs(this))
            {
                return null;
            }
            TreeNode node = this;
            for (int i = 1; i < path.Count; i++)
            {
                node = node.GetChild(path[i]);
                if (node == null)
                {
                    break;
                }
            }
            return node;
        }
        /// <summary>
        /// A Parent axis or a ".." tag returns ParentNode, which is null at the root. Sibling axes
        /// walk NextNode or PreviousNode, and the Child axis scans ChildNodes; each counts only
        /// matching nodes until it reaches Index. Descendant throws, and any other axis gives null.
        /// </summary>
        private TreeNode GetChild(PathElement pe)
        {
            if (pe.Axis == AxisType.Parent || pe.TagName == "..")
            {
                return ParentNode;
            }

            TreeNode childNode = null;
            if (pe.Axis == AxisType.FollowingSibling)
            {
                int matchCount = 0;
                TreeNode nextSibling = NextNode;
                while (nextSibling != null)
                {
                    if (!pe.IsSameTypeAs(nextSibling))
                    {
                        nextSibling = nextSibling.NextNode;
                        continue;
                    }
                    // Example: a following-sibling step "div" with Index 1 returns the second
                    // matching div after this node.
                    if (matchCount == pe.Index)
                    {
                        childNode = nextSibling;
                        break;
                    }
                    matchCount++;

                    nextSibling = nextSibling.NextNode;
                }
            }
            else if (pe.Axis == AxisType.PrecedingSibling)
            {
                int matchCount = 0;
                TreeNode priorSibling = PreviousNode;
                while (priorSibling != null)
                {
                    if (!pe.IsSameTypeAs(priorSibling))
                    {
                        priorSibling = priorSibling.PreviousNode;
                        continue;
                    }
                    if (matchCount == pe.Index)
                    {
                        childNode = priorSibling;
                        break;
                    }
                    matchCount++;

                    priorSibling = priorSibling.PreviousNode;
                }
            }
            else if (pe.Axis == AxisType.Child)
            {
                int matchCount = 0;
                foreach (TreeNode child in ChildNodes)
                {
                    if (!pe.IsSameTypeAs(child))
                    {
                        continue;
                    }
                    if (matchCount == pe.Index)
                    {
                        childNode = child;
                        break;
                    }
                    matchCount++;
                }
            }

            else if (pe.Axis == AxisType.Descendant)
            {
                throw new NotImplementedException("AxisType.Descendant not implemented");
            }

            return childNode;
        }
        /// <summary>
        /// Resolves both steps as children of this node, then counts the children between them that
        /// pe2 matches, including pe2's own node. The count is positive when that node comes after
        /// pe1's and negative when it comes before, with 0 when both resolve to the same node.
        /// Example: for children [a, b, a, b], pe1 "a" and pe2 "b" with Index 1, children 1 and 3
        /// match, giving 2.
        /// </summary>
        public int GetSiblingIndex(PathElement pe1, PathElement pe2)
        {
            int index = 0;
            TreeNode child1 = GetChild(pe1);
            TreeNode child2 = GetChild(pe2);

            int index1 = ChildNodes.IndexOf(child1);
            int index2 = ChildNodes.IndexOf(child2);

            if (index1 < index2)
            {
                for (int i = index1 + 1; i <= index2; i++)
                {
                    if (pe2.IsSameTypeAs(ChildNodes[i]))
                    {
                        index += 1;
                    }
                }
            }

            if (index1 > index2)
            {
                for (int i = index1 - 1; i >= index2; i--)
                {
                    if (pe2.IsSameTypeAs(ChildNodes[i]))
                    {
                        index -= 1;
                    }
                }
            }
            return index;
        }
        /// <summary>
        /// Tries to resolve the full path first. If that fails, it drops trailing steps one at a
        /// time, down to the first step alone, and searches under each prefix that resolves for the
        /// first node matching the last step, ignoring its Index and axis. Example: if div.x is
        /// missing from [html, body, div.x, span.y], the first span.y under body is returned.
        /// </summary>
        public TreeNode FindByLastPathElement(List<PathElement> path)
        {
            PathElement targetPe = path.LastOrDefault();
            if (targetPe == null)
            {
                return null;
            }
            TreeNode targetNode = GetTreeNode(path);
            if (targetNode != null)
            {
                return targetNode;
            }
            List<PathElement> tryPath = PathElement.Clone(path);
            while (tryPath.Count > 1)
            {
                tryPath.RemoveAt(tryPath.Count - 1);
                TreeNode prefixNode = GetTreeNode(tryPath);
                if (prefixNode != null)
                {
                    TreeNode match = prefixNode.FindMatch(targetPe);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Pre-order search: this node is tested first, then each child subtree in order.
        /// </summary>
        private TreeNode FindMatch(PathElement pe)
        {
            if (pe == null)
            {
                return null;
            }
            if (pe.IsSameTypeAs(this))
            {
                return this;
            }
            foreach (TreeNode child in ChildNodes)
            {
                TreeNode match = child.FindMatch(pe);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }
        /// <summary>
        /// Builds steps from the node at fromPath to the node at toPath. It climbs with ".." steps,
        /// takes one sibling step below the shared prefix, then copies the remaining toPath steps.
        /// Both paths must share a prefix that resolves on this tree. Example: from [html, body,
        /// div, span] to [html, body, p, a], with p after div, gives [.., FollowingSibling::p, a].
        /// </summary>
        public List<PathElement> GetRelativePath(List<PathElement> fromPath, List<PathElement> toPath)
        {
            List<PathElement> commonPath = PathElement.GetCommonPath(fromPath, toPath);
            int commonPathIndex = commonPath.Count - 1;
            TreeNode commonNode = GetTreeNode(commonPath);

            List<PathElement> resultPath = new List<PathElement>();
            // Up to the common node's child on the fromPath side, or to the common node itself
            // when toPath ends there.
            for (int i = fromPath.Count - 1; i > commonPathIndex + (toPath.Count > commonPathIndex + 1 ? 1 : 0); i--)
            {
                resultPath.Add(new PathElement() { TagName = "..", Index = 0, Axis = AxisType.Parent });
            }
            if (fromPath.Count > commonPathIndex + 1 && toPath.Count > commonPathIndex + 1)
            {
                PathElement from = fromPath[commonPathIndex + 1];
                PathElement to = toPath[commonPathIndex + 1];
                int siblingIndex = commonNode.GetSiblingIndex(from, to);
                if (siblingIndex != 0)
                {
                    // The sibling count includes the target itself, hence Abs - 1. Class and id
                    // are carried over, but Data is not.
                    resultPath.Add(new PathElement() { TagName = to.TagName, ClassName = to.ClassName, Id = to.Id, Index = System.Math.Abs(siblingIndex) - 1, Axis = (siblingIndex > 0 ? AxisType.FollowingSibling : AxisType.PrecedingSibling) });
                }
                else if (commonNode.GetChild(to) == null)
                {
                    // A sibling index of 0 with a resolving step means both name the same node
                    // (for example, only fromPath carries its Data), which needs no step.
                    resultPath.Add(to.Clone());
                }
            }
            // When fromPath ends at the common node, toPath goes on from the step below it.
            for (int i = commonPathIndex + (fromPath.Count > commonPathIndex + 1 ? 2 : 1); i < toPath.Count; i++)
            {
                // Copies are used so that later edits to the result leave toPath unchanged.
                resultPath.Add(toPath[i].Clone());
            }
            return resultPath;
        }
        /// <summary>
        /// The absolute fromPath followed by the relative steps to toPath.
        /// </summary>
        public static List<PathElement> GetCombinedPath(TreeNode docTree, List<PathElement> fromPath, List<PathElement> toPath)
        {
            // The result resolves from docTree's root down through fromPath, then the ".." steps
            // climb back up before heading toward toPath.
            List<PathElement> relativePath = docTree.GetRelativePath(fromPath, toPath);
            List<PathElement> combinedPath = new List<PathElement>();
            combinedPath.AddRange(fromPath);
            combinedPath.AddRange(relativePath);
            return combinedPath;
        }
        /// <summary>
        /// True only when node is a strict ancestor. The node itself, null, or a root as this node
        /// all give false.
        /// </summary>
        public bool IsSuccessorOf(TreeNode node)
        {
            if (node == null)
            {
                return false;
            }
            if (this.ParentNode == null)
            {
                return false;
            }
            if (this.ParentNode == node)
            {
                return true;
            }
            return this.ParentNode.IsSuccessorOf(node);
        }
    }
}
