/*
 * Describes one configured SECS message and sends it on demand; its settings live as child
 * elements of an XML config node. Scalar settings go through the base class's typed read and write
 * of those children. MessageContent and RepetitionsXPath are line collections kept in step with
 * their elements through change events wired in ConfigNodeChanged. SendAndWait resolves a driver,
 * waits, and processes Parameters against the input document. It then either queues a named
 * handler on the thread pool, or sends one copy of a template transaction per node selected by
 * RepetitionsXPath and processes ReplyParameters on each reply.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Threading;

using Torvonix.SECS.Driver;
using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler
{
    public class SecsMessageProperties : XmlConfigObject
    {
        /// <summary>
        /// Assigned by the owning collection. Parameters and ReplyParameters capture it on their
        /// first read, and SendAndWait uses it to build the EquipmentVariables element added to
        /// reply XML.
        /// </summary>
        internal EquipmentVariableCollection EquipmentVariables
        {
            get;
            set;
        }

        /// <summary>
        /// Supplies the drivers that SendAndWait looks up by name; while it is null, SendAndWait
        /// returns without sending anything.
        /// </summary>
        internal AutoMessageHandlerCollection HandlerCollection
        {
            get;
            set;
        }

        XmlNode MessageContentNode
        {
            get
            {
                return ConfigNode.GetXmlNodeByName("MessageContent") ;
            }
        }

        /// <summary>
        /// Lines of MessageContentNode's text. It is null until a ConfigNode is set and rebuilt in
        /// ConfigNodeChanged, so MessageContent and the MessageString setter need a node first.
        /// </summary>
        StringCollectionWithEvents _MessageContentStrCollection = null;

        [Browsable(false)]
        public string MessageString
        {
            get
            {
                return MessageContentNode.InnerText;
            }
            set
            {
                // The MessageContent lines are refilled in place from the new text, so that the
                // next edit of them starts from it; refilling writes the same text back.
                MessageContentNode.InnerText = value;
                string[] lines = MessageContentNode.InnerText.Split('\n');
                // Clear fires OnChanged at once, so the node briefly holds an empty string.
                // AddRange then raises a single notification after all lines are in, which joins
                // them back: "a\nb" splits to [a, b] and rejoins to "a\nb".
                _MessageContentStrCollection.Clear();
                _MessageContentStrCollection.AddRange(lines);
                RaisePropertyChanged("MessageString");
                RaisePropertyChanged("MessageContent");
            }
        }

        [Editor(typeof(SmlTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [DisplayName("Message Content")]
        public StringCollectionWithEvents MessageContent
        {
            get
            {
                return _MessageContentStrCollection;
            }
        }

        XmlNode RepetitionsXPathNode
        {
            get
            {
                return ConfigNode.GetXmlNodeByName("RepetitionsXPath");
            }
        }

        /// <summary>
        /// Lines of the RepetitionsXPath element's text, built and wired the same way as the
        /// message content lines.
        /// </summary>
        StringCollectionWithEvents _RepetitionsXPathCollection = null;

        [Description("XPath to select a set of XmlNodes to use as input to each message to be sent (1 message will be sent per node returned). If empty then only 1 message will be sent.")]
        [Editor(typeof(SmlTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(GenericCollectionStringConverter))]
        public StringCollectionWithEvents RepetitionsXPath
        {
            get
            {
                return _RepetitionsXPathCollection;
            }
        }

        /// <summary>
        /// When empty, SendAndWait uses the only driver if exactly one exists; otherwise it
        /// evaluates this as XPath against its input node.
        /// </summary>
        public string DriverNameXPath
        {
            get
            {
                return this.GetPropertyValue<string>("DriverNameXPath");
            }
            set
            {
                SetPropertyValue("DriverNameXPath", value);
            }
        }

        public bool IsEnabled
        {
            get
            {
                // Defaults to true when the element is empty or there is no ConfigNode.
                return this.GetPropertyValue<bool>("IsEnabled", true);
            }
            set
            {
                // The value is passed as text, so the type attribute records String. The next read
                // converts it to bool and GetPropertyValue writes it back typed as Boolean; the
                // int setters below behave the same way.
                SetPropertyValue("IsEnabled", value.ToString());
            }
        }

        /// <summary>
        /// True sends through SyncSecsMessage and waits for each reply; false sends each message
        /// without waiting.
        /// </summary>
        public bool NeedReply
        {
            get
            {
                return this.GetPropertyValue<bool>("NeedReply", true);
            }
            set
            {
                SetPropertyValue("NeedReply", value.ToString());
            }
        }

        [Description("Number of seconds to sleep before starting to send the message list (sleeps only 1 time before processing the Parameters and iterating through the RepetitionsXPath result for sending the messages).")]
        [DisplayName("DelayBefore (in secs)")]
        public int DelayBefore
        {
            get
            {
                return this.GetPropertyValue<int>("DelayBefore", 0);
            }
            set
            {
                SetPropertyValue("DelayBefore", value.ToString());
            }
        }

        [Description("Number of seconds to sleep after sending each message (sleeps once after sending each message out of RepetitionsXPath).")]
        [DisplayName("DelayAfter (in secs)")]
        public int DelayAfter
        {
            get
            {
                return this.GetPropertyValue<int>("DelayAfter", 0);
            }
            set
            {
                SetPropertyValue("DelayAfter", value.ToString());
            }
        }

        public int Function
        {
            get
            {
                return this.GetPropertyValue<int>("Function", 0);
            }
            set
            {
                SetPropertyValue("Function", value.ToString());
                // Type is derived from Stream and Function, so listeners are told it changed as
                // well.
                RaisePropertyChanged("Type");
            }
        }

        public int Stream
        {
            get
            {
                return this.GetPropertyValue<int>("Stream", 0);
            }
            set
            {
                SetPropertyValue("Stream", value.ToString());
                RaisePropertyChanged("Type");
            }
        }

        public string Type
        {
            get
            {
                // E.g. Stream 6 and Function 11 give "S6F11".
                return "S" + Stream.ToString()+"F"+Function.ToString();
            }
            set
            {
                // Only "S<stream>F<function>" is accepted. For "S6F11", fIndex is 2, the stream
                // text is Substring(1, 1) = "6" and the function text is "11". A missing S or F,
                // or a part that is not an integer, throws before anything is stored.
                if (!value.StartsWith("S"))
                {
                    throw new ArgumentOutOfRangeException("Type");
                }
                int fIndex = value.IndexOf('F');
                if (fIndex < 0)
                {
                    throw new ArgumentOutOfRangeException("Type");
                }
                int fun , stream;
                if (!int.TryParse(value.Substring(1, fIndex - 1), out stream))
                {
                    throw new ArgumentOutOfRangeException("Type");
                }
                if (!int.TryParse(value.Substring(fIndex + 1), out fun))
                {
                    throw new ArgumentOutOfRangeException("Type");
                }
                Function = fun;
                Stream = stream;
            }
        }

        AutoMessageHandlerParameterCollection _Parameters = null;
        public AutoMessageHandlerParameterCollection Parameters
        {
            get
            {
                // Built once, on first read, from the Parameters element's children, capturing
                // EquipmentVariables at that moment; later changes to EquipmentVariables or
                // ConfigNode do not rebuild it.
                if (_Parameters == null)
                {
                    _Parameters = new AutoMessageHandlerParameterCollection(EquipmentVariables, ConfigNode.GetXmlNodeByName("Parameters"));
                    foreach (XmlNode paramNode in ConfigNode["Parameters"].ChildNodes)
                    {
                        _Parameters.Add(new AutoMessageHandlerParameter(paramNode));
                    }
                }
                return _Parameters;
            }
        }

        AutoMessageHandlerParameterCollection _ReplyParameters = null;
        public AutoMessageHandlerParameterCollection ReplyParameters
        {
            get 
            {
                // Built lazily in the same way as Parameters, from the ReplyParameters element.
                if (_ReplyParameters == null)
                {
                    _ReplyParameters = new AutoMessageHandlerParameterCollection(EquipmentVariables, ConfigNode.GetXmlNodeByName("ReplyParameters"));
                    foreach (XmlNode paramNode in ConfigNode["ReplyParameters"].ChildNodes)
                    {
                        _ReplyParameters.Add(new AutoMessageHandlerParameter(paramNode));
                    }
                }
                return _ReplyParameters;
            }
        }

        /// <summary>
        /// The base constructor assigns ConfigNode, which runs ConfigNodeChanged and builds both
        /// line collections. The field initializers above have already run by then, so they do not
        /// reset the collections.
        /// </summary>
        public SecsMessageProperties(XmlNode configNode)
            : base(configNode)
        {
        }

        /// <summary>
        /// Without a node, both line collections stay null until a ConfigNode is assigned, as
        /// XmlConfigObjectCollection does on insert.
        /// </summary>
        public SecsMessageProperties()
            : base()
        {
        }

        private void MessageContentCollection_Changed(object sender)
        {
            // Aggregate throws on an empty sequence, hence the separate empty case; lines are
            // joined with '\n', so [a, b, c] becomes "a\nb\nc".
            if (_MessageContentStrCollection.Count > 0)
            {
                MessageContentNode.InnerText = _MessageContentStrCollection.Aggregate((string res, string curr) => res + '\n' + curr);
            }
            else
            {
                MessageContentNode.InnerText = "";
            }
            RaisePropertyChanged("MessageContent");
            RaisePropertyChanged("MessageString");
        }

        /// <summary>
        /// Thread-pool callback for the "$Run:" case. Any exception from the handler is caught and
        /// dropped, so it reaches neither the pool thread nor the caller of SendAndWait.
        /// </summary>
        void InvokeHandler(object state)
        {

            try
            {
                InvokeHandlerContext ctx = state as InvokeHandlerContext;
                ctx.HandlerCollection.InvokeHandler(ctx.HandlerName, ctx.InMessage);
            }
            catch
            {
                
            }
        }

        protected override void ConfigNodeChanged(XmlNode oldNode)
        {
            // When the node is null, the existing collections are kept.
            if (ConfigNode != null)
            {
                if (_MessageContentStrCollection != null)
                {
                    // The old collection is detached so its later edits no longer write into the
                    // node. Removing with a new delegate works because delegates with the same
                    // method and target compare equal.
                    _MessageContentStrCollection.OnChanged -= new ObjectChangedEventHandler(MessageContentCollection_Changed);
                }
                // An empty element gives a single empty line, because "".Split('\n') returns one
                // empty string.
                _MessageContentStrCollection = new StringCollectionWithEvents(MessageContentNode.InnerText.Split('\n').ToList());
                _MessageContentStrCollection.OnChanged += new ObjectChangedEventHandler(MessageContentCollection_Changed);


                if (_RepetitionsXPathCollection != null)
                {
                    _RepetitionsXPathCollection.OnChanged -= new ObjectChangedEventHandler(_RepetitionsXPathCollection_OnChanged);
                }
                _RepetitionsXPathCollection = new StringCollectionWithEvents(RepetitionsXPathNode.InnerText.Split('\n').ToList());
                _RepetitionsXPathCollection.OnChanged += new ObjectChangedEventHandler(_RepetitionsXPathCollection_OnChanged);
            }
        }

        private void _RepetitionsXPathCollection_OnChanged(object sender)
        {
            // Uses the same join as the message content lines, but raises only the
            // RepetitionsXPath change.
            if(_RepetitionsXPathCollection.Count > 0)
            {
                RepetitionsXPathNode.InnerText = _RepetitionsXPathCollection.Aggregate((string res, string curr) => res + '\n' + curr);
            }
            else
            {
                RepetitionsXPathNode.InnerText = "";
            }
            RaisePropertyChanged("RepetitionsXPath");
        }

        /// <summary>
        /// Blocks for DelayBefore, for each reply and for each DelayAfter. It returns without
        /// sending when disabled, when HandlerCollection is null, or when no name resolves to a
        /// driver. The handlerCollection argument supplies global parameters, equipment variables
        /// and the handler to run; the HandlerCollection property supplies the drivers.
        /// </summary>
        public void SendAndWait(XmlNode inputNode, AutoMessageHandlerCollection handlerCollection)
        {
            string drName = DriverNameXPath;
            SecsTransaction st;
            string rexp;
            XmlNodeList xnl;

            if (string.IsNullOrEmpty(drName))
            {
                // With no DriverNameXPath, a driver is picked only when exactly one is registered;
                // otherwise drName stays empty and nothing is sent.
                if (HandlerCollection != null && HandlerCollection.Drivers.Count == 1)
                {
                    drName = HandlerCollection.Drivers.Names.ElementAt(0);
                }
            } else
            {
                // A node-set result yields the first node's value, or null when the set is empty.
                // A scalar result, such as from "string(Driver)", is converted with ToString.
                object xpathres = inputNode.CreateNavigator().Evaluate(DriverNameXPath);
                if (xpathres is XPathNodeIterator)
                {
                    XPathNodeIterator drv = xpathres as XPathNodeIterator;
                    if (drv.MoveNext())
                    {
                        drName = drv.Current.Value;
                    }
                    else
                    {
                        drName = null;
                    }
                } else
                {
                    drName = xpathres != null ? xpathres.ToString() : null;
                }
            }
            if (IsEnabled &&
                HandlerCollection != null &&
                !string.IsNullOrEmpty(drName) &&
                HandlerCollection.Drivers[drName] != null)
            {
                if (DelayBefore > 0)
                {
                    // Sleeps once for the whole call, before the connection and input checks.
                    Thread.Sleep(DelayBefore * 1000);
                }
                // A disconnected driver or a null inputNode throws instead of returning silently.
                if (!HandlerCollection.Drivers[drName].IsConnected)
                {
                    throw new Exception("Not Connected.");
                }

                if (inputNode == null)
                {
                    throw new Exception("Input Message is Null.");
                }

                //inject equipment parameters into input node
                //  may be used by parameters
                inputNode.AddEquipmentParameters(handlerCollection.GlobalParameters);
                inputNode.AddDynamicStringNode("Driver", drName);

                //process parameters
                if (Parameters != null)
                {
                    // Parameters run against inputNode's whole owner document, after the global
                    // parameters and the Driver entry have been added to inputNode.
                    Parameters.ProcessParameters(inputNode.GetOwnerDocument(), handlerCollection.GlobalParameters);
                }
                // A text starting with "$Run:" names a handler instead of SML. For "$Run:Init",
                // handler "Init" is queued and SendAndWait returns at once; no transaction is sent
                // and RepetitionsXPath is not used.
                if (MessageString.StartsWith("$Run:"))
                {
                    string handlerName = MessageString.Substring(5);
                    InvokeHandlerContext ctx = new InvokeHandlerContext()
                    {
                        HandlerCollection = handlerCollection,
                        HandlerName = handlerName
                    };
                    // The handler gets its own document parsed from the owner document's XML, so
                    // it shares no nodes with inputNode.
                    ctx.InMessage = new XmlDocument();
                    ctx.InMessage.InnerXml = inputNode.GetOwnerDocument().InnerXml;

                    ThreadPool.QueueUserWorkItem(InvokeHandler, ctx);
                } 
                else
                {
                    //create transaction
                    st = new SecsTransaction(HandlerCollection.Drivers[drName]);
                    st.Primary = new SecsMessage();
                    st.Primary.Stream = Stream;
                    st.Primary.Function = Function;
                    st.NeedReply = NeedReply;
                    // Line breaks and tabs become spaces so the multi-line SML text parses as one
                    // line. This template item is filled per repetition node in the loop below.
                    st.Primary.Item = SecsItemHelper.FromSmlToSecsItem(MessageString.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' '));
                    st.Secondary = new SecsMessage();
                    st.Secondary.Stream = Stream;
                    st.Secondary.Item = new SecsItem();
                    // The expected reply is the next function in the same stream, so S1F1 expects
                    // S1F2.
                    st.Secondary.Function = Function + 1;
                    st.Name = Name;
                    if(handlerCollection.ShowInternalMessage)
                        st.Description = string.Format("Internal Xml:\n{0}\n", inputNode.GetOwnerDocument().GetDocumentXml());

                    // The lines are joined with spaces. An empty result, as from a single empty
                    // line, falls back to ".", which selects inputNode itself and so sends exactly
                    // one message.
                    rexp = string.Join(" ", RepetitionsXPath);
                    if (string.IsNullOrEmpty(rexp))
                    {
                        rexp = ".";
                    }
                    rexp = ExpressionAnalyzer.ProcessExpression(rexp, inputNode, handlerCollection.GlobalParameters, handlerCollection.EquipmentVariables);

                    // The processed expression is also used as a composite format string with
                    // inputNode as argument {0}, formatted through XPathFormatProvider, and nodes
                    // are selected relative to inputNode.
                    xnl = inputNode.SelectNodes(string.Format(new XPathFormatProvider(), rexp, inputNode));

                    foreach(XmlNode n in xnl)
                    {
                        // The connection is checked again before each message, so a drop midway
                        // throws and the remaining nodes are not sent.
                        if (!HandlerCollection.Drivers[drName].IsConnected)
                        {
                            throw new Exception("Not Connected.");
                        }

                        // Each node works on st.Duplicate() rather than on st itself, and that
                        // item is filled from n with the global parameters and equipment
                        // variables.
                        SecsTransaction curr = st.Duplicate();

                        SecsFormatHelper.ParameterXmlToSecsItem(curr.Driver, curr.Primary.Item, n, handlerCollection.GlobalParameters, handlerCollection.EquipmentVariables);

                        if (NeedReply)
                        {
                            bool successful;
                            SyncSecsMessage sm = new SyncSecsMessage(HandlerCollection.Drivers[drName]);
                            // Waits up to 30 seconds (30 * 1000 ms) for the reply; a failed
                            // exchange throws and ends the loop.
                            SecsTransaction resp = sm.Execute(curr, 30 * 1000, out successful);

                            if (!successful)
                                throw new Exception("Error Sending Message.");

                            //process parameters
                            if (ReplyParameters != null && ReplyParameters.Count > 0)
                            {
                                // The reply is turned into XML, and an EquipmentVariables element
                                // is added under its first child so ReplyParameters can read both.
                                // All of this is skipped when there are no reply parameters.
                                XmlDocument respXml = SecsFormatHelper.MessageToXml(resp);

                                respXml.ChildNodes[0].AppendChild(new DynamicParametersRootXmlElement(EquipmentVariables, "EquipmentVariables", respXml));
                                ReplyParameters.ProcessParameters(respXml, handlerCollection.GlobalParameters);
                            }
                        } else
                        {
                            curr.Send();
                        }

                        // DelayAfter applies after every message, including the last, and is
                        // skipped once the driver has disconnected.
                        if (HandlerCollection.Drivers[drName].IsConnected && DelayAfter > 0)
                        {
                            Thread.Sleep(DelayAfter * 1000);
                        }
                    }
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public override string GetEmptyXml()
        {
            // Children written into a newly created Item node by XmlConfigObjectCollection;
            // properties read from these empty elements return their defaults.
            return "<Name/><Stream/><Function/><NeedReply/><DelayBefore/><DelayAfter/><MessageContent/><RepetitionsXPath/>";
        }

    }

    /// <summary>
    /// Carries the handler collection, the handler name and the separately parsed input document to
    /// the thread-pool callback InvokeHandler.
    /// </summary>
    class InvokeHandlerContext
    {
        public AutoMessageHandlerCollection HandlerCollection
        {
            get;set;
        }

        public string HandlerName
        {
            get;
            set;
        }

        public XmlDocument InMessage
        {
            get;
            set;
        }
    }
}
