/*
 * Runs the main window of an equipment simulator: it loads an XML configuration into a
 * Configuration object, shows its equipment XAML and parameter grids, starts and stops it, drives
 * the SECS ports, and logs and displays message traffic and a loaded replay log. LoadConfiguration
 * must run before Start, because it creates the logger and enables btStart, which Start checks
 * first. Stop unsubscribes, closes the ports, disposes and nulls the configuration; the stop
 * buttons then reload it from a copy of its XML. Port opening runs on thread-pool passes of
 * ConnectDisConnect, and most dependency property setters and event handlers marshal onto the UI
 * thread with Dispatcher.Invoke. The process working directory is shared state: it is reset to the
 * startup folder before file names are resolved, and then moved to the configuration's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using Torvonix.EquipmentIntegration.GenericEquipmentSimulator.PropertyGrid;
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.Driver;
using Torvonix.Utilities;
using System.Security.Permissions;
using System.Windows.Threading;
using Torvonix.EquipmentIntegration.ReplyLog;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    public partial class MainWindow : Window
    {
        #region Fields
        /// <summary>
        /// Current configuration, or null before the first load and after Stop. It is assigned
        /// through the Configuration property so that propConfig shows the same object.
        /// </summary>
        private Configuration _Configuration = null;
        /// <summary>
        /// Created by LoadConfiguration only when null, so its parse-error subscription is added
        /// once. Stop disposes and nulls it, which makes the next load build a new one over
        /// Container.
        /// </summary>
        private EquipmentXAMLHandler _EquipmentXAMLHandler = null;
        /// <summary>
        /// Created by InitLogger during LoadConfiguration. Start's error path, the driver handlers
        /// and ConnectDisConnect write to it directly, so they rely on a configuration having been
        /// loaded first.
        /// </summary>
        private Logger _LogFile = null;
        /// <summary>
        /// Captured when the window is constructed, before LoadConfiguration moves the process
        /// directory. Relative configuration names are resolved against it when loading, saving and
        /// checking for unsaved changes.
        /// </summary>
        private string _OriginalWorkingDirectory = Path.GetFullPath(Environment.CurrentDirectory);
        /// <summary>
        /// LoadConfiguration applies the window bounds stored in the configuration only while this
        /// is true. Choosing a file sets it true; the stop buttons set it false, so a reload after
        /// a stop keeps the window where the user put it.
        /// </summary>
        private bool firstTime = true;
        /// <summary>
        /// Set true after a successful save and false when saving throws. Window_Closing reads it
        /// after the user answers Yes, and cancels the close when it is false.
        /// </summary>
        private bool wasSaved = false; // track if the configuration was saved

        /// <summary>
        /// Backing field for Player; LoadReplay disposes the previous instance before replacing it.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Read directly by secs_PrimaryIn and secs_PrimaryOut to decide whether a transaction's
        /// description is also written to the message box.
        /// </summary>
        private bool _ShowInternalMessage;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Restores the window bounds saved by Window_Closing in the user settings. If the restored
        /// rectangle lies outside every screen's working area, the window is moved to the top-left
        /// corner.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // XAML bindings on the layout resolve against this window's dependency properties.
            LayoutRoot.DataContext = this;
            // AddTextToTextBox reads a CheckBox stored in a text box's Tag and skips appending
            // while it is unchecked, so ckLogMessages gates everything written to tbInMessages.
            tbInMessages.Tag = ckLogMessages;
            Left = Properties.Settings.Default.MainWindow_Location.X;
            Top = Properties.Settings.Default.MainWindow_Location.Y;
            Width = Properties.Settings.Default.MainWindow_Size.Width;
            Height = Properties.Settings.Default.MainWindow_Size.Height;
            // For example, bounds saved on a monitor that is no longer attached fail this check
            // and are reset to 0,0; the saved size is kept.
            if (!IsOnScreen(this))
            {
                Left = 0;
                Top = 0;
            }
            // Initial replay side; btChooseSide_Click toggles it between Primary and Secondary
            // from here.
            ReplayDirection = MessageDirection.Primary;
        }
    #endregion Constructors

        #region Properties

        // Using a DependencyProperty as the backing store for ReplayDirection.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ReplayDirectionProperty =
            DependencyProperty.Register("ReplayDirection", typeof(MessageDirection), typeof(MainWindow));

        /// <summary>
        /// Side of the replay chosen with btChooseSide_Click; it is exposed for binding.
        /// </summary>
        public MessageDirection ReplayDirection
        {
            get { return (MessageDirection)GetValue(ReplayDirectionProperty); }
            set { SetValue(ReplayDirectionProperty, value); }
        }



        // Using a DependencyProperty as the backing store for ReplayFileName.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ReplayFileNameProperty =
            DependencyProperty.Register("ReplayFileName", typeof(string), typeof(MainWindow));

        /// <summary>
        /// Path of the replay log chosen in btChooseReplayFile_Click, which checks that the file
        /// exists first. LoadReplay passes it to the Player constructor.
        /// </summary>
        public string ReplayFileName
        {
            get { return (string)GetValue(ReplayFileNameProperty); }
            set { SetValue(ReplayFileNameProperty, value); }
        }


        //Using a DependencyProperty as the backing store for ConfigurationFileName.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ConfigurationFileNameProperty =
            DependencyProperty.Register("ConfigurationFileName", typeof(string), typeof(MainWindow), new PropertyMetadata(
                (d, e) =>
                {
                    // Shows only the file name part, e.g. a value of C:\cfg\tool.xml gives
                    // "Equipment Simulator - tool.xml". LoadConfiguration later overwrites the
                    // title with the configuration's Name or the full file name.
                    if (!string.IsNullOrEmpty((string)e.NewValue))
                    {
                        (d as MainWindow).Title = "Equipment Simulator - " + Path.GetFileName((string)e.NewValue);
                    }
                    else
                    {
                        (d as MainWindow).Title = "Equipment Simulator";
                    }
                }
                ));

        /// <summary>
        /// Used as the load path, the save path and the logger base name. A relative value is
        /// resolved against _OriginalWorkingDirectory, because every user of it restores that
        /// directory first.
        /// </summary>
        public string ConfigurationFileName
        {
            get { return (string)GetValue(ConfigurationFileNameProperty); }
            set { SetValue(ConfigurationFileNameProperty, value); }
        }


        // Using a DependencyProperty as the backing store for IsStarted.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsConfigStartedProperty =
            DependencyProperty.Register("IsConfigStarted", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        /// <summary>
        /// True from a successful Start until Stop. Queued ConnectDisConnect passes check it first.
        /// Both the getter and the setter marshal to the UI thread, because a DependencyObject can
        /// only be read or written on the thread that owns it.
        /// </summary>
        public bool IsConfigStarted
        {
            get
            {
                // Passes of ConnectDisConnect queued on the pool read it too, through the UI thread.
                if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
                {
                    // Invoke blocks the calling pool thread until the UI thread has read the
                    // value.
                    return (bool)Dispatcher.Invoke((Func<object>)(() => GetValue(IsConfigStartedProperty)));
                }
                return (bool)GetValue(IsConfigStartedProperty);
            }
            set
            {
                if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
                {
                    Dispatcher.Invoke((Action)(() => SetValue(IsConfigStartedProperty, value)));
                }
                else
                {
                    SetValue(IsConfigStartedProperty, value);
                }
            }
        }

        // Using a DependencyProperty as the backing store for IsPortOpen.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsPortOpenProperty =
            DependencyProperty.Register("IsPortOpen", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        /// <summary>
        /// Set by ConnectDisConnect, often from pool threads, so only the setter marshals.
        /// btPortState_Click reads it on the UI thread to choose between closing and opening the
        /// ports.
        /// </summary>
        public bool IsPortOpen
        {
            // Not marshalled: a read from another thread would throw, so call this only on the UI
            // thread.
            get { return (bool)GetValue(IsPortOpenProperty); }
            set
            {
                if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
                {
                    Dispatcher.Invoke((Action)(() => SetValue(IsPortOpenProperty, value)));
                }
                else
                {
                    SetValue(IsPortOpenProperty, value);
                }
            }
        }


        // Using a DependencyProperty as the backing store for EquipmentState.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty EquipmentStateProperty =
            DependencyProperty.Register("EquipmentState", typeof(string), typeof(MainWindow), new PropertyMetadata("State"));

        /// <summary>
        /// Text shown for the "State" variable or parameter. "State" is the placeholder used by
        /// default and when the item is removed or the collection is refreshed.
        /// </summary>
        public string EquipmentState
        {
            get { return (string)GetValue(EquipmentStateProperty); }
            set
            {
                if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
                {
                    Dispatcher.Invoke((Action)(() => SetValue(EquipmentStateProperty, value)));
                }
                else
                {
                    SetValue(EquipmentStateProperty, value);
                }
            }
        }

        // Using a DependencyProperty as the backing store for CommunicationState.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommunicationStateProperty =
            DependencyProperty.Register("CommunicationState", typeof(string), typeof(MainWindow),
            new PropertyMetadata("Disconnected",
                (d, e) =>
                {
                    // "Disconnected" gives white on red and "Connected" gives black on lime; any
                    // other value leaves both brushes unchanged. WPF does not run this callback
                    // for the default value, so the brush properties carry matching defaults of
                    // their own.
                    switch ((string)e.NewValue)
                    {
                        case "Disconnected":
                            (d as MainWindow).CommunicationStateColor = Brushes.Red;
                            (d as MainWindow).CommunicationStateForeColor = Brushes.White;
                            break;
                        case "Connected":
                            (d as MainWindow).CommunicationStateColor = Brushes.Lime;
                            (d as MainWindow).CommunicationStateForeColor = Brushes.Black;
                            break;
                        default:
                            break;
                    }
                }));
        /// <summary>
        /// Set by secs_Connect and secs_Disconnect, which run on whatever thread the driver raises
        /// them from, hence the marshalling; the change callback then sets the brushes on the UI
        /// thread.
        /// </summary>
        public string CommunicationState
        {
            get { return (string)GetValue(CommunicationStateProperty); }
            set
            {
                if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
                {
                    Dispatcher.Invoke((Action)(() => SetValue(CommunicationStateProperty, value)));
                }
                else
                {
                    SetValue(CommunicationStateProperty, value);
                }
            }
        }

        // Using a DependencyProperty as the backing store for CommunicationStateColor.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommunicationStateColorProperty =
            DependencyProperty.Register("CommunicationStateColor", typeof(Brush), typeof(MainWindow), new PropertyMetadata(Brushes.Red));

        /// <summary>
        /// Only written by the CommunicationState callback, which runs on the UI thread, so no
        /// marshalling is needed.
        /// </summary>
        public Brush CommunicationStateColor
        {
            get { return (Brush)GetValue(CommunicationStateColorProperty); }
            set { SetValue(CommunicationStateColorProperty, value); }
        }

        
        // Using a DependencyProperty as the backing store for CommunicationStateForeColor.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommunicationStateForeColorProperty =
            DependencyProperty.Register("CommunicationStateForeColor", typeof(Brush), typeof(MainWindow), new PropertyMetadata(Brushes.White));

        /// <summary>
        /// Companion text brush to CommunicationStateColor, set by the same callback.
        /// </summary>
        public Brush CommunicationStateForeColor
        {
            get { return (Brush)GetValue(CommunicationStateForeColorProperty); }
            set { SetValue(CommunicationStateForeColorProperty, value); }
        }
        

        // Using a DependencyProperty as the backing store for LastMessage.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty LastMessageProperty =
            DependencyProperty.Register("LastMessage", typeof(string), typeof(MainWindow));

        /// <summary>
        /// One-line status of the latest SECS message, formatted as "&lt;timestamp&gt; :
        /// S&lt;stream&gt;F&lt;function&gt;", with the transaction name appended after a comma when
        /// it differs. XAML parse errors are also written here.
        /// </summary>
        public string LastMessage
        {
            get { return (string)GetValue(LastMessageProperty); }
            set
            {
                if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
                {
                    Dispatcher.Invoke((Action)(() => SetValue(LastMessageProperty, value)));
                }
                else
                {
                    SetValue(LastMessageProperty, value);
                }
            }
        }

        
        /// <summary>
        /// The replay player created by LoadReplay. The notification below goes to
        /// HandlerCollection_PropertyChanged, which acts only on the ShowInternalMessage name.
        /// </summary>
        public Player Player
        {
            get { return _player; }
            set
            {
                _player = value;
                HandlerCollection_PropertyChanged("Player", _player);
            }
        }
        /// <summary>
        /// Mirrors the debug-message checkbox. It reaches the running HandlerCollection only while
        /// the configuration is started, because HandlerCollection_PropertyChanged checks
        /// IsConfigStarted.
        /// </summary>
        public bool ShowInternalMessage
        {
            get
            {
                return _ShowInternalMessage;
            }
            set
            {
                _ShowInternalMessage = value;
                HandlerCollection_PropertyChanged("ShowInternalMessage", _ShowInternalMessage);
            }
        }
        /// <summary>
        /// The setter also shows the value in propConfig. It uses Dispatcher.Invoke so it can be
        /// assigned from any thread, and on the UI thread the call runs inline. Assigning null in
        /// Stop empties the grid.
        /// </summary>
        private Configuration Configuration
        {
            get
            {
                return _Configuration;
            }

            set
            {
                _Configuration = value;
                Dispatcher.Invoke((Action)(() =>
                    {
                        propConfig.SelectedObject = _Configuration;
                    }));
            }
        }
        #endregion Properties

        #region Methods

        #region Generic Methods
        /// <summary>
        /// Returns true only when one screen's working area holds the whole window rectangle. The
        /// coordinates are truncated to int. A window spanning two monitors, e.g. Left 1800 and
        /// Width 400 across two 1920-pixel screens, fits neither screen and returns false.
        /// </summary>
        private bool IsOnScreen(Window form)
        {
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            foreach (System.Windows.Forms.Screen screen in screens)
            {
                System.Drawing.Rectangle formRectangle = new System.Drawing.Rectangle((int)form.Left, (int)form.Top,
                                                                  (int)form.Width, (int)form.Height);

                if (screen.WorkingArea.Contains(formRectangle))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Processes pending dispatcher work above Background priority before returning. The
        /// ExitFrame callback is posted at Background and then a nested frame is pushed; that frame
        /// runs until the callback ends it.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        private void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                                                  new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Clearing Continue ends the PushFrame loop started in DoEvents; the null return satisfies
        /// DispatcherOperationCallback.
        /// </summary>
        private object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }
        #endregion

        #region Configuration Methods
        /// <summary>
        /// Builds a new Configuration from doc, or from ConfigurationFileName when doc is null,
        /// then wires it into the window. It releases the previous configuration, rebuilds the
        /// logger and sets the button states. Any exception is logged when a logger exists and is
        /// shown in a dialog, leaving the earlier state partly replaced.
        /// </summary>
        private void LoadConfiguration(XmlDocument doc)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                // Synchronous, so a pool-thread caller returns only after the UI thread has
                // finished loading.
                Dispatcher.Invoke((Action<XmlDocument>)LoadConfiguration, new object[] { doc });
            }
            else
            {
                try
                {
                    if (doc == null)
                    {
                        // Callers pass a copy of the in-memory XML (the stop buttons,
                        // ResetCommunication) to keep unsaved edits, or an empty XmlDocument when
                        // the chosen file does not exist; only null reads from disk.
                        doc = new XmlDocument();
                        doc.Load(ConfigurationFileName);
                    }
                    // The old configuration is unsubscribed before it is disposed, so its change
                    // events no longer reach this window's handlers.
                    if (Configuration != null)
                    {
                        //release it
                        Configuration.PropertyChanged -= Configuration_PropertyChanged;
                        Configuration.HandlerCollection.GlobalParameters.OnChange -= GlobalParameters_OnChange;
                        Configuration.HandlerCollection.GlobalParameters.ParameterChanged -= GlobalParameters_ParameterChanged;
                        Configuration.HandlerCollection.EquipmentVariables.OnChange -= EquipmentVariables_OnChange;
                        Configuration.HandlerCollection.EquipmentVariables.VariableChanged -= EquipmentVariables_VariableChanged;
                        Configuration.Dispose();
                    }
                    // Reset first so a relative name resolves from the startup folder. Without it,
                    // a name such as cfg\a.xml, resolved while the directory is already ...\cfg,
                    // would point at ...\cfg\cfg\a.xml.
                    Environment.CurrentDirectory = _OriginalWorkingDirectory;
                    // Later relative paths resolve against the configuration file's folder; for a
                    // bare file name that is the startup folder.
                    Environment.CurrentDirectory = Path.GetDirectoryName(Path.GetFullPath(ConfigurationFileName));

                    //load it
                    Configuration = new Configuration(doc);
                    Configuration.PropertyChanged += Configuration_PropertyChanged;
                    // Copied directly because HandlerCollection_PropertyChanged forwards the
                    // checkbox only while a configuration is started.
                    Configuration.HandlerCollection.ShowInternalMessage = ckShowDebugMessage.IsChecked == true;

                    
                    // The configuration's own Name takes precedence over the file name, and this
                    // replaces the title set by the ConfigurationFileName callback.
                    if (!string.IsNullOrEmpty(Configuration.Name))
                    {
                        Title = "Equipment Simulator - " + Configuration.Name;
                    }
                    else if (!string.IsNullOrEmpty(ConfigurationFileName))
                    {
                        Title = "Equipment Simulator - " + ConfigurationFileName;
                    }
                    else
                    {
                        Title = "Equipment Simulator";
                    }

                    if (_EquipmentXAMLHandler == null)
                    {
                        _EquipmentXAMLHandler = new EquipmentXAMLHandler(Container);
                        _EquipmentXAMLHandler.XAMLParsingError += new Action<string>(EquipmentXAMLHandler_XAMLParsingError);
                    }
                    _EquipmentXAMLHandler.SetConfiguration(Configuration);
                    _EquipmentXAMLHandler.XAML = Configuration.EquipmentXAMLString;

                    // The grid shows both the global parameters and the equipment variables. The
                    // collection change handlers refresh it when either one changes.
                    propEquipmentParameters.SelectedObject = new EquipmentParametersWrapper(
                        Configuration.HandlerCollection.GlobalParameters,
                        Configuration.HandlerCollection.EquipmentVariables);

                    // Runs after the new configuration is in place, so the log is named after the
                    // current ConfigurationFileName.
                    InitLogger();

                    //register handler collection event transmitters
                    Configuration.HandlerCollection.OnException += HandlerList_OnException;
                    Configuration.HandlerCollection.OnMessageLog += HandlerList_OnMessageLog;

                    //switch ui elements
                    btStart.IsEnabled = true;
                    btChooseConfigFile.IsEnabled = true;
                    btStop.IsEnabled = false;
                    btSaveConfig.IsEnabled = true;
                    btClearVars.IsEnabled = true;
                    SetEnableDisableReplayButtons();

                    // Stored bounds are applied only on a fresh file choice or the first load, and
                    // only when both width and height are nonzero. The position is reset to 0,0 if
                    // the result is off-screen.
                    if (Configuration.WindowSize != null)
                    {
                        if (firstTime &&
                            Configuration.WindowSize.Width != 0 &&
                            Configuration.WindowSize.Height != 0)
                        {
                            Width = Configuration.WindowSize.Width;
                            Height = Configuration.WindowSize.Height;
                            Left = Configuration.WindowSize.Left;
                            Top = Configuration.WindowSize.Top;
                            if (!IsOnScreen(this))
                            {
                                Top = 0;
                                Left = 0;
                            }
                        }
                    }
                }
                catch (Exception er)
                {
                    // A failure on the very first load can happen before InitLogger has created
                    // the log, hence the check.
                    if (_LogFile != null)
                        _LogFile.WriteErrorLog(er.Message + "\n\r\n\rStack Trace:\n\r" + er.StackTrace);
                    MessageBox.Show(this, er.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// XAML parse errors are reported in the status line rather than in a dialog.
        /// </summary>
        private void EquipmentXAMLHandler_XAMLParsingError(string message)
        {
            LastMessage = message;
        }

        /// <summary>
        /// Only a change to EquipmentXAMLString makes the view re-read the XAML; other property
        /// names are ignored.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "EquipmentXAMLString" && _EquipmentXAMLHandler != null)
            {
                _EquipmentXAMLHandler.XAML = Configuration.EquipmentXAMLString;
            }
        }

        /// <summary>
        /// Disposes any previous logger, then opens one in a Logs folder beside the executable, not
        /// in the current directory. For example, an executable in C:\Sim with tool.xml loaded logs
        /// to C:\Sim\Logs under the name "tool" at the "INFORMATION" level.
        /// </summary>
        private void InitLogger()
        {
            if (_LogFile != null)
            {
                _LogFile.Dispose();
            }

            _LogFile = new Logger(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Logs",
                Path.GetFileNameWithoutExtension(ConfigurationFileName), "INFORMATION", 10000000);
        }

        /// <summary>
        /// Always reloads from disk, even when the name is unchanged.
        /// </summary>
        private void SelectConfig(string configName)
        {
            if (ConfigurationFileName != configName)
            {
                ConfigurationFileName = configName;
            }
            LoadConfiguration(null);
        }

        /// <summary>
        /// Starts the loaded configuration and its ports; it marshals to the UI thread. It does
        /// nothing unless btStart is enabled, which holds only after a successful load and before
        /// Start or Stop. On failure nothing is subscribed, IsConfigStarted stays false and the
        /// buttons are unchanged.
        /// </summary>
        private void Start()
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((Action)Start);
            }
            else
            {
                if (!btStart.IsEnabled)
                    return;

                try
                {
                    // If this throws, the catch below logs it; the logger exists because the load
                    // that enabled btStart created it.
                    Configuration.Start();
                    
                    //register listeners
                    Configuration.HandlerCollection.GlobalParameters.OnChange += GlobalParameters_OnChange;
                    Configuration.HandlerCollection.GlobalParameters.ParameterChanged += GlobalParameters_ParameterChanged;
                    Configuration.HandlerCollection.EquipmentVariables.OnChange += EquipmentVariables_OnChange;
                    Configuration.HandlerCollection.EquipmentVariables.VariableChanged += EquipmentVariables_VariableChanged;
                    Configuration.HandlerCollection.OnPropertyChanged += HandlerCollection_PropertyChanged;

                    // Must be set before OpenPort: the queued ConnectDisConnect pass returns at
                    // once while IsConfigStarted is false.
                    IsConfigStarted = true;

                    OpenPort();

                    // Once running, the configuration file cannot be changed until Stop.
                    btStart.IsEnabled = false;
                    btChooseConfigFile.IsEnabled = false;
                    btStop.IsEnabled = true;
                    btSaveConfig.IsEnabled = true;
                    btClearVars.IsEnabled = true;
                }
                catch (Exception er)
                {
                    _LogFile.WriteErrorLog(er.Message + "\n\r\n\rStack Trace:\n\r" + er.StackTrace);
                    MessageBox.Show(this, er.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Handles HandlerCollection.OnPropertyChanged and the window's own notifications. Only
        /// ShowInternalMessage is forwarded, only to a started configuration, and its value must be
        /// a bool.
        /// </summary>
        private void HandlerCollection_PropertyChanged(string property, object value)
        {
            if (property.Equals("ShowInternalMessage") && Configuration != null && IsConfigStarted)
                Configuration.HandlerCollection.ShowInternalMessage = (bool)value;
        }

        /// <summary>
        /// Marshals to the UI thread, then tears the configuration down: it closes any open port,
        /// unsubscribes, disposes and nulls the configuration, and disposes the XAML handler. With
        /// no configuration it does nothing, e.g. when the window closes after a stop.
        /// </summary>
        private void Stop()
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((Action)Stop);
            }
            else
            {
                if (Configuration != null)
                {
                    if (Configuration.CommunicationParams != null)
                    {
                        // A port counts as open here when its driver exists and is in any state
                        // other than PortClose.
                        if (Configuration.CommunicationParams.FirstOrDefault(
                            c => c.Driver != null && c.Driver.PortState != SecsPortState.PortClose) != null)
                        {
                            // Runs inline, before IsConfigStarted is cleared, so the close pass is
                            // not skipped and the ports are closed before Dispose.
                            this.ConnectDisConnect("Close Port");
                        }
                    }
                    Configuration.PropertyChanged -= Configuration_PropertyChanged;
                    Configuration.HandlerCollection.GlobalParameters.OnChange -= GlobalParameters_OnChange;
                    Configuration.HandlerCollection.GlobalParameters.ParameterChanged -= GlobalParameters_ParameterChanged;
                    Configuration.HandlerCollection.EquipmentVariables.OnChange -= EquipmentVariables_OnChange;
                    Configuration.HandlerCollection.EquipmentVariables.VariableChanged -= EquipmentVariables_VariableChanged;
                    Configuration.HandlerCollection.OnPropertyChanged -= HandlerCollection_PropertyChanged;
                    Configuration.Dispose();
                    Configuration = null;
                    // From here on, any ConnectDisConnect pass still queued on the pool returns
                    // without touching the configuration.
                    IsConfigStarted = false;
                    if (_EquipmentXAMLHandler != null)
                    {
                        _EquipmentXAMLHandler.XAMLParsingError -= EquipmentXAMLHandler_XAMLParsingError;
                        _EquipmentXAMLHandler.Dispose();
                        _EquipmentXAMLHandler = null;
                    }


                    // Start stays disabled because there is no configuration; the callers reload
                    // one with LoadConfiguration, which enables it again.
                    btStart.IsEnabled = false;
                    btChooseConfigFile.IsEnabled = true;
                    btStop.IsEnabled = false;
                    btSaveConfig.IsEnabled = false;
                    btClearVars.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Returns at once; the open, and any 5-second retry, happen on a pool thread.
        /// </summary>
        private void OpenPort()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ConnectDisConnect), "Open Port");
        }
        /// <summary>
        /// Runs one port command: "Open Port", "Close Port" or "Reset Port"; any other string is
        /// ignored. It may run on the UI thread or on a pool thread.
        /// </summary>
        private void ConnectDisConnect(object command)
        {
            // A pass queued on the pool before Stop (the retry after a failed open, or the close
            // after an open that did not reach PortOpen) does nothing once the configuration is
            // stopped, so it neither reads the released configuration nor opens an unstarted one.
            if (!IsConfigStarted)
                return;
            // Only drivers in PortClose are opened. The list is a snapshot taken with ToList.
            if (command.ToString() == "Open Port")
            {
                // Ends as the result of the last driver attempted. For example, two closed drivers
                // where the first opens and the second stays closed give false; when no driver was
                // closed it stays false.
                bool isPortOpen = false;
                foreach (CommunicationParameters param in Configuration.CommunicationParams.ToList<CommunicationParameters>())
                {
                    if (param.Driver.PortState == SecsPortState.PortClose)
                    {
                        //remove in case there in - this way do not get multiple transactions subscription
                        param.Driver.PrimaryIn -= new SecsDriver.PrimaryInHandler(secs_PrimaryIn);
                        param.Driver.SecondaryIn -= new SecsDriver.SecondaryInHandler(secs_SecondaryIn);
                        param.Driver.SecondaryOut -= new SecsDriver.SecondaryOutHandler(secs_SecondaryOut);
                        param.Driver.PrimaryOut -= new SecsDriver.PrimaryOutHandler(secs_PrimaryOut);
                        param.Driver.Connect -= new SecsDriver.ConnectHandler(secs_Connect);
                        param.Driver.Disconnect -= new SecsDriver.DisconnectHandler(secs_Disconnect);
                        param.Driver.Monitor -= new SecsDriver.MonitorHandler(secs_Monitor);
                        param.Driver.SecsWarning -= new SecsDriver.SecsWarningHandler(secs_SecsWarning);
                        param.Driver.SecsError -= new SecsDriver.SecsErrorHandler(secs_SecsError);
                        //re-add
                        param.Driver.PrimaryIn += new SecsDriver.PrimaryInHandler(secs_PrimaryIn);
                        param.Driver.SecondaryIn += new SecsDriver.SecondaryInHandler(secs_SecondaryIn);
                        param.Driver.PrimaryOut += new SecsDriver.PrimaryOutHandler(secs_PrimaryOut);
                        param.Driver.SecondaryOut += new SecsDriver.SecondaryOutHandler(secs_SecondaryOut);
                        param.Driver.Connect += new SecsDriver.ConnectHandler(secs_Connect);
                        param.Driver.Disconnect += new SecsDriver.DisconnectHandler(secs_Disconnect);
                        param.Driver.Monitor += new SecsDriver.MonitorHandler(secs_Monitor);
                        param.Driver.SecsError += new SecsDriver.SecsErrorHandler(secs_SecsError);
                        param.Driver.SecsWarning += new SecsDriver.SecsWarningHandler(secs_SecsWarning);
                        try
                        {
                            // A throw here is logged. This pool thread then sleeps 5 seconds and
                            // queues a new Open Port pass, which returns early if Stop ran in the
                            // meantime.
                            param.Driver.OpenPort();

                            // When OpenPort returns without reaching PortOpen, a Close
                            // Port pass is queued on the pool rather than run inline, so this loop
                            // goes on to the remaining drivers.
                            if (param.Driver.PortState != SecsPortState.PortOpen)
                            {
                                // Queued rather than run inline, so this loop can go on to the
                                // next driver.
                                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ConnectDisConnect), "Close Port");
                                isPortOpen = false;
                            }
                            else
                            {
                                isPortOpen = true;
                            }
                        }
                        catch (Exception Er)
                        {
                            _LogFile.WriteErrorLog("Error during Open Port: " + Er.Message);
                            System.Threading.Thread.Sleep(5000);
                            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ConnectDisConnect), "Open Port");
                        }
                    }
                }
                IsPortOpen = isPortOpen;
            }
            else if (command.ToString() == "Close Port" || command.ToString() == "Reset Port")
            {
                // Detaches this window from every driver, then closes each port that is not in
                // PortClose. needToReset becomes true when at least one ClosePort succeeds; a
                // failed close is only logged.
                bool needToReset = false;
                foreach (CommunicationParameters param in Configuration.CommunicationParams)
                {
                    param.Driver.PrimaryIn -= new SecsDriver.PrimaryInHandler(secs_PrimaryIn);
                    param.Driver.SecondaryIn -= new SecsDriver.SecondaryInHandler(secs_SecondaryIn);
                    param.Driver.SecondaryOut -= new SecsDriver.SecondaryOutHandler(secs_SecondaryOut);
                    param.Driver.PrimaryOut -= new SecsDriver.PrimaryOutHandler(secs_PrimaryOut);
                    param.Driver.Connect -= new SecsDriver.ConnectHandler(secs_Connect);
                    param.Driver.Disconnect -= new SecsDriver.DisconnectHandler(secs_Disconnect);
                    param.Driver.Monitor -= new SecsDriver.MonitorHandler(secs_Monitor);
                    param.Driver.SecsWarning -= new SecsDriver.SecsWarningHandler(secs_SecsWarning);
                    param.Driver.SecsError -= new SecsDriver.SecsErrorHandler(secs_SecsError);
                    // Already-closed drivers are skipped, but IsPortOpen is still cleared for
                    // them.
                    if (param.Driver.PortState != SecsPortState.PortClose)
                    {
                        try
                        {
                            param.Driver.ClosePort();
                            needToReset = true;
                            IsPortOpen = false;
                        }
                        catch (Exception Er)
                        {
                            _LogFile.WriteErrorLog("Error during Close Port: " + Er.Message);
                        }
                    }
                    else
                    {
                        IsPortOpen = false;
                    }

                }

                // The handlers were removed above, so the driver's own Disconnect event no longer
                // reaches secs_Disconnect; this call logs the disconnect and sets the state once.
                if (needToReset)
                {
                    secs_Disconnect();
                }

                // A reset then queues an open when any driver is in PortClose.
                if (command.ToString() == "Reset Port")
                {
                    if (Configuration.CommunicationParams.FirstOrDefault(c => c.Driver.PortState == SecsPortState.PortClose) != null)
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ConnectDisConnect), "Open Port");
                }
            }
        }

        /// <summary>
        /// Restarts a configuration that has at least one port that is not closed. It copies the
        /// in-memory XML before Stop disposes it, reloads from the copy without touching firstTime,
        /// and starts again, so unsaved edits survive the restart.
        /// </summary>
        private void ResetCommunication()
        {
            if (Configuration != null)
            {
                if (Configuration.CommunicationParams != null)
                {
                    if (Configuration.CommunicationParams.FirstOrDefault(c => c.Driver != null) != null)
                    {
                        if (Configuration.CommunicationParams.FirstOrDefault(c => c.Driver.PortState != SecsPortState.PortClose) != null)
                        {
                            XmlDocument document = new XmlDocument();
                            document.InnerXml = Configuration.ConfigDoc.InnerXml;
                            Stop();
                            LoadConfiguration(document);
                            Start();
                        }
                    }
                }
            }
        }

        #endregion Configuration Methods

        #region Textbox related Methods

        /// <summary>
        /// Signature used to call AddTextToTextBox through Dispatcher.Invoke from the driver and
        /// log handlers.
        /// </summary>
        private delegate void UpdateTextBoxDelegate(TextBox theTextBox, string theString);

        /// <summary>
        /// Appends a line unless the CheckBox in the box's Tag is unchecked. Any exception is shown
        /// in a dialog.
        /// </summary>
        private void AddTextToTextBox(TextBox theTextBox, string theString)
        {
            try
            {
                if (theTextBox.Tag != null && theTextBox.Tag is CheckBox && ((CheckBox)theTextBox.Tag).IsChecked == false)
                {
                    return;
                } 
                
                int selectionStart = theTextBox.SelectionStart;
                int selectionLength = theTextBox.SelectionLength;
                // && binds tighter than ||. A non-empty selection, or a caret before the end of
                // the text, is kept; otherwise the box scrolls to the end. For example, a caret at
                // 10 in 50 characters is kept, while a caret at 0 in empty text scrolls.
                bool keepSelection = selectionLength != 0 || selectionStart >= 0 && selectionStart < theTextBox.Text.Length;

                theTextBox.AppendText(theString + "\r\n");
                if (keepSelection)
                {
                    theTextBox.SelectionStart = selectionStart;
                    theTextBox.SelectionLength = selectionLength;
                }
                else
                {
                    theTextBox.ScrollToEnd();
                }
                InvalidateVisual();
            }
            catch (Exception Er)
            {
                MessageBox.Show(Er.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        /// <summary>
        /// Sends the handler's message manually with the global parameters. It adds a "State" value
        /// only when state is given; btChangeState_Click passes null, so the dictionary is empty.
        /// </summary>
        private void PerformStateChange(AutoMessageHandler handler, string state)
        {
            Dictionary<string, string> customValues = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(state))
            {
                customValues["State"] = state;
            }
            handler.ManualSend(customValues, Configuration.HandlerCollection.GlobalParameters, true);
        }

        /// <summary>
        /// Clears only the on-screen text; the log file is untouched.
        /// </summary>
        private void ClearLoggingWindow()
        {
            tbInMessages.Text = string.Empty;
        }

        #endregion Methods

        #region Events

        // Handle button events
        #region OpenFileDialog Events

        private void btChooseConfigFile_Click(object sender, RoutedEventArgs e)
        {
            // Undoes the directory change made by LoadConfiguration before the dialog is set up
            // from ConfigurationFileName.
            Environment.CurrentDirectory = _OriginalWorkingDirectory;
            System.Windows.Forms.OpenFileDialog oFD = new System.Windows.Forms.OpenFileDialog();
            oFD.AddExtension = true;
            // A name that does not exist yet can be picked; it is loaded below as an empty
            // XmlDocument.
            oFD.CheckFileExists = false;
            oFD.CheckPathExists = true;
            oFD.DefaultExt = "xml";
            oFD.FileName = ConfigurationFileName;
            oFD.Filter = "Config Files|*.xml|All Files|*.*";
            oFD.FilterIndex = 1;
            oFD.InitialDirectory = Path.GetDirectoryName(ConfigurationFileName);
            oFD.Multiselect = false;
            oFD.RestoreDirectory = true;
            oFD.SupportMultiDottedExtensions = true;
            oFD.Title = "Choose Configuration File";
            oFD.ValidateNames = true;
            if (oFD.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // A newly chosen file may apply its stored window bounds.
                    firstTime = true;
                    ConfigurationFileName = oFD.FileName;
                    if (System.IO.File.Exists(ConfigurationFileName))
                    {
                        SelectConfig(ConfigurationFileName);
                    }
                    else
                    {
                        //config invalid
                        LoadConfiguration(new XmlDocument());
                    }
                }
                catch (Exception Er)
                {
                    MessageBox.Show(Er.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        }
        #endregion OpenFileDialog Events

        #region Design Buttons Events
        /// <summary>
        /// Stores the current window bounds in the configuration, then saves its XML document to
        /// ConfigurationFileName. It does nothing when no configuration, file name or document is
        /// present.
        /// </summary>
        private void btSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Configuration != null && !string.IsNullOrEmpty(ConfigurationFileName) && Configuration.ConfigDoc != null)
                {
                    Configuration.WindowSize = new WindowSize(Width, Height, Top, Left);
                    // Saves against the startup folder, matching how LoadConfiguration resolved
                    // the name, then moves back to the configuration's folder.
                    Environment.CurrentDirectory = _OriginalWorkingDirectory;
                    Configuration.ConfigDoc.Save(ConfigurationFileName);
                    Environment.CurrentDirectory = Path.GetDirectoryName(Path.GetFullPath(ConfigurationFileName));
                    wasSaved = true;
                }
            }
            catch (Exception Er)
            {
                MessageBox.Show(Er.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                wasSaved = false;
            }
        }

        /// <summary>
        /// Start ignores the click unless btStart is enabled.
        /// </summary>
        private void btStart_Click(object sender, RoutedEventArgs e)
        {
            Start();
        }

        /// <summary>
        /// Stops the running configuration and reloads it, unstarted, from a copy of its in-memory
        /// XML. Unsaved edits survive, and firstTime is false so the window stays where it is.
        /// </summary>
        private void btStop_Click(object sender, RoutedEventArgs e)
        {
            //close any floating form
            XmlDocument doc = null;
            if (_Configuration != null)
            {
                _Configuration.HandlerCollection.CloseWindow();

                doc = new XmlDocument();
                // Copied before Stop, which disposes and nulls the configuration.
                doc.InnerXml = _Configuration.ConfigDoc.InnerXml;
            }
            firstTime = false;
            Stop();
            LoadConfiguration(doc);
        }
        #endregion Design Buttons Events

        #region Configuration Events
        /// <summary>
        /// Logs the exception with its stack trace on the UI thread, and shows a dialog only when
        /// allowMsgBox is true.
        /// </summary>
        private void HandlerList_OnException(Exception ex, bool allowMsgBox)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((OnExceptionDelegate)HandlerList_OnException, new object[] { ex, allowMsgBox });
            }
            else
            {
                //log it
                _LogFile.WriteErrorLog(ex.Message + "\r\n\r\nStack Trace:\r\n" + ex.StackTrace);
                //message it
                if (allowMsgBox)
                {
                    MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        private void HandlerList_OnMessageLog(string message)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((OnMessageLogDelegate)HandlerList_OnMessageLog, new object[] { message });
            }
            else
            {
                // A log message appears only when the debug checkbox is checked, and
                // AddTextToTextBox also requires the ckLogMessages checkbox.
                if (ckShowDebugMessage.IsChecked == true)
                {
                    tbInMessages.Dispatcher.Invoke(new UpdateTextBoxDelegate(AddTextToTextBox), tbInMessages, message);
                }
            }
        }
        /// <summary>
        /// Refreshes the parameter grid and keeps EquipmentState in step with a variable named
        /// "State". Refresh, or removing it, restores the "State" placeholder. On Add, the text of
        /// the value's Item child element is used, e.g.
        /// &lt;Value&gt;&lt;Item&gt;IDLE&lt;/Item&gt;&lt;/Value&gt; gives "IDLE", else its
        /// ToString(), else the placeholder.
        /// </summary>
        private void EquipmentVariables_OnChange(object sender, CollectionChangedEventArgs<EquipmentVariable> e)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((CollectionChangedEvent<EquipmentVariable>)EquipmentVariables_OnChange, new object[] { sender, e });
            }
            else
            {
                EquipmentVariable changingItem = e.AffectedItem;
                propEquipmentParameters.Refresh();

                switch (e.ChangeType)
                {
                    case System.ComponentModel.CollectionChangeAction.Refresh:
                        EquipmentState = "State";
                        break;
                    case System.ComponentModel.CollectionChangeAction.Remove:
                        if (changingItem != null && changingItem.Name == "State")
                        {
                            EquipmentState = "State";
                        }
                        break;
                    case System.ComponentModel.CollectionChangeAction.Add:
                        if (changingItem != null && changingItem.Name == "State")
                        {
                            if (changingItem.CurrentValue is XmlNode)
                            {
                                EquipmentState = (changingItem.CurrentValue as XmlNode)["Item"].InnerText;
                            }
                            else if (changingItem.CurrentValue != null)
                            {
                                EquipmentState = changingItem.CurrentValue.ToString();
                            }
                            else
                            {
                                EquipmentState = "State";
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Value change of one variable, passed as sender. Unlike the Add case, a null CurrentValue
        /// leaves EquipmentState unchanged.
        /// </summary>
        private void EquipmentVariables_VariableChanged(object sender, EventArgs e)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((EventHandler)EquipmentVariables_VariableChanged, new object[] { sender, e });
            }
            else
            {
                propEquipmentParameters.Refresh();
                EquipmentVariable changingItem = sender as EquipmentVariable;
                if (changingItem.Name == "State")
                {
                    if (changingItem.CurrentValue is XmlNode)
                    {
                        EquipmentState = (changingItem.CurrentValue as XmlNode)["Item"].InnerText;
                    }
                    else if (changingItem.CurrentValue != null)
                    {
                        EquipmentState = changingItem.CurrentValue.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// A parameter named "State" updates EquipmentState from the Item child of its XmlValue;
        /// without that child the display is left unchanged.
        /// </summary>
        private void GlobalParameters_ParameterChanged(object sender, EventArgs e)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((EventHandler)GlobalParameters_ParameterChanged, new object[] { sender, e });
            }
            else
            {
                propEquipmentParameters.Refresh();
                EquipmentParameter changingItem = sender as EquipmentParameter;
                if (changingItem.Name == "State")
                {
                    if (changingItem.XmlValue["Item"] != null)
                    {
                        EquipmentState = changingItem.XmlValue["Item"].InnerText;
                    }
                }
            }
        }
        /// <summary>
        /// Same rules as EquipmentVariables_OnChange but read from XmlValue. A "State" parameter
        /// and a "State" variable write the same display, so whichever changes last is shown.
        /// </summary>
        private void GlobalParameters_OnChange(object sender, CollectionChangedEventArgs<EquipmentParameter> e)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((CollectionChangedEvent<EquipmentParameter>)GlobalParameters_OnChange, new object[] { sender, e });
            }
            else
            {
                EquipmentParameter changingItem = e.AffectedItem;
                propEquipmentParameters.Refresh();
                
                switch (e.ChangeType)
                {
                    case System.ComponentModel.CollectionChangeAction.Refresh:
                        EquipmentState = "State";
                        break;
                    case System.ComponentModel.CollectionChangeAction.Remove:
                        if (changingItem != null && changingItem.Name == "State")
                        {
                            EquipmentState = "State";
                        }
                        break;
                    case System.ComponentModel.CollectionChangeAction.Add:
                        if (changingItem != null && changingItem.Name == "State")
                        {
                            if (changingItem.XmlValue["Item"] != null)
                            {
                                EquipmentState = changingItem.XmlValue["Item"].InnerText;
                            }
                            else
                            {
                                EquipmentState = "State";
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        #endregion

        #region Driver Events

        /// <summary>
        /// Driver warnings and errors go only to the log file, tagged with their code and category.
        /// </summary>
        private void secs_SecsWarning(SecsWarning secsWarning)
        {
            _LogFile.WriteLog("WARNING: " + secsWarning.ErrorCode.ToString() + " : " + secsWarning.ErrorText, "WARNING");
        }

        private void secs_SecsError(SecsError secsErr)
        {
            _LogFile.WriteLog("ERROR: " + secsErr.ErrorCode.ToString() + " : " + secsErr.ErrorText, "ERROR");
        }

        /// <summary>
        /// Logs the disconnect and shows the red state. If any driver is still not in PortClose, it
        /// runs Reset Port inline, which closes every port and queues reopening for the closed
        /// ones. ConnectDisConnect also calls this directly after closing ports.
        /// </summary>
        private void secs_Disconnect()
        {
            _LogFile.WriteLog("<<< Disconnected", "WARNING");
            CommunicationState = "Disconnected";

            if (Configuration.CommunicationParams.FirstOrDefault(c => c.Driver.PortState != SecsPortState.PortClose) != null)
            {
                ConnectDisConnect("Reset Port");
            }
        }

        /// <summary>
        /// Raw driver trace text goes only to the log file, not to the screen.
        /// </summary>
        private void secs_Monitor(string srData)
        {
            _LogFile.WriteLog(srData, "INFORMATION");
        }

        private void secs_Connect()
        {
            _LogFile.WriteLog("<<< Connected", "WARNING");
            CommunicationState = "Connected";
        }

        /// <summary>
        /// Incoming reply: it is logged with "--&gt;" and appended to the message box with a
        /// timestamp. The trailing "\r\n" plus the one AddTextToTextBox adds leaves a blank line
        /// between entries. Stream 1, function 2 gives the ID "S1F2", and a transaction named
        /// "S1F2" adds no name.
        /// </summary>
        private void secs_SecondaryIn(SecsTransaction trans)
        {
            string message = SecsFormatHelper.FormatSecsMessage(trans.Secondary.ToString());

            string timeStamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
            _LogFile.WriteLog("--> " + message, "INFORMATION");
            tbInMessages.Dispatcher.Invoke(new UpdateTextBoxDelegate(AddTextToTextBox), tbInMessages, "--> (" + timeStamp + ") " + message + "\r\n");

            string messageID = "S" + trans.Secondary.Stream.ToString() + "F" + trans.Secondary.Function.ToString();
            LastMessage = timeStamp + " : " + messageID + (trans.Name != messageID ? " , " + trans.Name : "");
        }

        /// <summary>
        /// Incoming primary message, with the same output as secs_SecondaryIn. The description is
        /// added, without arrow or timestamp, only when ShowInternalMessage is on. Exceptions are
        /// logged, not rethrown to the driver.
        /// </summary>
        private void secs_PrimaryIn(SecsTransaction trans)
        {
            string messageID = "S" + trans.Primary.Stream + "F" + trans.Primary.Function;
            try
            {
                string message = SecsFormatHelper.FormatSecsMessage(trans.Primary.ToString());

                string timeStamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
                _LogFile.WriteLog("--> " + message, "INFORMATION");
                tbInMessages.Dispatcher.Invoke(new UpdateTextBoxDelegate(AddTextToTextBox), tbInMessages, "--> (" + timeStamp + ") " + message + "\r\n");

                //show transaction description
                if (!string.IsNullOrEmpty(trans.Description)  && _ShowInternalMessage)
                    tbInMessages.Dispatcher.Invoke(new UpdateTextBoxDelegate(AddTextToTextBox), tbInMessages, trans.Description);

                LastMessage = timeStamp + " : " + messageID + (trans.Name != messageID ? " , " + trans.Name : "");
            }
            catch (Exception Er)
            {
                _LogFile.WriteLog("EXCEPTION in OnPrimaryIn: " + Er.Message, "ERROR");
            }


        }

        /// <summary>
        /// Outgoing reply, marked "&lt;--"; the box takes a fresh DateTime.Now rather than the
        /// timeStamp used for LastMessage.
        /// </summary>
        private void secs_SecondaryOut(SecsTransaction trans)
        {
            string message = SecsFormatHelper.FormatSecsMessage(trans.Secondary.ToString());
            string timeStamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
            _LogFile.WriteLog("<-- " + message, "INFORMATION");
            tbInMessages.Dispatcher.Invoke(new UpdateTextBoxDelegate(AddTextToTextBox), tbInMessages, "<-- (" + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + ") " + message + "\r\n");

            string messageID = "S" + trans.Secondary.Stream.ToString() + "F" + trans.Secondary.Function.ToString();
            LastMessage = timeStamp + " : " + messageID + (trans.Name != messageID ? " , " + trans.Name : "");
        }

        /// <summary>
        /// Outgoing primary message, marked "&lt;--", with the optional description handled as for
        /// incoming primaries.
        /// </summary>
        private void secs_PrimaryOut(SecsTransaction trans)
        {
            string message = SecsFormatHelper.FormatSecsMessage(trans.Primary.ToString());
            string timeStamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
            _LogFile.WriteLog("<-- " + message, "INFORMATION");
            tbInMessages.Dispatcher.Invoke(new UpdateTextBoxDelegate(AddTextToTextBox), tbInMessages, "<-- (" + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + ") " + message + "\r\n");

            //show transaction description
            if (!string.IsNullOrEmpty(trans.Description) && _ShowInternalMessage)
                tbInMessages.Dispatcher.Invoke(new UpdateTextBoxDelegate(AddTextToTextBox), tbInMessages, trans.Description);

            string messageID = "S" + trans.Primary.Stream.ToString() + "F" + trans.Primary.Function.ToString();
            LastMessage = timeStamp + " : " + messageID + (trans.Name != messageID ? " , " + trans.Name : "");
        }

        #endregion

        #region Form Buttons Events

        /// <summary>
        /// Clears only the global parameters; the equipment variables are kept.
        /// </summary>
        private void btClearVars_Click(object sender, RoutedEventArgs e)
        {
            if (this.Configuration != null)
            {
                if (this.Configuration.HandlerCollection != null)
                {
                    if (this.Configuration.HandlerCollection.GlobalParameters != null)
                    {
                        this.Configuration.HandlerCollection.GlobalParameters.Clear();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Stop closes ports and disposes the configuration. It does nothing if the configuration
        /// is already stopped.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Stop();
        }
        private void btClearMessages_Click(object sender, RoutedEventArgs e)
        {
            ClearLoggingWindow();
        }
        /// <summary>
        /// Sends the first handler named "ChangeState" without a state value; with no such handler
        /// the click does nothing. Errors are logged and shown.
        /// </summary>
        private void btChangeState_Click(object sender, RoutedEventArgs e)
        {
            if (this.Configuration != null)
            {
                if (this.Configuration.HandlerCollection != null)
                {
                    AutoMessageHandler handler = this.Configuration.HandlerCollection.FirstOrDefault((AutoMessageHandler h) => h.Name == "ChangeState");
                    if (handler != null)
                    {
                        try
                        {
                            PerformStateChange(handler, null);
                        }
                        catch (Exception er)
                        {
                            _LogFile.WriteErrorLog(er.Message + "\n\r\n\rStack Trace:\n\r" + er.StackTrace);
                            MessageBox.Show(er.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Element 0 of the command line is the program itself, so a first argument names a
        /// configuration to load and start. BeginInvoke defers this until loading finishes, and
        /// DoEvents lets pending work above Background priority run first.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string[] CmdLine = Environment.GetCommandLineArgs();
            if (CmdLine.Length > 1)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    DoEvents();
                    SelectConfig(CmdLine[1]);
                    Start();
                }));
            }
        }

        /// <summary>
        /// Closing runs inline on the UI thread, while opening is queued on the pool; focus then
        /// moves to the tab control.
        /// </summary>
        private void btPortState_Click(object sender, RoutedEventArgs e)
        {
            // Open Port goes to the pool through OpenPort, so drivers that connect slowly or the
            // 5-second retry wait do not block the window.
            if (IsPortOpen)
            {
                this.ConnectDisConnect("Close Port");
            }
            else
            {
                this.OpenPort();
            }
            tabControl.Focus();
        }

        /// <summary>
        /// Compares the saved file with the in-memory XML, ignoring any WindowSize element, and
        /// asks about unsaved changes. Cancel keeps the window open; Yes saves and keeps it open if
        /// the save failed; No closes without saving. The window bounds are stored in the user
        /// settings in every case that closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Configuration != null && !string.IsNullOrEmpty(ConfigurationFileName) && Configuration.ConfigDoc != null)
            {
                XmlDocument doc = new XmlDocument();
                // A relative name is read against the startup directory, where Save writes it; a
                // file not saved yet stays an empty document, so it counts as unsaved changes.
                string savedFileName = Path.Combine(_OriginalWorkingDirectory, ConfigurationFileName);
                // Path.Combine returns an absolute ConfigurationFileName unchanged.
                if (File.Exists(savedFileName))
                    doc.Load(savedFileName);
                var savedDoc = RemoveWindowSizeString(doc.InnerXml);
                var loadedDoc = RemoveWindowSizeString(Configuration.ConfigDoc.InnerXml);
                if (savedDoc != loadedDoc)
                {
                    MessageBoxResult messageBoxResult = MessageBox.Show("There is some unsaved changes on configuration. Do you want to save them?", "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
                    if (messageBoxResult == MessageBoxResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                    else if (messageBoxResult == MessageBoxResult.Yes)
                    {
                        btSaveConfig_Click(null, null);
                        if (!wasSaved)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
            }

            Properties.Settings.Default.MainWindow_Size = new Size(Width, Height);
            Properties.Settings.Default.MainWindow_Location = new Point(Left, Top);
            Properties.Settings.Default.Save();
        }

        private void ckShowDebugMessage_Checked(object sender, RoutedEventArgs e)
        {
            // The checkbox value is routed through ShowInternalMessage so a started configuration
            // also receives it.
            ShowInternalMessage = (e.Source as CheckBox).IsChecked == true;
        }

        /// <summary>
        /// Removes the first &lt;WindowSize&gt;...&lt;/WindowSize&gt; span; 13 is the length of
        /// "&lt;/WindowSize&gt;". For example, "a&lt;WindowSize&gt;x&lt;/WindowSize&gt;b" gives
        /// wsStart 1 and wsEnd 14 + 13 = 27, so the result is "ab". A self-closing or attributed
        /// tag does not match, and the text is returned unchanged.
        /// </summary>
        private string RemoveWindowSizeString(string xml)
        {
            int wsStart = xml.IndexOf("<WindowSize>");
            if (wsStart == -1)
                return xml;

            int wsEnd = xml.IndexOf("</WindowSize>") + 13;
            StringBuilder sb = new StringBuilder();
            sb.Append(xml.Substring(0, wsStart));
            sb.Append(xml.Substring(wsEnd, xml.Length - wsEnd));
            return sb.ToString();
        }

        private void btChooseSide_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the replay side between Primary and Secondary.
            if (sender is Button)
            {
                ReplayDirection = ReplayDirection == MessageDirection.Primary ? MessageDirection.Secondary : MessageDirection.Primary;
            }
        }

        
        /// <summary>
        /// Loads a replay log into Player and its list. The dialog allows names that do not exist,
        /// so existence is checked here and a missing file is reported through the dialog below.
        /// </summary>
        private void btChooseReplayFile_Click(object sender, RoutedEventArgs e)
        {
            Environment.CurrentDirectory = _OriginalWorkingDirectory;
            System.Windows.Forms.OpenFileDialog oFD = new System.Windows.Forms.OpenFileDialog();
            oFD.AddExtension = true;
            oFD.CheckFileExists = false;
            oFD.CheckPathExists = true;
            oFD.DefaultExt = "log";
            oFD.FileName = ConfigurationFileName;
            oFD.Filter = "Log Files|*.log|All Files|*.*";
            oFD.FilterIndex = 1;
            oFD.InitialDirectory = Path.GetDirectoryName(ConfigurationFileName);
            oFD.Multiselect = false;
            oFD.RestoreDirectory = true;
            oFD.SupportMultiDottedExtensions = true;
            oFD.Title = "Choose Log File";
            oFD.ValidateNames = true;
            if (oFD.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    if (!File.Exists(oFD.FileName))
                        throw new FileNotFoundException("File not found!");
                    
                    ReplayFileName = oFD.FileName;
                    // This text also feeds SetEnableDisableReplayButtons.
                    tbLoadLog.Text = oFD.FileName;
                    //load it
                    LoadReplay(new XmlDocument());
                    
                    
                }
                catch (Exception Er)
                {
                    MessageBox.Show(Er.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Stops playback, then does the same stop-and-reload as btStop_Click, keeping unsaved
        /// configuration edits.
        /// </summary>
        private void btStopReplay_Click(object sender, RoutedEventArgs e)
        {
            if (Player != null) Player.Stop();
            //close any floating form
            XmlDocument doc = null;
            if (_Configuration != null)
            {
                _Configuration.HandlerCollection.CloseWindow();

                doc = new XmlDocument();
                doc.InnerXml = _Configuration.ConfigDoc.InnerXml;
            }
            firstTime = false;
            Stop();
            LoadConfiguration(doc);
        }

        /// <summary>
        /// Start does nothing if the configuration is already started or not loaded, while the
        /// player is started regardless.
        /// </summary>
        private void btStartReplay_Click(object sender, RoutedEventArgs e)
        {
            Start();
            if (Player != null) Player.Start();
        }


        /// <summary>
        /// Marshals to the UI thread, disposes any previous player, and builds a new one from
        /// ReplayFileName; the doc argument is only passed along when marshalling. Errors are
        /// logged when a logger exists and are shown in a dialog.
        /// </summary>
        private void LoadReplay(XmlDocument doc)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.Invoke((Action<XmlDocument>)LoadReplay, new object[] { doc });
            }
            else
            {
                try
                {
                    if (Player != null)
                        Player.Dispose();

                    Player = new Player(ReplayFileName);
                    // The list shows the player's messages, and its selection fills the two detail
                    // boxes.
                    lbReplayListItem.ItemsSource = Player.SecsGemMessages;
                    SetEnableDisableReplayButtons();
                }
                catch (Exception er)
                {
                    if (_LogFile != null)
                    {
                        _LogFile.WriteErrorLog(er.Message + "\r\n\r\nStack Trace:\r\n\r\n" + er.StackTrace);
                    }
                    MessageBox.Show(this, er.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void btIgnoreList_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void lbReplayListItem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lbReplayListItem.SelectedItem != null)
            {
                // The selected item is treated as a SecsGemMessage: the primary's complete text
                // goes to one box and the secondary's to the other.
                tbReplyEntrySingleItem.Text = (lbReplayListItem.SelectedItem as SecsGemMessage).Primary.GetCompleteMessage();
                tbReplyEntrySingleItemJson.Text = (lbReplayListItem.SelectedItem as SecsGemMessage).Secondary.GetCompleteMessage();
            }
        }

        private void SetEnableDisableReplayButtons()
        {
            // Replay can start only with a configuration loaded and a log path shown;
            // LoadConfiguration and LoadReplay call this to refresh it.
            this.btStartReplay.IsEnabled = Configuration != null && !string.IsNullOrEmpty(tbLoadLog.Text);
        }
        #endregion Events
    }
}
