/*
 * Keeps a list of EquipmentVariable objects and turns PropertyChanged from any contained variable
 * into one VariableChanged event, with the variable as the sender. Each insertion or replacement
 * subscribes the incoming item. Each removal, replacement or clear unsubscribes the outgoing one,
 * so only variables currently in the list report changes. Lookups match an exact Id through the
 * string indexer or an exact Name through NamedVariable.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler
{
    public class EquipmentVariableCollection : XmlConfigObjectCollection<EquipmentVariable>
    {
        /// <summary>
        /// The sender is the changed EquipmentVariable and the arguments are always
        /// EventArgs.Empty.
        /// </summary>
        public event EventHandler<EventArgs> VariableChanged;

        public EquipmentVariableCollection(XmlNode node)
            : base(node)
        {
            
        }

        EquipmentVariableIndexerByName _NamedVariables = null;
        public EquipmentVariableIndexerByName NamedVariable
        {
            get
            {
                // Built on first access and reused afterwards; it keeps a reference to this
                // collection, so every lookup sees the current contents.
                if (_NamedVariables == null)
                {
                    _NamedVariables = new EquipmentVariableIndexerByName(this);
                }

                return _NamedVariables;
            }
        }


        void RaiseVariableChanged(EquipmentVariable varObj)
        {
            if (VariableChanged != null)
            {
                // Handler exceptions are swallowed. A multicast delegate stops at the first
                // handler that throws, so the remaining subscribers miss that change.
                try
                {
                    VariableChanged(varObj, EventArgs.Empty);
                }
                catch
                {
                    // Do Nothing            
                }
            }
        }

        void OnVariableValueChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The cast gives null if the sender is not an EquipmentVariable.
            RaiseVariableChanged(sender as EquipmentVariable);
        }

        protected override void ClearItems()
        {
            // Unsubscribes before the base clears the list, because afterwards the items can no
            // longer be reached to detach them.
            foreach (EquipmentVariable iter in this)
            {
                if (iter != null)
                {
                    iter.PropertyChanged -= OnVariableValueChanged;
                }
            }
            base.ClearItems();
        }

        protected override void InsertItem(int index, EquipmentVariable item)
        {
            // Null items may be stored; they are simply not subscribed.
            if (item != null)
            {
                item.PropertyChanged += OnVariableValueChanged;
            }
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // The range check guards only the unsubscribe; an out-of-range index is still handed
            // to the base.
            if (index >= 0 && index < base.Count)
            {
                if (base[index] != null)
                {
                    base[index].PropertyChanged -= OnVariableValueChanged;
                }
            }
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, EquipmentVariable item)
        {
            // The old item is detached before the new one is attached. Setting the same item again
            // at the same index therefore leaves it with exactly one subscription.
            if (index >= 0 && index < base.Count)
            {
                if (base[index] != null)
                {
                    base[index].PropertyChanged -= OnVariableValueChanged;
                }
            }
            if (item != null)
            {
                item.PropertyChanged += OnVariableValueChanged;
            }
            base.SetItem(index, item);
        }

        /// <summary>
        /// This overload is used to support the index function
        /// Index is the Id property of the EquipmentVariable
        /// </summary>
        /// <example>
        /// EquipmentVariable varPPStoreInfo = equipmentVariables["PPStoreInfo"];
        ///</example>
        public EquipmentVariable this[string id]
        {
            get
            {
                // Compares with ==, so the match is case-sensitive; the first match wins and null
                // means no match. The parser's GetVarIdValue compares without regard to case.
                return this.FirstOrDefault(i => i.Id == id);
            }
        }
    }

    /// <summary>
    /// This class is used to implement the indexer of 
    /// EquipmentVariableCollection( Like parameters collection )
    /// </summary>
    /// <example>
    /// EquipmentVariable varPPStoreInfo = equipmentVariables.NamedVariable["PPStoreInfo"];
    ///</example>
    public class EquipmentVariableIndexerByName
    {
        EquipmentVariableCollection _VariableCollection = null;

        public EquipmentVariableIndexerByName(EquipmentVariableCollection varCollection)
        {
            _VariableCollection = varCollection;
        }

        public EquipmentVariable this[string name]
        {
            get
            {
                // Case-sensitive like the Id indexer; when several variables share a name, the
                // first one in the list is returned.
                return _VariableCollection.FirstOrDefault(i => i.Name == name);
            }
        }
    }
}
