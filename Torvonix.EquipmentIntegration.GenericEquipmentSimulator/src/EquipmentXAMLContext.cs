using System;
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.Driver;
using System.ComponentModel;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
	/// <summary>
	/// Equipment Context Class which exposes various equipment parameters to XAML file
	/// </summary>
	class EquipmentXAMLContext : INotifyPropertyChanged, IDisposable
    {
		/// <summary>
		/// Gets the parameters.
		/// </summary>
		/// <value>
		/// The parameters.
		/// </value>
		public XAMLEquipmentParameterCollection Parameters { get; private set; }
		/// <summary>
		/// Gets the variables.
		/// </summary>
		/// <value>
		/// The variables.
		/// </value>
		public EquipmentVariableCollection Variables { get; private set; }
		/// <summary>
		/// Gets the configuration.
		/// </summary>
		/// <value>
		/// The configuration.
		/// </value>
		public Configuration Configuration { get; private set; }

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="EquipmentXAMLContext" /> class.
		/// </summary>
		/// <param name="config">The configuration.</param>
		public EquipmentXAMLContext(Configuration config)
        {
            // The context keeps its own parameter wrapper but hands out the handler collection's
            // variable collection directly, so only Parameters is disposed here.
            Configuration = config;
            // Wrapping GlobalParameters lets layouts bind as Parameters[name][index].Value,
            // creating the wrapper objects lazily on first lookup.
            Parameters = new XAMLEquipmentParameterCollection(config.HandlerCollection.GlobalParameters);
            Variables = config.HandlerCollection.EquipmentVariables;
        }

		/// <summary>
		/// Raises the property changed.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IDisposable Pattern

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		public void Dispose()
        {
            // Disposal swallows every failure so that tearing down a panel never throws, even if a
            // wrapper's unsubscribe fails part way.
            try
            {
                if (Parameters != null)
                {
                    try
                    {
                        Parameters.Dispose();
                    }
                    catch
                    {
                    }
                    // Nulling the reference makes a second Dispose call a no-op for the
                    // parameters.
                    Parameters = null;
                }
            }
            catch
            {
            }

            Configuration = null;
        }
        #endregion
    }
}
