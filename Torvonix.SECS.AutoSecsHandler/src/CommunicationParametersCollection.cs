/*
 * Holds the CommunicationParameters defined under the child node named "Drivers" of the given
 * node; disposing the collection disposes each item and so releases each one's driver.
 */
using System;
using System.Xml;


namespace Torvonix.SECS.AutoSecsHandler
{
    public class CommunicationParametersCollection : XmlConfigObjectCollection<CommunicationParameters>,IDisposable
    {
        public CommunicationParametersCollection(XmlNode node)
            : base(Torvonix.Utilities.Utilities.GetXmlNodeByName(node, "Drivers"))
        {
        }

        public void Dispose()
        {
            foreach (var item in this)
            {
                item.Dispose();
            }
        }
    }
}
