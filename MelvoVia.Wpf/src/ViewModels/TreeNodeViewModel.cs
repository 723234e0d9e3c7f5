/*
 * Wraps a document TreeNode and its whole subtree in view models for a tree control. Each view
 * model exposes the node's label, tooltip, and its expansion and selection state. The public
 * constructor makes the root. A private constructor builds every child view model eagerly and
 * links it to its parent, which lets expansion spread upward.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.Wpf.Helpers;

namespace MelvoVia.Wpf.ViewModels {
    public class TreeNodeViewModel : NotificationObject {

        private readonly ReadOnlyCollection<TreeNodeViewModel> children;

        private readonly TreeNodeViewModel parent;

        private readonly TreeNode treeNode;

        private bool isExpanded;

        private bool isSelected;

        public TreeNodeViewModel(TreeNode treeNode)
            : this(treeNode, null) {
            this.isExpanded = false;
        }

        private TreeNodeViewModel(TreeNode treeNode, TreeNodeViewModel parent) {
            this.treeNode = treeNode;
            this.parent = parent;

            if (treeNode != null) {
                // The full subtree is built here at construction, recursively; for a null node,
                // Children stays null.
                this.children = new ReadOnlyCollection<TreeNodeViewModel>(
                    (from child in treeNode.ChildNodes
                     select new TreeNodeViewModel(child, this)).ToList<TreeNodeViewModel>());
            }
        }

        public ReadOnlyCollection<TreeNodeViewModel> Children => children;

        public string TagName {
            get {
                // Text nodes show their own text in place of the "#text" tag name.
                return treeNode.TagName != "#text" ? treeNode.TagName : treeNode.InnerText;
            }
        }

        public string ToolTip {
            get {
                if (treeNode.TagName != "#text") {
                    // Example: a div with Id "main" and no class gives "div id=main"; text nodes
                    // get no tooltip.
                    return treeNode.TagName
                    + (string.IsNullOrEmpty(treeNode.Id) ? "" : $" id={treeNode.Id}")
                    + (string.IsNullOrEmpty(treeNode.ClassName) ? "" : $" class={treeNode.ClassName}");
                }
                return null;
            }
        }

        public TreeNode Node => this.treeNode;

        public bool IsExpanded {
            get {
                return this.isExpanded;
            }

            set {
                if (value != this.isExpanded) {
                    this.isExpanded = value;
                    this.RaisePropertyChanged(() => this.IsExpanded);
                }

                // Expand all the way up to the root.
                if (this.isExpanded && this.parent != null) {
                    this.parent.IsExpanded = true;
                }
            }
        }

        public bool IsSelected {
            get {
                return this.isSelected;
            }

            set {
                if (value != this.isSelected) {
                    this.isSelected = value;
                    this.RaisePropertyChanged(() => this.IsSelected);
                }
            }
        }

        public TreeNodeViewModel Parent {
            get {
                return this.parent;
            }
        }
    }
}
