using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Torvonix.EquipmentIntegration.ReplyLog
{
    public class LogParser
    {
        /// <summary>
        /// Matches a line that starts with a tag such as "&lt;L [2]&gt;"; while content is being
        /// collected it ends the current entry at that line.
        /// </summary>
        private const string SINGLE_LINE_EXPRESSION = "^<\\b[^>]*>";

        /// <summary>
        /// Header line of a logged message: a date with '-' or '/' separators, a time with optional
        /// AM/PM, ": ", an arrow such as "--&gt;" or "&lt;--", then four hex fields in brackets.
        /// The bracketed hex text is also where ID_Regex picks up the entry's Id.
        /// </summary>
        private const string PATTERN = @"[0-9]+[-|\/][0-9]+[-|\/][0-9]+ [0-9]+:[0-9]+:[0-9]+[ PM|AM]*: [-|<]-[-|>] [[]0x[0-9|A-F]+ 0x[0-9|A-F]+ 0x[0-9|A-F]+ 0x[0-9|A-F]+ []].*";

        /// <summary>
        /// Matches the bracketed text of a header line that holds the entry's Id.
        /// </summary>
        private const string ID_PATTERN = "\\[\\b[^\\]]*\\]";

        private string LogFileToParse;

        public LogParser(string logFileToParse)
        {
            if (!File.Exists(logFileToParse))
                throw new FileNotFoundException(logFileToParse);

            LogFileToParse = logFileToParse;
        }

        /// <summary>
        /// Parses the secs gem communication.
        /// </summary>
        /// <param name="logText">The text of the log file.</param>
        /// <returns></returns>
        private List<string> ParseSecsGemCommunication(string logText)
        {
            List<string> communications = new List<string>();
            // Splits only on "\r\n", so a file with bare '\n' line endings comes back as a single
            // element.
            string[] lines = logText.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            string communication = string.Empty;
            int unbalancedBrackets = 0;
            int closedBrackets = 0;

            foreach (string line in lines)
            {
                if (!line.Contains("<") && !line.Contains(">"))
                    communication += line; //You need just concatenate the lines
                else
                    if (line.Contains("<") && line.Contains(">"))
                        if (line.Split(new string[] { "<" }, StringSplitOptions.RemoveEmptyEntries).Count()
                          == line.Split(new string[] { ">" }, StringSplitOptions.RemoveEmptyEntries).Count())
                            communication += line; //You need just concatenate the lines
                        else
                        {
                            unbalancedBrackets = line.Split(new string[] { "<" }, StringSplitOptions.RemoveEmptyEntries).Count()
                                 - line.Split(new string[] { ">" }, StringSplitOptions.RemoveEmptyEntries).Count();
                            communication += line;
                        }

                // closedBrackets is never raised above zero in this method, so this condition never holds
                // and the returned list is always empty.
                if ((unbalancedBrackets == 0) && (closedBrackets > 1))
                {
                    //A full message was read
                    communications.Add(communication);
                    communication = string.Empty;
                    unbalancedBrackets = 0;
                    closedBrackets = 0;
                }
            }

            return communications;
        }


        /// <summary>
        /// Reads the file line by line as a state machine: a header line opens an entry, later
        /// lines feed its content, and the entry closes on a lone "&gt;", on the next header, on
        /// a line starting with a tag or at the end of the file. Entries are returned in file order.
        /// </summary>
        public IList<ReplayEntry> Parse()
        {
            if (!File.Exists(LogFileToParse))
                throw new FileNotFoundException(LogFileToParse);

            Collection<ReplayEntry> entries = new Collection<ReplayEntry>();
            Regex System_Log_Regex = new Regex(PATTERN, RegexOptions.Compiled);
            Regex System_Log_Regex_Single_Line = new Regex(SINGLE_LINE_EXPRESSION, RegexOptions.Compiled);
            Regex ID_Regex = new Regex(ID_PATTERN, RegexOptions.Compiled);

            using (StreamReader reader = new StreamReader(LogFileToParse))
            {
                string line;
                StringBuilder contentBuilder = null;
                bool buildMessage = false;

                ReplayEntry entry = null;

                while ((line = reader.ReadLine()) != null)
                {
                    // A lone ">" ends the body of an open entry; one while no entry is open is skipped.
                    if (line == ">" && buildMessage)
                    {
                        contentBuilder.AppendFormat("{0}{1}", Environment.NewLine, line);

                        var buildMessageLines = contentBuilder.ToString();
                        // Splitting on both '\r' and '\n' with RemoveEmptyEntries drops blank
                        // lines, so Content holds only non-empty lines joined by NewLine.
                        var contentMessage = buildMessageLines.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        entry.Content = string.Join(Environment.NewLine, contentMessage);

                        if (IsValidMessage(entry))
                        {
                            entries.Add(entry);
                        }

                        entry = null;
                        buildMessage = false;
                        contentBuilder = null;
                    }

                    //When we started catch content of message, but we first need to validate if we missed the closing tag on content. 
                    if (buildMessage && System_Log_Regex.IsMatch(line))
                    {
                        if (IsValidMessage(entry))
                        {
                            entry.Content = string.Join(Environment.NewLine, contentBuilder.ToString().Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                            entries.Add(entry);
                        }

                        entry = null;
                        contentBuilder = null;
                        buildMessage = false;
                    }

                    //After Knowing when we are catching content of message, just need append the new lines.
                    if (buildMessage)
                        contentBuilder.AppendFormat("{0}{1}", Environment.NewLine, line);

                    //If we missed the content of a message and find the closing tag in a [single line message], we need to save the message
                    if (buildMessage && System_Log_Regex_Single_Line.IsMatch(line))
                    {
                        if(IsValidMessage(entry))
                        {
                            entry.Content = contentBuilder.ToString();
                            entries.Add(entry);
                        }

                        entry = null;
                        contentBuilder = null;
                        buildMessage = false;
                    }

                    if (System_Log_Regex.IsMatch(line))
                    {
                        // Text after the last '*' becomes the comment. The name is the part after
                        // the last ':' of the text before the first '*'.
                        string[] sysLogLines = line.Split(new char[] { '*' });

                        string comment = sysLogLines.LastOrDefault().Trim();

                        string[] title = sysLogLines.FirstOrDefault().Trim().Split(new char[] { ':' });
                        string name = title.LastOrDefault().Trim(); //Parse here to get the right name

                        contentBuilder = new StringBuilder();

                        entry = new ReplayEntry(name, comment);

                        Regex arrowRegex = new Regex("<--|-->");
                        // Any arrow other than "<--", including no match, counts as
                        // EquipmentToHost.
                        string arrow = arrowRegex.Match(sysLogLines[0]).Value;

                        if (arrow == "<--")
                            entry.Direction = MessageDirection.HostToEquipment;
                        else
                            entry.Direction = MessageDirection.EquipmentToHost;

                        // If no arrow matched, arrow is empty and IndexOf returns 0, so
                        // dateString is empty.
                        string dateString = line.Substring(0, line.IndexOf(arrow)).Trim();

                        //Pretty Date info
                        dateString = dateString.Remove(dateString.Length - 1);

                        DateTime startDate = DateTime.Now;
                        // Tries the current culture first, then the invariant culture. If both
                        // fail, Date keeps its default value.
                        if (DateTime.TryParse(dateString, out startDate))
                        {
                            entry.Date = startDate;
                        }
                        else
                        {
                            if (DateTime.TryParse(dateString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out startDate))
                                entry.Date = startDate;
                        }

                        //Retrieve Stream and Function Value
                        int stream;
                        int function;
                        RetrieveStreamAndFunction(name, out stream, out function);

                        entry.Stream = stream;
                        entry.Function = function;

                        Match m = ID_Regex.Match(line);
                        if (m.Success)
                        {
                            string m_result = m.Value;
                            m_result = m_result.Replace("[", string.Empty).Replace("]", string.Empty);
                            entry.Id = m_result.Trim();
                        }

                        buildMessage = true;
                    }
                }

                //The file may end while a message is still open: keep it with its content.
                if (buildMessage && IsValidMessage(entry))
                {
                    entry.Content = string.Join(Environment.NewLine, contentBuilder.ToString().Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                    entries.Add(entry);
                }

                reader.Close();
            }

            return entries;
        }

        /// <summary>
        /// Determines whether the specified entry is a valid message.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns></returns>
        private bool IsValidMessage(ReplayEntry entry)
        {
            if (entry == null)
                return false;

            return true;
        }

        /// <summary>
        /// Retrieves the stream and function.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="function">The function.</param>
        private void RetrieveStreamAndFunction(string name, out int stream, out int function)
        {
            stream = -1;
            function = -1;

            if (string.IsNullOrEmpty(name))
                return;
            string[] nameSplitted = name.Split(new char[] { 'F', ' ' });

            if (nameSplitted.Length == 3)
                function = int.Parse(nameSplitted[1].Trim());
            else
                function = int.Parse(nameSplitted.LastOrDefault().Trim());

            stream = int.Parse(nameSplitted[0].Substring(1).Trim());
        }
    }
}
