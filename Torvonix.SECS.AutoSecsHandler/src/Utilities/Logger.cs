using System;
using System.IO;

namespace Torvonix.Utilities
{
    /// <summary>
    /// Writes time-stamped lines to a log file in a directory, only at or above the lowest level
    /// it was given (INFORMATION, WARNING, ERROR). Past the maximum size it goes on in a new file.
    /// Safe to call from several threads.
    /// </summary>
    public class Logger : IDisposable
    {
        private static readonly string[] Levels = { "INFORMATION", "WARNING", "ERROR" };

        private readonly object syncWrite = new object();
        private readonly string directory;
        private readonly string baseFileName;
        private readonly int lowestLevel;
        private readonly long maximumBytes;
        private int fileIndex = 0;
        private StreamWriter writer = null;

        public Logger(string directory, string baseFileName, string lowestLevel, long maximumBytes)
        {
            this.directory = directory;
            this.baseFileName = baseFileName;
            this.lowestLevel = LevelOf(lowestLevel);
            this.maximumBytes = maximumBytes;
            Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// The current file: "name.log", then "name_1.log", "name_2.log" and so on.
        /// </summary>
        private string FileName
        {
            get { return Path.Combine(directory, baseFileName + (fileIndex == 0 ? "" : "_" + fileIndex) + ".log"); }
        }

        private static int LevelOf(string level)
        {
            int index = Array.IndexOf(Levels, (level ?? "").ToUpperInvariant());
            return index < 0 ? 0 : index;
        }

        public void WriteLog(string message, string level)
        {
            if (LevelOf(level) < lowestLevel)
            {
                return;
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}", DateTime.Now, level, message);
            lock (syncWrite)
            {
                if (writer == null)
                {
                    writer = new StreamWriter(FileName, true);
                }
                if (writer.BaseStream.Length > 0 && writer.BaseStream.Length + line.Length > maximumBytes)
                {
                    writer.Dispose();
                    fileIndex++;
                    writer = new StreamWriter(FileName, true);
                }
                writer.WriteLine(line);
                writer.Flush();
            }
        }

        public void WriteErrorLog(string message)
        {
            WriteLog(message, "ERROR");
        }

        public void Dispose()
        {
            lock (syncWrite)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
