/*
 * Reads the SECS log named by the single command-line argument through the replay Player and
 * prints each paired message with its primary and secondary entries. Any other argument count
 * prints a usage line and exits with 1; a full run exits with 0.
 */
using System;
using Torvonix.EquipmentIntegration.ReplyLog;

namespace ReplayExample
{
    /// <summary>
    /// Parses the SECS log given on the command line and prints each primary with its reply.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ReplayExample.exe <log file>");
                return 1;
            }

            using (Player player = new Player(args[0]))
            {
                foreach (SecsGemMessage message in player.SecsGemMessages)
                {
                    Console.WriteLine(message);
                    // Under each pair's own line, the primary is printed first, then the reply,
                    // each with its time, name, comment and body.
                    foreach (ReplayEntry entry in new[] { message.Primary, message.Secondary })
                        Console.WriteLine("  {0} {1} * {2}{3}{4}", entry.Date.ToString("yyyy-MM-dd HH:mm:ss"), entry.Name, entry.Comment, Environment.NewLine, entry.Content);
                    Console.WriteLine();
                }
            }
            return 0;
        }
    }
}
