/*
 * Holds SecsMessageProperties items in an XML-backed list. While an item is in the list, it is
 * linked to the shared equipment variables and handler collection; both links are cleared when it
 * leaves. The base class keeps the item nodes under Node in step with the list, and these
 * overrides only manage the links around its calls.
 */
using System.Xml;

namespace Torvonix.SECS.AutoSecsHandler
{
    public class SecsMessagePropertiesCollection : XmlConfigObjectCollection<SecsMessageProperties>
    {
        private EquipmentVariableCollection _EquipmentVariables;
        private AutoMessageHandlerCollection _HandlerCollection = null;

        public SecsMessagePropertiesCollection(EquipmentVariableCollection eqpVariables, XmlNode node, AutoMessageHandlerCollection handlerCollection)
            : base(node)
        {
            _EquipmentVariables = eqpVariables;
            _HandlerCollection = handlerCollection;
        }

        protected override void ClearItems()
        {
            // Links are cleared before base.ClearItems, while the items can still be enumerated.
            foreach (SecsMessageProperties i in this)
            {
                i.EquipmentVariables = null;
                i.HandlerCollection = null;
            }
            base.ClearItems();
        }

        protected override void InsertItem(int index, SecsMessageProperties item)
        {
            base.InsertItem(index, item);
            // Add, CreateNew and ReadFromXml all reach this override through Collection.Add, so
            // every inserted item gets linked.
            item.EquipmentVariables = _EquipmentVariables;
            item.HandlerCollection = _HandlerCollection;
        }

        protected override void RemoveItem(int index)
        {
            // The item is unlinked before base.RemoveItem takes it out of the list.
            this[index].EquipmentVariables = null;
            this[index].HandlerCollection = null;
            base.RemoveItem(index);
        }

        /// <summary>
        /// The replaced item is unlinked only after the base call, and only when the index held a
        /// valid item that is no longer in the list (a reorder keeps it elsewhere).
        /// </summary>
        protected override void SetItem(int index, SecsMessageProperties item)
        {
            SecsMessageProperties oldItem = null;
            if (index >= 0 && index < Count)
            {
                oldItem = this[index];
            }
            base.SetItem(index, item);
            if (oldItem != null && !Contains(oldItem))
            {
                oldItem.EquipmentVariables = null;
                oldItem.HandlerCollection = null;
            }
            item.EquipmentVariables = _EquipmentVariables;
            item.HandlerCollection = _HandlerCollection;
        }
    }
}
