using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// Collection of automessage handler parameters
    /// </summary>
    [TypeConverter(typeof(AutoMessageHandlerParameterCollectionConverter))]
    public class AutoMessageHandlerParameterCollection : XmlConfigObjectCollection<AutoMessageHandlerParameter>
    {
        #region Members

        private EquipmentVariableCollection _EquipmentVariables = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoMessageHandlerParameterCollection"/> class.
        /// </summary>
        /// <param name="eqpVariables">Reference to the list of equipment variables loaded within the driver.</param>
        /// <param name="node">The node.</param>
        public AutoMessageHandlerParameterCollection(EquipmentVariableCollection eqpVariables, XmlNode node)
            : base(node)
        {
            // Every mapping added later receives this shared reference to the equipment variables
            // through InsertItem and SetItem.
            _EquipmentVariables = eqpVariables;
        }

        #endregion

        #region List Operations
        
        /// <summary>
        /// Removes all elements from the <see cref="T:System.Collections.ObjectModel.Collection`1" />.
        /// </summary>
        protected override void ClearItems()
        {
            // Mappings that leave the collection have their reference to the variables cleared, so
            // they no longer reach the driver's variables.
            foreach (AutoMessageHandlerParameter item in this)
            {
                item.EquipmentVariables = null;
            }

            base.ClearItems();
        }

        /// <summary>
        /// Inserts an element into the <see cref="T:System.Collections.ObjectModel.Collection`1" /> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="item" /> should be inserted.</param>
        /// <param name="item">The object to insert. The value can be null for reference types.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">The <paramref name="index" /> is less than zero.
        /// -or-
        /// <paramref name="index" /> is greater than <see cref="P:System.Collections.ObjectModel.Collection`1.Count" />.</exception>
        protected override void InsertItem(int index, AutoMessageHandlerParameter item)
        {
            base.InsertItem(index, item);
            // The reference is assigned after insertion, so it applies whichever constructor
            // created the item.
            item.EquipmentVariables = _EquipmentVariables;
        }

        /// <summary>
        /// Removes the element at the specified index of the <see cref="T:System.Collections.ObjectModel.Collection`1" />.
        /// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">The <paramref name="index" /> is less than zero.
        /// -or-
        /// <paramref name="index" /> is equal to or greater than <see cref="P:System.Collections.ObjectModel.Collection`1.Count" />.</exception>
        protected override void RemoveItem(int index)
        {
            // The reference is cleared while the item can still be reached by index, before the
            // base call removes it.
            this[index].EquipmentVariables = null;
            base.RemoveItem(index);
        }

        /// <summary>
        /// Replaces the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to replace.</param>
        /// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">The <paramref name="index" /> is less than zero.
        /// -or-
        /// <paramref name="index" /> is greater than <see cref="P:System.Collections.ObjectModel.Collection`1.Count" />.</exception>
        protected override void SetItem(int index, AutoMessageHandlerParameter item)
        {
            // The item being replaced is captured before SetItem, because its reference must be
            // cleared once it has been replaced.
            AutoMessageHandlerParameter oldItem = null;
            if (index >= 0 && index < this.Count)
            {
                oldItem = this[index];
            }

            base.SetItem(index, item);

            if (oldItem != null)
            {
                oldItem.EquipmentVariables = null;
            }

            item.EquipmentVariables = _EquipmentVariables;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Processes the parameters.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="parameters">The parameters.</param>
        public void ProcessParameters(XmlDocument doc, EquipmentParameterCollection parameters)
        {
            foreach (AutoMessageHandlerParameter parameter in this)
            {
                // Mappings run in collection order against the same parameter collection, so a
                // later mapping with the same Name and Index overwrites an earlier one.
                parameter.Process(doc, parameters);
            }
        }
        /// <summary>
        /// Processes the parameters values received in the dictionary, the parameters must keep the same order
        /// </summary>
        /// <param name="paramValues">The param values.</param>
        /// <param name="parameters">The parameters.</param>
        public void ProcessParameters(Dictionary<string, string> paramValues, EquipmentParameterCollection parameters)
        {
            foreach (AutoMessageHandlerParameter parameter in this)
            {
                // The dictionary indexer throws KeyNotFoundException when a mapping's Name has no
                // entry, so every mapping name must be present as a key.
                parameter.Process(paramValues[parameter.Name], parameters.Node, parameters);
            }
        }

        #endregion
    }
}
