/*
 * Replays a parsed log by walking its entries in file order on a background worker and updating
 * each entry's Status. The constructor parses the file, then pairs the entries into primaries and
 * replies, so Entries must be set before GroupMessages runs. Play reads IsPaused and the worker's
 * cancellation flag only between entries and in the 500 ms pause poll. Disposal stops the worker
 * and, on explicit dispose, clears the entries.
 */
using System;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;

namespace Torvonix.EquipmentIntegration.ReplyLog
{
    public class Player : IDisposable
    {
        #region Properties
        public IList<ReplayEntry> Entries { get; set; }

        public IList<SecsGemMessage> SecsGemMessages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is paused.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is paused; otherwise, <c>false</c>.
        /// </value>
        public bool IsPaused { get; set; }

        /// <summary>
        /// When true, Play sets each entry to CountingDown, and the direction branch replaces that
        /// status in the same pass.
        /// </summary>
        public bool TimeConstrained { get; set; }

        public decimal TimeTolerance { get; set; }
        #endregion

        #region Fields
        private bool acceptsFailure = false;
        /// <summary>
        /// The player worker
        /// </summary>
        private BackgroundWorker playerWorker;
        /// <summary>
        /// The _log parser
        /// </summary>
        private LogParser _logParser;
        #endregion

        #region Constructors
        /// <summary>
        /// LogParser throws FileNotFoundException for a missing path, so a Player is never built
        /// over a missing file.
        /// </summary>
        public Player(string logFilePath)
        {
            _logParser = new LogParser(logFilePath);
            Entries = _logParser.Parse();
            TimeTolerance = 0.0M;
            SecsGemMessages = GroupMessages();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Pairs entries by Id. An odd Function opens a primary, and an even one closes the first
        /// open primary found with the same Id. Completed pairs are listed in the order their
        /// replies appear, and primaries that are never answered are left out. Example: S1F1 with
        /// Id 5, then S6F11 with Id 7, then S1F2 with Id 5 gives one pair, S1F1 with S1F2.
        /// </summary>
        private IList<SecsGemMessage> GroupMessages()
        {
            List<SecsGemMessage> msgs = new List<SecsGemMessage>();

            if (Entries == null || Entries.Count == 0)
                return msgs;

            HashSet<SecsGemMessage> messages = new HashSet<SecsGemMessage>();

            foreach (var message in Entries)
            {
                if (message.Function % 2 == 1)
                {
                    SecsGemMessage msg = new SecsGemMessage(message, null, message.Direction);
                    messages.Add(msg);
                }
                else
                {
                    SecsGemMessage msgToRemove = null;
                    foreach (var msg in messages)
                    {
                        if (msg.Primary != null && msg.Primary.Id == message.Id)
                        {
                            msg.Secondary = message;
                            msgToRemove = msg;
                            break;
                        }
                    }

                    // A reply with no open primary of the same Id is dropped.
                    if (msgToRemove != null)
                    {
                        msgs.Add(msgToRemove);
                        messages.Remove(msgToRemove);
                        msgToRemove = null;
                    }
                }
            }

            return msgs;
        }

        /// <summary>
        /// Runs only if Dispose was not called; it stops the worker but leaves Entries alone.
        /// </summary>
        ~Player()
        {
            Dispose(false);
        }

        /// <summary>
        /// Plays the entries until the worker is cancelled.
        /// </summary>
        private bool Play(BackgroundWorker worker)
        {
            // Each run starts from the first entry, and statuses left by an earlier run are not
            // reset here.
            foreach (ReplayEntry entry in Entries)
            {
                // Polls every 500 ms until IsPaused is cleared or Stop cancels, which blocks the
                // thread running Play.
                if (IsPaused)
                {
                    do
                    {
                        System.Diagnostics.Debug.WriteLine("Is Paused...");

                        System.Threading.Thread.Sleep(500);

                    } while (IsPaused && !worker.CancellationPending);
                }

                if (worker.CancellationPending)
                    return false;

                if (TimeConstrained)
                {
                    entry.Status = MessageStatus.CountingDown;
                }

                // Host entries end at WaitingReply, because Send is overwritten at once.
                if (entry.Direction == MessageDirection.HostToEquipment)
                {
                    //HOST SEND THE CONTENT

                    entry.Status = MessageStatus.Send;

                    //AFTER SEND THE CONTENT, EQUIPMENT NEEDS REPLY
                    entry.Status = MessageStatus.WaitingReply;
                }
                else
                {
                    //NEXT MESSAGE
                    ReplayEntry waitingMessage = Entries.FirstOrDefault(m => m.Status == MessageStatus.WaitingReply && m.Id == entry.Id);

                    // Any entry that is not HostToEquipment counts as a reply. It marks the first
                    // waiting entry in all Entries with the same Id, setting it to ReceivedReply
                    // and then Sucess, and it ends at Sucess itself even with no match.
                    if (waitingMessage != null)
                        waitingMessage.Status = MessageStatus.ReceivedReply;

                    //RECEIVING MESSAGE
                    entry.Status = MessageStatus.Received;

                    if (waitingMessage != null)
                        waitingMessage.Status = MessageStatus.Sucess;
                    entry.Status = MessageStatus.Sucess;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // Does nothing while a worker exists. Stop nulls the field, so a later Start replays
            // from the first entry.
            if (playerWorker == null)
            {
                playerWorker = new BackgroundWorker();
                playerWorker.WorkerSupportsCancellation = true;
                // Play runs on the worker's thread, so Start returns at once.
                playerWorker.DoWork += (sender, e) => e.Result = Play((BackgroundWorker)sender);
                playerWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            if (playerWorker == null)
                return;

            // CancelAsync only raises the flag, so Play may still be running when Stop returns.
            playerWorker.CancelAsync();
            playerWorker.Dispose();
            playerWorker = null;
        }

        /// <summary>
        /// Pauses this instance.
        /// </summary>
        public void Pause()
        {
            IsPaused = true;
        }

        /// <summary>
        /// Resumes this instance.
        /// </summary>
        public void Resume()
        {
            IsPaused = false;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Stop runs on both the dispose and finalizer paths, while Entries is cleared only
            // when disposing is true.
            Stop();

            // dispose managed resources here
            if (disposing)
            {
                if (Entries != null)
                {
                    Entries.Clear();
                    Entries = null;
                }
            }
        }

        #endregion
    }
}
