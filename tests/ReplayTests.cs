using System;
using System.Collections.Generic;
using System.Linq;
using Torvonix.EquipmentIntegration.ReplyLog;
using Xunit;

namespace Torvonix.Tests
{
    public class ReplayTests
    {
        [Fact]
        public void ParsesLogAndPairsPrimariesWithReplies()
        {
            IList<ReplayEntry> entries = new LogParser(TestSupport.DataPath("Sample.log")).Parse();

            Assert.Equal(new[] { "S1F1 W", "S1F2", "S6F11 W", "S6F12", "S1F1 W" }, entries.Select(e => e.Name));
            ReplayEntry reply = entries[1];
            Assert.Equal(1, reply.Stream);
            Assert.Equal(2, reply.Function);
            Assert.Equal("0x0000 0x0000 0x0000 0x00000001", reply.Id);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 2), reply.Date);
            Assert.Equal(MessageDirection.EquipmentToHost, reply.Direction);
            Assert.Equal(MessageDirection.HostToEquipment, entries[0].Direction);
            Assert.Equal("On Line Data", reply.Comment);
            Assert.Contains("<A 'MDLN'>", reply.Content);

            using (Player player = new Player(TestSupport.DataPath("Sample.log")))
            {
                Assert.Equal(new[] { "S1F1 H->E S1F2", "S6F11 E->H S6F12" }, player.SecsGemMessages.Select(m => m.ToString()));
            }
        }
    }
}
