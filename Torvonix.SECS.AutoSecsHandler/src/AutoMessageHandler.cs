/*
 * Holds one automatic SECS message rule whose settings live in an XML configuration node. It tests
 * incoming primary messages against its selection XPaths and parameter conditions, and matching
 * messages get their parameters processed and the enabled entries of its send list sent on a pool
 * thread. The send list, XPath list, conditions and parameters are each built on first read from
 * the matching child element and then cached. Parent must be set before SendMessageList,
 * Parameters or the manual paths are used, because they read Parent.EquipmentVariables or
 * Parent.Drivers. The reply text is mirrored between the ReplyMessageContent element and a line
 * collection that change events keep in step.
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
    public class AutoMessageHandler : XmlConfigObject
    {
        /// <summary>
        /// Receives exceptions from background sending together with the allowMsgBox flag; with no
        /// subscriber, a message box is shown when allowed.
        /// </summary>
        public event OnExceptionDelegate OnException;

        /// <summary>
        /// Looked up by name on every access, so it follows whatever ConfigNode currently is.
        /// </summary>
        private XmlNode ReplyMessageContentNode
        {
            get
            {
                return Utilities.Utilities.GetXmlNodeByName(ConfigNode, "ReplyMessageContent");
            }
        }

        /// <summary>
        /// Set by the owning collection when the rule is inserted or replaced, or by the
        /// three-argument constructor.
        /// </summary>
        [Browsable(false)]
        public AutoMessageHandlerCollection Parent { get; internal set; }

        private StringListOnXml _SelectionXPathList = null;
        private StringListOnXml _ParameterConditions = null;
        private AutoMessageHandlerParameterCollection _Parameters = null;
        private SecsMessagePropertiesCollection _SendMessageList = null;
        private StringCollectionWithEvents _ReplyMessageContentStrCollection = null;

        [Browsable(false)]
        public SecsMessagePropertiesCollection SendMessageList
        {
            get
            {
                if (_SendMessageList == null)
                {
                    // Built once, on the SendMessageList element, and filled from that element's
                    // existing children; later reads return this cached instance.
                    _SendMessageList = new SecsMessagePropertiesCollection(Parent.EquipmentVariables, Utilities.Utilities.GetXmlNodeByName(ConfigNode, "SendMessageList"), Parent);
                    foreach (XmlNode node in ConfigNode["SendMessageList"].ChildNodes)
                    {
                        _SendMessageList.Add(new SecsMessageProperties(node));
                    }
                }
                
                return _SendMessageList;
            }
        }

        public bool IsEnabled
        {
            // A missing IsEnabled element reads as true; the setter stores the bool's ToString
            // text.
            get { return GetPropertyValue<bool>("IsEnabled", true); }
            set { SetPropertyValue("IsEnabled", value.ToString()); }
        }

        public StringListOnXml SelectionXPathList
        {
            get
            {
                if (_SelectionXPathList == null)
                {
                    // The list is backed directly by the SelectionXPathList element, so its edits
                    // are written into the configuration.
                    _SelectionXPathList = new StringListOnXml(Utilities.Utilities.GetXmlNodeByName(ConfigNode, "SelectionXPathList"));
                }
                return _SelectionXPathList;
            }
        }

        public StringListOnXml ParameterConditions
        {
            get
            {
                if (_ParameterConditions == null)
                {
                    _ParameterConditions = new StringListOnXml(Utilities.Utilities.GetXmlNodeByName(ConfigNode, "ParameterConditions"));
                }
                return _ParameterConditions;
            }
        }

        public AutoMessageHandlerParameterCollection Parameters
        {
            get
            {
                if (_Parameters == null)
                {
                    // Built and cached the same way as SendMessageList, from the children of the
                    // Parameters element.
                    _Parameters = new AutoMessageHandlerParameterCollection(Parent.EquipmentVariables, Utilities.Utilities.GetXmlNodeByName(ConfigNode, "Parameters"));
                    foreach (XmlNode node in ConfigNode["Parameters"].ChildNodes)
                    {
                        _Parameters.Add(new AutoMessageHandlerParameter(node));
                    }
                }
                return _Parameters;
            }
        }

        [Browsable(false)]
        public String ReplyMessageString
        {
            // Returns the raw reply text, with lines separated by '\n'.
            get { return ReplyMessageContentNode.InnerText; }
            set 
            { 
                ReplyMessageContentNode.InnerText = value;
                // The ReplyMessageContent lines are refilled in place from the new text, so that
                // the next edit of them starts from it; refilling writes the same text back.
                string[] lines = ReplyMessageContentNode.InnerText.Split('\n');
                _ReplyMessageContentStrCollection.Clear();
                _ReplyMessageContentStrCollection.AddRange(lines);
                // Both names are raised because the text property and the line collection show the
                // same content.
                RaisePropertyChanged("ReplyMessageString");
                RaisePropertyChanged("ReplyMessageContent");
            }
        }

        [Editor(typeof(SmlTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [DisplayName("Reply Message Content")]
        [TypeConverter(typeof(GenericCollectionStringConverter))]
        public StringCollectionWithEvents ReplyMessageContent
        {
            get 
            { 
                // Stays null until ConfigNodeChanged has run with a non-null ConfigNode.
                return _ReplyMessageContentStrCollection; 
            }
        }

        public AutoMessageHandler()
        { }

        public AutoMessageHandler(XmlNode node) : base(node)
        { }

        public AutoMessageHandler(XmlNode node, AutoMessageHandlerCollection parent) : base(node) 
        {
            Parent = parent;
        }

        private void ExceptionHandler(Exception ex)
        {
            ExceptionHandler(ex, true);
        }

        /// <summary>
        /// Everything is inside a catch-all, so a throwing subscriber or message box can't escape
        /// from the pool thread that reports the error.
        /// </summary>
        private void ExceptionHandler(Exception ex, bool allowMsgBox)
        {
            try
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
            catch
            {
            }
        }

        /// <summary>
        /// Runs on every edit of the line collection and rewrites the element's text from all
        /// lines.
        /// </summary>
        private void ReplyMessageContentCollection_Changed(object sender)
        {
            if (_ReplyMessageContentStrCollection.Count > 0)
            {
                // Joins lines with '\n', so ["S1F2", "<L>"] becomes "S1F2\n<L>". The empty case is
                // handled separately because Aggregate without a seed throws on an empty sequence.
                ReplyMessageContentNode.InnerText = _ReplyMessageContentStrCollection.Aggregate((res, curr) => res + "\n" + curr);
            }
            else
            {
                ReplyMessageContentNode.InnerText = "";
            }
        }

        private void SendMessages(XmlNode inputNode, AutoMessageHandlerCollection handlerCollection, bool allowMsgBox = true)
        {
            // Sending runs on a pool thread, so the caller, such as the primary-message handler
            // that still has to reply, returns at once. Messages go out in list order, and each
            // SendAndWait finishes before the next one starts. An exception stops the remaining
            // messages and is reported with allowMsgBox.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    var messages = SendMessageList.Where(m => m.IsEnabled);
                    foreach (var message in messages)
                    {
                        message.SendAndWait(inputNode, handlerCollection);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler(ex, allowMsgBox);
                }
            });
        }

        /// <summary>
        /// When a new node is assigned, the old collection is unhooked so its edits no longer write
        /// into the new node. The collection is then rebuilt from the new node's text. A null
        /// ConfigNode keeps the previous collection.
        /// </summary>
        protected override void ConfigNodeChanged(XmlNode oldNode)
        {
            if (ConfigNode != null)
            {
                if (_ReplyMessageContentStrCollection != null)
                {
                    _ReplyMessageContentStrCollection.OnChanged -= ReplyMessageContentCollection_Changed;
                }

                // Empty text produces a collection with one empty line, because Split returns a
                // single element.
                _ReplyMessageContentStrCollection = new StringCollectionWithEvents(ReplyMessageContentNode.InnerText.Split('\n').ToList());
                _ReplyMessageContentStrCollection.OnChanged += ReplyMessageContentCollection_Changed;

                RaisePropertyChanged("ReplyMessageString");
                RaisePropertyChanged("ReplyMessageContent");
            }
        }

        public override string ToString()
        {
            try
            {
                // If Name throws, for example when there is no configuration node, a fixed
                // placeholder is returned instead.
                return Name;
            }
            catch
            {
                return "<No Name>";
            }
        }

        public override string GetEmptyXml()
        {
            // Skeleton of the child elements that the lazily built properties read.
            return "<Name></Name><SendMessageList></SendMessageList><SelectionXPathList></SelectionXPathList><ParameterConditions></ParameterConditions><Parameters></Parameters>";
        }

        public bool CheckMessageMatch(XmlNode msg, EquipmentParameterCollection globalParameters)
        {
            if (!IsEnabled)
            {
                return false;
            }

            // A rule with no XPaths and no conditions never matches. Otherwise it starts as
            // matched, and the first failing test clears it and ends the loop.
            bool matched = SelectionXPathList.Count > 0 || ParameterConditions.Count > 0;

            try
            {
                //Search for Trigger
                foreach (string s in SelectionXPathList)
                {
                    // Each entry is first passed through String.Format with an XPathFormatProvider
                    // and the message node as its argument. An entry starting with "!" fails when
                    // its XPath finds any node; any other entry fails when its XPath finds none.
                    if (s.StartsWith("!"))
                    {
                        //Negation
                        if (msg.SelectNodes(String.Format(new XPathFormatProvider(), s.Substring(1), msg)).Count > 0)
                        {
                            matched = false;
                            break;
                        }
                    }
                    else
                    {
                        if (msg.SelectNodes(String.Format(new XPathFormatProvider(), s, msg)).Count == 0)
                        {
                            matched = false;
                            break;
                        }
                    }
                }

                // Conditions are evaluated against the global parameters node, not the message,
                // and only after every selection XPath has passed.
                if (matched)
                {
                    //Search for conditions
                    foreach (string s in ParameterConditions)
                    {
                        if (s.StartsWith("!"))
                        {
                            //Negation
                            if (globalParameters.Node.SelectNodes(String.Format(new XPathFormatProvider(), s.Substring(1), globalParameters.Node)).Count > 0)
                            {
                                matched = false;
                                break;
                            }
                        }
                        else
                        {
                            if ((globalParameters.Node.SelectNodes(String.Format(new XPathFormatProvider(), s, globalParameters.Node)).Count == 0))
                            {
                                matched = false;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, such as a malformed XPath or format string, counts as no match.
                matched = false;
            }

            return matched;
        }

        /// <summary>
        /// Parameters are processed before equipment parameters are added to inMsg, and inMsg is
        /// then the input node for sending. The method returns before any message is sent.
        /// </summary>
        public void ProcessStartMessage(XmlDocument inMsg, EquipmentParameterCollection globalParameters)
        {
            //Send Start Command
            Parameters.ProcessParameters(inMsg, globalParameters);
            Utilities.Utilities.AddEquipmentParameters(inMsg, globalParameters);
            SendMessages(inMsg, Parent, true);
        }

        public void ManualTrigger(Dictionary<String, String> paramValues, EquipmentParameterCollection globalParameters, bool allowMsgBox = true)
        {
            // Makes sure the root of the global parameters document has an EquipmentVariables
            // element.
            if (Utilities.Utilities.GetOwnerDocument(globalParameters.Node).ChildNodes[0]["EquipmentVariables"] == null)
                Utilities.Utilities.GetOwnerDocument(globalParameters.Node).ChildNodes[0].AppendChild(new DynamicParametersRootXmlElement(Parent.EquipmentVariables, "EquipmentVariables", Utilities.Utilities.GetOwnerDocument(globalParameters.Node)));

            try
            {
                // Builds an empty S0F0 transaction with no reply needed on the first registered
                // driver; ElementAt(0) throws when no driver exists. It only serves to get the
                // message XML layout.
                SecsTransaction trans = new SecsTransaction(Parent.Drivers[Parent.Drivers.Names.ElementAt(0)]);
                trans.Primary = new SecsMessage();
                trans.Primary.Stream = 0;
                trans.Primary.Function = 0;
                trans.NeedReply = false;
                trans.Primary.Item = new SecsItem();
                trans.Secondary = new SecsMessage();
                trans.Secondary.Stream = 0;
                trans.Secondary.Item = new SecsItem();
                trans.Secondary.Function = 0;
                trans.Name = "";
              
                XmlDocument inMessage = SecsFormatHelper.MessageToXml(trans);
                inMessage.ChildNodes[0].AppendChild(new DynamicParametersRootXmlElement(Parent.EquipmentVariables, "EquipmentVariables", inMessage));
                // Adds an empty MANUALTRIGGER element under the root, which selection XPaths can
                // test for.
                inMessage.ChildNodes[0].AppendChild(inMessage.CreateElement("MANUALTRIGGER"));

                //Add input parameters and values
                Parameters.ProcessParameters(paramValues, globalParameters);

                Utilities.Utilities.AddEquipmentParameters(inMessage, globalParameters);

                // The match is tested on the built primary message, but sending uses the global
                // parameters node as its input node.
                if (CheckMessageMatch(inMessage["Message"]["Primary"], globalParameters))
                {
                    SendMessages(globalParameters.Node, Parent, allowMsgBox);
                }
            }
            finally
            { 
            }
        }

        /// <summary>
        /// Parameters already present in initParamValues are not asked for. The others are shown in
        /// a dialog, and cancelling returns null with nothing sent. For example, with parameters A
        /// and B and initParamValues {A:1}, only B is asked for and {A:1, B:entered value} is
        /// returned. A null dictionary is replaced by an empty one.
        /// </summary>
        public Dictionary<String, String> ManualSend(Dictionary<String, String> initParamValues, EquipmentParameterCollection globalParams, bool allowMsgBox = true)
        {
            try
            {
                if (initParamValues == null)
                {
                    initParamValues = new Dictionary<string, string>();
                }

                Dictionary<String, Torvonix.SECS.AutoSecsHandler.PropertyGrid.ExecutionParameter> parameters = new Dictionary<String, Torvonix.SECS.AutoSecsHandler.PropertyGrid.ExecutionParameter>();

                foreach (AutoMessageHandlerParameter param in Parameters)
                {
                    if (!initParamValues.ContainsKey(param.Name))
                    {
                        parameters.Add(param.Name, new Torvonix.SECS.AutoSecsHandler.PropertyGrid.ExecutionParameter(param.StaticValue, param.Type, param.Values));
                    }
                }

                if (parameters.Count > 0)
                {
                    // A form shown modally is not disposed when it closes, so it is disposed here.
                    using (ParametersInputBox ib = new ParametersInputBox())
                    {
                        ib.Parameters = parameters;

                        if (ib.ShowDialog() != DialogResult.OK)
                        {
                            return null;
                        }
                    }

                    foreach (String key in parameters.Keys)
                    {
                        // Data is read after the dialog closes, and each value overwrites any
                        // entry with the same key.
                        initParamValues[key] = parameters[key].Data;
                    }
                }

                ManualTrigger(initParamValues, globalParams, allowMsgBox);
                return initParamValues;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// With no initial values, the dialog asks for every parameter, as long as the rule has
        /// any.
        /// </summary>
        public Dictionary<String, String> ManualSend(EquipmentParameterCollection globalParams, bool allowMsgBox = true)
        {
            return ManualSend(null, globalParams, allowMsgBox);
        }
    }
}
