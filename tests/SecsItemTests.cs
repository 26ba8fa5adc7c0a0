/*
 * Checks SecsItem and SecsLibrary conversions: items through bytes and SML text, SML parsing of
 * CRLF line ends, sibling lists and comma-decimal cultures, and the library's XSC parsing and
 * binary file. Each test compares a result with the SML text or values it started from.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Torvonix.SECS.Driver;
using Xunit;

namespace Torvonix.Tests
{
    public class SecsItemTests
    {
        [Fact]
        public void ItemsSurviveEncodeAndDecodeAndPrintAsSml()
        {
            SecsItem body = new SecsItem();
            body.Add(new SecsItem { ASCII = "MDLN" });
            body.Add(new SecsItem { U4 = new uint[] { 7, 300000 } });
            body.Add(new SecsItem { I2 = new short[] { -5 } });
            // ToSml writes a list as "<  L " with CRLF after each element and one tab per nesting
            // level. The copy decoded from bytes must print the same text.
            string sml = "<  L \r\n\t<A 'MDLN'>\r\n\t<U4 7 300000>\r\n\t<I2 -5>\r\n>";
            Assert.Equal(sml, body.ToSml());

            SecsItem decoded = SecsItemHelper.FromByteToSecsItem(SecsItemHelper.FromSecsItemToByte(body));
            Assert.Equal(sml, decoded.ToSml());
        }

        [Fact]
        public void SmlWithWindowsLineEndsReadsBack()
        {
            string sml = "<  L \r\n\t<A 'MDLN'>\r\n\t<  L \r\n\t\t<U4 7>\r\n\t>\r\n>";
            Assert.Equal(sml, SecsItemHelper.FromSmlToSecsItem(sml).ToSml());
        }

        [Fact]
        public void FloatsPrintedAsSmlUnderACommaLocaleReadBack()
        {
            // The reference bytes are made before the culture changes.
            byte[] f4 = SecsItemHelper.FromSmlToByte("<F4 1.5>"), f8 = SecsItemHelper.FromSmlToByte("<F8 -2.25 3>");
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator. Printing and reading back must
            // still give the same bytes.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal(f4, SecsItemHelper.FromSmlToByte(SecsItemHelper.FromByteToSml(f4)));
                Assert.Equal(f8, SecsItemHelper.FromSmlToByte(SecsItemHelper.FromByteToSml(f8)));
            }
            finally
            {
                // Restores the culture so that later tests on this thread are not affected.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LibraryReadBackFromItsBinaryFileFindsItsTransactions()
        {
            string file = System.IO.Path.GetTempFileName();
            try
            {
                SecsLibrary library = new SecsLibrary(null);
                Assert.Equal("", library.ParseXSCFile(TestSupport.DataPath("Test.xsc")));
                // Overwrites the empty temp file that GetTempFileName created.
                library.GenerateBinaryfile(file);

                SecsLibrary read = new SecsLibrary(null);
                read.ReadBinaryFile(file);
                SecsTransaction trans = read.GetTransaction("S1F3");
                Assert.Equal("S1F4", trans.Secondary.Name);
                Assert.Equal("LOT-A", trans.Primary.Item[0].ASCII);
                Assert.Equal("Selected Equipment Status", trans.Description);
                Assert.NotNull(read.GetTransaction("S10F1"));

                // A library read from its binary file saves its transactions again.
                read.GenerateBinaryfile(file);
                SecsLibrary again = new SecsLibrary(null);
                again.ReadBinaryFile(file);
                Assert.Equal("S1F4", again.GetTransaction("S1F3").Secondary.Name);
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void MalformedXscReportsItsErrorAndKeepsTheRest()
        {
            SecsLibrary library = new SecsLibrary(null);
            string error = library.ParseXSCFile(TestSupport.DataPath("Bad.xsc"));
            // The error text begins with the failing transaction's name. That transaction is left
            // out, while the rest of the file still loads.
            Assert.StartsWith("Transaction Name:S1F3:", error);
            Assert.Null(library.GetTransaction("S1F3"));
            Assert.NotNull(library.GetTransaction("S1F13"));
        }

        [Fact]
        public void SmlSiblingsWrittenWithoutSpaceStaySiblings()
        {
            // Each closing ">" is followed straight by "<" with no space, yet the U1 must still
            // come out as the outer list's second child.
            SecsItem list = SecsItemHelper.FromSmlToSecsItem("<L <L <A 'x'><A 'y'>><U1 3>>");
            Assert.Equal("<  L \r\n\t<  L \r\n\t\t<A 'x'>\r\n\t\t<A 'y'>\r\n\t>\r\n\t<U1 3>\r\n>", list.ToSml());
        }

        [Serializable]
        public class NotALibrary
        {
            /// <summary>
            /// Static so that the test can see whether any instance was deserialized; only the
            /// callback below sets it.
            /// </summary>
            public static bool Built;

            [OnDeserialized]
            private void Deserialized(StreamingContext context)
            {
                // Runs only when BinaryFormatter rebuilds an instance.
                Built = true;
            }
        }

        [Fact]
        public void BinaryFileHoldingAnotherTypeBuildsNothing()
        {
            string file = System.IO.Path.GetTempFileName();
            try
            {
                using (System.IO.FileStream stream = System.IO.File.Create(file))
                    new BinaryFormatter().Serialize(stream, new NotALibrary());
                new SecsLibrary(null).ReadBinaryFile(file);
                // The callback never ran, so reading the file did not rebuild the object it holds.
                Assert.False(NotALibrary.Built);
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }
    }
}
