/*
 * Wraps the simulator's configuration XmlDocument and builds the live objects it describes:
 * communication parameters with their SECS drivers and libraries, the automatic message handler
 * collection, custom parameters, the window size and the equipment layout XAML. The constructor
 * gives the base class the document's root element, first appending a SimulatorConfig element to a
 * document without one. It then sets ConfigDoc, which splits the EquipmentXAML text into an
 * editable line collection, and runs LoadHandlerCollection, which reads the parameters, attaches a
 * library to each driver and registers the drivers before the handlers are read. Property setters
 * write straight into the XML nodes. Dispose closes and disposes the drivers, then the handler
 * collection and the custom parameters.
 */
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.Driver;
using Torvonix.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    internal class Configuration : XmlConfigObject, IDisposable
    {
        #region Properties
        [Browsable(false)]
        public XmlDocument ConfigDoc
        {
            get { return _ConfigDoc; }
            private set
            {
                // ConfigNodeChanged reads the new document through ConfigDoc, so the field is
                // stored before the call.
                XmlDocument old = _ConfigDoc;
                _ConfigDoc = value;
                ConfigNodeChanged(old);
            }
        }

        [DisplayName("Communication Parameters")]
        public CommunicationParametersCollection CommunicationParams
        {
            get;
            private set;
        }

        [DisplayName("Message Handlers")]
        public AutoMessageHandlerCollection HandlerCollection
        {
            get;
            private set;
        }

        [DisplayName("Custom Parameters")]
        public EquipmentParameterCollection CustomParameters
        {
            get;
            private set;
        }

        [DisplayName("Library File Name")]
        [Editor(typeof(PropertyGrid.LibraryFileTypeEditor), typeof(UITypeEditor))]
        public string LibraryFileName
        {
            get
            {
                if (ConfigDoc == null) return null;
                // Reading has a side effect. An empty LibraryFileName node is filled with
                // Configs\DefaultLibrary.xsc under the application's startup folder, so the
                // default is written into the configuration.
                string path = Utilities.Utilities.GetXmlNodeByName(ConfigDoc.ChildNodes[0], "LibraryFileName").InnerText;
                if (string.IsNullOrEmpty(path))
                {
                    path = Application.StartupPath + @"\Configs\DefaultLibrary.xsc";
                    Utilities.Utilities.GetXmlNodeByName(ConfigDoc.ChildNodes[0], "LibraryFileName").InnerText = path;
                }
                return path;
            }
            set
            {
                // Without a document the value is dropped, but the change is still announced.
                if (ConfigDoc != null)
                {
                    Utilities.Utilities.GetXmlNodeByName(ConfigDoc.ChildNodes[0], "LibraryFileName").InnerText = value;
                }
                RaisePropertyChanged("LibraryFileName");
            }
        }

        /// <summary>
        /// Both this and EquipmentXAMLNode search under the document's first child, its root
        /// element.
        /// </summary>
        XmlNode WindowSizeNode
        {
            get
            {
                return ConfigDoc.FirstChild.GetXmlNodeByName("WindowSize");
            }
        }

        [Browsable(false)]
        public WindowSize WindowSize
        {
            get
            {
                if (ConfigDoc == null) return null;

                // Cached after the first read. Later edits to the XML are not seen here; the setter
                // writes the XML and the cache together.
                if (_windowSize != null) return _windowSize;

                XmlNode windowSizenode = WindowSizeNode;

                string pWidth = Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Width").InnerText;
                string pHeight = Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Height").InnerText;
                string pTop = Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Top").InnerText;
                string pLeft = Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Left").InnerText;
                
                _windowSize = new WindowSize(pWidth, pHeight, pTop, pLeft);
                return _windowSize;
            }
            set
            {
                XmlNode windowSizenode = WindowSizeNode;

                Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Width").InnerText = value.Width.ToString();
                Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Height").InnerText = value.Height.ToString();
                Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Top").InnerText = value.Top.ToString();
                Utilities.Utilities.GetXmlNodeByName(windowSizenode, "Left").InnerText = value.Left.ToString();
                // The cache and the XML are updated together, so the next read returns this object
                // without parsing the XML again.
                _windowSize = value;

                RaisePropertyChanged("WindowSize");
            }
        }

        XmlNode EquipmentXAMLNode
        {
            get
            {
                return ConfigDoc.FirstChild.GetXmlNodeByName("EquipmentXAML");
            }
        }

        [Browsable(false)]
        public string EquipmentXAMLString
        {
            get
            {
                return EquipmentXAMLNode.InnerText;
            }
            set
            {
                EquipmentXAMLNode.InnerText = value;
                RaisePropertyChanged("EquipmentXAMLString");
                
            }
        }

        [DisplayName("Equipment Layout")]
        [Editor(typeof(Torvonix.SECS.AutoSecsHandler.PropertyGrid.XmlTypeEditor), typeof(UITypeEditor))]
        [Description("The XAML for the content of the Equipment tab.")]
        public StringCollectionWithEvents EquipmentXAML
        {
            get { return _EquipmentXAMLStrCollection; }
        }

        /// <summary>
        /// Rejoins the edited lines with '\n', the separator ConfigNodeChanged splits on; the lines
        /// &lt;Grid&gt; and &lt;/Grid&gt; become &lt;Grid&gt;, a newline, &lt;/Grid&gt;. An empty
        /// collection is handled separately, because Aggregate without a seed throws on no
        /// elements.
        /// </summary>
        void EquipmentXAMLCollection_Changed(object sender)
        {
            if (_EquipmentXAMLStrCollection.Count > 0)
            {
                EquipmentXAMLString = _EquipmentXAMLStrCollection.Aggregate((res, curr) => res + "\n" + curr);
            }
            else
            {
                EquipmentXAMLString = "";
            }
            RaisePropertyChanged("EquipmentXAMLString");
        }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Line-by-line view of the EquipmentXAML node, replaced whenever ConfigDoc changes.
        /// </summary>
        StringCollectionWithEvents _EquipmentXAMLStrCollection = null;
        XmlDocument _ConfigDoc = null;
        WindowSize _windowSize = null;

        /// <summary>
        /// A document with no first child gets a new SimulatorConfig element appended, which
        /// becomes the base class's node. A null document passes null.
        /// </summary>
        public Configuration(XmlDocument doc)
            : base(doc != null ? (doc.FirstChild != null ? doc.FirstChild : doc.AppendChild(doc.CreateElement("SimulatorConfig"))) : null)
        {
            // ConfigDoc must be set before LoadHandlerCollection, because its helpers read nodes
            // under ConfigDoc.ChildNodes[0].
            ConfigDoc = doc;
            LoadHandlerCollection();
        }

        #endregion Constructors

        /// <summary>
        /// Reads the CommunicationParams node. If that yields no entries, every other child of the
        /// node is moved into Drivers/Item, the read is repeated, and the first entry is named
        /// Default.
        /// </summary>
        void InitCommParams()
        {
            XmlNode prms = Utilities.Utilities.GetXmlNodeByName(ConfigDoc.ChildNodes[0], "CommunicationParams");
            CommunicationParams = new CommunicationParametersCollection(prms);
            CommunicationParams.ReadFromXml();

            if (CommunicationParams.Count == 0)
            {
                XmlNode drivers = Utilities.Utilities.GetXmlNodeByName(prms, "Drivers");

                if (prms != null)
                {
                    // ToList takes a snapshot because PrependChild moves each node out of prms,
                    // which would change ChildNodes during the loop. Prepending one node at a time
                    // also leaves the moved nodes in reverse order.
                    foreach (XmlNode node in prms.ChildNodes.Cast<XmlNode>().ToList())
                    {
                        if (node == drivers) continue;

                        Utilities.Utilities.GetXmlNodeByName(drivers, "Item").PrependChild(node);
                    }
                    CommunicationParams.ReadFromXml();
                    if (CommunicationParams.Count > 0) CommunicationParams[0].Name = "Default";
                }
            }
        }

        void InitDriver()
        {
            InitCommParams();
            // Each driver gets its own SecsLibrary. When the library file does not exist, the
            // library is attached unparsed instead of failing.
            foreach (SecsDriver driver in CommunicationParams.Select(c => c.Driver))
            {
                SecsLibrary lib = new SecsLibrary(driver);

                if (System.IO.File.Exists(LibraryFileName))
                {
                    lib.ParseXSCFile(LibraryFileName);
                }

                driver.Library = lib;
            }
        }

        void LoadHandlerCollection()
        {
            InitDriver();
            // The drivers are registered under each communication parameter's Name, and Running is
            // set to true, before the handlers are read from XML.
            HandlerCollection = new AutoMessageHandlerCollection(Utilities.Utilities.GetXmlNodeByName(ConfigDoc.ChildNodes[0], "HandlerList"));
            foreach (CommunicationParameters param in CommunicationParams)
            {
                HandlerCollection.Drivers.Add(param.Name, param.Driver);
            }

            HandlerCollection.Running = true;

            HandlerCollection.ReadFromXml();            

            CustomParameters = new EquipmentParameterCollection(Utilities.Utilities.GetXmlNodeByName(ConfigDoc.ChildNodes[0], "CustomParameters"));
            CustomParameters.ReadFromXml();
        }

        /// <summary>
        /// Only the new document is used. The previous collection is unsubscribed first, so its
        /// later edits no longer write into the XML. Any call made before the constructor body sets
        /// ConfigDoc finds it null and does nothing.
        /// </summary>
        protected override void ConfigNodeChanged(XmlNode oldNode)
        {
            if (ConfigDoc != null)
            {
                if (_EquipmentXAMLStrCollection != null)
                {
                    _EquipmentXAMLStrCollection.OnChanged -= EquipmentXAMLCollection_Changed;
                }

                // Splitting on '\n' keeps any '\r' at the end of each line, so the join in
                // EquipmentXAMLCollection_Changed restores the text exactly; "a\r\nb" becomes
                // "a\r" and "b", then "a\r\nb" again.
                _EquipmentXAMLStrCollection = new StringCollectionWithEvents(EquipmentXAMLNode.InnerText.Split('\n').ToList());
                _EquipmentXAMLStrCollection.OnChanged += EquipmentXAMLCollection_Changed;
            }
        }

        public override string GetEmptyXml()
        {
            return "";
        }

        #region IDisposable members

        /// <summary>
        /// Each stage has its own try, so a failure in one still lets the later ones run. Within
        /// the first stage each port close is also guarded, so a failing close does not skip that
        /// driver's Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (CommunicationParams != null)
                {
                    foreach (CommunicationParameters param in CommunicationParams)
                    {
                        if (param.Driver != null && param.Driver.PortState != SecsPortState.PortClose)
                        {
                            try
                            {
                                param.Driver.ClosePort();
                            }
                            catch
                            {
                            }
                        }
                        if (param.Driver != null)
                        {
                            param.Driver.Dispose();
                        }

                        // Stops HandlerCollection from keeping a driver that has just been
                        // disposed.
                        HandlerCollection.Drivers.Remove(param.Name);
                    }
                    CommunicationParams = null;
                }
            }
            catch
            { }

            try
            {
                if (HandlerCollection != null)
                {
                    HandlerCollection.Dispose();
                    HandlerCollection = null;
                }
            }
            catch
            { }

            try
            {
                if (CustomParameters != null)
                {
                    CustomParameters.Clear();
                    CustomParameters = null;
                }
            }
            catch
            { }
        }

        #endregion

        /// <summary>
        /// Sets Running to true on the handler collection; the constructor has already done this
        /// once.
        /// </summary>
        public void Start()
        {
            HandlerCollection.Running = true;
        }
    }
}
