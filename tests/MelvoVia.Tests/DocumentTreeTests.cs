/*
 * Builds small element trees by hand and checks that a node's path, printed and parsed, leads back
 * to the same node, and that GetCombinedPath joins a prompt's path with a value's. It also checks
 * that Project.GetTemplates follows template actions, and that PathElement parses and prints a
 * single step. Node links each child both ways before the tests walk the tree.
 */
using System.Collections.Generic;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using Xunit;

namespace MelvoVia.Tests
{
    public class DocumentTreeTests
    {
        private static TreeNode Node(string tag, params TreeNode[] children)
        {
            var node = new TreeNode { TagName = tag };
            foreach (var child in children)
            {
                // Both links are set: paths are taken from a node up to the root, and nodes are
                // found from the root down.
                child.ParentNode = node;
                node.ChildNodes.Add(child);
            }
            return node;
        }

        [Fact]
        public void PathOfNodeFindsItAgainAfterPrintAndParse()
        {
            var third = Node("li");
            var root = Node("html", Node("body", Node("ul", Node("li"), Node("li"), third)));

            string xcPath = PathElement.XcPath(third.GetPath());
            // The index is one-based: the third li of the ul prints as li[3].
            Assert.Equal("/html/body/ul/li[3]", xcPath);
            Assert.Same(third, root.GetTreeNode(PathElement.ParseXcPath(xcPath)));
        }

        [Fact]
        public void CombinedPathReachesADescendantOrAnAncestorOfThePrompt()
        {
            var value = Node("span");
            value.InnerText = "5";
            var prompt = Node("label", value);
            var row = Node("div", Node("p"), prompt);
            var root = Node("html", Node("body", row));
            root.Init();

            // The first path reaches down from the prompt to its value, the second up from the
            // value to the row holding the prompt.
            Assert.Same(value, root.GetTreeNode(TreeNode.GetCombinedPath(root, prompt.GetPath(), value.GetPath())));
            Assert.Same(row, root.GetTreeNode(TreeNode.GetCombinedPath(root, value.GetPath(), row.GetPath())));
            // The prompt's path as the template editor takes it, with its text on the last step.
            Assert.Same(value, root.GetTreeNode(TreeNode.GetCombinedPath(root, prompt.GetPath(false, false, true), value.GetPath())));
        }

        [Fact]
        public void ProjectListsTemplatesThatCallEachOtherOnce()
        {
            var project = new Project();
            var detail = new Template();
            project.Template.TemplateActions.Add(new TemplateAction { ChildTemplate = detail, Template = project.Template });
            // The detail's action leads back to the list template, closing a cycle.
            detail.TemplateActions.Add(new TemplateAction { ChildTemplate = project.Template, Template = detail });

            // Each template is listed once despite the cycle, in the order reached.
            Assert.Equal(new[] { project.Template, detail }, project.GetTemplates());
        }

        [Fact]
        public void ParseReadsAxisAttributesAndIndexAndXcPathWritesThemBack()
        {
            var element = PathElement.Parse("FollowingSibling::div#main.item[text=\"a/b\"][2]");
            Assert.Equal(AxisType.FollowingSibling, element.Axis);
            Assert.Equal("div", element.TagName);
            Assert.Equal("main", element.Id);
            Assert.Equal("item", element.ClassName);
            Assert.Equal("a/b", element.Data);
            // Index is stored zero-based: [2] reads as 1 and prints back as [2].
            Assert.Equal(1, element.Index);
            // Id and class are written back as attribute steps, not as the # and . shorthand.
            Assert.Equal("FollowingSibling::div[id=\"main\"][class=\"item\"][text=\"a/b\"][2]", element.XcPath());

            List<PathElement> path = PathElement.ParseXcPath("/html/body/div[text=\"a/b\"]");
            // The "/" inside the quoted text does not split the path, so it has three steps.
            Assert.Equal(3, path.Count);
            Assert.False(PathElement.IsXPath(path));
        }
    }
}
