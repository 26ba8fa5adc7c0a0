using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.Driver;
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
	/// <summary>
	/// Equipment parameter collection to expose parameter collection to XAMLcontext class
	/// </summary>
	class XAMLEquipmentParameterCollection : IDisposable
	{
		/// <summary>
		/// Gets the <see cref="IndexedXAMLEquipmentParameter"/> with the specified name.
		/// </summary>
		/// <value>
		/// The <see cref="IndexedXAMLEquipmentParameter"/>.
		/// </value>
		/// <param name="name">The name of the parameter.</param>
		/// <returns></returns>
		public IndexedXAMLEquipmentParameter this[string name]
        {
            get
            {
                // Each name gets one cached wrapper, so repeated bindings to the same name share a
                // single instance and its event subscriptions.
                if (!_List.ContainsKey(name))
                {
                    // An entry is created for any name asked for, even one not present in the
                    // collection; the wrapper only reads the collection when a value is requested.
                    _List[name] = new IndexedXAMLEquipmentParameter(name, _ParameterCollection);
                }
                return _List[name];
            }
        }

		/// <summary>
		/// The equipment parameters collection
		/// </summary>
		EquipmentParameterCollection _ParameterCollection = null;

		/// <summary>
		/// The list of indexed XAML equipment Parameters
		/// </summary>
		Dictionary<string, IndexedXAMLEquipmentParameter> _List = new Dictionary<string, IndexedXAMLEquipmentParameter>();

        /// <summary>
        /// Initializes a new instance of the <see cref="XAMLEquipmentParameterCollection"/> class.
        /// </summary>
        /// <param name="paramCollection">The parameter collection.</param>
        public XAMLEquipmentParameterCollection(EquipmentParameterCollection paramCollection)
        {
            _ParameterCollection = paramCollection;
        }

        #region IDisposable Pattern


        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
		public void Dispose()
        {
            try
            {
                // The list is null after a first Dispose, so this guard makes Dispose safe to call
                // twice.
                if (_List != null)
                {
                    foreach (var parameter in _List.Values)
                    {
                        try
                        {
                            // Each parameter wrapper is disposed on its own so one failing
                            // unsubscribe does not stop the rest from being released.
                            parameter.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    _List.Clear();
                }
                _List = null;
            }
            catch
            {
            }
            _ParameterCollection = null;
        }
        #endregion
    }

	/// <summary>
	/// The indexed XAML Equipment Parameter
	/// </summary>
	class IndexedXAMLEquipmentParameter : IDisposable
	{
		/// <summary>
		/// The name
		/// </summary>
		private string _Name;

		/// <summary>
		/// Gets the <see cref="XAMLEquipmentParameter"/> with the specified var index.
		/// </summary>
		/// <value>
		/// The <see cref="XAMLEquipmentParameter"/>.
		/// </value>
		/// <param name="varIndex">Index of the variable.</param>
		/// <returns></returns>
		public XAMLEquipmentParameter this[string varIndex]
        {
            get
            {
                // One wrapper per index keeps a single set of change subscriptions per name and
                // index pair, however many bindings use it.
                if (!_List.ContainsKey(varIndex))
                {
                    _List[varIndex] = new XAMLEquipmentParameter(_Name, varIndex, _ParameterCollection);
                }
                return _List[varIndex];
            }
        }

		/// <summary>
		/// The parameter collection
		/// </summary>
		EquipmentParameterCollection _ParameterCollection = null;

		/// <summary>
		/// The indexed equipment parameters
		/// </summary>
		Dictionary<string, XAMLEquipmentParameter> _List = new Dictionary<string, XAMLEquipmentParameter>();

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexedXAMLEquipmentParameter"/> class.
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        /// <param name="paramCollection">The parameter collection.</param>
        public IndexedXAMLEquipmentParameter(string varName, EquipmentParameterCollection paramCollection)
        {
            _ParameterCollection = paramCollection;
            _Name = varName;
        }

        #region IDisposable Pattern

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
		public void Dispose()
        {
            try
            {
                if (_List != null)
                {
                    foreach (var parameter in _List.Values)
                    {
                        try
                        {
                            parameter.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    _List.Clear();
                }
                _List = null;
            }
            catch
            {
            }
            _ParameterCollection = null;
        }
        #endregion
    }

	/// <summary>
	/// The XAML Equipment Parameter class
	/// </summary>
	class XAMLEquipmentParameter : IDisposable, INotifyPropertyChanged
	{
		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name { get; private set; }
		/// <summary>
		/// Gets the index.
		/// </summary>
		/// <value>
		/// The index.
		/// </value>
		public string Index { get; private set; }
		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>
		/// The value.
		/// </value>
		public string Value
        {
            get
            {
                // The lookup is repeated on every read rather than cached, so a parameter added or
                // replaced later is still found.
                EquipmentParameter oParam = _ParameterCollection[Name][Index];
                // A missing parameter reads as an empty string instead of null, so bound text
                // shows blank.
                if (oParam != null)
                {
                    return oParam.Value;
                }
                else
                    return "";
            }
            set
            {
                EquipmentParameter oParam = _ParameterCollection[Name][Index];
                // Writing to a name and index that does not exist yet creates and adds the
                // parameter rather than failing.
                if (oParam == null)
                {
                    oParam = new EquipmentParameter();
                    // The item is added before Name, Index and Value are set, so Add change
                    // handlers see it still without its name and index.
                    _ParameterCollection.Add(oParam);
                    oParam.Name = Name;
                    oParam.Index = Index;
                }
                oParam.Value = value;
            }
        }

		/// <summary>
		/// Gets the <see cref="System.Object"/> with the specified type.
		/// </summary>
		/// <value>
		/// The <see cref="System.Object"/>.
		/// </value>
		/// <param name="typeName">Name of the type.</param>
		/// <returns></returns>
		public object this[string typeName]
        {
            get
            {
                // The indexer argument names the type to convert to, for example Thickness,
                // Integer or Long; unknown names fall back to the raw string.
                EquipmentParameter oParam = _ParameterCollection[Name][Index];
                if (oParam != null)
                {
                    switch (typeName)
                    {
                        case "Thickness":
                            return (Thickness)new ThicknessConverter().ConvertFrom(oParam.Value);
                        case "String":
                            return oParam.Value;
                        case "Integer":
                            // int.Parse and long.Parse throw on empty or non-numeric text; they
                            // are not caught here.
                            return int.Parse(oParam.Value);
                        case "Long":
                            return long.Parse(oParam.Value);
                        default:
                            return oParam.Value;
                    }
                }
                // A missing parameter gives null for every type, unlike Value, which gives an
                // empty string.
                return null;
            }
        }

		/// <summary>
		/// The parameter collection
		/// </summary>
		EquipmentParameterCollection _ParameterCollection = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="XAMLEquipmentParameter"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="index">The index.</param>
		/// <param name="paramCollection">The parameter collection.</param>
		public XAMLEquipmentParameter(string name, string index, EquipmentParameterCollection paramCollection)
        {
            Name = name;
            Index = index;
            _ParameterCollection = paramCollection;
            // Subscribing to the shared collection keeps this wrapper alive as long as the
            // collection, so Dispose must remove both handlers.
            _ParameterCollection.OnChange += new CollectionChangedEvent<EquipmentParameter>(ParameterCollection_OnChange);
            _ParameterCollection.ParameterChanged += new EventHandler<EventArgs>(ParameterCollection_ParameterChanged);

        }

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the property changed.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

		/// <summary>
		/// Handles the ParameterChanged event of the ParameterCollection control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
		private void ParameterCollection_ParameterChanged(object sender, EventArgs e)
        {
            var parameterChanged = sender as EquipmentParameter;
            // Only changes to this exact name and index notify bindings; other parameters' changes
            // are ignored.
            if (parameterChanged != null)
                if (parameterChanged.Name == Name && parameterChanged.Index == Index)
                    RaisePropertyChanged("Value");
        }

		/// <summary>
		/// Handles the OnChange event of the ParameterCollection control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="Torvonix.SECS.AutoSecsHandler.CollectionChangedEventArgs{Torvonix.SECS.AutoSecsHandler.EquipmentParameter}"/> instance containing the event data.</param>
		private void ParameterCollection_OnChange(object sender, CollectionChangedEventArgs<EquipmentParameter> e)
        {
            EquipmentParameter item = e.AffectedItem;
            switch (e.ChangeType)
            {
                case System.ComponentModel.CollectionChangeAction.Add:
                    if (item != null)
                        if (item.Name == Name && item.Index == Index)
                            RaisePropertyChanged("Value");
                    break;
                case System.ComponentModel.CollectionChangeAction.Remove:
                    if (item != null)
                        if (item.Name == Name && item.Index == Index)
                            RaisePropertyChanged("Value");
                    break;
                case System.ComponentModel.CollectionChangeAction.Refresh:
                    // A refresh may have replaced any item, so Value is re-announced without
                    // checking name and index.
                    RaisePropertyChanged("Value");
                    break;
                default:
                    break;

            }
        }

        #region IDisposable Pattern

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		public void Dispose()
        {
            try
            {
                if (_ParameterCollection != null)
                {
                    try
                    {
                        // A new delegate built from the same method compares equal, so this
                        // removes the handler added in the constructor.
                        _ParameterCollection.OnChange -= new CollectionChangedEvent<EquipmentParameter>(ParameterCollection_OnChange);
                        _ParameterCollection.ParameterChanged -= new EventHandler<EventArgs>(ParameterCollection_ParameterChanged);
                    }
                    catch
                    {
                    }
                }
                _ParameterCollection = null;
            }
            catch
            {
            }
        }
		#endregion
	}
}
