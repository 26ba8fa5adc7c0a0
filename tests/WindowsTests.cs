/*
 * Tests that drive the rule engine's configuration windows and type editors through their own
 * controls. Each test body runs on a fresh STA thread through OnUiThread, which waits for it and
 * rethrows its exception. A modal dialog is driven by WhenShown, which starts a timer on that same
 * thread before the blocking call so that the callback runs inside the dialog's message loop.
 * Private controls are reached by reflection (Field) and pressed with Click, which pumps messages
 * afterwards. Tree and XML contents are flattened to strings (Tree, Text, Names) for comparison,
 * and tests that save work on a temp copy of the shared data file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using Torvonix.SECS.Driver;
using Xunit;

namespace Torvonix.Tests
{
    /// <summary>
    /// The rule engine's Windows Forms windows, shown on the X display of DISPLAY (Xvfb in CI) and
    /// driven through their own controls.
    /// </summary>
    public class WindowsTests
    {
        [Fact]
        public void EditorWindowEditsSavesAndReloadsTheConfiguration()
        {
            // A unique temp copy keeps the shared data file unwritten and lets test runs not
            // collide.
            string file = Path.Combine(Path.GetTempPath(), "Editor." + Guid.NewGuid().ToString("N") + ".xml");
            File.Copy(TestSupport.DataPath("Editor.config.xml"), file);
            try
            {
                // The window is created, shown and closed on the one STA thread that OnUiThread
                // starts.
                OnUiThread(() =>
                {
                    AutoSecsHandlerPropertiesWindow window = new AutoSecsHandlerPropertiesWindow();
                    try
                    {
                        window.SetConfigFileName(file);
                        window.Show();
                        TreeView tree = Field<TreeView>(window, "tvNavigationTree");
                        // Each root is flattened to "Text(children, ...)", so the whole tree is
                        // checked with one string per root.
                        Assert.Equal(new[] { "Message Handlers(Are You There(Establish Communication), Lot Start(Lot Report))", "Equipment Variables(Clock)" }, Tree(tree));
                        TreeNode handlers = tree.Nodes[0];

                        // With the handler root selected, Add appends a handler, and Names reads
                        // the configuration XML, so the assert checks the XML and not only the
                        // tree.
                        tree.SelectedNode = handlers;
                        Click(window, "btAddNode");
                        Assert.Equal(new[] { "Are You There", "Lot Start", "<No Name>" }, Names(window));
                        // The new node becomes the selection, which is why the following delete
                        // removes it and not another handler.
                        Assert.Equal("<No Name>", tree.SelectedNode.Text);
                        Click(window, "btDeleteNode");
                        Assert.Equal(new[] { "Are You There", "Lot Start" }, Names(window));

                        // The first handler is copied, then pasted with the root selected, which
                        // appends the copy at the end.
                        tree.SelectedNode = handlers.Nodes[0];
                        Click(window, "btCopyNode");
                        tree.SelectedNode = handlers;
                        Click(window, "bPaste");
                        Assert.Equal(new[] { "Are You There", "Lot Start", "Are You There" }, Names(window));

                        // Moving the first handler down swaps it with the second, in the XML and
                        // in the tree with its children.
                        tree.SelectedNode = handlers.Nodes[0];
                        Click(window, "btMoveNodeDown");
                        Assert.Equal(new[] { "Lot Start", "Are You There", "Are You There" }, Names(window));
                        string[] edited = Tree(tree);
                        Assert.Equal("Message Handlers(Lot Start(Lot Report), Are You There(Establish Communication), Are You There(Establish Communication))", edited[0]);

                        // After saving, the same file is loaded again; an unchanged tree shows
                        // that the edits reached the file.
                        Click(window, "btSaveConfig");
                        window.SetConfigFileName(file);
                        Assert.Equal(edited, Tree(tree));
                    }
                    finally
                    {
                        // Saving is switched off before Close, on success and on failure alike.
                        window.AllowSaveFile = false;
                        window.Close();
                    }
                });
            }
            finally
            {
                // Runs after the UI thread has been joined, so the window no longer uses the file.
                File.Delete(file);
            }
        }

        [Fact]
        public void ADocumentSetAfterAFileIsNotSavedOverThatFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "Editor." + Guid.NewGuid().ToString("N") + ".xml");
            File.Copy(TestSupport.DataPath("Editor.config.xml"), file);
            try
            {
                OnUiThread(() =>
                {
                    AutoSecsHandlerPropertiesWindow window = new AutoSecsHandlerPropertiesWindow();
                    try
                    {
                        window.SetConfigFileName(file);
                        window.Show();
                        // The empty document replaces the one loaded from the file before Save is
                        // pressed.
                        window.SetConfigDocument(new XmlDocument());
                        Click(window, "btSaveConfig");
                    }
                    finally
                    {
                        window.AllowSaveFile = false;
                        window.Close();
                    }
                });
                // Read after the UI thread has finished; the temp copy must still equal the data
                // file byte for byte.
                Assert.Equal(File.ReadAllText(TestSupport.DataPath("Editor.config.xml")), File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ManualSendAsksForTheMissingParameterThenSends()
        {
            // Both ends of one HSMS connection share one free port and differ only in the flag.
            int port = TestSupport.FreePort();
            SecsDriver equipment = TestSupport.NewHsmsDriver(false, port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            try
            {
                List<string> received = new List<string>();
                // PrimaryIn may fire on a driver thread, so the list is locked; each entry is the
                // SML text of one primary message.
                host.PrimaryIn += delegate (SecsTransaction trans) { lock (received) received.Add(trans.Primary.Item.ToSml()); };
                AutoMessageHandlerCollection handlers = LoadHandlers();
                // The driver is registered under "Equipment" before the collection runs and before
                // the connection is made.
                handlers.Drivers.Add("Equipment", equipment);
                handlers.Running = true;
                TestSupport.Connect(equipment, host);
                AutoMessageHandler lotStart = handlers.First(h => h.Name == "Lot Start");

                // Set on the UI thread and read only after it has been joined.
                string[] asked = null;
                Dictionary<string, string> sent = null;
                OnUiThread(() =>
                {
                    // Registered before ManualSend, because ManualSend blocks in the dialog until
                    // it closes.
                    WhenShown<ParametersInputBox>(box =>
                    {
                        // Recipe is already supplied, so the box should offer a field for Lot
                        // only.
                        asked = new[] { "Lot", "Recipe" }.Where(name => box.Controls.Find(name, true).Length == 1).ToArray();
                        box.Controls.Find("Lot", true)[0].Text = "LOT-7";
                        ((Button)box.Controls.Find("btOK", true)[0]).PerformClick();
                    });
                    // The returned dictionary holds the merged parameters, including the Lot typed
                    // into the box.
                    sent = lotStart.ManualSend(new Dictionary<string, string> { { "Recipe", "RCP-1" } }, handlers.GlobalParameters, false);
                });
                Assert.Equal(new[] { "Lot" }, asked);
                Assert.Equal("LOT-7", sent["Lot"]);
                // The message arrives asynchronously, so the count is polled rather than checked
                // at once.
                TestSupport.WaitFor(() => received.Count == 1);
                Assert.Contains("LOT-7", received[0]);
                Assert.Contains("RCP-1", received[0]);

                OnUiThread(() =>
                {
                    // Cancel makes ManualSend return null and send nothing.
                    WhenShown<ParametersInputBox>(box => ((Button)box.Controls.Find("btCancel", true)[0]).PerformClick());
                    sent = lotStart.ManualSend(new Dictionary<string, string> { { "Recipe", "RCP-2" } }, handlers.GlobalParameters, false);
                });
                Assert.Null(sent);
                // Gives a late message time to arrive before the count is checked to be still one.
                Thread.Sleep(300);
                Assert.Single(received);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }

        [Fact]
        public void SmlEditorShowsTheMessageAndHandlerEditorOpensOnTheCollection()
        {
            AutoMessageHandlerCollection handlers = LoadHandlers();
            SecsMessageProperties message = handlers.First(h => h.Name == "Lot Start").SendMessageList[0];
            string original = message.MessageString;
            string shown = null;
            OnUiThread(() =>
            {
                // The editor shows the current MessageString, and OK writes the replacement back.
                WhenShown<XmlEditorWindow>(editor =>
                {
                    Control text = editor.Controls.Find("xmlLayoutEditor", true)[0];
                    shown = text.Text;
                    text.Text = "<L <A \"X\">>";
                    ((Button)editor.Controls.Find("bOK", true)[0]).PerformClick();
                });
                // The context names the MessageContent property of this message; EditValue blocks
                // in the modal editor.
                new SmlTypeEditor().EditValue(new PropertyContext(message, "MessageContent"), null, message.MessageContent);

                try
                {
                    // The second call must not open another window, since Single requires exactly
                    // one open window.
                    object value = new HandlerCollectionTypeEditor().EditValue(null, null, handlers);
                    new HandlerCollectionTypeEditor().EditValue(null, null, handlers);
                    AutoSecsHandlerPropertiesWindow window = Application.OpenForms.OfType<AutoSecsHandlerPropertiesWindow>().Single();
                    Assert.Same(handlers, value);
                    Assert.Same(handlers, window.HandlerCollection);
                    Assert.Equal("Message Handlers(Are You There(Establish Communication), Lot Start(Lot Report))", Tree(Field<TreeView>(window, "tvNavigationTree"))[0]);
                    // CloseWindow disposes the window; the finally repeats it so that a failed
                    // assertion still closes the window.
                    HandlerCollectionTypeEditor.CloseWindow();
                    Assert.True(window.IsDisposed);
                }
                finally
                {
                    HandlerCollectionTypeEditor.CloseWindow();
                }
            });
            // Checked after the thread has been joined, from the values it captured.
            Assert.Equal(original, shown);
            Assert.Equal("<L <A \"X\">>", message.MessageString);
        }

        [Fact]
        public void StringOrXmlEditorKeepsTextThatIsNoXmlAsText()
        {
            // The first equipment variable, the one shown as "Clock" in the tree.
            EquipmentVariable variable = LoadHandlers().EquipmentVariables[0];
            object value = null;
            OnUiThread(() =>
            {
                WhenShown<XmlEditorWindow>(editor =>
                {
                    ((CheckBox)editor.Controls.Find("cbIsXml", true)[0]).Checked = true;
                    editor.Controls.Find("xmlLayoutEditor", true)[0].Text = "<a>";
                    ((Button)editor.Controls.Find("bOK", true)[0]).PerformClick();
                });
                value = new StringOrXmlTypeEditor().EditValue(new PropertyContext(variable, "DefaultValue"), null, "old");
            });
            Assert.Equal("<a>", value);
        }

        /// <summary>
        /// Builds a collection from the HandlerList element of the data file, with no driver
        /// attached.
        /// </summary>
        private static AutoMessageHandlerCollection LoadHandlers()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(TestSupport.DataPath("Editor.config.xml"));
            AutoMessageHandlerCollection handlers = new AutoMessageHandlerCollection(doc.SelectSingleNode("//HandlerList"));
            handlers.ReadFromXml();
            return handlers;
        }

        /// <summary>
        /// Runs body on a thread of its own, as a window's UI thread, and rethrows what it threw.
        /// </summary>
        private static void OnUiThread(Action body)
        {
            // Captured by the thread's closure and read only after Join.
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            // Windows Forms windows and modal dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A dialog that never closes fails the test after 60 seconds instead of hanging the
            // run.
            Assert.True(thread.Join(60000), "the UI thread did not finish");
            // ExceptionDispatchInfo keeps the stack trace from the UI thread.
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Hands the first visible form of type F to action, from a timer on the current UI thread,
        /// so that a modal dialog is driven while it is shown.
        /// </summary>
        private static void WhenShown<F>(Action<F> action) where F : Form
        {
            // A Windows Forms timer ticks through the thread's message loop, the modal loop
            // included, every 50 ms.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // Forms that are open but not yet visible are skipped until a later tick.
                F form = Application.OpenForms.OfType<F>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    // Disposed first, so that no further tick runs the action again while the
                    // action pumps messages.
                    timer.Dispose();
                    action(form);
                }
            };
            timer.Start();
        }

        private static T Field<T>(object owner, string name)
        {
            // Looks up a non-public instance field by name; a wrong name leaves GetField null and
            // throws here.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static void Click(Form window, string button)
        {
            Field<Button>(window, button).PerformClick();
            // Processes the messages that the click handler posted before the caller makes its
            // assertions.
            Application.DoEvents();
        }

        /// <summary>
        /// The handler names in the order of the configuration XML.
        /// </summary>
        private static string[] Names(AutoSecsHandlerPropertiesWindow window)
        {
            // Reads the Name of every Item child of the collection's XML node, in document order.
            return window.HandlerCollection.Node.SelectNodes("Item/Name").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        private static string[] Tree(TreeView tree)
        {
            return tree.Nodes.Cast<TreeNode>().Select(Text).ToArray();
        }

        private static string Text(TreeNode node)
        {
            // A leaf gives its text, and a node with children wraps them, so "Lot Start" with
            // child "Lot Report" becomes "Lot Start(Lot Report)".
            return node.Nodes.Count == 0 ? node.Text : node.Text + "(" + string.Join(", ", node.Nodes.Cast<TreeNode>().Select(Text)) + ")";
        }

        /// <summary>
        /// The context a property grid hands to a type editor: the object and its property.
        /// </summary>
        private class PropertyContext : ITypeDescriptorContext
        {
            public PropertyContext(object instance, string property)
            {
                Instance = instance;
                // An unknown property name leaves the descriptor null.
                PropertyDescriptor = TypeDescriptor.GetProperties(instance)[property];
            }

            public object Instance { get; }
            public PropertyDescriptor PropertyDescriptor { get; }
            /// <summary>
            /// There is no container and no services, so an editor that asks GetService gets null,
            /// and OnComponentChanging always allows the change.
            /// </summary>
            public IContainer Container { get { return null; } }
            public void OnComponentChanged() { }
            public bool OnComponentChanging() { return true; }
            public object GetService(Type serviceType) { return null; }
        }
    }
}
