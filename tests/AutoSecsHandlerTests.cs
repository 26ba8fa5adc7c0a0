/*
 * Exercises the rule engine end to end. Each test loads Handlers.config.xml, points the equipment
 * driver's local port at a free port, builds that driver from the communication parameters and
 * registers it under its configured name in the handler collection. The collection's handlers then
 * answer what a real host driver sends over HSMS. The host records every primary it receives and
 * replies when a reply is wanted, and handler exceptions are collected in a list. Some tests check
 * the configuration objects, XPath navigators, expression parser and format helper directly, and
 * Dispose closes both drivers after each test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.AutoSecsHandler.XPathNavigators;
using Torvonix.SECS.Driver;
using Xunit;

namespace Torvonix.Tests
{
    /// <summary>
    /// The rule engine as the simulator joins it: drivers built from the configuration's
    /// communication parameters, registered in the handler collection, answered by its handlers.
    /// </summary>
    public class AutoSecsHandlerTests : IDisposable
    {
        private readonly XmlDocument config = new XmlDocument();
        private readonly CommunicationParametersCollection commParams;
        private readonly AutoMessageHandlerCollection handlers;
        private readonly SecsDriver equipment;
        private readonly SecsDriver host;
        /// <summary>
        /// Primaries the equipment sends to the host, filled from the host's PrimaryIn handler on a
        /// driver thread, so every read in the tests takes the same lock.
        /// </summary>
        private readonly List<SecsTransaction> hostPrimaryIn = new List<SecsTransaction>();
        /// <summary>
        /// Exceptions the handler collection reports through OnException; most tests expect it
        /// empty, and only the conversion test provokes entries.
        /// </summary>
        private readonly List<Exception> errors = new List<Exception>();

        public AutoSecsHandlerTests()
        {
            config.Load(TestSupport.DataPath("Handlers.config.xml"));
            int port = TestSupport.FreePort();
            // The port is rewritten in the loaded XML before the communication parameters read it,
            // so the driver they build listens on the free port.
            config.SelectSingleNode("//Drivers/Item/NetworkPortLocal").InnerText = port.ToString();

            commParams = new CommunicationParametersCollection(config.DocumentElement["CommunicationParams"]);
            commParams.ReadFromXml();
            equipment = commParams[0].Driver;
            equipment.Library = new SecsLibrary(equipment);
            equipment.Library.ParseXSCFile(TestSupport.DataPath("Test.xsc"));

            handlers = new AutoMessageHandlerCollection(config.DocumentElement["HandlerList"]);
            // Registers the driver under the name taken from the communication parameters, which
            // the configuration test shows to be EQ.
            handlers.Drivers.Add(commParams[0].Name, equipment);
            handlers.Running = true;
            handlers.ReadFromXml();
            // As the simulator does: without a subscriber, a failed send shows a message box.
            handlers.OnException += delegate (Exception ex, bool allowMsgBox) { lock (errors) errors.Add(ex); };

            host = TestSupport.NewHsmsDriver(true, port);
            // Answering every primary that wants a reply lets the equipment's W follow-ups, sent
            // one after another, each get their reply.
            host.PrimaryIn += delegate (SecsTransaction trans)
            {
                lock (hostPrimaryIn) hostPrimaryIn.Add(trans);
                if (trans.NeedReply) trans.Reply();
            };
            TestSupport.Connect(equipment, host);
        }

        public void Dispose()
        {
            TestSupport.Close(host, equipment);
        }

        /// <summary>
        /// Sends a primary from the host and blocks until its reply arrives; a non-null lot
        /// overwrites the ASCII value of the primary's first item, so that message's template must
        /// have an item there.
        /// </summary>
        private SecsTransaction HostSendAndWait(int stream, int function, string lot = null)
        {
            SecsTransaction trans = host.NewTransaction(stream, function);
            if (lot != null)
                trans.Primary.Item[0].ASCII = lot;
            trans.SendAndWait();
            return trans;
        }

        [Fact]
        public void AnswersWithTheHandlersReplyFilledFromAnEquipmentVariable()
        {
            string internalXml = null;
            // OnMessageLog receives the handler's internal XML view of the message; the last one
            // logged is kept and checked for the driver name and the equipment variable block.
            handlers.OnMessageLog += delegate (string message) { internalXml = message; };

            SecsTransaction trans = HostSendAndWait(1, 1);

            Assert.Equal(2, trans.Secondary.Function);
            Assert.Equal("MODEL-7", trans.Secondary.Item[0].ASCII);
            Assert.Equal("1.0", trans.Secondary.Item[1].ASCII);
            // The log may arrive after the reply, so the test waits for it before checking its
            // text.
            TestSupport.WaitFor(() => internalXml != null);
            Assert.Contains("<Driver Value=\"EQ\">", internalXml);
            // Carriage returns are stripped so the expected newline-only layout matches whatever
            // line ending the log uses.
            Assert.Contains("\n  <EquipmentVariables>\n    <Item Id=\"1\" Name=\"ModelName\" IsReadOnly=\"True\" type=\"Ascii\">MODEL-7</Item>", internalXml.Replace("\r", ""));
        }

        [Fact]
        public void SendsTheHandlersFollowUpMessagesInOrderAfterItFires()
        {
            HostSendAndWait(1, 1);

            // One S6F11 W per equipment variable, each answered before the next, then the one
            // that $Run:Second sends.
            TestSupport.WaitFor(() => { lock (hostPrimaryIn) return hostPrimaryIn.Count == 3; });
            Assert.All(hostPrimaryIn, t => Assert.Equal("S6F11", "S" + t.Primary.Stream + "F" + t.Primary.Function));
            // The first two follow-ups both carry 7 in their first U4 item and the variable names
            // in their second item; the third, from the Second handler, has SECOND as its first
            // item.
            Assert.Equal(new uint[] { 7, 7 }, hostPrimaryIn.Take(2).Select(t => t.Primary.Item[0].U4[0]));
            Assert.Equal(new[] { "ModelName", "Version", "SECOND" }, new[] { hostPrimaryIn[0].Primary.Item[1].ASCII, hostPrimaryIn[1].Primary.Item[1].ASCII, hostPrimaryIn[2].Primary.Item[0].ASCII });
            Assert.Equal(new[] { true, true, true }, hostPrimaryIn.Select(t => t.NeedReply));
            Assert.Empty(errors);
        }

        [Fact]
        public void AnswersOnceWhenNoHandlerIsEnabled()
        {
            // With every handler disabled, the message must still get exactly one reply, counted
            // on the equipment's SecondaryOut, and the host must see no error.
            foreach (AutoMessageHandler handler in handlers)
                handler.IsEnabled = false;
            int replies = 0;
            List<SecsError> hostErrors = new List<SecsError>();
            equipment.SecondaryOut += delegate { System.Threading.Interlocked.Increment(ref replies); };
            host.SecsError += delegate (SecsError error) { lock (hostErrors) hostErrors.Add(error); };

            HostSendAndWait(1, 1);
            // The pause leaves time for an extra reply or a host error to show up before the count
            // is checked.
            System.Threading.Thread.Sleep(500);

            Assert.Equal(1, replies);
            Assert.Empty(hostErrors);
        }

        [Fact]
        public void DirectiveItemsAfterExpressionItemsKeepTheTemplatesOrder()
        {
            // A "*" line attaches an expression or $ directive to the item before it; each
            // computed value must land in its own item in template order: Sum(3, 4) gives 7 in the
            // U4, then MODEL-7, then the driver name EQ, then the literal END.
            handlers.Single(h => h.Name == "AreYouThere").ReplyMessageString =
                "<L <U4 0> * Return(Sum(3, 4)) <A ''> * GetVarValue(ModelName) <A ''> * $Driver <A 'END'> >";

            SecsTransaction trans = HostSendAndWait(1, 1);

            SecsItem[] items = trans.Secondary.Item.GetChildList();
            Assert.Equal(7u, items[0].U4[0]);
            Assert.Equal(new[] { "MODEL-7", "EQ", "END" }, items.Skip(1).Select(i => i.ASCII));

            // A false $If inserts nothing; "a" is already there, so $IfEmpty inserts nothing either.
            handlers.Single(h => h.Name == "AreYouThere").ReplyMessageString =
                "<L <A 'a'> <A ''> * $If:false() <A ''> * $IfEmpty:E <A ''> * $Driver >";
            Assert.Equal(new[] { "a", "EQ" }, HostSendAndWait(1, 1).Secondary.Item.GetChildList().Select(i => i.ASCII));
        }

        [Fact]
        public void FollowUpWithoutRepetitionLinesIsSentOnce()
        {
            // With its repetition XPaths cleared, the first follow-up goes out once instead of
            // once per equipment variable, so the host sees two primaries in all.
            handlers.Single(h => h.Name == "AreYouThere").SendMessageList[0].RepetitionsXPath.Clear();

            HostSendAndWait(1, 1);

            TestSupport.WaitFor(() => { lock (hostPrimaryIn) return hostPrimaryIn.Count == 2; });
            Assert.Equal(7u, hostPrimaryIn[0].Primary.Item[0].U4[0]);
            Assert.Equal("SECOND", hostPrimaryIn[1].Primary.Item[0].ASCII);
            Assert.Empty(errors);
        }

        [Fact]
        public void ConfigObjectsKeepTheirXmlInStep()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Item><Name>Lot</Name><Index/><Value>OLD</Value></Item>");
            // The parameter wraps the given Item node; a value set through the object must read
            // back the same.
            EquipmentParameter parameter = new EquipmentParameter(doc.DocumentElement);
            parameter.Value = "NEW";
            Assert.Equal("NEW", parameter.Value);

            // Swapping two items through the indexer swaps their nodes.
            SecsMessagePropertiesCollection list = handlers.Single(h => h.Name == "AreYouThere").SendMessageList;
            SecsMessageProperties first = list[0];
            // Swapping through the indexer must reorder the underlying Item nodes too, and the
            // handler must still send all three follow-ups without error afterward.
            list[0] = list[1];
            list[1] = first;
            Assert.Equal(new[] { "RunSecond", "Report" }, list.Node.SelectNodes("Item/Name").Cast<XmlNode>().Select(n => n.InnerText));
            HostSendAndWait(1, 1);
            TestSupport.WaitFor(() => { lock (hostPrimaryIn) return hostPrimaryIn.Count == 3; });
            Assert.Empty(errors);
        }

        [Fact]
        public void NavigatorOverATransactionComparesPositionsAndEditsValues()
        {
            // The navigator presents a transaction as an XML tree rooted at an element named
            // Transaction; its first child's first child is the Stream element, and clones compare
            // as the same position.
            CustomXPathNavigator root = new CustomXPathNavigator(equipment.NewTransaction(1, 1), "Transaction");
            XPathNavigator top = root.Clone();
            top.MoveToFirstChild();
            Assert.False(root.IsSamePosition(top));
            Assert.True(root.IsDescendant(top));

            XPathNavigator stream = top.Clone();
            stream.MoveToFirstChild();
            Assert.Equal("Stream", stream.Name);
            Assert.True(stream.IsSamePosition(stream.Clone()));
            SecsTransactionXPathNavigator child = new SecsTransactionXPathNavigator(equipment.NewTransaction(1, 1), "T", new ScalarXPathNavigator(1, "P", null, 0), 0);
            Assert.True(child.IsSamePosition(child.Clone()));

            // A navigator over an item type value: SetValue on its child changes what Value reads
            // back, here from Ascii to Binary.
            XPathNavigator type = new CustomXPathNavigator(SecsItem.ItemType.Ascii, "Type");
            type.MoveToFirstChild();
            type.SetValue("Binary");
            Assert.Equal("Binary", type.Value);
        }

        [Fact]
        public void PicksAParameterFromTheMessageAndItsConditionSelectsTheHandler()
        {
            // The lot goes in as the primary's first item and is stored in the global LotID
            // parameter; a handler condition on it picks the reply: A plus the lot for LOT-A, only
            // OTHER for LOT-B.
            SecsTransaction first = HostSendAndWait(1, 3, "LOT-A");
            Assert.Equal(new[] { "A", "LOT-A" }, first.Secondary.Item.GetChildList().Select(i => i.ASCII));
            Assert.Equal("LOT-A", handlers.GlobalParameters.Single(p => p.Name == "LotID").Value);

            SecsTransaction second = HostSendAndWait(1, 3, "LOT-B");
            Assert.Equal(new[] { "OTHER" }, second.Secondary.Item.GetChildList().Select(i => i.ASCII));
            Assert.Equal("LOT-B", handlers.GlobalParameters.Single(p => p.Name == "LotID").Value);
        }
        [Fact]
        public void ExpressionFunctionsReadAndWriteParametersAndVariables()
        {
            XmlDocument message = new XmlDocument();
            message.LoadXml("<Message><Primary/></Message>");
            // The parser reads the given XML as its input and uses the collection's parameters and
            // variables; CreateParam writes a Parameters/Item node into that input, which the
            // later XPath check reads back.
            ExpressionAnalyzerParser parser = new ExpressionAnalyzerParser();
            parser.InputNode = message;
            parser.InternalParameters = handlers.GlobalParameters;
            parser.InternalVariables = handlers.EquipmentVariables;

            // The backslash escapes the comma inside the quoted text, so the result is the single
            // value A,B.
            Assert.Equal("A,B", parser.Process("\"A\\,B\""));
            // Return evaluates both arguments but yields the first, MODEL-7, while CreateParam
            // still records Slot index 2 as W-9.
            Assert.Equal("MODEL-7", parser.Process("Return(GetVarValue(ModelName), CreateParam(Slot, 2, \"W-9\"))"));
            Assert.Equal("W-9", parser.Process("GetParamValue(Slot, 2)"));
            Assert.Equal("W-9", message.SelectSingleNode("/Message/Parameters/Item[Name='Slot' and Index='2']/Value").InnerText);
            // A missing index and an XPath that selects nothing both give null, while an unknown
            // function name comes back as its own text.
            Assert.Null(parser.Process("GetParamValue(Slot, 3)"));
            Assert.Null(parser.Process("XPath(/Message/None)"));
            Assert.Equal("Unknown(1, 2)", parser.Process("Unknown(1, 2)"));
        }

        [Fact]
        public void CommunicationParametersBuildTheDriverFromTheConfiguration()
        {
            Assert.Equal("EQ", commParams[0].Name);
            Assert.Equal(SecsDriver.HSMSConnectionMode.PASSIVE, equipment.ConnectionMode);
            Assert.Equal(SecsDriver.SecsProtocolType.HSMS, equipment.Protocol);
            Assert.Equal(7, equipment.T3);
            Assert.Equal(3, equipment.DeviceID);
            Assert.Equal(45, equipment.T4);
            // T4 is 45 both in the driver and in the XML it was read from.
            Assert.Equal("45", config.SelectSingleNode("//Drivers/Item/T4").InnerText);

            // The flag set on the parameters object must reach the XML, because a fresh collection
            // loaded from a copy of that XML builds a driver with it set; that second driver is
            // disposed after the check.
            commParams[0].AllowtDuplicatedBlocks = true;
            XmlDocument saved = new XmlDocument();
            saved.LoadXml(config.OuterXml);
            CommunicationParametersCollection loaded = new CommunicationParametersCollection(saved.DocumentElement["CommunicationParams"]);
            loaded.ReadFromXml();
            try
            {
                Assert.True(loaded[0].Driver.AllowtDuplicatedBlocks);
            }
            finally
            {
                loaded[0].Driver.Dispose();
            }
        }

        [Fact]
        public void FormatHelperTurnsAMessageIntoXml()
        {
            SecsTransaction trans = equipment.NewTransaction(1, 1);
            trans.Primary.Item = SecsItemHelper.FromSmlToSecsItem("<L <A 'LOT'> <U2 1 2> <L <BOOLEAN True>> >");

            // The helper writes driver name, stream and function, then the primary with arrays as
            // Array and nested lists as L, then the secondary the new transaction already holds.
            XmlDocument xml = SecsFormatHelper.MessageToXml(trans);

            Assert.Equal("<Message><Driver Value=\"EQ\"></Driver><Stream>1</Stream><Function>1</Function>"
                + "<Primary><Item>LOT</Item><Array><Item>1</Item><Item>2</Item></Array><L><Item>True</Item></L></Primary>"
                + "<Secondary><Item>MDLN</Item><Item>1.0</Item></Secondary></Message>",
                Torvonix.Utilities.Utilities.GetFormatedXml(xml, false, ""));
        }

        [Fact]
        public void StringFormatKeepsEachValueInItsPlaceWhenAnXPathSelectsNothing()
        {
            // $StringFormat takes a format and XPaths; a path that selects nothing still fills its
            // own slot with empty text, so {0} stays empty and {1} gets stream 1, giving -1.
            handlers.Single(h => h.Name == "AreYouThere").ReplyMessageString =
                "<L <A ''> * $StringFormat:\"{0}-{1}\",\"/Message/Missing\",\"/Message/Stream\" >";

            SecsTransaction trans = HostSendAndWait(1, 1);

            Assert.Equal("-1", trans.Secondary.Item[0].ASCII);
        }

        [Fact]
        public void AValueThatDoesNotConvertToTheItemsTypeIsReportedNotSentAsZero()
        {
            AutoMessageHandler handler = handlers.Single(h => h.Name == "AreYouThere");
            int replies = 0;
            equipment.SecondaryOut += delegate { Interlocked.Increment(ref replies); };

            // Neither EQ nor MODEL-7 converts to a U4; each attempt must report a FormatException
            // instead of replying, so the two sends yield two errors and no SecondaryOut.
            handler.ReplyMessageString = "<L <U4 0> * $XPathFirst:/Message/Driver/@Value >";
            // Send is used instead of SendAndWait because no reply is expected to come.
            host.NewTransaction(1, 1).Send();
            TestSupport.WaitFor(() => { lock (errors) return errors.Count == 1; });
            handler.ReplyMessageString = "<L <U4 0> * GetVarValue(ModelName) >";
            host.NewTransaction(1, 1).Send();
            TestSupport.WaitFor(() => { lock (errors) return errors.Count == 2; });

            Assert.All(errors, e => Assert.IsType<FormatException>(e));
            Assert.Equal(0, replies);
        }

        [Fact]
        public void AnUntypedTemplateTakesTheSelectedNodesTypeAsJis8TextOrAsAList()
        {
            const string lot = "\u30ED\u30C3\u30C8";
            // A <V> item has no type of its own: it takes the type attribute of the node its XPath
            // selects. The JIS8 Lot becomes code page 932 bytes, and the L node becomes a two-item
            // list whose untyped Slot comes out as ASCII.
            handlers.Single(h => h.Name == "Second").SendMessageList[0].MessageString =
                "<L <V> * $XPath:/Message/Lot <V> * $XPath:/Message/Slots >";
            XmlDocument message = new XmlDocument();
            message.LoadXml("<Message><Lot type='JIS8'>" + lot + "</Lot><Slots type='L'><Slot type='U4'>7</Slot><Slot>W-1</Slot></Slots></Message>");

            // InvokeHandler runs the Second handler directly with this XML as input, so the only
            // primary the host sees is that handler's message.
            handlers.InvokeHandler("Second", message);

            TestSupport.WaitFor(() => { lock (hostPrimaryIn) return hostPrimaryIn.Count == 1; });
            SecsItem[] items = hostPrimaryIn[0].Primary.Item.GetChildList();
            Assert.Equal(Encoding.GetEncoding(932).GetBytes(lot), items[0].JIS8);
            Assert.Equal(7u, items[1][0].U4[0]);
            Assert.Equal("W-1", items[1][1].ASCII);
            Assert.Equal(2, items[1].Count);
            Assert.Empty(errors);
        }

        [Fact]
        public void SettingAMessagesTextRefillsItsLinesForTheNextEdit()
        {
            AutoMessageHandler handler = handlers.Single(h => h.Name == "AreYouThere");
            SecsMessageProperties message = handler.SendMessageList[0];

            // Setting the text splits it into content lines, so adding or inserting a line changes
            // the text read back, which joins them with newlines; the reply template behaves the
            // same way.
            message.MessageString = "<L\n<A 'NEW'>";
            message.MessageContent.Add(">");
            handler.ReplyMessageString = "<L\n>";
            handler.ReplyMessageContent.Insert(1, "<A 'R'>");

            Assert.Equal("<L\n<A 'NEW'>\n>", message.MessageString);
            Assert.Equal("<L\n<A 'R'>\n>", handler.ReplyMessageString);
        }

        [Fact]
        public void FormatHelperWritesFloatsWithAPointWhateverTheCulture()
        {
            SecsTransaction trans = equipment.NewTransaction(1, 1);
            trans.Primary.Item = SecsItemHelper.FromSmlToSecsItem("<L <F4 1.5> <F8 2.5 -0.25> >");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as decimal separator, yet the helper must write 1.5;
            // finally restores the thread's culture so later tests on this thread are not
            // affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("<Primary><Item>1.5</Item><Array><Item>2.5</Item><Item>-0.25</Item></Array></Primary>",
                    SecsFormatHelper.MessageToXml(trans)["Message"]["Primary"].OuterXml);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
