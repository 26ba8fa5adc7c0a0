/*
 * Wraps one SecsDriver as an editable configuration object backed by XML. Each Settings property
 * reads straight from the driver. Its setter first records the value through the base class's
 * SetPropertyValue and then pushes it into the driver. Create builds a fresh driver with fixed
 * defaults; when a config node is present, it uses reflection to run every browsable setter
 * declared here with the value GetPropertyValue returns for that name. Construction and
 * ConfigNodeChanged both go through Create, so a node change replaces the driver outright. Dispose
 * releases the driver, after which the accessors have no driver to read or write.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using Torvonix.SECS.Driver;
using Torvonix.Utilities;
using System.ComponentModel;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// ExpandableObjectConverter lets a PropertyGrid show this object as an expandable entry
    /// listing its properties; ToString supplies the collapsed text.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CommunicationParameters : XmlConfigObject, IDisposable
    {
        /// <summary>
        /// Assigned only in Create and replaced on each config node change; Dispose sets it to
        /// null, and every property accessor below dereferences it.
        /// </summary>
        private SecsDriver _Driver = null;
        /// <summary>
        /// Guards Dispose(bool) so the driver is released at most once.
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// Name of the communication path
        /// </summary>
        [Browsable(true)]
        [Category("Identification")]
        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        /// <summary>
        /// DriverBase instance
        /// </summary>
        [Browsable(false)]
        public SecsDriver Driver
        {
            // Browsable(false) on this property is what makes Create skip it during the XML load;
            // the returned instance changes after ConfigNodeChanged, so a reference taken earlier
            // goes stale.
            get
            {
                return _Driver;
            }
        }

        /// <summary>
        /// The same pattern holds for every Settings property: the name string given to
        /// SetPropertyValue equals the property name, because Create looks values up by prop.Name,
        /// and SecsDriver must have a property of that same name, because Create calls
        /// GetProperty(prop.Name) and uses the result directly.
        /// </summary>
        [Category("Settings")]
        public int NetworkPortLocal
        {
            get
            {
                return _Driver.NetworkPortLocal;
            }
            set
            {
                // The value is recorded on the configuration side before the driver is assigned,
                // so if the driver setter throws, the recorded value is already changed.
                SetPropertyValue("NetworkPortLocal", value);
                _Driver.NetworkPortLocal = value;
            }
        }

        [Category("Settings")]
        public int NetworkPortRemote
        {
            get
            {
                return _Driver.NetworkPortRemote;
            }
            set
            {
                SetPropertyValue("NetworkPortRemote", value);
                _Driver.NetworkPortRemote = value;
            }
        }

        [Category("Settings")]
        public string NetworkAddressLocal
        {
            get
            {
                return _Driver.NetworkAddressLocal;
            }
            set
            {
                SetPropertyValue("NetworkAddressLocal", value);
                _Driver.NetworkAddressLocal = value;
            }
        }

        [Category("Settings")]
        public string NetworkAddressRemote
        {
            get
            {
                return _Driver.NetworkAddressRemote;
            }
            set
            {
                SetPropertyValue("NetworkAddressRemote", value);
                _Driver.NetworkAddressRemote = value;
            }
        }

        [Category("Settings")]
        public bool IsSecsHost
        {
            get
            {
                return _Driver.IsSecsHost;
            }
            set
            {
                SetPropertyValue("IsSecsHost", value);
                _Driver.IsSecsHost = value;
            }
        }

        [Category("Settings")]
        public bool AllowInterleave
        {
            get
            {
                return _Driver.AllowInterleave;
            }
            set
            {
                SetPropertyValue("AllowInterleave", value);
                _Driver.AllowInterleave = value;
            }
        }

        [Category("Settings")]
        public bool AllowMultipleOpen
        {
            get
            {
                return _Driver.AllowMultipleOpen;
            }
            set
            {
                SetPropertyValue("AllowMultipleOpen", value);
                _Driver.AllowMultipleOpen = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to the driver permit more than one message with the same transaction id (for 300mm monitor tool change)
        /// </summary>
        [Description("AllowDuplicatedBlocks")]
        [DisplayName("AllowDuplicatedBlocks")]
        [Category("Settings")]
        public bool AllowtDuplicatedBlocks
        {
            get
            {
                return _Driver.AllowtDuplicatedBlocks;
            }
            set
            {
                // The grid shows DisplayName AllowDuplicatedBlocks, but the stored name and the
                // driver lookup in Create both use the property's own name AllowtDuplicatedBlocks.
                SetPropertyValue("AllowtDuplicatedBlocks", value);
                _Driver.AllowtDuplicatedBlocks = value;
            }
        }

        [Category("Settings")]
        public SecsDriver.HSMSConnectionMode ConnectionMode
        {
            get
            {
                return _Driver.ConnectionMode;
            }
            set
            {
                SetPropertyValue("ConnectionMode", value);
                _Driver.ConnectionMode = value;
            }
        }

        [Category("Settings")]
        public int DeviceID
        {
            get
            {
                return _Driver.DeviceID;
            }
            set
            {
                SetPropertyValue("DeviceID", value);
                _Driver.DeviceID = value;
            }
        }

        [Category("Settings")]
        public int LinkTestInterval
        {
            get
            {
                return _Driver.LinkTestInterval;
            }
            set
            {
                SetPropertyValue("LinkTestInterval", value);
                _Driver.LinkTestInterval = value;
            }
        }

        [Category("Settings")]
        public SecsDriver.SecsProtocolType Protocol
        {
            get
            {
                return _Driver.Protocol;
            }
            set
            {
                SetPropertyValue("Protocol", value);
                _Driver.Protocol = value;
            }
        }

        [Category("Settings")]
        public int RetryLimit
        {
            get
            {
                return _Driver.RetryLimit;
            }
            set
            {
                SetPropertyValue("RetryLimit", value);
                _Driver.RetryLimit = value;
            }
        }

        [Category("Settings")]
        public int T1
        {
            get
            {
                return _Driver.T1;
            }
            set
            {
                SetPropertyValue("T1", value);
                _Driver.T1 = value;
            }
        }

        [Category("Settings")]
        public int T2
        {
            get
            {
                return _Driver.T2;
            }
            set
            {
                SetPropertyValue("T2", value);
                _Driver.T2 = value;
            }
        }

        [Category("Settings")]
        public int T3
        {
            get
            {
                return _Driver.T3;
            }
            set
            {
                SetPropertyValue("T3", value);
                _Driver.T3 = value;
            }
        }

        [Category("Settings")]
        public int T4
        {
            get
            {
                return _Driver.T4;
            }
            set
            {
                SetPropertyValue("T4", value);
                _Driver.T4 = value;
            }
        }

        [Category("Settings")]
        public int T5
        {
            get
            {
                return _Driver.T5;
            }
            set
            {
                SetPropertyValue("T5", value);
                _Driver.T5 = value;
            }
        }

        /// <summary>
        /// T6 is Int64 rather than int, so Create passes typeof(long) to GetPropertyValue for it,
        /// and the value it returns must be assignable to long.
        /// </summary>
        [Category("Settings")]
        public Int64 T6
        {
            get
            {
                return _Driver.T6;
            }
            set
            {
                SetPropertyValue("T6", value);
                _Driver.T6 = value;
            }
        }

        [Category("Settings")]
        public int T7
        {
            get
            {
                return _Driver.T7;
            }
            set
            {
                SetPropertyValue("T7", value);
                _Driver.T7 = value;
            }
        }

        [Category("Settings")]
        public int T8
        {
            get
            {
                return _Driver.T8;
            }
            set
            {
                SetPropertyValue("T8", value);
                _Driver.T8 = value;
            }
        }


        /// <summary>
        /// Without a node the load step in Create runs only if ConfigNode is already non-null;
        /// otherwise the driver keeps the hard-coded defaults.
        /// </summary>
        public CommunicationParameters()
        {
            Create();
        }

        /// <summary>
        /// The base constructor runs before Create, so whatever ConfigNode it sets up from node is
        /// visible when Create checks it.
        /// </summary>
        public CommunicationParameters(XmlNode node)
            : base(node)
        {
            Create();
        }
        protected override void ConfigNodeChanged(XmlNode oldNode)
        {
            // The previous _Driver is disposed before Create replaces it.
            if (_Driver != null) _Driver.Dispose();
            // The new driver is built and loaded from the new node before the base is notified, so
            // the base notification runs with the reloaded driver already in place.
            Create();
            base.ConfigNodeChanged(oldNode);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    //Dispose managed resources.
                    try
                    {
                        // Any exception from the driver's Dispose is caught and dropped, so this
                        // method never throws; if it does throw, _Driver stays set but isDisposed
                        // still becomes true and no second attempt is made.
                        if (_Driver != null)
                        {
                            _Driver.Dispose();
                            _Driver = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            isDisposed = true;
        }

        public override string ToString()
        {
            return this.Name;
        }

        public override string GetEmptyXml()
        {
            return "";
        }

        #region Create DLLs

        private void Create()
        {
            // Each call allocates a new driver and overwrites _Driver without touching the
            // previous one.
            _Driver = new SecsDriver();

            // Defaults are written before any XML load; each one is later read back through the
            // matching driver property and handed to GetPropertyValue alongside the property name.
            _Driver.NetworkPortLocal = 5000;
            _Driver.NetworkPortRemote = 2000;
            _Driver.NetworkAddressLocal = "127.0.0.1";
            _Driver.NetworkAddressRemote = "127.0.0.1";
            _Driver.IsSecsHost = false;
            _Driver.AllowInterleave = true;
            _Driver.AllowMultipleOpen = true;
            _Driver.AllowtDuplicatedBlocks = false;
            _Driver.ConnectionMode = SecsDriver.HSMSConnectionMode.PASSIVE;
            _Driver.DeviceID = 0;
            _Driver.LinkTestInterval = 60;
            _Driver.Protocol = SecsDriver.SecsProtocolType.HSMS;
            // No wrapper property exposes MonitorEnabled, so the XML load below never changes it
            // from false.
            _Driver.MonitorEnabled = false;
            _Driver.RetryLimit = 0;
            _Driver.T1 = 1;
            _Driver.T2 = 1;
            _Driver.T3 = 45;
            _Driver.T4 = 45;
            _Driver.T5 = 10;
            _Driver.T6 = 5;
            _Driver.T7 = 10;
            _Driver.T8 = 5;

            if (this.ConfigNode != null)
            {
                #region Load attributes from Config Node

                // GetProperties returns public properties only; Name is excluded so the load never
                // reassigns it.
                var properties = this.GetType().GetProperties().Where(p => p.Name != "Name");
                foreach (var prop in properties)
                {
                    // Only properties whose declaring type equals the runtime type pass, so
                    // properties inherited from the base class are not loaded.
                    if (prop.DeclaringType == this.GetType())
                    {
                        var atts = prop.GetCustomAttributes(typeof(BrowsableAttribute), true);
                        if (atts != null && atts.Length > 0)
                        {
                            // A property is skipped only when one of its BrowsableAttribute
                            // instances is false; Browsable(true) or no attribute lets it through.
                            var at = atts.Cast<BrowsableAttribute>().FirstOrDefault(a => !a.Browsable);
                            if (at != null)
                            {
                                continue;
                            }
                        }

                        PropertyInfo driverProperty = this.Driver.GetType().GetProperty(prop.Name);
                        // SetValue runs the public setter, so each loaded value is both recorded
                        // and pushed into the driver; for T6 the call receives typeof(long), "T6"
                        // and the default 5.
                        prop.SetValue(this, GetPropertyValue(prop.PropertyType, prop.Name, driverProperty.GetValue(this.Driver, null)), null);
                    }
                }
                #endregion
            }
        }
        #endregion
    }
}
