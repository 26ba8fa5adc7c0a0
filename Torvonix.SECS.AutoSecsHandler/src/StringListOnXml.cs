/*
 * Mirrors a list of strings onto Item child elements of an XML node and raises OnChange with the
 * kind of change. Each list index matches the child at the same position under Node. Every edit
 * writes the matching child, except while _UpdateCount is above zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.ComponentModel;
using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler
{
    [TypeConverter(typeof(StringListOnXmlConverter))]
    public class StringListOnXml : Collection<string>
    {
        XmlNode Node;
        int _UpdateCount = 0;

        public event CollectionChangedEvent<string> OnChange = null;

        public StringListOnXml(XmlNode node)
        {
            Node = node;
            // Loading runs inside an update, so the existing children are not written again;
            // EndUpdate then raises a single Refresh.
            BeginUpdate();
            // Every child node is read, whatever its name.
            foreach (XmlNode child in node.ChildNodes)
            {
                Add(child.InnerText);
            }
            EndUpdate();
        }

        void BeginUpdate()
        {
            _UpdateCount++;
        }

        void EndUpdate()
        {
            _UpdateCount--;
            NotifyChange(CollectionChangeAction.Refresh, null, -1);
        }

        protected override void ClearItems()
        {
            base.ClearItems();

            if (_UpdateCount == 0)
            {
                Node.InnerXml = "";

                NotifyChange(CollectionChangeAction.Refresh, null, -1);
            }
        }

        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);

            if (_UpdateCount == 0)
            {
                XmlNode n = Torvonix.Utilities.Utilities.GetOwnerDocument(Node).CreateElement("Item");
                n.InnerText = item;
                // An index at or past the end appends; index 3 with three children adds a fourth.
                if (index < Node.ChildNodes.Count)
                {
                    Node.InsertBefore(n, Node.ChildNodes[index]);
                }
                else
                {
                    Node.AppendChild(n);
                }

                NotifyChange(CollectionChangeAction.Add, item, index);
            }
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);

            if (_UpdateCount == 0)
            {
                // Removes the child at the same index as the list entry, which relies on the
                // children staying aligned with the list.
                Node.RemoveChild(Node.ChildNodes[index]);

                NotifyChange(CollectionChangeAction.Remove, null, index);
            }
        }

        protected override void SetItem(int index, string item)
        {
            base.SetItem(index, item);
            if (_UpdateCount == 0)
            {
                // A replace is reported as Refresh with no item or index, not as a specific
                // change.
                Node.ChildNodes[index].InnerText = item;

                NotifyChange(CollectionChangeAction.Refresh, null, -1);
            }
        }

        void NotifyChange(CollectionChangeAction type, string item, int index)
        {
            if (OnChange != null)
            {
                OnChange(this, new CollectionChangedEventArgs<string>(type, item, index));
            }
        }
    }
}
