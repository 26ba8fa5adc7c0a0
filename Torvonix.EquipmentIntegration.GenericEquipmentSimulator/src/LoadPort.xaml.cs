/*
 * A WPF user control that simulates one load port: the user places a carrier by typing an id, or
 * removes it, and the control either sends a configured SECS message handler or sets CarrierId
 * itself. Each CarrierId change recolours the place and remove buttons and, on shared output
 * ports, writes the id to a file in a SharedLoadPorts folder. Shared input ports read that file
 * when set up, then watch it and replay its content through the same set and clear path, on the UI
 * thread. Changing IsShared, SharedId or ShareType rebuilds the watcher, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Torvonix.SECS.AutoSecsHandler;
using System.Windows.Controls;
using System.Threading;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// Interaction logic for LoadPort.xaml
    /// </summary>
    public partial class LoadPort : UserControl, IDisposable
    {
        #region Properties

        #region CarrierId

        /// <summary>
        /// An empty or null id enables Place, disables Remove and clears the backdrop; any other id
        /// does the reverse and paints the backdrop lime. The id is then passed to
        /// WriteCarrierIdToFile on every change, whatever its source. The default value is null, so
        /// the constructor's assignment of "" counts as a change and sets the first colours.
        /// </summary>
        public static DependencyProperty CarrierIdProperty = DependencyProperty.Register(
            "CarrierId",
            typeof(string),
            typeof(LoadPort),new PropertyMetadata(
                new PropertyChangedCallback((d, e) =>
                                             {
                                                 //Update colors
                                                 if (string.IsNullOrEmpty((string)e.NewValue))
                                                 {
                                                     (d as LoadPort).PlaceBackground = Brushes.Lime;
                                                     (d as LoadPort).PlaceForeground = Brushes.Black;
                                                     (d as LoadPort).RemoveBackground = Brushes.Transparent;
                                                     (d as LoadPort).RemoveForeground = Brushes.Black;
                                                     (d as LoadPort).BackColor = Brushes.Transparent;
                                                     (d as LoadPort).bPlace.IsEnabled = true;
                                                     (d as LoadPort).bRemove.IsEnabled = false;
                                                 }
                                                 else
                                                 {
                                                     (d as LoadPort).PlaceBackground = Brushes.Transparent;
                                                     (d as LoadPort).PlaceForeground = Brushes.Black;
                                                     (d as LoadPort).RemoveBackground = Brushes.Red;
                                                     (d as LoadPort).RemoveForeground = Brushes.White;
                                                     (d as LoadPort).BackColor = Brushes.Lime;
                                                     (d as LoadPort).bPlace.IsEnabled = false;
                                                     (d as LoadPort).bRemove.IsEnabled = true;
                                                 }

                                                 //Write file
                                                 (d as LoadPort).WriteCarrierIdToFile((string)e.NewValue);
                                             })));
        /// <summary>
        /// Writes made here raise the change callback above, so colours and the shared file follow
        /// every assignment.
        /// </summary>
        public string CarrierId
        {
            get
            {
                return (string)GetValue(CarrierIdProperty);
            }
            set
            {
                SetValue(CarrierIdProperty, value);
            }
        }

        #endregion CarrierId

        #region Header

        /// <summary>
        /// Holds the heading text built by CalculateHeader from PortNumber and SharedId; it has no
        /// default, so it stays null until either of those changes.
        /// </summary>
        private static DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header",
            typeof(string),
            typeof(LoadPort),
            null);
        private string Header
        {
            get
            {
                return (string)GetValue(HeaderProperty);
            }
            set
            {
                SetValue(HeaderProperty, value);
            }
        }

        #endregion Header

        #region PortNumber

        /// <summary>
        /// Any change rebuilds Header. For example, PortNumber 2 with SharedId "A" gives "Port 2 -
        /// A", and with an empty SharedId it gives "Port 2".
        /// </summary>
        public static DependencyProperty PortNumberProperty = DependencyProperty.Register(
            "PortNumber",
            typeof(int),
            typeof(LoadPort), new PropertyMetadata(
                new PropertyChangedCallback((d, e) =>
                                            {
                                                (d as LoadPort).CalculateHeader();
                                            })));
        public int PortNumber
        {
            get
            {
                return (int)GetValue(PortNumberProperty);
            }
            set
            {
                SetValue(PortNumberProperty, value);
            }
        }

        #endregion PortNumber

        #region BackColor

        /// <summary>
        /// This brush and the four Place and Remove brushes below are set only by the CarrierId
        /// callback. They have no default metadata, so they stay null until CarrierId first
        /// changes.
        /// </summary>
        private static DependencyProperty BackColorProperty = DependencyProperty.Register(
            "BackColor",
            typeof(Brush),
            typeof(LoadPort),
            null);
        private Brush BackColor
        {
            get
            {
                return (Brush)GetValue(BackColorProperty);
            }
            set
            {
                SetValue(BackColorProperty, value);
            }
        }

        #endregion BackColor

        #region PlaceBackground

        private static DependencyProperty PlaceBackgroundProperty = DependencyProperty.Register(
            "PlaceBackground",
            typeof(Brush),
            typeof(LoadPort),
            null);
        private Brush PlaceBackground
        {
            get
            {
                return (Brush)GetValue(PlaceBackgroundProperty);
            }
            set
            {
                SetValue(PlaceBackgroundProperty, value);
            }
        }

        #endregion PlaceBackground

        #region PlaceForeground

        private static DependencyProperty PlaceForegroundProperty = DependencyProperty.Register(
            "PlaceForeground",
            typeof(Brush),
            typeof(LoadPort),
            null);
        private Brush PlaceForeground
        {
            get
            {
                return (Brush)GetValue(PlaceForegroundProperty);
            }
            set
            {
                SetValue(PlaceForegroundProperty, value);
            }
        }

        #endregion PlaceForeground

        #region RemoveBackground

        private static DependencyProperty RemoveBackgroundProperty = DependencyProperty.Register(
            "RemoveBackground",
            typeof(Brush),
            typeof(LoadPort),
            null);
        private Brush RemoveBackground
        {
            get
            {
                return (Brush)GetValue(RemoveBackgroundProperty);
            }
            set
            {
                SetValue(RemoveBackgroundProperty, value);
            }
        }

        #endregion RemoveBackground

        #region RemoveForeground

        private static DependencyProperty RemoveForegroundProperty = DependencyProperty.Register(
            "RemoveForeground",
            typeof(Brush),
            typeof(LoadPort),
            null);
        private Brush RemoveForeground
        {
            get
            {
                return (Brush)GetValue(RemoveForegroundProperty);
            }
            set
            {
                SetValue(RemoveForegroundProperty, value);
            }
        }

        #endregion RemoveForeground

        #region IsShared

        /// <summary>
        /// IsShared, SharedId and ShareType each rebuild the watcher when they change. Setting all
        /// three in turn therefore runs setup up to three times, and intermediate states without
        /// IsShared or a SharedId simply drop the watcher.
        /// </summary>
        public static DependencyProperty IsSharedProperty = DependencyProperty.Register(
            "IsShared",
            typeof(bool),
            typeof(LoadPort),
            new PropertyMetadata(new PropertyChangedCallback((d, e) =>
            {
                (d as LoadPort).InitializeSharedLoadPort();
            })));
        public bool IsShared
        {
            get
            {
                return (bool)GetValue(IsSharedProperty);
            }
            set
            {
                SetValue(IsSharedProperty, value);
            }
        }

        #endregion IsShared

        #region SharedId

        /// <summary>
        /// SharedId also feeds the header text, so it recalculates Header as well as the watcher.
        /// </summary>
        public static DependencyProperty SharedIdProperty = DependencyProperty.Register(
            "SharedId",
            typeof(string),
            typeof(LoadPort),
            new PropertyMetadata(new PropertyChangedCallback((d, e) =>
            {
                (d as LoadPort).InitializeSharedLoadPort();
                (d as LoadPort).CalculateHeader();
            })));
        public string SharedId
        {
            get
            {
                return (string)GetValue(SharedIdProperty);
            }
            set
            {
                SetValue(SharedIdProperty, value);
            }
        }

        #endregion SharedId

        #region ShareType

        public static DependencyProperty ShareTypeProperty = DependencyProperty.Register(
            "ShareType",
            typeof(SharedLoadPortType),
            typeof(LoadPort),
            new PropertyMetadata(new PropertyChangedCallback((d, e) =>
            {
                (d as LoadPort).InitializeSharedLoadPort();
            })));
        public SharedLoadPortType ShareType
        {
            get
            {
                return (SharedLoadPortType)GetValue(ShareTypeProperty);
            }
            set
            {
                SetValue(ShareTypeProperty, value);
            }
        }

        #endregion ShareType

        #region CarrierPlacedCommand

        /// <summary>
        /// This and the next two commands name the handler to look up first. If the name is empty
        /// or matches no handler, the lookup falls back to the fixed names "CarrierPlaced",
        /// "CarrierPlacedNoId" or "CarrierRemoved".
        /// </summary>
        public static DependencyProperty CarrierPlacedCommandProperty = DependencyProperty.Register(
            "CarrierPlacedCommand",
            typeof(string),
            typeof(LoadPort),
            null);
        public string CarrierPlacedCommand
        {
            get
            {
                return (string)GetValue(CarrierPlacedCommandProperty);
            }
            set
            {
                SetValue(CarrierPlacedCommandProperty, value);
            }
        }

        #endregion CarrierPlacedCommand

        #region CarrierPlacedNoIdCommand

        public static DependencyProperty CarrierPlacedNoIdCommandProperty = DependencyProperty.Register(
            "CarrierPlacedNoIdCommand",
            typeof(string),
            typeof(LoadPort),
            null);
        public string CarrierPlacedNoIdCommand
        {
            get
            {
                return (string)GetValue(CarrierPlacedNoIdCommandProperty);
            }
            set
            {
                SetValue(CarrierPlacedNoIdCommandProperty, value);
            }
        }

        #endregion CarrierPlacedNoIdCommand

        #region CarrierRemovedCommand

        public static DependencyProperty CarrierRemovedCommandProperty = DependencyProperty.Register(
            "CarrierRemovedCommand",
            typeof(string),
            typeof(LoadPort),
            null);
        public string CarrierRemovedCommand
        {
            get
            {
                return (string)GetValue(CarrierRemovedCommandProperty);
            }
            set
            {
                SetValue(CarrierRemovedCommandProperty, value);
            }
        }

        #endregion CarrierRemovedCommand

        /// <summary>
        /// The path is relative, so it resolves against the process working directory. Every read
        /// creates the folder if it is missing.
        /// </summary>
        private string SharedPortFilePath
        {
            get
            {
                string filePath = @".\SharedLoadPorts";

                if (!Directory.Exists(filePath))
                    Directory.CreateDirectory(filePath);

                return filePath;
            }
        }
        /// <summary>
        /// XmlConvert.EncodeLocalName escapes characters that are not valid in an XML name. For
        /// example, a space becomes _x0020_, so "Port A" maps to "Port_x0020_A.dat". The property
        /// returns "" while the port is not shared or has no SharedId.
        /// </summary>
        private string SharedPortFileName
        {
            get
            {
                if (!IsShared || string.IsNullOrEmpty(SharedId))
                    return "";
                else
                    return System.Xml.XmlConvert.EncodeLocalName(SharedId) + ".dat";
            }
        }
        /// <summary>
        /// Returns "" in the same cases as the file name. Callers only use it after checking
        /// IsShared and SharedId themselves, or through File.Exists.
        /// </summary>
        private string SharedPortFileFullPath
        {
            get
            {
                if (!IsShared || string.IsNullOrEmpty(SharedId))
                    return "";
                else
                    return SharedPortFilePath + "\\" + SharedPortFileName;
            }
        }

        /// <summary>
        /// Exists only for shared Input or InputAndOutput ports. It is replaced on each setup and
        /// released in Dispose.
        /// </summary>
        private FileSystemWatcher _Watcher = null;

        #endregion Properties

        #region LoadPort Configuration Service

        /// <summary>
        /// CarrierId is set after InitializeComponent because its callback touches bPlace and
        /// bRemove. LayoutRoot, not the control, gets itself as DataContext, so the control's own
        /// DataContext stays inherited for the EquipmentXAMLContext lookup.
        /// </summary>
        public LoadPort()
        {
            InitializeComponent();
            CarrierId = "";
            LayoutRoot.DataContext = this;
        }

        /// <summary>
        /// Only an explicit false from the dialog cancels. An empty entry still goes on and selects
        /// the no-id handler.
        /// </summary>
        private void bPlace_Click(object sender, RoutedEventArgs e)
        {
            string carrierId = string.Empty;

            if (InputBox.Show("CarrierId:", ref carrierId, Window.GetWindow(this)) != false)
            {
                SetCarrierId(carrierId);
            }
        }

        /// <summary>
        /// The suffix " - " plus SharedId is added only when SharedId is non-empty.
        /// </summary>
        private void CalculateHeader()
        {
            Header = "Port " + PortNumber.ToString() + (!string.IsNullOrEmpty(SharedId) ? " - " + SharedId : "");
        }

        /// <summary>
        /// For an empty id the lookup order is CarrierPlacedNoIdCommand, then "CarrierPlacedNoId",
        /// then CarrierPlacedCommand, then "CarrierPlaced". For a non-empty id only the last two
        /// are tried. When a handler is found, this method sends it and leaves CarrierId unchanged.
        /// </summary>
        private void SetCarrierId(string carrierId)
        {
            // This reads the inherited DataContext. If it is not an EquipmentXAMLContext, no
            // handler is searched and the id is assigned directly.
            EquipmentXAMLContext context = this.DataContext as EquipmentXAMLContext;
            Torvonix.SECS.AutoSecsHandler.AutoMessageHandler handlerToSend = null;
            if (context != null)
            {
                if (string.IsNullOrEmpty(carrierId))
                {
                    //Load "CarrierPlacedNoId" from File configuration
                    if (!string.IsNullOrEmpty(CarrierPlacedNoIdCommand))
                        handlerToSend = context.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == CarrierPlacedNoIdCommand);
                    // This is reached when the command name is empty or matches nothing.
                    if (handlerToSend == null)
                        handlerToSend = context.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == "CarrierPlacedNoId");
                }
                // An empty id with no no-id handler falls through here, so a plain CarrierPlaced
                // handler can still be sent with an empty CarrierID.
                if (handlerToSend == null)
                {
                    //Load "CarrierPlaced" from File configuration
                    if (!string.IsNullOrEmpty(CarrierPlacedCommand))
                        handlerToSend = context.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == CarrierPlacedCommand);
                    if (handlerToSend == null)
                        handlerToSend = context.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == "CarrierPlaced");
                }
            }

            //Trigger the event
            if (handlerToSend != null)
            {
                // The handler receives this port's number and the new id, together with the
                // collection's global parameters.
                Dictionary<string, string> properties = new Dictionary<string, string>();
                properties["PortNumber"] = PortNumber.ToString();
                properties["CarrierID"] = carrierId;
                handlerToSend.ManualSend(properties, context.Configuration.HandlerCollection.GlobalParameters, true);
            }
            else
            {
                // With no handler found, the id is applied locally, which runs the recolour and
                // file-write callback.
                CarrierId = carrierId;
            }
        }

        /// <summary>
        /// This mirrors SetCarrierId, but tries only CarrierRemovedCommand and then
        /// "CarrierRemoved".
        /// </summary>
        private void ClearCarrierId()
        {
            Torvonix.SECS.AutoSecsHandler.AutoMessageHandler handlerToSend = null;
            EquipmentXAMLContext context = this.DataContext as EquipmentXAMLContext;
            if (context != null)
            {
                //Load "CarrierRemoved" from File configuration
                if (!string.IsNullOrEmpty(CarrierRemovedCommand))
                    handlerToSend = context.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == CarrierRemovedCommand);
                if (handlerToSend == null)
                    handlerToSend = context.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == "CarrierRemoved");
            }
            //Trigger the event
            if (handlerToSend != null)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();
                properties["PortNumber"] = PortNumber.ToString();
                // The current id is sent before anything clears it, so the message carries the
                // carrier being removed.
                properties["CarrierID"] = CarrierId;
                handlerToSend.ManualSend(properties, context.Configuration.HandlerCollection.GlobalParameters, true);
            }
            else
            {
                // Without a handler, clearing is local and takes the "empty" branch of the
                // CarrierId callback.
                CarrierId = "";
            }
        }

        /// <summary>
        /// Only Output and InputAndOutput ports publish their id. For InputAndOutput the port also
        /// watches this file, so its own write comes back as an event, and LoadCarrierIdFromFile
        /// ignores it because the value matches CarrierId.
        /// </summary>
        private void WriteCarrierIdToFile(string carrierId)
        {
            if (IsShared && !string.IsNullOrEmpty(SharedId) && 
                (ShareType == SharedLoadPortType.Output || ShareType == SharedLoadPortType.InputAndOutput))
            {
                File.WriteAllText(SharedPortFileFullPath, carrierId);
            }
        }
        
        /// <summary>
        /// This makes up to 100 read attempts, sleeping 100 ms after each failure, so it can block
        /// the calling thread for about ten seconds. A missing file, or reads that all fail, leaves
        /// carrierId null, which leads to ClearCarrierId even when CarrierId is already empty.
        /// </summary>
        private void LoadCarrierIdFromFile()
        {
            string carrierId = null;
            if (File.Exists(SharedPortFileFullPath))
            {
                for (int iAttempt = 0; iAttempt < 100; iAttempt++)
                {
                    try
                    {
                        carrierId = File.ReadAllText(SharedPortFileFullPath);
                        // A match returns with no side effects. An empty file with CarrierId ""
                        // also matches, so repeated events for the same content do nothing.
                        if (carrierId == CarrierId)
                        { //We already have the value
                            return;//We don't want to raise the placed carrier event
                        }
                    }
                    catch
                    {//I know that this could close the app, but we can't log this error anywhere else
                        Thread.Sleep(100);
                        continue; //File in use, wait a moment and try again
                    }
                    // This is reached only after a successful read that differs from CarrierId,
                    // and ends the retry loop.
                    break;
                }
            }
            //Set new Carrier Id
            if (string.IsNullOrEmpty(carrierId))
            {
                ClearCarrierId();
            }
            else
            {
                SetCarrierId(carrierId);
            }
        }

        /// <summary>
        /// Any previous watcher is released first, so reconfiguring never leaves two watchers on
        /// different files. Output-only ports get no watcher at all.
        /// </summary>
        private void InitializeSharedLoadPort()
        {
            try
            {
                if (_Watcher != null)
                {
                    _Watcher.Dispose();
                    _Watcher = null;
                }

                if (IsShared && !string.IsNullOrEmpty(SharedId))
                {
                    string fileName = SharedPortFileName;
                    string filePath = SharedPortFilePath;

                    if (ShareType == SharedLoadPortType.Input || ShareType == SharedLoadPortType.InputAndOutput)
                    {
                        try
                        {
                            // The current file content is applied once before watching starts, so
                            // a value written earlier is picked up without waiting for a change.
                            LoadCarrierIdFromFile();
                        }
                        catch
                        {//I know that this could close the app, but we can't log this error anywhere else
                        }
                        // The filter is the exact encoded file name, so only this port's shared
                        // file raises events.
                        _Watcher = new FileSystemWatcher(filePath, fileName);
                        _Watcher.IncludeSubdirectories = false;
                        // Created and Changed go to the same handler. Deletion raises nothing,
                        // because no Deleted handler is attached, so removing the file does not
                        // clear the carrier.
                        _Watcher.NotifyFilter = NotifyFilters.FileName |   //The most important one, we need to trigger events when file is created
                                                NotifyFilters.Size |
                                                NotifyFilters.LastWrite |
                                                NotifyFilters.CreationTime;

                        _Watcher.Changed += new FileSystemEventHandler(SharedFile_Changed);
                        _Watcher.Created += new FileSystemEventHandler(SharedFile_Changed);
                        _Watcher.EnableRaisingEvents = true;
                    }
                }
            }
            catch
            {//I know that this could close the app, but we can't log this error anywhere else
            }
        }

        /// <summary>
        /// FileSystemWatcher raises events on a worker thread, while the dependency properties
        /// touched by LoadCarrierIdFromFile belong to the UI thread.
        /// </summary>
        private void SharedFile_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (Thread.CurrentThread != this.Dispatcher.Thread)
                { // we are on background thread. post the message to UI thread.
                    // Invoke is synchronous, so the watcher thread waits until the load, including
                    // any retries, has finished on the UI thread.
                    this.Dispatcher.Invoke(
                        (Action)(() =>
                        {
                            try
                            {
                                LoadCarrierIdFromFile();
                            }
                            catch
                            {//I know that this could close the app, but we can't log this error anywhere else
                            }
                        }));
                }
                else
                {
                    LoadCarrierIdFromFile();
                }
            }
            catch
            {//I know that this could close the app, but we can't log this error anywhere else
            }
        }

        #endregion LoadPort Configuration Service

        /// <summary>
        /// Removal goes through the same handler lookup as file-driven clears.
        /// </summary>
        private void bRemove_Click(object sender, RoutedEventArgs e)
        {
            ClearCarrierId();
        }

        /// <summary>
        /// The watcher of a shared input port is disposed and the data contexts are released.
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
                // Once the inherited context is gone, any later set or clear finds no handler and
                // assigns CarrierId directly.
                this.DataContext = null;
                LayoutRoot.DataContext = null;
            }
            catch
            {//I know that this could close the app, but we can't log this error anywhere else
            }
        }

    }
}
