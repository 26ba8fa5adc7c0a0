/*
 * A Windows Forms editor for an AutoMessageHandlerCollection, which holds message handlers, their
 * outgoing messages and equipment variables. A configuration comes in as a file name, an
 * XmlDocument or a ready-made collection, and every path ends in the private HandlerCollection
 * setter. That setter releases the previous collection, rebuilds the navigation tree and marks the
 * new collection as owned. Selecting a tree node shows its object in the property grid and sets
 * which edit buttons are enabled. The edit buttons change the collections and their XML nodes
 * directly and never rebuild the tree themselves. Save writes ConfigDoc back to the file path that
 * is shown, and the closing handlers release the collection and the tree contexts.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Xml;
using Torvonix.SECS.Driver;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// The window has a file bar across the top, the navigation tree with its button strip on the
    /// left, and the property grid on the right. The fields below tie these to the current
    /// collection and document.
    /// </summary>
    public class AutoSecsHandlerPropertiesWindow : Form
    {
        /// <summary>
        /// Anyone outside can only read this property. Setting it from inside always rebuilds the
        /// tree, even when the same instance is assigned again.
        /// </summary>
        public AutoMessageHandlerCollection HandlerCollection
        {
            get { return _HandlerList; }
            private set
            {
                // A different collection is taking over, so the old one is released first.
                // Assigning the same instance again skips the clear, so a reassignment never
                // disposes the list it keeps.
                if (_HandlerList != null && !ReferenceEquals(_HandlerList, value))
                {
                    HandlerListCleared();
                }

                _HandlerList = value;
                FillTreeView();
                // Any collection set through this property counts as owned and is disposed later.
                // SetHandlerCollection clears this flag after the assignment for collections that
                // belong to the caller. Because of that, the order of the two statements there
                // matters.
                _NeedToDestroyHandlerCollection = true;
            }
        }

        /// <summary>
        /// The getter and setter both negate, so true hides the whole top panel, including the file
        /// name box and the Browse and Save buttons.
        /// </summary>
        public bool HideFileControls
        {
            get { return !pnFileControlsBack.Visible; }
            set { pnFileControlsBack.Visible = !value; }
        }

        /// <summary>
        /// This affects only the Browse button. SetConfigFileName can still be called from code
        /// while it is off.
        /// </summary>
        public bool AllowOpenFile
        {
            get { return btBrowseConfig.Enabled; }
            set { btBrowseConfig.Enabled = value; }
        }

        /// <summary>
        /// The getter reads the dialog flag. Because a browse always sets CheckFileExists to false,
        /// this reads true after any browse, whatever value was set before.
        /// </summary>
        public bool AllowNewFile
        {
            get { return !openFileDialog1.CheckFileExists; }
            // A new file means a file name that does not have to exist yet. The Browse handler
            // overrides this setting before it shows the dialog.
            set { openFileDialog1.CheckFileExists = !value; }
        }

        /// <summary>
        /// Besides enabling the Save button, FormClosing reads this value to decide whether to
        /// offer saving before the window closes.
        /// </summary>
        public bool AllowSaveFile
        {
            get { return btSaveConfig.Enabled; }
            set { btSaveConfig.Enabled = value; }
        }

        /// <summary>
        /// This is null after HandlerListCleared runs. Only SetConfigFileName gives it a value, so
        /// a document or collection set directly leaves it null.
        /// </summary>
        public string ConfigFileName
        {
            get { return _ConfigFileName; }
            private set { _ConfigFileName = value; }
        }

        /// <summary>
        /// The setter writes Running as the inverse of the mode. For example, true stops the
        /// current collection and false starts it.
        /// </summary>
        public bool ConfigOnlyMode
        {
            get { return _ConfigOnlyMode; }
            set
            {
                _ConfigOnlyMode = value;
                // Config-only mode stops the handlers from running. If the collection is assigned
                // later, the mode is not applied to it until this property is set again.
                if (_HandlerList != null) _HandlerList.Running = !value;
            }
        }

        /// <summary>
        /// This is the document that the Save button writes. SetConfigDocument assigns it, and
        /// HandlerListCleared resets it to null.
        /// </summary>
        private XmlDocument ConfigDoc = null;
        private string _ConfigFileName = null;
        private SecsDriver _Driver = null;
        private AutoMessageHandlerCollection _HandlerList = null;
        private bool _ConfigOnlyMode = false;
        private Logger _LogFile = null;
        /// <summary>
        /// True means this window created the collection and must dispose it. The setter,
        /// HandlerListCleared and FormClosing all read this flag.
        /// </summary>
        private bool _NeedToDestroyHandlerCollection = false;

        /// <summary>
        /// The Tag of each root node holds a collection context that must be disposed before the
        /// node is dropped. FillTreeView and FormClosed do that, and SetButtonsState compares
        /// against these references.
        /// </summary>
        private TreeNode _HandlersRootNode = null;
        private TreeNode _EquipmentVariablesRootNode = null;

        /// <summary>
        /// Clipboard text made by this editor has three CRLF-separated parts: this prefix, the
        /// object's full type name, and its XML. Text without the prefix is ignored.
        /// </summary>
        private const string _ClipboardPrefix = "Torvonix.Connect.GenericEquipmentSimulator Clipboard Data\r\n";

        /// <summary>
        /// The window's location, size and navigation panel width are restored from user settings.
        /// FormClosing saves them again.
        /// </summary>
        public AutoSecsHandlerPropertiesWindow()
        {
            // The controls, including pnNavigationPanel, only exist after InitializeComponent, so
            // the saved settings are applied after it.
            InitializeComponent();
            // The designer sets StartPosition to Manual, which is why the stored Location is used
            // and not replaced at show time.
            Location = Properties.Settings.Default.AutoMode_WindowLocation;
            Size = Properties.Settings.Default.AutoMode_WindowSize;
            pnNavigationPanel.Size = Properties.Settings.Default.AutoMode_NavigationPanelSize;
        }

        /// <summary>
        /// Rebuilds the tree from _HandlerList and gives each root a context over its collection.
        /// This method adds no child nodes itself, so the counts checked below depend on what the
        /// contexts put under the roots.
        /// </summary>
        private void FillTreeView()
        {
            // BeginUpdate with EndUpdate in finally keeps the tree from redrawing during the
            // rebuild, and it redraws again even if a context throws.
            tvNavigationTree.BeginUpdate();
            try
            {
                // The old contexts are disposed before the nodes are cleared, so they no longer
                // hold the old collection after the rebuild.
                if (_HandlersRootNode != null)
                {
                    (_HandlersRootNode.Tag as XmlConfigObjectCollectionTreeNodeContext<AutoMessageHandler>).Dispose();
                    _HandlersRootNode = null;
                }
                if (_EquipmentVariablesRootNode != null)
                {
                    (_EquipmentVariablesRootNode.Tag as XmlConfigObjectCollectionTreeNodeContext<EquipmentVariable>).Dispose();
                    _EquipmentVariablesRootNode = null;
                }
                // The old root nodes go too, and a null collection leaves the tree empty.
                tvNavigationTree.Nodes.Clear();
                if (_HandlerList == null) return;

                // The handlers root goes first, so it is the top node in the tree.
                _HandlersRootNode = tvNavigationTree.Nodes.Add("Message Handlers");
                _HandlersRootNode.Tag = new XmlConfigObjectCollectionTreeNodeContext<AutoMessageHandler>(_HandlerList, _HandlersRootNode, true);

                _EquipmentVariablesRootNode = tvNavigationTree.Nodes.Add("Equipment Variables");
                // The variables root works over _HandlerList.EquipmentVariables, the collection
                // that the variable buttons and paste also use.
                _EquipmentVariablesRootNode.Tag = new XmlConfigObjectCollectionTreeNodeContext<EquipmentVariable>(_HandlerList.EquipmentVariables, _EquipmentVariablesRootNode, true);

                // Only the handlers root is expanded, and the variables root stays collapsed.
                _HandlersRootNode.Expand();
                // The first handler is selected, or the first variable if there are no handlers,
                // or else the handlers root. That selection raises AfterSelect, which fills the
                // property grid and the button states.
                if (_HandlersRootNode.Nodes.Count > 0) _HandlersRootNode.TreeView.SelectedNode = _HandlersRootNode.Nodes[0];
                else if (_EquipmentVariablesRootNode.Nodes.Count > 0) _EquipmentVariablesRootNode.TreeView.SelectedNode = _EquipmentVariablesRootNode.Nodes[0];
                else _HandlersRootNode.TreeView.SelectedNode = _HandlersRootNode;
            }
            finally
            {
                tvNavigationTree.EndUpdate();
            }
        }

        /// <summary>
        /// This is called only from the HandlerCollection setter, when a different collection
        /// replaces a non-null one. Besides the collection, it resets the file name, both text
        /// boxes and ConfigDoc, so the old document can no longer be saved.
        /// </summary>
        private void HandlerListCleared()
        {
            _ConfigFileName = null;
            tConfigFileName.Text = "";
            tHandlerDetails.Text = "";
            ConfigDoc = null;

            // The collection is disposed only when this window created it, as in
            // SetConfigDocument. Collections passed to SetHandlerCollection stay alive.
            if (_HandlerList != null && _NeedToDestroyHandlerCollection)
            {
                _HandlerList.Dispose();
                _HandlerList = null;
            }
        }

        /// <summary>
        /// A file that does not exist gives an empty document, which SetConfigDocument turns into a
        /// bare HandlerList. Errors from Load, such as malformed XML, are not caught here.
        /// </summary>
        public void SetConfigFileName(string fileName)
        {
            // A fresh document is made on every call, so an earlier document is never loaded into
            // again.
            ConfigDoc = new XmlDocument();
            if (File.Exists(fileName))
            {
                ConfigDoc.Load(fileName);
            }
            SetConfigDocument(ConfigDoc);
            // The name is stored after SetConfigDocument, because that call clears _ConfigFileName
            // through HandlerListCleared.
            _ConfigFileName = fileName;
            tConfigFileName.Text = _ConfigFileName;
        }

        /// <summary>
        /// Assigning null first releases the old collection and empties the tree before anything
        /// new is built. A null doc then leaves the window empty, with ConfigDoc null and an empty
        /// tree.
        /// </summary>
        public void SetConfigDocument(XmlDocument doc)
        {
            HandlerCollection = null;

            // This return happens after the clear, so passing null also works as a way to unload
            // the current configuration.
            if (doc == null) return;

            // An empty document gets a bare HandlerList root so that a collection can always be
            // built.
            if (doc.ChildNodes.Count == 0)
                doc.InnerXml = "<HandlerList></HandlerList>";

            // ConfigDoc is set again here because the clear above may have reset it to null.
            ConfigDoc = doc;
            // The pattern //HandlerList returns the first HandlerList element at any depth in
            // document order.
            XmlNode handlerListNode = ConfigDoc.SelectSingleNode("//HandlerList");
            // This is a fallback for when the XPath search finds no HandlerList element. The
            // search then starts at the document's first child node.
            if (handlerListNode == null) handlerListNode = Torvonix.Utilities.Utilities.GetXmlNodeByName(ConfigDoc.ChildNodes[0], "HandlerList");

            // The collection is built over the found XML node and filled from it by ReadFromXml.
            // Paste later appends new XML under this same node through _HandlerList.Node.
            AutoMessageHandlerCollection handlerCol = new AutoMessageHandlerCollection(handlerListNode);
            handlerCol.ReadFromXml();

            // The assignment comes last, so the tree is built from the filled collection and the
            // collection is marked as owned.
            HandlerCollection = handlerCol;
        }

        /// <summary>
        /// This is for a collection whose lifetime the caller controls. It sets no ConfigDoc and no
        /// file name, so this call alone gives the Save button nothing to write.
        /// </summary>
        public void SetHandlerCollection(AutoMessageHandlerCollection newHandlerCollection)
        {
            HandlerCollection = newHandlerCollection;
            // With the flag off, neither HandlerListCleared nor FormClosing disposes this
            // collection.
            _NeedToDestroyHandlerCollection = false;
        }

        #region UI events

        private void btBrowseConfig_Click(object sender, EventArgs e)
        {
            // The dialog always lets the user name a file that does not exist, whatever
            // AllowNewFile was set to.
            openFileDialog1.CheckFileExists = false;
            // Cancelling the dialog leaves the current configuration as it is.
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
                SetConfigFileName(openFileDialog1.FileName);
        }

        /// <summary>
        /// This is the Click handler for btSaveConfig, as wired in InitializeComponent.
        /// </summary>
        private void bSaveConfig_Click(object sender, EventArgs e)
        {
            // The save goes to the path shown in the text box, which SetConfigFileName keeps equal
            // to _ConfigFileName. A document set without a file shows no path and is not saved.
            if (ConfigDoc != null && !string.IsNullOrEmpty(tConfigFileName.Text)) ConfigDoc.Save(tConfigFileName.Text);
        }

        /// <summary>
        /// This is wired to the grid's PropertyValueChanged event.
        /// </summary>
        private void ObjectPropGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // The grid is refreshed so that properties depending on the changed value show their
            // new state.
            propObjectPropertyGrid.Refresh();
        }

        /// <summary>
        /// The prompt appears only when a file path is shown and saving is allowed. A collection
        /// set through SetHandlerCollection shows no path, so the window closes without a prompt.
        /// </summary>
        private void AutoModeWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!string.IsNullOrEmpty(tConfigFileName.Text) && AllowSaveFile)
            {
                DialogResult choice = MessageBox.Show(this, "Do you want to Save the Configuration?", "Close", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                // Yes saves through the Save button's click handler. Cancel keeps the form open
                // and skips saving the window layout. No closes the form without saving the
                // document.
                if (choice == DialogResult.Yes)
                    btSaveConfig.PerformClick();
                else if (choice == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // The layout is stored on every close that is not cancelled, including after Yes or
            // No, and the constructor reads it back next time.
            Properties.Settings.Default.AutoMode_NavigationPanelSize = pnNavigationPanel.Size;
            Properties.Settings.Default.AutoMode_WindowLocation = Location;
            Properties.Settings.Default.AutoMode_WindowSize = Size;
            Properties.Settings.Default.Save();
            // The same ownership rule applies at close. The reference is dropped either way, so a
            // borrowed collection is released but not disposed.
            if (_NeedToDestroyHandlerCollection)
                if (_HandlerList != null)
                    _HandlerList.Dispose();
            _HandlerList = null;
        }

        /// <summary>
        /// The property grid shows the object that the node context supplies rather than the
        /// context itself. The button states are then updated for the new selection.
        /// </summary>
        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is IBrowsableTreeNodeContext)
                propObjectPropertyGrid.SelectedObject = (e.Node.Tag as IBrowsableTreeNodeContext).GetObject();
            else
            {
                // The Tag is not a browsable context. A [Browsable(false)] attribute on its type
                // hides it from the property grid. With no such attribute, the Tag object itself
                // is shown.
                object[] attrs = e.Node.Tag.GetType().GetCustomAttributes(typeof(BrowsableAttribute), true);
                // GetCustomAttributes is called with inherit set to true, so an attribute on a
                // base type also counts. Only the first attribute returned is checked.
                if (attrs.Length != 0 && !(attrs[0] as BrowsableAttribute).Browsable)
                    propObjectPropertyGrid.SelectedObject = null;
                else propObjectPropertyGrid.SelectedObject = e.Node.Tag;
            }

            // The buttons are updated on every selection, including the programmatic one that
            // FillTreeView makes.
            SetButtonsState(e.Node);
        }

        /// <summary>
        /// This accepts null for a tree with no selection, and every button except Paste is then
        /// disabled. For example, for a message node, Add and Send are off, Delete, Copy and both
        /// moves are on, and Paste is off because a message accepts no paste type.
        /// </summary>
        private void SetButtonsState(TreeNode node)
        {
            // Add works on the two root nodes, where it adds a handler or a variable, and on a
            // handler node, where it adds an outgoing message.
            btAddNode.Enabled = node != null && (ReferenceEquals(node, _HandlersRootNode) || ReferenceEquals(node, _EquipmentVariablesRootNode) || node.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>);
            // Copy, delete and both moves share one rule: they apply only to leaf items, meaning a
            // handler, a message or a variable.
            btDeleteNode.Enabled = node != null && (node.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler> || node.Tag is XmlConfigObjectTreeNodeContext<SecsMessageProperties> || node.Tag is XmlConfigObjectTreeNodeContext<EquipmentVariable>);
            btCopyNode.Enabled = btDeleteNode.Enabled;
            // Paste is enabled only when the clipboard holds this editor's data whose type matches
            // what the selected node accepts.
            bPaste.Enabled = IsValidClipboardContents(GetAllowedPasteType(node));
            btMoveNodeUp.Enabled = btDeleteNode.Enabled;
            btMoveNodeDown.Enabled = btDeleteNode.Enabled;
            // Manual send works on a whole handler, so only handler nodes enable it.
            btSendMessages.Enabled = node != null && node.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>;
        }

        /// <summary>
        /// Returns the one item type that the selected node accepts for pasting, or null when it
        /// accepts none. The choice is made from the object behind the node, not from the node's
        /// position in the tree.
        /// </summary>
        private Type GetAllowedPasteType(TreeNode node)
        {
            if (node == null || node.Tag == null)
            {
                return null;
            }

            // A Tag that is not an IBrowsableTreeNodeContext makes this cast null, and the call
            // then throws.
            var obj = (node.Tag as IBrowsableTreeNodeContext).GetObject();

            // Pasting onto the handler collection adds a handler. Pasting onto a handler adds an
            // outgoing message. Pasting onto the variable collection adds a variable. Any other
            // node accepts nothing.
            if (obj is AutoMessageHandlerCollection)
            {
                return typeof(AutoMessageHandler);
            }

            if (obj is AutoMessageHandler)
            {
                return typeof(SecsMessageProperties);
            }

            if (obj is EquipmentVariableCollection)
            {
                return typeof(EquipmentVariable);
            }

            return null;
        }

        /// <summary>
        /// Returns the type named in editor clipboard text, or null. The null cases are no text, a
        /// missing prefix, fewer than three parts, or a name Type.GetType cannot resolve. clipParts
        /// can be non-null even when null is returned.
        /// </summary>
        private Type ClipboardContentsType(out string[] clipParts)
        {
            clipParts = null;
            if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                if (!text.StartsWith(_ClipboardPrefix)) return null;
                // The count of 3 keeps the XML whole even if it has its own CRLFs. For example,
                // "prefix\r\nName\r\n<a>\r\n</a>" splits into the prefix text without its CRLF,
                // "Name", and "<a>\r\n</a>".
                clipParts = text.Split(new string[] { "\r\n" }, 3, StringSplitOptions.None);
                if (clipParts.Length == 3)
                {
                    // Type.GetType resolves a name without an assembly only from the calling
                    // assembly or mscorlib. Types from other assemblies give null here.
                    return Type.GetType(clipParts[1]);
                }
            }

            return null;
        }

        /// <summary>
        /// The type has to match exactly. A subclass of the expected type does not count, and a
        /// null expected type returns false without reading the clipboard.
        /// </summary>
        private bool IsValidClipboardContents(Type expectedType)
        {
            if (expectedType == null) return false;
            string[] clipParts;
            return ClipboardContentsType(out clipParts) == expectedType;
        }

        /// <summary>
        /// Rebuilds an object from the clipboard. Its ConfigNode belongs to a new, separate
        /// XmlDocument, so bPaste_Click imports the node before using it.
        /// </summary>
        private XmlConfigObject GetClipboardContents()
        {
            string[] clipParts;
            Type clipType = ClipboardContentsType(out clipParts);
            if (clipType != null)
            {
                if (clipParts.Length == 3)
                {
                    // This requires a public parameterless constructor on the clipboard type.
                    XmlConfigObject configObj = (XmlConfigObject)Activator.CreateInstance(clipType);
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, the pasted XML never loads external entities or DTDs.
                    doc.XmlResolver = null;
                    // Parsing errors in the XML part are not caught here and reach the paste
                    // handler's caller.
                    doc.InnerXml = clipParts[2];
                    // OuterXml of an element has no declaration, so for text made by
                    // SetClipboardContents the first child is the copied element.
                    configObj.ConfigNode = doc.ChildNodes[0];
                    return configObj;
                }
            }

            return null;
        }

        /// <summary>
        /// The full type name is written so that ClipboardContentsType can resolve it with
        /// Type.GetType.
        /// </summary>
        private void SetClipboardContents(XmlConfigObject contents)
        {
            // The prefix already ends in CRLF, so this produces the three parts that
            // ClipboardContentsType splits.
            string text = $"{_ClipboardPrefix}{contents.GetType().FullName}\r\n{contents.ConfigNode.OuterXml}";
            Clipboard.SetText(text);
        }

        #region Node Editing Buttons

        /// <summary>
        /// Each new item gets the placeholder name "&lt;No Name&gt;". This handler only calls
        /// CreateNew, and the tree itself is not changed here.
        /// </summary>
        private void btAddNode_Click(object sender, EventArgs e)
        {
            if (tvNavigationTree.SelectedNode != null)
            {
                if (ReferenceEquals(tvNavigationTree.SelectedNode, _HandlersRootNode))
                {
                    // A root node only exists when a collection was set, so _HandlerList is not
                    // null on this path.
                    _HandlerList.CreateNew("<No Name>");
                    return;
                }
                if (ReferenceEquals(tvNavigationTree.SelectedNode, _EquipmentVariablesRootNode))
                {
                    _HandlerList.EquipmentVariables.CreateNew("<No Name>");
                    return;
                }
                if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>)
                {
                    (tvNavigationTree.SelectedNode.Tag as XmlConfigObjectTreeNodeContext<AutoMessageHandler>).
                        UnderlyingObject.SendMessageList.CreateNew("<No Name>");
                    return;
                }
            }
            // This is reached only when the selection cannot take a new item, so the button is
            // turned off.
            btAddNode.Enabled = false;
        }

        /// <summary>
        /// Each branch removes the object from its owning collection and stops there. A root node,
        /// or any other Tag, matches no branch and nothing happens.
        /// </summary>
        private void btDeleteNode_Click(object sender, EventArgs e)
        {
            if (tvNavigationTree.SelectedNode == null)
            {
                btDeleteNode.Enabled = false;
                return;
            }

            if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>)
            {
                _HandlerList.Remove((tvNavigationTree.SelectedNode.Tag as XmlConfigObjectTreeNodeContext<AutoMessageHandler>).UnderlyingObject);
                return;
            }
            if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<SecsMessageProperties>)
            {
                // A message node's parent is always its handler node, and the message is removed
                // through that handler's send list.
                AutoMessageHandler handler = (tvNavigationTree.SelectedNode.Parent.Tag as
                    XmlConfigObjectTreeNodeContext<AutoMessageHandler>).UnderlyingObject;
                handler.SendMessageList.Remove((tvNavigationTree.SelectedNode.Tag as
                    XmlConfigObjectTreeNodeContext<SecsMessageProperties>).UnderlyingObject);
                return;
            }
            if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<EquipmentVariable>)
            {
                _HandlerList.EquipmentVariables.Remove((tvNavigationTree.SelectedNode.Tag as XmlConfigObjectTreeNodeContext<EquipmentVariable>).UnderlyingObject);
            }
        }

        /// <summary>
        /// Only the object's XML and type name are copied, not the live object. The states are
        /// updated afterwards, so Paste reflects the new clipboard contents.
        /// </summary>
        private void btCopyNode_Click(object sender, EventArgs e)
        {
            if (tvNavigationTree.SelectedNode != null)
            {
                XmlConfigObject obj = null;
                if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>)
                {
                    obj = (tvNavigationTree.SelectedNode.Tag as XmlConfigObjectTreeNodeContext<AutoMessageHandler>).UnderlyingObject;
                }
                else if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<SecsMessageProperties>)
                {
                    obj = (tvNavigationTree.SelectedNode.Tag as XmlConfigObjectTreeNodeContext<SecsMessageProperties>).UnderlyingObject;
                }
                else if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<EquipmentVariable>)
                {
                    obj = (tvNavigationTree.SelectedNode.Tag as XmlConfigObjectTreeNodeContext<EquipmentVariable>).UnderlyingObject;
                }

                if (obj != null)
                    SetClipboardContents(obj);
            }
            SetButtonsState(tvNavigationTree.SelectedNode);
        }

        /// <summary>
        /// Each branch checks both the selected node's context type and the pasted object's type.
        /// For example, a variable pasted onto a handler node matches none of them and only updates
        /// the buttons.
        /// </summary>
        private void bPaste_Click(object sender, EventArgs e)
        {
            if (tvNavigationTree.SelectedNode != null)
            {
                XmlConfigObject pasteObj = GetClipboardContents();
                if (pasteObj == null)
                {
                    return;
                }

                if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectCollectionTreeNodeContext<AutoMessageHandler> &&
                    pasteObj is AutoMessageHandler)
                {
                    // The pasted XML belongs to a separate document. It has to be imported into
                    // the configuration document and appended to it before the object is added.
                    // Otherwise saving would leave out the pasted item.
                    XmlNode newNode = _HandlerList.Node.OwnerDocument.ImportNode(pasteObj.ConfigNode, true);
                    _HandlerList.Node.AppendChild(newNode);
                    // The object is pointed at the imported node, so its later edits reach the
                    // document that Save writes.
                    pasteObj.ConfigNode = newNode;
                    _HandlerList.Add(pasteObj as AutoMessageHandler);
                    return;
                }

                if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler> &&
                    pasteObj is SecsMessageProperties)
                {
                    AutoMessageHandler messageHandler = (tvNavigationTree.SelectedNode.Tag as
                        XmlConfigObjectTreeNodeContext<AutoMessageHandler>).
                        UnderlyingObject;
                    // This is the same import as for handlers. Only the parent node and the target
                    // list differ.
                    XmlNode newNode = _HandlerList.Node.OwnerDocument.ImportNode(pasteObj.ConfigNode, true);
                    // A message node is appended under its handler's own XML node, and the message
                    // is then added to that handler's send list.
                    messageHandler.ConfigNode.AppendChild(newNode);
                    pasteObj.ConfigNode = newNode;
                    messageHandler.SendMessageList.Add(pasteObj as SecsMessageProperties);
                    return;
                }

                if (tvNavigationTree.SelectedNode.Tag is XmlConfigObjectCollectionTreeNodeContext<EquipmentVariable> &&
                    pasteObj is EquipmentVariable)
                {
                    XmlNode newNode = _HandlerList.Node.OwnerDocument.ImportNode(pasteObj.ConfigNode, true);
                    _HandlerList.EquipmentVariables.Node.AppendChild(newNode);
                    // Variables go under the EquipmentVariables node, not under the HandlerList
                    // node.
                    pasteObj.ConfigNode = newNode;
                    _HandlerList.EquipmentVariables.Add(pasteObj as EquipmentVariable);
                    return;
                }
            }
            SetButtonsState(tvNavigationTree.SelectedNode);
        }

        /// <summary>
        /// Moves the selected leaf one place up within its own collection. Handlers, messages and
        /// variables each use the count of their own list for the wrap.
        /// </summary>
        private void btMoveNodeUp_Click(object sender, EventArgs e)
        {
            if (tvNavigationTree.SelectedNode != null)
            {
                TreeNode node = tvNavigationTree.SelectedNode;
                if (node.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>)
                {
                    AutoMessageHandler messHandler = (node.Tag as XmlConfigObjectTreeNodeContext<AutoMessageHandler>).
                        UnderlyingObject;
                    // The tree node's index is taken as the item's position in the collection.
                    // This assumes the tree lists the items in collection order.
                    int oldIndex = node.Index;
                    // Moving up wraps around. The first item goes to the end, for example index 0
                    // of 4 becomes index 3. With a single item the index stays the same and
                    // nothing moves.
                    int newIndex = oldIndex - 1;
                    if (newIndex < 0)
                        newIndex = _HandlerList.Count - 1;
                    if (newIndex != oldIndex)
                        Torvonix.Utilities.Utilities.Move(_HandlerList, messHandler, newIndex);
                    return;
                }

                if (node.Tag is XmlConfigObjectTreeNodeContext<SecsMessageProperties>)
                {
                    SecsMessageProperties messageProperties = (node.Tag as
                        XmlConfigObjectTreeNodeContext<SecsMessageProperties>).UnderlyingObject;
                    // The handler is taken from the parent node, as in the delete handler, because
                    // the message list belongs to that handler.
                    AutoMessageHandler messageHandler = (node.Parent.Tag as
                        XmlConfigObjectTreeNodeContext<AutoMessageHandler>).UnderlyingObject;
                    int oldIndex = node.Index;
                    int newIndex = oldIndex - 1;
                    if (newIndex < 0)
                        newIndex = messageHandler.SendMessageList.Count - 1;
                    if (newIndex != oldIndex)
                        Torvonix.Utilities.Utilities.Move(messageHandler.SendMessageList, messageProperties, newIndex);

                    return;
                }

                if (node.Tag is XmlConfigObjectTreeNodeContext<EquipmentVariable>)
                {
                    EquipmentVariable equipmentVariable = (node.Tag as XmlConfigObjectTreeNodeContext<EquipmentVariable>).
                        UnderlyingObject;
                    int oldIndex = node.Index;
                    int newIndex = oldIndex - 1;
                    if (newIndex < 0)
                        newIndex = _HandlerList.EquipmentVariables.Count - 1;
                    if (newIndex != oldIndex)
                        Torvonix.Utilities.Utilities.Move(_HandlerList.EquipmentVariables, equipmentVariable, newIndex);

                    return;
                }
            }
            // Reached only for a root node or no selection, so the button is turned off until the
            // next state update.
            btMoveNodeUp.Enabled = false;
        }

        /// <summary>
        /// This mirrors the move-up handler. With a single item, index 0 becomes 1, which is not
        /// less than the count of 1, so it is reset to 0 and nothing moves.
        /// </summary>
        private void btMoveNodeDown_Click(object sender, EventArgs e)
        {
            if (tvNavigationTree.SelectedNode != null)
            {
                TreeNode node = tvNavigationTree.SelectedNode;
                if (node.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>)
                {
                    AutoMessageHandler messHandler = (node.Tag as XmlConfigObjectTreeNodeContext<AutoMessageHandler>).
                        UnderlyingObject;
                    int oldIndex = node.Index;
                    // Moving down wraps around too. The last item goes to the start, for example
                    // index 3 of 4 becomes index 0.
                    int newIndex = oldIndex + 1;
                    if (newIndex >= _HandlerList.Count)
                        newIndex = 0;
                    if (newIndex != oldIndex)
                        Torvonix.Utilities.Utilities.Move(_HandlerList, messHandler, newIndex);
                    return;
                }

                if (node.Tag is XmlConfigObjectTreeNodeContext<SecsMessageProperties>)
                {
                    SecsMessageProperties messageProperties = (node.Tag as XmlConfigObjectTreeNodeContext<SecsMessageProperties>).UnderlyingObject;
                    AutoMessageHandler messageHandler = (node.Parent.Tag as
                        XmlConfigObjectTreeNodeContext<AutoMessageHandler>).UnderlyingObject;
                    int oldIndex = node.Index;
                    int newIndex = oldIndex + 1;
                    if (newIndex >= messageHandler.SendMessageList.Count)
                        newIndex = 0;
                    if (newIndex != oldIndex)
                        Torvonix.Utilities.Utilities.Move(messageHandler.SendMessageList, messageProperties, newIndex);

                    return;
                }

                if (node.Tag is XmlConfigObjectTreeNodeContext<EquipmentVariable>)
                {
                    EquipmentVariable equipmentVariable = (node.Tag as XmlConfigObjectTreeNodeContext<EquipmentVariable>).UnderlyingObject;
                    int oldIndex = node.Index;
                    int newIndex = oldIndex + 1;
                    if (newIndex >= _HandlerList.EquipmentVariables.Count)
                        newIndex = 0;
                    if (newIndex != oldIndex)
                        Torvonix.Utilities.Utilities.Move(_HandlerList.EquipmentVariables, equipmentVariable, newIndex);

                    return;
                }
            }
            btMoveNodeDown.Enabled = false;
        }

        #endregion

        /// <summary>
        /// Sends the selected handler's messages by hand, using the collection's GlobalParameters.
        /// The node type is checked again here even though the button is only enabled for handler
        /// nodes.
        /// </summary>
        private void btSendMessages_Click(object sender, EventArgs e)
        {
            if (tvNavigationTree.SelectedNode != null)
            {
                TreeNode node = tvNavigationTree.SelectedNode;
                if (node.Tag is XmlConfigObjectTreeNodeContext<AutoMessageHandler>)
                {
                    AutoMessageHandler messHandler = (node.Tag as XmlConfigObjectTreeNodeContext<AutoMessageHandler>).
                        UnderlyingObject;

                    try
                    {
                        // Errors from a manual send are shown in a message box rather than passed
                        // on. This keeps the editor open.
                        messHandler.ManualSend(_HandlerList.GlobalParameters, true);
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// SetButtonsState reads the clipboard, so the states are updated on focus to match content
        /// copied elsewhere in the meantime.
        /// </summary>
        private void tvNavigationTree_Enter(object sender, EventArgs e)
        {
            SetButtonsState(tvNavigationTree.SelectedNode);
        }

        /// <summary>
        /// This is the same update as on focus, so Paste matches the clipboard whenever the window
        /// comes back to the front.
        /// </summary>
        private void AutoSecsHandlerPropertiesWindow_Activated(object sender, EventArgs e)
        {
            SetButtonsState(tvNavigationTree.SelectedNode);
        }

        /// <summary>
        /// Runs after FormClosing has dropped _HandlerList, and disposes the two root contexts. The
        /// tree nodes themselves are left in place.
        /// </summary>
        private void AutoSecsHandlerPropertiesWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_HandlersRootNode != null)
            {
                (_HandlersRootNode.Tag as XmlConfigObjectCollectionTreeNodeContext<AutoMessageHandler>).Dispose();
                _HandlersRootNode = null;
            }
            if (_EquipmentVariablesRootNode != null)
            {
                (_EquipmentVariablesRootNode.Tag as XmlConfigObjectCollectionTreeNodeContext<EquipmentVariable>).Dispose();
                _EquipmentVariablesRootNode = null;
            }
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container, which holds the image list and tooltips, is disposed
            // here. The collection and the tree contexts are released in the closing handlers.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The event wiring here is the only place that links controls to handlers whose names
        /// differ. For example, btSaveConfig goes to bSaveConfig_Click, and FormClosing goes to
        /// AutoModeWindow_FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AutoSecsHandlerPropertiesWindow));
            this.pnHandlersPanel = new System.Windows.Forms.Panel();
            this.splitter2 = new System.Windows.Forms.Splitter();
            this.panel5 = new System.Windows.Forms.Panel();
            this.propObjectPropertyGrid = new System.Windows.Forms.PropertyGrid();
            this.tHandlerDetails = new System.Windows.Forms.TextBox();
            this.pnNavigationPanel = new System.Windows.Forms.Panel();
            this.tvNavigationTree = new System.Windows.Forms.TreeView();
            this.ilTreeViewImageList = new System.Windows.Forms.ImageList(this.components);
            this.panel4 = new System.Windows.Forms.Panel();
            this.btSendMessages = new System.Windows.Forms.Button();
            this.btMoveNodeDown = new System.Windows.Forms.Button();
            this.btMoveNodeUp = new System.Windows.Forms.Button();
            this.btCopyNode = new System.Windows.Forms.Button();
            this.bPaste = new System.Windows.Forms.Button();
            this.btDeleteNode = new System.Windows.Forms.Button();
            this.btAddNode = new System.Windows.Forms.Button();
            this.pnFileControlsBack = new System.Windows.Forms.Panel();
            this.btSaveConfig = new System.Windows.Forms.Button();
            this.btBrowseConfig = new System.Windows.Forms.Button();
            this.tConfigFileName = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.ToolTips = new System.Windows.Forms.ToolTip(this.components);
            this.pnHandlersPanel.SuspendLayout();
            this.panel5.SuspendLayout();
            this.pnNavigationPanel.SuspendLayout();
            this.panel4.SuspendLayout();
            this.pnFileControlsBack.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnHandlersPanel
            // 
            this.pnHandlersPanel.Controls.Add(this.splitter2);
            this.pnHandlersPanel.Controls.Add(this.panel5);
            this.pnHandlersPanel.Controls.Add(this.pnNavigationPanel);
            this.pnHandlersPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnHandlersPanel.Location = new System.Drawing.Point(0, 35);
            this.pnHandlersPanel.Name = "pnHandlersPanel";
            this.pnHandlersPanel.Size = new System.Drawing.Size(704, 366);
            this.pnHandlersPanel.TabIndex = 25;
            // 
            // splitter2
            // 
            this.splitter2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitter2.Location = new System.Drawing.Point(216, 0);
            this.splitter2.Name = "splitter2";
            this.splitter2.Size = new System.Drawing.Size(4, 366);
            this.splitter2.TabIndex = 2;
            this.splitter2.TabStop = false;
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.propObjectPropertyGrid);
            this.panel5.Controls.Add(this.tHandlerDetails);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Location = new System.Drawing.Point(216, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(488, 366);
            this.panel5.TabIndex = 1;
            // 
            // propObjectPropertyGrid
            // 
            this.propObjectPropertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propObjectPropertyGrid.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.propObjectPropertyGrid.Location = new System.Drawing.Point(0, 0);
            this.propObjectPropertyGrid.Name = "propObjectPropertyGrid";
            this.propObjectPropertyGrid.Size = new System.Drawing.Size(488, 366);
            this.propObjectPropertyGrid.TabIndex = 28;
            this.propObjectPropertyGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.ObjectPropGrid_PropertyValueChanged);
            // 
            // tHandlerDetails
            // 
            this.tHandlerDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tHandlerDetails.Location = new System.Drawing.Point(0, 0);
            this.tHandlerDetails.Multiline = true;
            this.tHandlerDetails.Name = "tHandlerDetails";
            this.tHandlerDetails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tHandlerDetails.Size = new System.Drawing.Size(546, 339);
            this.tHandlerDetails.TabIndex = 27;
            this.tHandlerDetails.Visible = false;
            this.tHandlerDetails.WordWrap = false;
            // 
            // pnNavigationPanel
            // 
            this.pnNavigationPanel.Controls.Add(this.tvNavigationTree);
            this.pnNavigationPanel.Controls.Add(this.panel4);
            this.pnNavigationPanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnNavigationPanel.Location = new System.Drawing.Point(0, 0);
            this.pnNavigationPanel.Name = "pnNavigationPanel";
            this.pnNavigationPanel.Size = new System.Drawing.Size(216, 366);
            this.pnNavigationPanel.TabIndex = 0;
            // 
            // tvNavigationTree
            // 
            this.tvNavigationTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvNavigationTree.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tvNavigationTree.HideSelection = false;
            this.tvNavigationTree.ImageIndex = 0;
            this.tvNavigationTree.ImageList = this.ilTreeViewImageList;
            this.tvNavigationTree.Location = new System.Drawing.Point(0, 26);
            this.tvNavigationTree.Name = "tvNavigationTree";
            this.tvNavigationTree.SelectedImageIndex = 0;
            this.tvNavigationTree.Size = new System.Drawing.Size(216, 340);
            this.tvNavigationTree.TabIndex = 0;
            this.tvNavigationTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TreeView_AfterSelect);
            this.tvNavigationTree.Enter += new System.EventHandler(this.tvNavigationTree_Enter);
            // 
            // ilTreeViewImageList
            // 
            this.ilTreeViewImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilTreeViewImageList.ImageStream")));
            this.ilTreeViewImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.ilTreeViewImageList.Images.SetKeyName(0, "AutoMessageHandler.ico");
            this.ilTreeViewImageList.Images.SetKeyName(1, "SecsMessageProperties.ico");
            this.ilTreeViewImageList.Images.SetKeyName(2, "EquipmentVariable.ico");
            this.ilTreeViewImageList.Images.SetKeyName(3, "AutoMessageHandlerCollection.ico");
            this.ilTreeViewImageList.Images.SetKeyName(4, "EquipmentVariableCollection.ico");
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.btSendMessages);
            this.panel4.Controls.Add(this.btMoveNodeDown);
            this.panel4.Controls.Add(this.btMoveNodeUp);
            this.panel4.Controls.Add(this.btCopyNode);
            this.panel4.Controls.Add(this.bPaste);
            this.panel4.Controls.Add(this.btDeleteNode);
            this.panel4.Controls.Add(this.btAddNode);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel4.Location = new System.Drawing.Point(0, 0);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(216, 26);
            this.panel4.TabIndex = 1;
            // 
            // btSendMessages
            // 
            this.btSendMessages.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btSendMessages.Enabled = false;
            this.btSendMessages.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btSendMessages.Image = ((System.Drawing.Image)(resources.GetObject("btSendMessages.Image")));
            this.btSendMessages.Location = new System.Drawing.Point(158, 1);
            this.btSendMessages.Name = "btSendMessages";
            this.btSendMessages.Size = new System.Drawing.Size(25, 25);
            this.btSendMessages.TabIndex = 34;
            this.ToolTips.SetToolTip(this.btSendMessages, "Manual Send");
            this.btSendMessages.UseVisualStyleBackColor = true;
            this.btSendMessages.Click += new System.EventHandler(this.btSendMessages_Click);
            // 
            // btMoveNodeDown
            // 
            this.btMoveNodeDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btMoveNodeDown.Enabled = false;
            this.btMoveNodeDown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btMoveNodeDown.Image = ((System.Drawing.Image)(resources.GetObject("btMoveNodeDown.Image")));
            this.btMoveNodeDown.Location = new System.Drawing.Point(132, 1);
            this.btMoveNodeDown.Name = "btMoveNodeDown";
            this.btMoveNodeDown.Size = new System.Drawing.Size(25, 25);
            this.btMoveNodeDown.TabIndex = 33;
            this.ToolTips.SetToolTip(this.btMoveNodeDown, "Move Down");
            this.btMoveNodeDown.UseVisualStyleBackColor = true;
            this.btMoveNodeDown.Click += new System.EventHandler(this.btMoveNodeDown_Click);
            // 
            // btMoveNodeUp
            // 
            this.btMoveNodeUp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btMoveNodeUp.Enabled = false;
            this.btMoveNodeUp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btMoveNodeUp.Image = ((System.Drawing.Image)(resources.GetObject("btMoveNodeUp.Image")));
            this.btMoveNodeUp.Location = new System.Drawing.Point(106, 1);
            this.btMoveNodeUp.Name = "btMoveNodeUp";
            this.btMoveNodeUp.Size = new System.Drawing.Size(25, 25);
            this.btMoveNodeUp.TabIndex = 32;
            this.ToolTips.SetToolTip(this.btMoveNodeUp, "Move Up");
            this.btMoveNodeUp.UseVisualStyleBackColor = true;
            this.btMoveNodeUp.Click += new System.EventHandler(this.btMoveNodeUp_Click);
            // 
            // btCopyNode
            // 
            this.btCopyNode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btCopyNode.Enabled = false;
            this.btCopyNode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btCopyNode.Image = ((System.Drawing.Image)(resources.GetObject("btCopyNode.Image")));
            this.btCopyNode.Location = new System.Drawing.Point(54, 1);
            this.btCopyNode.Name = "btCopyNode";
            this.btCopyNode.Size = new System.Drawing.Size(25, 25);
            this.btCopyNode.TabIndex = 31;
            this.ToolTips.SetToolTip(this.btCopyNode, "Copy");
            this.btCopyNode.UseVisualStyleBackColor = true;
            this.btCopyNode.Click += new System.EventHandler(this.btCopyNode_Click);
            // 
            // bPaste
            // 
            this.bPaste.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.bPaste.Enabled = false;
            this.bPaste.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bPaste.Image = ((System.Drawing.Image)(resources.GetObject("bPaste.Image")));
            this.bPaste.Location = new System.Drawing.Point(80, 1);
            this.bPaste.Name = "bPaste";
            this.bPaste.Size = new System.Drawing.Size(25, 25);
            this.bPaste.TabIndex = 35;
            this.ToolTips.SetToolTip(this.bPaste, "Paste");
            this.bPaste.UseVisualStyleBackColor = true;
            this.bPaste.Click += new System.EventHandler(this.bPaste_Click);
            // 
            // btDeleteNode
            // 
            this.btDeleteNode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btDeleteNode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btDeleteNode.Image = ((System.Drawing.Image)(resources.GetObject("btDeleteNode.Image")));
            this.btDeleteNode.Location = new System.Drawing.Point(28, 1);
            this.btDeleteNode.Name = "btDeleteNode";
            this.btDeleteNode.Size = new System.Drawing.Size(25, 25);
            this.btDeleteNode.TabIndex = 30;
            this.ToolTips.SetToolTip(this.btDeleteNode, "Delete");
            this.btDeleteNode.UseVisualStyleBackColor = true;
            this.btDeleteNode.Click += new System.EventHandler(this.btDeleteNode_Click);
            // 
            // btAddNode
            // 
            this.btAddNode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btAddNode.Enabled = false;
            this.btAddNode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btAddNode.Image = ((System.Drawing.Image)(resources.GetObject("btAddNode.Image")));
            this.btAddNode.Location = new System.Drawing.Point(2, 1);
            this.btAddNode.Name = "btAddNode";
            this.btAddNode.Size = new System.Drawing.Size(25, 25);
            this.btAddNode.TabIndex = 27;
            this.ToolTips.SetToolTip(this.btAddNode, "Add New");
            this.btAddNode.UseVisualStyleBackColor = true;
            this.btAddNode.Click += new System.EventHandler(this.btAddNode_Click);
            // 
            // pnFileControlsBack
            // 
            this.pnFileControlsBack.Controls.Add(this.btSaveConfig);
            this.pnFileControlsBack.Controls.Add(this.btBrowseConfig);
            this.pnFileControlsBack.Controls.Add(this.tConfigFileName);
            this.pnFileControlsBack.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnFileControlsBack.Location = new System.Drawing.Point(0, 0);
            this.pnFileControlsBack.Name = "pnFileControlsBack";
            this.pnFileControlsBack.Size = new System.Drawing.Size(704, 35);
            this.pnFileControlsBack.TabIndex = 26;
            // 
            // btSaveConfig
            // 
            this.btSaveConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btSaveConfig.Location = new System.Drawing.Point(651, 4);
            this.btSaveConfig.Name = "btSaveConfig";
            this.btSaveConfig.Size = new System.Drawing.Size(50, 20);
            this.btSaveConfig.TabIndex = 10;
            this.btSaveConfig.Text = "Save";
            this.btSaveConfig.UseVisualStyleBackColor = true;
            this.btSaveConfig.Click += new System.EventHandler(this.bSaveConfig_Click);
            // 
            // btBrowseConfig
            // 
            this.btBrowseConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btBrowseConfig.Location = new System.Drawing.Point(601, 4);
            this.btBrowseConfig.Name = "btBrowseConfig";
            this.btBrowseConfig.Size = new System.Drawing.Size(50, 20);
            this.btBrowseConfig.TabIndex = 9;
            this.btBrowseConfig.Text = "Browse";
            this.btBrowseConfig.UseVisualStyleBackColor = true;
            this.btBrowseConfig.Click += new System.EventHandler(this.btBrowseConfig_Click);
            // 
            // tConfigFileName
            // 
            this.tConfigFileName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tConfigFileName.Location = new System.Drawing.Point(8, 5);
            this.tConfigFileName.Name = "tConfigFileName";
            this.tConfigFileName.ReadOnly = true;
            this.tConfigFileName.Size = new System.Drawing.Size(593, 20);
            this.tConfigFileName.TabIndex = 7;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.DefaultExt = "xml";
            this.openFileDialog1.Filter = "XML Files|*.xml|All Files|*.*";
            this.openFileDialog1.RestoreDirectory = true;
            // 
            // AutoSecsHandlerPropertiesWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(704, 401);
            this.Controls.Add(this.pnHandlersPanel);
            this.Controls.Add(this.pnFileControlsBack);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AutoSecsHandlerPropertiesWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Message Handler Collection Editor";
            this.Activated += new System.EventHandler(this.AutoSecsHandlerPropertiesWindow_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AutoModeWindow_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.AutoSecsHandlerPropertiesWindow_FormClosed);
            this.pnHandlersPanel.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.pnNavigationPanel.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.pnFileControlsBack.ResumeLayout(false);
            this.pnFileControlsBack.PerformLayout();
            this.ResumeLayout(false);

        }



        private System.Windows.Forms.Panel pnHandlersPanel;
        private System.Windows.Forms.Splitter splitter2;
        private System.Windows.Forms.Panel panel5;
        /// <summary>
        /// This multiline box starts hidden behind the property grid. In the shown code it is only
        /// ever cleared.
        /// </summary>
        private System.Windows.Forms.TextBox tHandlerDetails;
        private System.Windows.Forms.Panel pnNavigationPanel;
        private System.Windows.Forms.Panel pnFileControlsBack;
        private System.Windows.Forms.Button btBrowseConfig;
        private System.Windows.Forms.TextBox tConfigFileName;
        /// <summary>
        /// AllowNewFile sets CheckFileExists on this dialog, and the Browse handler sets it back to
        /// false before showing it.
        /// </summary>
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.PropertyGrid propObjectPropertyGrid;
        private System.Windows.Forms.Button btSaveConfig;
        private System.Windows.Forms.TreeView tvNavigationTree;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Button btAddNode;
        private System.Windows.Forms.Button btDeleteNode;
        private System.Windows.Forms.Button btCopyNode;
        private System.Windows.Forms.Button btMoveNodeUp;
        private System.Windows.Forms.Button btMoveNodeDown;
        private System.Windows.Forms.Button btSendMessages;
        private System.Windows.Forms.ToolTip ToolTips;
        private System.Windows.Forms.ImageList ilTreeViewImageList;
        /// <summary>
        /// Paste starts disabled and is enabled only by SetButtonsState after a clipboard check.
        /// </summary>
        private System.Windows.Forms.Button bPaste;
        #endregion
    }
}
