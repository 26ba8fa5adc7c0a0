/*
 * Keeps the in-flight transactions in one list, and every access locks that list. The driver side
 * asks it which open transaction an incoming header belongs to and which outgoing transaction to
 * send next. Transactions that reach Completed, Fail or Time_Out are swept out when Add finds the
 * oldest entry finished, and each time hasRequest runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using log4net;

namespace Torvonix.SECS.Driver
{
    internal class SecsTransactionManager : IDisposable
    {
        private log4net.ILog logger = log4net.LogManager.GetLogger("Torvonix.SECS.Driver");
        internal SecsDriver driver;

        /// <summary>
        /// Kept in insertion order, so getRequest hands out pending sends oldest first.
        /// </summary>
        List<SecsTransaction> transactionList = new List<SecsTransaction>();
        internal SecsTransactionManager(SecsDriver driver)
        {
            this.driver = driver;
        }

        /// <summary>
        /// Only transactions in Init or Receiving are checked. The driver's own device ID is
        /// passed, so the device check always agrees and only stream, function, system bytes and
        /// block number decide.
        /// </summary>
        internal SecsTransaction getOpenPrimaryTransactionForBlock(SecsHeader header)
        {
            lock (transactionList)
            {
                foreach (SecsTransaction trans in this.transactionList)
                {
                    if (trans.State == SecsTransaction.TransactionState.Init ||
                        trans.State == SecsTransaction.TransactionState.Receiving)
                    {
                        if (trans.isSecsIExpectedBlock(header.Stream, header.Function, driver.DeviceID, header.SystemByte, header.BlockNumber))
                        {
                            return trans;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A reply's function is one above its primary's, so S1F2 is matched against a transaction
        /// whose primary is S1F1.
        /// </summary>
        internal SecsTransaction getOpenSecondaryTransactionForBlock(SecsHeader header)
        {
            lock (transactionList)
            {
                foreach (SecsTransaction trans in this.transactionList)
                {
                    if (trans.State == SecsTransaction.TransactionState.Wait_For_Reply ||
                        trans.State == SecsTransaction.TransactionState.Receiving)
                    {
                        if (trans.isSecsIExpectedBlock(header.Stream, header.Function - 1, driver.DeviceID, header.SystemByte, header.BlockNumber))
                        {
                            return trans;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The same match as getOpenSecondaryTransactionForBlock, but against the active message
        /// and without a block number.
        /// </summary>
        internal SecsTransaction getOpenSecondaryTransaction(SecsHeader header)
        {
            lock (transactionList)
            {
                foreach (SecsTransaction trans in this.transactionList)
                {
                    if (trans.State == SecsTransaction.TransactionState.Wait_For_Reply ||
                        trans.State == SecsTransaction.TransactionState.Receiving)
                    {
                        if (trans.isExpectedTransaction(header.Stream, header.Function - 1, driver.DeviceID, header.SystemByte))
                        {
                            return trans;
                        }
                    }
                }
            }
            return null;
        }
        #region default generate function

        internal int TransactionCount
        {
            get
            {
                return transactionList.Count;
            }
        }
        /// <summary>
        /// Only the oldest entry's state decides whether to sweep; a finished entry behind a live
        /// one stays until a later sweep.
        /// </summary>
        internal void Add(SecsTransaction transaction)
        {
            lock (transactionList)
            {
                this.transactionList.Add(transaction);
                switch (transactionList[0].State)
                {
                    case SecsTransaction.TransactionState.Fail:
                    case SecsTransaction.TransactionState.Completed:
                    case SecsTransaction.TransactionState.Time_Out:
                        clearTransactionList();
                        break;
                    default:
                        break;
                }
            }
        }

        internal void Remove(SecsTransaction transaction)
        {
            lock (transactionList)
            {

                transactionList.Remove(transaction);
            }
        }

        internal void clearTransactionList()
        {
            lock (transactionList)
            {
                if (this.transactionList.Count < 1)
                {
                    return;
                }
                // Iterates over a copy, because removing from the list inside foreach would throw.
                SecsTransaction[] trans = this.transactionList.ToArray();
                for (int i = 0; i < trans.Length; i++)
                {
                    if (trans[i].State == SecsTransaction.TransactionState.Fail
                        || trans[i].State == SecsTransaction.TransactionState.Completed
                        || trans[i].State == SecsTransaction.TransactionState.Time_Out)
                    {
                        logger.Debug("Remove Transaction:" + trans[i].State + "," + trans[i].ActiveMessage);
                        transactionList.Remove(trans[i]);
                    }
                }
                logger.Debug("Transaction list still have:" + transactionList.Count);
            }
        }

        /// <summary>
        /// Prunes finished transactions first, then reports whether any outgoing transaction is
        /// waiting to send or still sending.
        /// </summary>
        internal bool hasRequest()
        {
            this.clearTransactionList();
            lock (transactionList)
            {
                if (this.transactionList.Count > 0)
                {
                    foreach (SecsTransaction t in transactionList)
                    {
                        logger.Debug(t);
                        if (t.Active == SecsTransaction.ActiveType.SecondaryOut || t.Active == SecsTransaction.ActiveType.PrimaryOut)
                        {
                            if (t.State == SecsTransaction.TransactionState.Wait_For_Send ||
                                t.State == SecsTransaction.TransactionState.Sending)
                            {
                                logger.Debug("hasRequest:" + t+"\n"+t.State);
                                return true;
                            }
                        }
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the same test as hasRequest but does not prune; it returns the first match in list
        /// order, or null.
        /// </summary>
        internal SecsTransaction getRequest()
        {
            lock (transactionList)
            {
                if (this.transactionList.Count > 0)
                {
                    foreach (SecsTransaction t in transactionList)
                    {
                        if (t.Active == SecsTransaction.ActiveType.SecondaryOut || t.Active == SecsTransaction.ActiveType.PrimaryOut)
                        {
                            if (t.State == SecsTransaction.TransactionState.Wait_For_Send ||
                                t.State == SecsTransaction.TransactionState.Sending)
                            {
                                return t;
                            }
                        }
                    }
                    return null;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

#region dispose
        private bool isDisposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// After disposal the list is null, so the manager must not be used again; the logger is
        /// cleared even when disposing is false.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        driver = null;
                        transactionList.Clear();
                        transactionList = null;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                    }
                }
            }
            try
            {
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            logger = null;
            isDisposed = true;
        }
#endregion
    }
}
