/*
 * Keeps the automatic message rules together with the named SECS drivers that feed them. Every
 * driver added through Drivers reports its incoming primary messages to Driver_PrimaryIn, which,
 * while Running, hands them to a pool thread. There the message is turned into XML and tested
 * against each enabled rule in order. Every matching rule starts its sends, and the first matching
 * rule with usable reply text supplies the secondary reply. A GlobalParameters collection in a
 * private document is shared by all rules, EquipmentVariables is built lazily from the base node,
 * and the list overrides keep each rule's Parent and exception forwarding in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using Torvonix.SECS.Driver;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler
{
    [Editor(typeof(HandlerCollectionTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public class AutoMessageHandlerCollection : XmlConfigObjectCollection<AutoMessageHandler>, IDisposable
    {
        public event OnExceptionDelegate OnException;
        public event OnPropertyChangedDelegate OnPropertyChanged;
        public event OnMessageLogDelegate OnMessageLog;

        public bool ShowInternalMessage { get; set; }
        
        /// <summary>
        /// Private document holding the global parameters. It is created empty for each instance
        /// and is not part of the configuration node.
        /// </summary>
        private XmlDocument GlobalParametersDoc { get; set; }

        public EquipmentParameterCollection GlobalParameters { get; private set; }

        private bool _Disposed;
        private bool _Running;

        public bool Running
        {
            get
            {
                // Reports true only while the flag is set and a driver set exists.
                return _Running && _Drivers != null;
            }
            set
            {
                _Running = value;
            }
        }

        private SecsDrivers _Drivers = null;
        private XmlNode _BaseNode;
        private EquipmentVariableCollection _EquipmentVariables = null;
        private readonly object _EquipmentVariablesLock = new object();

        public AutoMessageHandlerCollection(XmlNode node) : base(Utilities.Utilities.GetXmlNodeByName(node, "Handlers"))
        {
            _Drivers = new SecsDrivers(this);

            int i = 0;
            // Moves each direct "Item" child of node into its Handlers element. i is not advanced
            // after a move, because AppendChild takes the node out of its old place and the next
            // child shifts into index i. For example, children [Handlers, Item, Item, X] move both
            // Items and stop after X.
            while (i < node.ChildNodes.Count)
            {
                if (node.ChildNodes[i].Name == "Item")
                {
                    node["Handlers"].AppendChild(node.ChildNodes[i]);
                }
                else
                {
                    i++;
                }
            }

            _BaseNode = node;
            // Starts stopped; incoming primary messages are ignored until Running is set to true.
            Running = false;

            GlobalParametersDoc = new XmlDocument();
            GlobalParametersDoc.InnerXml = "<GlobalParameters><Parameters></Parameters></GlobalParameters>";
            GlobalParameters = new EquipmentParameterCollection(GlobalParametersDoc["GlobalParameters"]["Parameters"]);
        }

        public SecsDrivers Drivers
        {
            get
            {
                return _Drivers;
            }
        }

        public EquipmentVariableCollection EquipmentVariables
        {
            get
            {
                // Primary messages are handled on pool threads, so the first reads can come
                // together; the lock lets one of them build and fill the collection.
                lock (_EquipmentVariablesLock)
                {
                    if (_EquipmentVariables == null)
                    {
                        // Wraps the EquipmentVariables element and is filled from its existing
                        // children once.
                        _EquipmentVariables = new EquipmentVariableCollection(Utilities.Utilities.GetXmlNodeByName(_BaseNode, "EquipmentVariables"));
                        foreach (XmlNode node in _BaseNode["EquipmentVariables"].ChildNodes)
                        {
                            _EquipmentVariables.Add(new EquipmentVariable(node));
                        }
                    }
                    return _EquipmentVariables;
                }
            }
        }

        private void Driver_PrimaryIn(SecsTransaction trans)
        {
            if (this != null && Running)
            {

                // Work moves to the thread pool so the driver's event returns quickly. While not
                // running, nothing here replies to the message.
                ThreadPool.QueueUserWorkItem(new WaitCallback(HandlePrimaryIn), trans);
            }
        }

        private void HandlePrimaryIn(object context)
        {
            try
            {
                SecsTransaction trans = context as SecsTransaction;
                XmlDocument inMessage = SecsFormatHelper.MessageToXml(trans);
                // Attaches the equipment variables to the message XML, where rules and parameter
                // processing can read them.
                inMessage.ChildNodes[0].AppendChild(new DynamicParametersRootXmlElement(EquipmentVariables, "EquipmentVariables", inMessage));
                // Takes the enabled rules once, so IsEnabled changes during handling don't affect
                // this message.
                List<AutoMessageHandler> enabledHandlers = Items.Where(i => i.IsEnabled).ToList();
                
                bool replied = false;

                // A reply is sent at once when no rule is enabled, and it counts as the reply.
                if (enabledHandlers.Count == 0)
                {
                    trans.Reply();
                    replied = true;
                }

                // Global parameters are added to the message before any rule is tested.
                Utilities.Utilities.AddEquipmentParameters(inMessage, GlobalParameters);

                foreach (AutoMessageHandler handler in enabledHandlers)
                {
                    if (handler.CheckMessageMatch(inMessage["Message"]["Primary"], GlobalParameters))
                    {
                        // Every matching rule starts its sends, not only the first.
                        // ProcessStartMessage only queues the work, so the loop continues at once.
                        handler.ProcessStartMessage(inMessage, GlobalParameters);

                        // A reply is built only if none has been sent yet, so later matching rules
                        // can't send a second one.
                        if (!replied && handler.ReplyMessageContent != null && handler.ReplyMessageContent.Count > 0 && !String.IsNullOrWhiteSpace(handler.ReplyMessageString))
                        {
                            bool replyBuilt = false;
                            try
                            {
                                SecsMessage msgSecondary = new SecsMessage();
                                // The SML text is flattened onto one line by turning newlines,
                                // carriage returns and tabs into spaces before parsing. The reply
                                // function is the primary's plus one, so S1F1 is answered as S1F2.
                                msgSecondary.Item = SecsItemHelper.FromSmlToSecsItem(handler.ReplyMessageString.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' '));
                                msgSecondary.Stream = trans.Primary.Stream;
                                msgSecondary.Function = trans.Primary.Function + 1;
                                trans.Secondary = msgSecondary;
                                replyBuilt = true;
                            }
                            catch
                            {
                                // Unparsable reply text leaves replied false, so a later matching
                                // rule or the default reply at the end still answers.
                                replyBuilt = false;
                            }

                            if (!trans.Driver.IsConnected)
                            {
                                throw new Exception("Not Connected.");
                            }

                            if (replyBuilt)
                            {
                                // Parameters are added again after the rule has processed its own,
                                // and then ParameterXmlToSecsItem fills the reply item from the
                                // message, global parameters and equipment variables.
                                Utilities.Utilities.AddEquipmentParameters(inMessage, GlobalParameters);
                                SecsFormatHelper.ParameterXmlToSecsItem(trans.Driver, trans.Secondary.Item, inMessage, GlobalParameters, EquipmentVariables);
                                trans.Reply();
                                replied = true;
                            }
                        }
                    }

                    // Checked after every rule; throwing stops the remaining rules and skips any
                    // reply.
                    if (!trans.Driver.IsConnected)
                    {
                        throw new Exception("Not Connected.");
                    }
                }

                if (OnMessageLog != null)
                    OnMessageLog("Internal Xml:\n" + Utilities.Utilities.GetDocumentXml(inMessage) + "\n");

                if (!trans.Driver.IsConnected)
                {
                    throw new Exception("Not Connected.");
                }

                // If no rule replied, the transaction is still answered here.
                if (!replied)
                {
                    trans.Reply();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }
        
        #region ExceptionHandler

        private void ExceptionHandler(Exception ex)
        {
            ExceptionHandler(ex, true);
        }

        /// <summary>
        /// Forwards to OnException, or shows a message box when no one subscribes and boxes are
        /// allowed.
        /// </summary>
        private void ExceptionHandler(Exception ex, bool allowMsgBox)
        {
            if (OnException != null)
            {
                OnException(ex, allowMsgBox);
            }
            else
            {
                if (allowMsgBox)
                {
                    MessageBox.Show(ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        #endregion
        
        #region MiscCollection

        /// <summary>
        /// A non-null rule is linked to this collection and its exceptions are forwarded here.
        /// </summary>
        protected override void InsertItem(int index, AutoMessageHandler item)
        {
            if (item != null)
            {
                item.Parent = this;
                item.OnException += ExceptionHandler;
            }
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, AutoMessageHandler item)
        {
            // The replaced item is unsubscribed first, so each stored item keeps one subscription.
            if (this[index] != null)
            {
                this[index].OnException -= ExceptionHandler;
            }
            if (item != null)
            {
                item.Parent = this;
                item.OnException += ExceptionHandler;
            }
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            foreach (AutoMessageHandler handler in this)
            {
                handler.OnException -= ExceptionHandler;
            }

            base.ClearItems();
        }

        protected override void RemoveItem(int index)
        {
            // The range check only protects the unsubscribe; base.RemoveItem handles an invalid
            // index itself.
            if (index >= 0 && index < this.Count)
            {
                this[index].OnException -= ExceptionHandler;
            }
            base.RemoveItem(index);
        }
        #endregion

        public void InvokeHandler(string handlerName, XmlDocument inMessage)
        {
            try
            {
                // Uses the first rule with exactly this name; later rules with the same name are
                // never reached.
                AutoMessageHandler autoHandler = this.FirstOrDefault(h => h.Name == handlerName);

                if (autoHandler != null)
                {
                    // Any existing EquipmentVariables element is replaced, so the message has just
                    // one, bound to this collection's variables.
                    if (inMessage.ChildNodes[0]["EquipmentVariables"] != null)
                    {
                        inMessage.ChildNodes[0].RemoveChild(inMessage.ChildNodes[0]["EquipmentVariables"]);
                    }
                    inMessage.ChildNodes[0].AppendChild(new DynamicParametersRootXmlElement(EquipmentVariables, "EquipmentVariables", inMessage));
                    autoHandler.ProcessStartMessage(inMessage, GlobalParameters);
                }
                else
                {
                    // An unknown name is reported through ExceptionHandler, not thrown back to the
                    // caller.
                    throw new Exception("Handler '" + handlerName + "' does not exist.");
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        public void CloseWindow()
        {
            HandlerCollectionTypeEditor.CloseWindow();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Drivers are disposed only on an explicit Dispose; the finalizer passes false and leaves
        /// them alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    if (_Drivers != null)
                    {
                        _Drivers.Dispose();
                    }
                }
            }
            _Disposed = true;
        }

        ~AutoMessageHandlerCollection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Named map of drivers. Adding a driver subscribes the collection to its primary messages,
        /// and removing it unsubscribes.
        /// </summary>
        public class SecsDrivers :IDisposable
        {
            private AutoMessageHandlerCollection _Parent = null;
            private Dictionary<String, SecsDriver> _Items = new Dictionary<String, SecsDriver>();

            public SecsDriver this[String name]
            {
                get
                {
                    SecsDriver driver;
                    // Returns null for an unknown name instead of throwing.
                    _Items.TryGetValue(name, out driver);
                    return driver;
                }
            }

            public IEnumerable<String> Names
            {
                get
                {
                    return _Items.Keys;
                }
            }

            public int Count
            {
                get
                {
                    return _Items.Count;
                }
            }

            internal SecsDrivers(AutoMessageHandlerCollection parent)
            {
                _Parent = parent;
            }

            /// <summary>
            /// Repeatedly takes the first remaining key until the map is empty. When dispose is
            /// true, each driver is disposed before it is removed.
            /// </summary>
            private void Clear(bool dispose)
            {
                while (_Items.Keys.Count > 0)
                {
                    if (dispose)
                    {
                        _Items[_Items.Keys.ElementAt(0)].Dispose();
                    }
                    Remove(_Items.Keys.ElementAt(0));
                }
            }

            public void Add(String name, SecsDriver driver)
            {
                driver.Tag = name;
                // A duplicate name makes Dictionary.Add throw before the event is subscribed; Tag
                // has already been set by then.
                _Items.Add(name, driver);
                driver.PrimaryIn += new SecsDriver.PrimaryInHandler(_Parent.Driver_PrimaryIn);
            }

            public void Remove(String name)
            {
                if (_Items.ContainsKey(name))
                {
                    // A new delegate with the same target and method removes the one added in Add.
                    _Items[name].PrimaryIn -= new SecsDriver.PrimaryInHandler(_Parent.Driver_PrimaryIn);
                }
                _Items.Remove(name);
            }

            public void Clear()
            {
                Clear(false);
            }

            public void Dispose()
            {
                Clear(true);
            }
        }
    }
}
