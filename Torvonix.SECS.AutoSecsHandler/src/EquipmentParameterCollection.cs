/*
 * Keeps EquipmentParameter items and re-raises any PropertyChanged from a contained item as
 * ParameterChanged, with that item as sender. The insert, replace, remove and clear overrides
 * adjust subscriptions so only items currently held are watched. The string indexer returns a new
 * IndexedEquipmentParameter view over items sharing a name.
 */
using System;
using System.Linq;
using System.Xml;
using System.ComponentModel;

namespace Torvonix.SECS.AutoSecsHandler
{
    public class EquipmentParameterCollection : XmlConfigObjectCollection<EquipmentParameter>
    {
        public event EventHandler<EventArgs> ParameterChanged;

        public EquipmentParameterCollection(XmlNode node) : base(node) { }

        /// <summary>
        /// Hides the base integer indexer with a getter only, so items cannot be assigned through
        /// this type's indexer.
        /// </summary>
        public new EquipmentParameter this[int index]
        {
            get { return base[index]; }
        }

        public IndexedEquipmentParameter this[string name]
        {
            // A fresh view is built on each access; it holds no items and filters this collection
            // each time it is used.
            get { return new IndexedEquipmentParameter(name, this); }
        }

        private void RaiseParameterChanged(EquipmentParameter param)
        {
            if (ParameterChanged != null)
            {
                try
                {
                    // Exceptions thrown by subscribers are caught and discarded, so they never
                    // reach the property change that triggered the event.
                    ParameterChanged(param, EventArgs.Empty);
                }
                catch { }
            }
        }

        protected override void ClearItems()
        {
            foreach (EquipmentParameter item in this)
            {
                if (item != null)
                {
                    // Unsubscribing before the base clears, while the items can still be
                    // enumerated, leaves no handlers on removed items.
                    item.PropertyChanged -= OnParameterValueChanged;
                }
            }
            base.ClearItems();
        }

        protected override void InsertItem(int index, EquipmentParameter item)
        {
            if (item != null)
            {
                item.PropertyChanged += OnParameterValueChanged;
            }
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // The bounds check only guards the unsubscribe; an invalid index is still passed to
            // the base, which reports it.
            if (index >= 0 && index < this.Count)
            {
                if (this[index] != null)
                {
                    this[index].PropertyChanged -= OnParameterValueChanged;
                }
            }
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, EquipmentParameter item)
        {
            if (index >= 0 && index < this.Count)
            {
                if (this[index] != null)
                {
                    this[index].PropertyChanged -= OnParameterValueChanged;
                }
            }
            if (item != null)
            {
                item.PropertyChanged += OnParameterValueChanged;
            }
            base.SetItem(index, item);
        }

        private void OnParameterValueChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender becomes null if it is not an EquipmentParameter.
            RaiseParameterChanged(sender as EquipmentParameter);
        }
    }
}
