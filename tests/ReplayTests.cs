/*
 * Checks the log replay code against sample logs. LogParser turns a text log into named entries
 * with stream, function, id, time, direction, comment and SML body. Player pairs each primary with
 * its reply and plays entries in the background under Pause, Resume and Stop. Entries also write
 * themselves as text and JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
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

            // Entries keep the log's order; the trailing S1F1 W has no reply in the log, so the
            // Player forms only two pairs.
            Assert.Equal(new[] { "S1F1 W", "S1F2", "S6F11 W", "S6F12", "S1F1 W" }, entries.Select(e => e.Name));
            ReplayEntry reply = entries[1];
            Assert.Equal(1, reply.Stream);
            Assert.Equal(2, reply.Function);
            Assert.Equal("0x0000 0x0000 0x0000 0x00000001", reply.Id);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 2), reply.Date);
            // Direction follows the log: the S1F1 W goes from host to equipment and its reply
            // comes back.
            Assert.Equal(MessageDirection.EquipmentToHost, reply.Direction);
            Assert.Equal(MessageDirection.HostToEquipment, entries[0].Direction);
            Assert.Equal("On Line Data", reply.Comment);
            Assert.Contains("<A 'MDLN'>", reply.Content);

            using (Player player = new Player(TestSupport.DataPath("Sample.log")))
            {
                Assert.Equal(new[] { "S1F1 H->E S1F2", "S6F11 E->H S6F12" }, player.SecsGemMessages.Select(m => m.ToString()));
            }
        }

        [Fact]
        public void KeepsBodiesNotClosedByALoneBracketAndRejectsAMissingFile()
        {
            IList<ReplayEntry> entries = new LogParser(TestSupport.DataPath("Unclosed.log")).Parse();

            // The log starts mid-message: its lone ">" closes no entry. The first body is closed by
            // the next header, the second by the end of the file.
            Assert.Equal(new[] { "S2F41 W", "S2F42" }, entries.Select(e => e.Name));
            Assert.Equal(string.Join(Environment.NewLine, "<L [2]", "  <A 'START'>", "  <L [0]>"), entries[0].Content);
            Assert.Equal(string.Join(Environment.NewLine, "<L [2]", "  <B 0x00>", "  <L [0]>"), entries[1].Content);
            Assert.Equal(MessageDirection.EquipmentToHost, entries[1].Direction);

            // A missing file already fails in the constructor, before Parse is called.
            Assert.Throws<FileNotFoundException>(() => new LogParser(TestSupport.DataPath("Missing.log")));
        }

        [Fact]
        public void PlaysEntriesInTheBackground()
        {
            Player player = new Player(TestSupport.DataPath("Unclosed.log"));
            // Pausing first checks that Start returns on its thread and that no entry leaves
            // Waiting until Resume; after that every entry must reach Sucess within three seconds.
            player.Pause();
            Thread start = new Thread(player.Start);
            start.Start();
            bool returned = start.Join(2000);
            Thread.Sleep(100);
            bool held = player.Entries.All(e => e.Status == MessageStatus.Waiting);
            player.Resume();

            Assert.True(returned, "Start did not return while paused");
            Assert.True(held, "Pause did not hold the player");
            TestSupport.WaitFor(() => player.Entries.All(e => e.Status == MessageStatus.Sucess), 3000);
            player.Stop();
            player.Dispose();
        }

        [Fact]
        public void StopEndsPlayingAndStartPlaysAgain()
        {
            using (Player player = new Player(TestSupport.DataPath("Unclosed.log")))
            {
                // Stopped while paused: resuming plays nothing.
                player.Pause();
                // A Stop during a pause ends that run, so the later Resume plays nothing; a new
                // Start must then play every entry.
                player.Start();
                Thread.Sleep(100);
                player.Stop();
                player.Resume();
                Thread.Sleep(1000);
                Assert.All(player.Entries, e => Assert.Equal(MessageStatus.Waiting, e.Status));

                player.Start();
                TestSupport.WaitFor(() => player.Entries.All(e => e.Status == MessageStatus.Sucess), 3000);
            }
        }

        [Fact]
        public void WritesAnEntryAsTextAndJson()
        {
            ReplayEntry reply = new LogParser(TestSupport.DataPath("Sample.log")).Parse()[1];
            string nl = Environment.NewLine;

            // The complete message is the name with a _P suffix, the name again, the comment and
            // the body; ToString shows the date, a left arrow for this equipment-to-host reply,
            // the name and the status.
            Assert.Equal("S1F2_P: S1F2 * On Line Data " + nl + " <L [2]" + nl + "  <A 'MDLN'>" + nl + "  <A '1.0'>" + nl + ">", reply.GetCompleteMessage());
            Assert.Equal(reply.Date + " <-- S1F2 [Status: Waiting]", reply.ToString());

            // The JSON keeps name, content and date as they are and stores the direction as its
            // integer value.
            JObject json = JObject.Parse(reply.ToJson());
            Assert.Equal("S1F2", (string)json["Name"]);
            Assert.Equal(reply.Content, (string)json["Content"]);
            Assert.Equal(reply.Date, (DateTime)json["Date"]);
            Assert.Equal((int)MessageDirection.EquipmentToHost, (int)json["Direction"]);
        }
    }
}
