using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.Driver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
	/// <summary>
	/// A user control to handle shared data entity between equipment simulators
	/// </summary>
	public partial class SharedData : UserControl, IDisposable
	{
		/// <summary>
		/// The variable property
		/// </summary>
		public static DependencyProperty VariableProperty = DependencyProperty.Register(
		 "Variable",
		 typeof(string),
		 typeof(SharedData),
		 new PropertyMetadata((d, e) =>
		 {
			 (d as SharedData).SetVariable((string)e.NewValue);
			 (d as SharedData).WriteVariableToFile((string)e.NewValue);
		 })
		);

		/// <summary>
		/// Gets or sets the variable.
		/// </summary>
		/// <value>
		/// The variable.
		/// </value>
		public string Variable
		{
			get { return (string)GetValue(VariableProperty); }
			set { SetValue(VariableProperty, value); }
		}

		/// <summary>
		/// The is shared property
		/// </summary>
		public static DependencyProperty IsSharedProperty = DependencyProperty.Register(
		 "IsShared",
		 typeof(bool),
		 typeof(SharedData),
		 new PropertyMetadata((d, e) =>
		 {
			 (d as SharedData).InitializeSharedSharedData();
		 })
		);
		/// <summary>
		/// Gets or sets a value indicating whether this instance is shared.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is shared; otherwise, <c>false</c>.
		/// </value>
		public bool IsShared
		{
			get { return (bool)GetValue(IsSharedProperty); }
			set { SetValue(IsSharedProperty, value); }
		}

		/// <summary>
		/// The shared identifier property
		/// </summary>
		public static DependencyProperty SharedIdProperty = DependencyProperty.Register(
		 "SharedId",
		 typeof(string),
		 typeof(SharedData),
		 new PropertyMetadata((d, e) =>
		 {
			 (d as SharedData).InitializeSharedSharedData();
		 })
		);
		/// <summary>
		/// Gets or sets the shared identifier.
		/// </summary>
		/// <value>
		/// The shared identifier.
		/// </value>
		public string SharedId
		{
			get { return (string)GetValue(SharedIdProperty); }
			set { SetValue(SharedIdProperty, value); }
		}

		/// <summary>
		/// The share type property
		/// </summary>
		public static DependencyProperty ShareTypeProperty = DependencyProperty.Register(
		 "ShareType",
		 typeof(SharedDataType),
		 typeof(SharedData),
		 new PropertyMetadata((d, e) =>
		 {
			 (d as SharedData).InitializeSharedSharedData();
		 })
		);
		/// <summary>
		/// Gets or sets the type of the share.
		/// </summary>
		/// <value>
		/// The type of the share.
		/// </value>
		public SharedDataType ShareType
		{
			get { return (SharedDataType)GetValue(ShareTypeProperty); }
			set { SetValue(ShareTypeProperty, value); }
		}
		 /// <summary>
		 /// The value changed property
		 /// </summary>
		 public static DependencyProperty ValueChangedProperty = DependencyProperty.Register(
		  "ValueChanged",
		  typeof(string),
		  typeof(SharedData)
		 );
		/// <summary>
		/// Gets or sets the value changed.
		/// </summary>
		/// <value>
		/// The value changed.
		/// </value>
		public string ValueChanged
		{
			get { return (string)GetValue(ValueChangedProperty); }
			set { SetValue(ValueChangedProperty, value); }
		}
		/// <summary>
		/// The value reset property
		/// </summary>
		public static DependencyProperty ValueResetProperty = DependencyProperty.Register(
		 "ValueReset",
		 typeof(string),
		 typeof(SharedData)
		);
		/// <summary>
		/// Gets or sets the value reset.
		/// </summary>
		/// <value>
		/// The value reset.
		/// </value>
		public string ValueReset
		{
			get { return (string)GetValue(ValueResetProperty); }
			set { SetValue(ValueResetProperty, value); }
		}

        /// <summary>
        /// Gets the path of the file path.
        /// </summary>
        /// <value>
        /// The path of the file path.
        /// </value>
        private string SharedPortFilePath
        {
            get
            {
                // The folder is relative to the working directory, so instances only share data
                // when they start from the same directory.
                string path = ".\\SharedData";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }
        /// <summary>
        /// Gets the name of the file path.
        /// </summary>
        /// <value>
        /// The name of the file path.
        /// </value>
        private string SharedPortFileName
        {
            get
            {
                if (!IsShared || string.IsNullOrEmpty(SharedId))
                {
                    return "";
                }
                else
                    return XmlConvert.EncodeLocalName(SharedId) + ".dat";
            }
        }
        /// <summary>
        /// Gets the full name of the file path.
        /// </summary>
        /// <value>
        /// The full name of the file path.
        /// </value>
        private string SharedPortFileFullPath
        {
            get
            {
                if (!IsShared || string.IsNullOrEmpty(SharedId))
                {
                    return "";
                }
                else
                    return SharedPortFilePath + "\\" + SharedPortFileName;
            }
        }
        /// <summary>
        /// The shared file watcher instance
        /// </summary>
        FileSystemWatcher _Watcher = null;
        /// <summary>
        /// value that determines if the watch service is ready or not
        /// </summary>
		private bool _Ready = false;
        /// <summary>
        /// first time checker
        /// </summary>
        private bool _isFirst = true;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SharedData"/> class.
		/// </summary>
		public SharedData()
        {
            InitializeComponent();
            // These initial assignments fire the property callbacks before the data context is
            // set, so SetVariable finds no handler and nothing is sent.
            Variable = "";
            IsShared = true;
            ShareType = SharedDataType.InputAndOutput;
            LayoutRoot.DataContext = this;

        }

		/// <summary>
		/// The last trigger time
		/// </summary>
		private DateTime _LastTrigger = DateTime.UtcNow;
        /// <summary>
        /// Triggered everytime if the shared port have been changed
        /// </summary>
        /// <param name="variable">The variable.</param>
		private void SetVariable(string variable)
        {
            // The first value seen after initialisation is only recorded, not sent, so loading an
            // existing file does not raise a change message at start-up.
            if (_Ready && variable != null && !_isFirst)
            {
                AutoMessageHandler sendMessageHandler = null;
                var ctxXAML = DataContext as EquipmentXAMLContext;
                if (ctxXAML != null)
                {
                    // An empty value counts as a reset; any other value counts as a change.
                    if (variable == "")
                    {
						if (!string.IsNullOrEmpty(ValueReset))
							sendMessageHandler = ctxXAML.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == ValueReset);
						// A configured handler name that matches nothing falls back to the handler
						// named ValueReset.
						if (sendMessageHandler == null)
							sendMessageHandler = ctxXAML.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == "ValueReset");
					}
                    else
                    {
						if (!string.IsNullOrEmpty(ValueChanged))
							sendMessageHandler = ctxXAML.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == ValueChanged);
						if (sendMessageHandler == null)
							sendMessageHandler = ctxXAML.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == "ValueChanged");
					}
                }
                if (sendMessageHandler != null)
                {
                    Dictionary<string, string> eventParameters = new Dictionary<string, string>();
                    // The current Variable is sent as CarrierID; it equals the value passed in
                    // because the callback runs after the property is set.
                    eventParameters["CarrierID"] = Variable;
                    sendMessageHandler.ManualSend(eventParameters, ctxXAML.Configuration.HandlerCollection.GlobalParameters, true);
                }
            }
            
            if (_Ready && variable != null)
            {
                _isFirst = false;
            }
        }

		/// <summary>
		/// Writes the variable to file.
		/// </summary>
		/// <param name="variable">The variable.</param>
		private void WriteVariableToFile(string variable)
        {
            // Only output modes write, so an input-only instance never changes the shared file.
            if (IsShared && !string.IsNullOrEmpty(SharedId) && (ShareType == SharedDataType.Output || ShareType == SharedDataType.InputAndOutput))
            {
                File.WriteAllText(SharedPortFileFullPath, variable);
            }
        }

        /// <summary>
        /// Loads the variable from file.
        /// </summary>
		private void LoadVariableFromFile()
        {
			string variable = null;
			if (File.Exists(SharedPortFileFullPath))
			{
				// The file may be held by the writing instance, so a failed read is retried up to
				// 100 times, 100 ms apart, about 10 s in total.
				for (int i = 0; i < 100; i++)
				{
					try
					{
						variable = File.ReadAllText(SharedPortFileFullPath);
						// An unchanged value returns early, which avoids re-setting Variable and
						// writing the same text back.
						if (variable == Variable)
						{
							return;
						}
					}
					catch
					{
						Thread.Sleep(100);
						continue;
					}
					break;
				}
			}
			// If every retry fails, variable stays null and Variable becomes null, which
			// SetVariable ignores.
			Variable = variable;
        }

        /// <summary>
        /// Initializes the shared shared data.
        /// </summary>
        private void InitializeSharedSharedData()
        {
			// Clearing _Ready during setup stops the load below from being treated as a user
			// change; finally sets it again even when setup fails.
			_Ready = false;
			try
			{
				try
				{
					if (_Watcher != null)
					{
						// Any previous watcher is dropped first, because each change of IsShared,
						// SharedId or ShareType rebuilds the watch.
						_Watcher.Dispose();
						_Watcher = null;
					}
					if (IsShared && !string.IsNullOrEmpty(SharedId))
					{
						string filename = SharedPortFileName;
						string filepath = SharedPortFilePath;

						if (ShareType == SharedDataType.Input || ShareType == SharedDataType.InputAndOutput)
						{
							try
							{
								// Load Variable
								LoadVariableFromFile();
							}
							catch
							{

							}
							// Watch for changes
							_Watcher = new FileSystemWatcher(filepath, filename);
							_Watcher.IncludeSubdirectories = false;
							_Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
							_Watcher.Changed += new FileSystemEventHandler(SharedFile_Changed);
							_Watcher.Created += new FileSystemEventHandler(SharedFile_Changed);
							_Watcher.EnableRaisingEvents = true;
							_Watcher.Error += new ErrorEventHandler(_Watcher_Error);

						}
					}
				}
				catch
				{
				}
			}
			finally
			{
				_Ready = true;
			}			
        }

		/// <summary>
		/// Handles the Error event of the __Watcher control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.IO.ErrorEventArgs"/> instance containing the event data.</param>
		void _Watcher_Error(object sender, ErrorEventArgs e)
        {
            // A watcher error, e.g. a buffer overflow, may have lost changes, so the file is read
            // again on the UI thread, as a change is; the error itself is not a shared value.
            try
            {
                Dispatcher.Invoke(new Action(delegate()
                {
                    try
                    {
                        LoadVariableFromFile();
                    }
                    catch
                    { }
                }));
            }
            catch
            { }
            _Watcher.EnableRaisingEvents = true;
        }

		/// <summary>
		/// Handles the Changed event of the SharedFile control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.IO.FileSystemEventArgs"/> instance containing the event data.</param>
		void SharedFile_Changed(object sender, FileSystemEventArgs e)
        {
			// Events within 200 ms of the last handled one are dropped, since a single write
			// usually raises several change events.
			if ((DateTime.UtcNow - _LastTrigger).TotalMilliseconds < 200)
				return;
			_LastTrigger = DateTime.UtcNow;

            try
            {
                // Watcher events arrive on a worker thread, while Variable is a dependency
                // property that must be set on the UI thread.
                if (Thread.CurrentThread != Dispatcher.Thread)
                    Dispatcher.Invoke(new Action(delegate()
                    {
                        try
                        {
                            LoadVariableFromFile();
                        }
                        catch
                        { }
                    }));
                else
                    LoadVariableFromFile();
            }
            catch
            { }
        }
        #region IDisposable Pattern
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		public void Dispose()
        {
            try
            {
                if (_Watcher != null)
                {
                    _Watcher.Dispose();
                    _Watcher = null;
                }
                DataContext = null;
                LayoutRoot.DataContext = null;
            }
            catch
            {
            }
        }
        #endregion
    }
}
