/*
 * Binds XmlConfigObject instances and their collections to WinForms TreeView nodes. A collection
 * context subscribes to the collection's OnChange and mirrors adds, removes and refreshes as child
 * nodes. Each child is created through an item context that stores itself in the node's Tag and
 * keeps the node text in step with the object's Name. For an AutoMessageHandler, the item context
 * nests a further collection context for its SendMessageList. Disposing a context unsubscribes its
 * handlers and removes its child nodes, with item and collection contexts disposing each other
 * recursively through Tag, and changes are batched between BeginUpdate and EndUpdate.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Torvonix.SECS.AutoSecsHandler
{
    internal class XmlConfigObjectTreeNodeContext<T> : IBrowsableTreeNodeContext, IDisposable where T : XmlConfigObject
    {
        public TreeNode Node{get; private set;}
        public T UnderlyingObject { get; private set; }
        
        #region member for sub items
        /// <summary>
        /// Set only for AutoMessageHandler objects and null otherwise, which Dispose checks.
        /// </summary>
        private XmlConfigObjectCollectionTreeNodeContext<SecsMessageProperties> ChildrenContext { get; set; }
        #endregion

        /// <summary>
        /// Uses the parent's current child count as the index, so the new node is appended at the
        /// end.
        /// </summary>
        private XmlConfigObjectTreeNodeContext(T obj, TreeNode parentNode)
            : this(obj, parentNode, parentNode.Nodes.Count)
        { }

        private XmlConfigObjectTreeNodeContext(T obj, TreeNode parentNode, int index)
        {
            // parentNode must already belong to a TreeView, since TreeView is dereferenced here
            // and again in finally.
            parentNode.TreeView.BeginUpdate();
            try
            {
                // Inserting at index shifts later siblings, keeping node positions aligned with
                // collection positions for the Remove case below.
                Node = parentNode.Nodes.Insert(index, obj.Name);

                UnderlyingObject = obj;

                UnderlyingObject.PropertyChanged += new PropertyChangedEventHandler(UnderlyingObject_PropertyChanged);

                if (obj is AutoMessageHandler)
                {
                    // Passing false leaves this node's own icon in place; the nested context adds
                    // one child per message under Node.
                    this.ChildrenContext = new XmlConfigObjectCollectionTreeNodeContext<SecsMessageProperties>((obj as AutoMessageHandler).SendMessageList, Node, false);
                }

                // Tag is how ClearChildren and the Remove case find this context again to dispose
                // it.
                Node.Tag = this;
                // The key comes from the type argument, so with T = CommunicationParameters it is
                // "CommunicationParameters.ico".
                Node.ImageKey = typeof(T).Name + ".ico";
                Node.SelectedImageKey = Node.ImageKey;
                // Each new node is selected, so after a bulk fill the last added node ends up
                // selected.
                Node.TreeView.SelectedNode = Node;
            }
            finally
            {
                parentNode.TreeView.EndUpdate();
            }
        }

        public void Dispose()
        {
            // The TreeView is captured first, because removing Node detaches it and Node.TreeView
            // would then no longer reach the tree for EndUpdate.
            TreeView t = Node.TreeView;
            t.BeginUpdate();
            try
            {
                // Removing a freshly built delegate works because delegates compare equal by
                // target and method.
                UnderlyingObject.PropertyChanged -= new PropertyChangedEventHandler(UnderlyingObject_PropertyChanged);
                if (ChildrenContext != null)
                {
                    ChildrenContext.Dispose();
                }
                // A node without a parent stays in the tree; only its handlers and nested context
                // are released.
                if (Node.Parent != null)
                {
                    Node.Parent.Nodes.Remove(Node);
                }
            }
            finally
            {
                t.EndUpdate();
            }

            // UnderlyingObject is kept; only the tree reference is dropped.
            Node = null;
        }

        public object GetObject()
        {
            return UnderlyingObject;
        }

        #region Static functions for add nodes

        /// <summary>
        /// Creates the context and returns only its node; the context stays reachable through
        /// Node.Tag.
        /// </summary>
        public static TreeNode AddTreeNode<O>(O obj, TreeNode parentNode) where O : XmlConfigObject
        {
            XmlConfigObjectTreeNodeContext<O> context = new XmlConfigObjectTreeNodeContext<O>(obj, parentNode);
            return context.Node;
        }

        public static TreeNode AddTreeNode<O>(O obj, TreeNode parentNode, int index) where O : XmlConfigObject
        {
            XmlConfigObjectTreeNodeContext<O> context = new XmlConfigObjectTreeNodeContext<O>(obj, parentNode, index);
            return context.Node;
        }

        #endregion
        
        /// <summary>
        /// When the name is changed, we updat the tree
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UnderlyingObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                // Only Name changes touch the tree; other property changes are ignored.
                this.Node.Text = UnderlyingObject.Name;
            }
        }
    }

    [Browsable(false)]
    internal class XmlConfigObjectCollectionTreeNodeContext<T> : IDisposable, IBrowsableTreeNodeContext where T : XmlConfigObject, new()
    {
        /// <summary>
        /// Underlying Collection
        /// </summary>
        public XmlConfigObjectCollection<T> UnderlyingCollection { get; private set; }
        /// <summary>
        /// TreeNode
        /// </summary>
        public TreeNode Node{get;set;}

        /// <summary>
        /// Create an instance of XmlConfigObjectCollectionTreeNodeContext to be bound with the specified collection and tree node
        /// </summary>
        /// <param name="collection">The collection to bind with</param>
        /// <param name="node">The tree node to bind with</param>
        public XmlConfigObjectCollectionTreeNodeContext(XmlConfigObjectCollection<T> collection, TreeNode node, bool setImage)
        {
            // node must already be in a TreeView, because AddChildren calls BeginUpdate on it.
            Node = node;
            UnderlyingCollection = collection;

            // Subscribing before the initial fill means later collection changes are mirrored too.
            UnderlyingCollection.OnChange += UnderlyingCollection_OnChange;
            if (setImage)
            {
                node.ImageKey = collection.GetType().Name + ".ico";
                node.SelectedImageKey = node.ImageKey;
            }
            AddChildren();
        }

        private void ClearChildren()
        {
            // The contexts are gathered into an array first, because each Dispose removes its node
            // from Node.Nodes; nodes whose Tag is not a context are left in place.
            foreach (IBrowsableTreeNodeContext context in (Node.Nodes.Cast<TreeNode>().Select(n => n.Tag).OfType<IBrowsableTreeNodeContext>()).ToArray())
            {
                context.Dispose();
            }
        }

        private void AddChildren()
        {
            Node.TreeView.BeginUpdate();
            try
            {
                foreach (T item in UnderlyingCollection)
                {
                    XmlConfigObjectTreeNodeContext<T>.AddTreeNode(item, Node);
                }
            }
            finally
            {
                Node.TreeView.EndUpdate();
            }
        }

        public void Dispose()
        {
            TreeView t = Node.TreeView;
            t.BeginUpdate();
            try
            {
                // Unsubscribing first keeps collection events from adding nodes while the children
                // are torn down.
                UnderlyingCollection.OnChange -= UnderlyingCollection_OnChange;
                ClearChildren();
            }
            finally
            {
                t.EndUpdate();
            }
            // Node itself stays in the tree; only its children were removed.
            Node = null;
            UnderlyingCollection = null;
        }

        public object GetObject()
        {
            return UnderlyingCollection;
        }

        private void UnderlyingCollection_OnChange(object sender, CollectionChangedEventArgs<T> e)
        {
            switch (e.ChangeType)
            {
                case System.ComponentModel.CollectionChangeAction.Add:
                    // ItemIndex places the new node at the item's position in the collection.
                    XmlConfigObjectTreeNodeContext<T>.AddTreeNode(e.AffectedItem, Node, e.ItemIndex);
                    break;
                case System.ComponentModel.CollectionChangeAction.Remove:
                    // The node is found by position, which relies on tree order matching
                    // collection order.
                    TreeNode removedNode = Node.Nodes[e.ItemIndex];
                    if (removedNode != null)
                    {
                        (removedNode.Tag as IBrowsableTreeNodeContext).Dispose();
                    }
                    break;
                // Refresh rebuilds all children from the current collection inside one update
                // batch.
                case System.ComponentModel.CollectionChangeAction.Refresh:
                    Node.TreeView.BeginUpdate();
                    try
                    {
                        ClearChildren();
                        AddChildren();
                    }
                    finally
                    {
                        Node.TreeView.EndUpdate();
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
