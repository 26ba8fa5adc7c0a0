/*
 * Drives the equipment simulator's Configuration, handler collection, variables and Logger without
 * the window, joining them as the main window would. Most tests load the shipped sample
 * configuration with the driver moved to a free port; two connect an HSMS host driver to it and
 * check the reply and the port closing. Others check that an empty document loads, that window
 * size survives a save, that logs keep their level and size limit, and that the App.xaml start
 * page is compiled into the simulator assembly. Every Configuration is disposed in a using or
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Torvonix.EquipmentIntegration.GenericEquipmentSimulator;
using Torvonix.EquipmentIntegration.GenericEquipmentSimulator.PropertyGrid;
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.Driver;
using Torvonix.Utilities;
using Xunit;

namespace Torvonix.Tests
{
    /// <summary>
    /// The simulator's window cannot run here; these go through the classes it creates, the way
    /// MainWindow joins them.
    /// </summary>
    public class SimulatorTests
    {
        /// <summary>
        /// The shipped sample configuration, with its library pointed at the shipped default library
        /// and its driver at the given port.
        /// </summary>
        private static XmlDocument SampleConfiguration(int port)
        {
            // Files are read from the Configs folder beside the test assembly.
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configs", "SampleConfiguration.xml"));
            // An absolute library path makes loading independent of the working directory.
            doc["SimulatorConfig"]["LibraryFileName"].InnerText = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configs", "DefaultLibrary.xsc");
            // Only the first driver item's local port is changed; the tests expect the sample to
            // hold a single driver.
            doc.SelectSingleNode("//Drivers/Item/NetworkPortLocal").InnerText = port.ToString();
            return doc;
        }

        /// <summary>
        /// Loads it as MainWindow.LoadConfiguration does, which takes the handlers' exceptions
        /// (without it they go to a message box).
        /// </summary>
        private static Configuration Load(int port)
        {
            Configuration config = new Configuration(SampleConfiguration(port));
            // An empty handler is enough to take the exceptions, which are then dropped.
            config.HandlerCollection.OnException += delegate { };
            return config;
        }

        [Fact]
        public void LoadsSampleAndEmptyConfiguration()
        {
            int port = TestSupport.FreePort();
            using (Configuration config = Load(port))
            {
                SecsDriver driver = config.HandlerCollection.Drivers["Equipment"];
                // The driver reached by name and the one reached through CommunicationParams must
                // be the same object.
                Assert.Same(config.CommunicationParams.Single().Driver, driver);
                Assert.Equal(port, driver.NetworkPortLocal);
                Assert.Equal(SecsDriver.HSMSConnectionMode.PASSIVE, driver.ConnectionMode);
                // Shows that the driver uses the library named in the configuration, where S1F13's
                // reply is S1F14.
                Assert.Equal("S1F14", driver.NewTransaction(1, 13).Secondary.Name);
                // Handlers must come back in the order the sample lists them.
                Assert.Equal(new[] { "AreYouThere", "EstablishCommunications", "ChangeState" }, config.HandlerCollection.Select(h => h.Name));
                Assert.Equal("SIMULATOR", config.CustomParameters.Single().Value);
                Assert.Equal(800, config.WindowSize.Width);
                Assert.Contains("my:AutoVariableValueChanger", config.EquipmentXAMLString);
            }

            // A document with no root still builds a configuration, with empty collections and a
            // zero window size.
            using (Configuration config = new Configuration(new XmlDocument()))
            {
                Assert.Empty(config.CommunicationParams);
                Assert.Empty(config.HandlerCollection);
                Assert.Equal(0, config.WindowSize.Width);
            }
        }

        [Fact]
        public void StartedSampleAnswersHostAndClosesPort()
        {
            int port = TestSupport.FreePort();
            Configuration config = Load(port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            try
            {
                config.Start();
                // As ConnectDisConnect("Open Port") does.
                foreach (CommunicationParameters param in config.CommunicationParams)
                {
                    // Only closed ports are opened; either way, each one must end up open.
                    if (param.Driver.PortState == SecsPortState.PortClose)
                        param.Driver.OpenPort();
                    Assert.Equal(SecsPortState.PortOpen, param.Driver.PortState);
                }
                int disconnects = 0;
                // The disconnect arrives on a driver thread, hence Interlocked and the wait below.
                host.Disconnect += delegate { Interlocked.Increment(ref disconnects); };
                host.OpenPort();
                TestSupport.WaitFor(() => host.PortState == SecsPortState.PortOpen && host.IsConnected);

                SecsTransaction trans = host.NewTransaction(1, 1);
                // The host is active and connects to the simulator's passive port.
                trans.SendAndWait();
                Assert.Equal("SIMULATOR", trans.Secondary.Item[0].ASCII);

                // As ConnectDisConnect("Close Port") does.
                config.CommunicationParams.Single().Driver.ClosePort();
                // The host must see the simulator's port closing as a disconnect.
                TestSupport.WaitFor(() => disconnects == 1);
            }
            finally
            {
                TestSupport.Close(host);
                config.Dispose();
            }
        }

        [Fact]
        public void DisposingStartedConfigurationClosesItsPort()
        {
            int port = TestSupport.FreePort();
            Configuration config = Load(port);
            SecsDriver driver = config.CommunicationParams.Single().Driver;
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            try
            {
                int disconnects = 0;
                host.Disconnect += delegate { Interlocked.Increment(ref disconnects); };
                // Opens the simulator's passive driver first, then the host, without calling
                // Start.
                TestSupport.Connect(driver, host);

                // Dispose alone, with no ClosePort, must close the port.
                config.Dispose();
                Assert.Equal(SecsPortState.PortClose, driver.PortState);
                TestSupport.WaitFor(() => disconnects == 1);
            }
            finally
            {
                TestSupport.Close(host);
                // A second Dispose after the one above; the test passes only if it does not throw.
                config.Dispose();
            }
        }

        [Fact]
        public void LoggerKeepsLevelAndStartsNewFilePastSize()
        {
            string dir = Path.Combine(Path.GetTempPath(), "TorvonixLogs" + Guid.NewGuid().ToString("N"));
            try
            {
                // Level "ERROR" keeps errors and drops the INFORMATION line; 10000 is the file
                // size limit.
                using (Logger errorsOnly = new Logger(dir, "errors", "ERROR", 10000))
                {
                    errorsOnly.WriteLog("dropped", "INFORMATION");
                    errorsOnly.WriteErrorLog("kept");
                }
                // Read after the logger is disposed; the file must hold exactly one line, and that
                // line contains the kept error.
                Assert.Contains("kept", Assert.Single(File.ReadAllLines(Path.Combine(dir, "errors.log"))));

                // A limit of 100 is small enough that the second write goes to a new file.
                using (Logger all = new Logger(dir, "all", "INFORMATION", 100))
                {
                    all.WriteLog("first line of some length", "INFORMATION");
                    all.WriteLog("second line of some length", "INFORMATION");
                }
                Assert.Contains("first line", File.ReadAllText(Path.Combine(dir, "all.log")));
                // The new file takes the name with _1 before the extension.
                Assert.Contains("second line", File.ReadAllText(Path.Combine(dir, "all_1.log")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void StateVariableShowsAndRaisesChanges()
        {
            using (Configuration config = Load(TestSupport.FreePort()))
            {
                EquipmentVariable state = config.HandlerCollection.EquipmentVariables.NamedVariable["State"];
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<V><Item>Down</Item></V>");
                // CurrentValue takes an XML element whose Item child holds the value.
                state.CurrentValue = doc.DocumentElement;
                // The property grid's converter shows that Item text as the variable's string.
                Assert.Equal("Down", new EquipmentVariableConverter().ConvertTo(null, CultureInfo.InvariantCulture, state, typeof(string)));

                List<string> changes = new List<string>();
                // Subscribed after the direct set above, so only the handler's change is recorded.
                config.HandlerCollection.EquipmentVariables.VariableChanged += (sender, e) => changes.Add(((EquipmentVariable)sender).Name + "=" + ((EquipmentVariable)sender).CurrentValue);
                // The State button's handler, with the value its dialog would give.
                config.HandlerCollection.First(h => h.Name == "ChangeState").ManualSend(new Dictionary<string, string> { { "State", "Running" } }, config.HandlerCollection.GlobalParameters, false);
                // The handler must set the variable exactly once, to the value given in the
                // dictionary.
                Assert.Equal(new[] { "State=Running" }, changes);
            }
        }

        [Fact]
        public void StartupUriNamesACompiledPage()
        {
            XmlDocument app = new XmlDocument();
            // App.xaml is read from the simulator project's source folder, four levels above the
            // test output.
            app.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "Torvonix.EquipmentIntegration.GenericEquipmentSimulator", "src", "App.xaml"));
            string startupUri = app.DocumentElement.GetAttribute("StartupUri");
            System.Reflection.Assembly simulator = typeof(Configuration).Assembly;
            // WPF compiles each XAML page into a .baml entry in the assembly's .g.resources, keyed
            // by its lower-case path.
            using (Stream stream = simulator.GetManifestResourceStream(simulator.GetName().Name + ".g.resources"))
            using (System.Resources.ResourceReader reader = new System.Resources.ResourceReader(stream))
            {
                List<string> names = new List<string>();
                foreach (System.Collections.DictionaryEntry entry in reader)
                    names.Add((string)entry.Key);
                // The StartupUri with a .baml extension, lower-cased, must match one of those
                // keys.
                Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), names);
            }
        }

        [Fact]
        public void SavedWindowSizeLoadsAgain()
        {
            string file = Path.GetTempFileName();
            try
            {
                string saved;
                using (Configuration config = Load(TestSupport.FreePort()))
                {
                    // Setting WindowSize writes it into ConfigDoc, which is then saved as it
                    // stands.
                    config.WindowSize = new WindowSize(1024, 768, 5, 6);
                    config.ConfigDoc.Save(file);
                    saved = config.ConfigDoc.OuterXml;
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                using (Configuration config = new Configuration(doc))
                {
                    Assert.Equal("Width: 1024 Height: 768 Top: 5 Left: 6", config.WindowSize.ToString());
                    // Loading the saved file must leave the document unchanged.
                    Assert.Equal(saved, config.ConfigDoc.OuterXml);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
