/*
 * Represents one SECS exchange: a primary message, an optional secondary, the direction in Active,
 * the progress in State, and the 4-byte system bytes. Send, Reply and SendAndWait set Active and
 * State and then pass the transaction to the driver's Send. setupSecsIBlock splits the outgoing
 * message into checksummed SECS-I blocks. Incoming blocks are added with addBlock and decoded by
 * ReceiveLastBlock. A SecsTimer runs the T3 reply timeout, and its expiry or sendFail releases a
 * thread blocked in SendAndWait.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace Torvonix.SECS.Driver
{
	public class SecsTransaction
	{
		/// <summary>
		/// SecsTransactionManager treats Completed, Fail and Time_Out as finished and removes such
		/// transactions.
		/// </summary>
		public enum TransactionState
		{
			Init=0,
			Receiving,
			Completed,
			Fail,
			Wait_For_Reply,
			Time_Out,
			Wait_For_Send,
			Sending,
		}

		/// <summary>
		/// PrimaryIn and PrimaryOut select the Primary message; every other value selects
		/// Secondary.
		/// </summary>
		public enum ActiveType
		{
			PrimaryIn=0,
			PrimaryOut,
			SecondaryIn,
			SecondaryOut,
			Init,
		}
		public enum DirectionType
		{
			RecieveMessage=0,
			SendMessage=1,
		}
		private SecsDriver driver;
		public SecsDriver Driver
		{
			get {return driver;}
		}

		public SecsMessage Primary;
		public SecsMessage Secondary;
		
		private SecsMessage activeMessage;
		
		private ActiveType active=ActiveType.Init;
		private TransactionState state=TransactionState.Init;

		private string name;

		private bool needReply;

		private System.Delegate actionOnError;
		public System.Delegate ActionOnError
		{
			get { return actionOnError; }
			set { actionOnError = value; }
		}
		private System.Delegate actionOnSuccess;
		public System.Delegate ActionOnSuccess
		{
			get { return actionOnSuccess; }
			set { actionOnSuccess = value; }
		}

		/// <summary>
		/// True only while SendAndWait is blocking; sendFail and TimeOut release the waiter only
		/// when this is set.
		/// </summary>
		internal bool isSendAndWait=false;
		/// <summary>
		/// The block number the next incoming block must carry; it starts at 1, addBlock increments
		/// it, and ReceiveLastBlock sets it to 0.
		/// </summary>
		internal int expectBlockNum=1;
		internal int currentBlockNum=0;
		private MemoryStream receivedBlockData=new MemoryStream();
		/// <summary>
		/// Finished outgoing blocks; currentBlockNum indexes them from 1.
		/// </summary>
		private List<byte[]> sendBlocks=new List<byte[]>();

		private bool autoSystemByte=false;
		public bool AutoSystemByte { 
			get { return autoSystemByte; }
			set { autoSystemByte=value;}
		}
		private string description;
		public string Description { 
			get { return description; }
			set { description = value;}
		}
		private int deviceID;
		public int DeviceID { 
			get { return deviceID; }
			set { deviceID = value;}
		}
		private SecsTimer timer=null;

		/// <summary>
		/// AutoReset: each Set releases one WaitOne, and a Set that comes before the wait is kept
		/// until it is consumed.
		/// </summary>
		private EventWaitHandle waitReply=new EventWaitHandle(false,EventResetMode.AutoReset); 

		private object tag;
		public object Tag { 
			get { return tag; }
			set { tag = value;}
		}
		private log4net.ILog logger = log4net.LogManager.GetLogger("Torvonix.SECS.Driver");

		public SecsTransaction(SecsDriver driver)
		{
			this.driver=driver;
		}

		#region Send/Reply

		/// <summary>
		/// The state is set before the driver call so that the manager's hasRequest and getRequest
		/// see the transaction as pending.
		/// </summary>
		public void Send()
		{
			this.active=ActiveType.PrimaryOut;
			this.state=TransactionState.Wait_For_Send;
			this.driver.Send(this);
		}
		public void Reply()
		{
			this.active=ActiveType.SecondaryOut;
			this.state=TransactionState.Wait_For_Send;
			this.driver.Send(this);
		}
#endregion
		/// <summary>
		/// Computed from Active on each read, unlike the activeMessage field, which changes only in
		/// the Active setter, ReceiveLastBlock and setupSecsIBlock.
		/// </summary>
		internal SecsMessage ActiveMessage{
			get 
			{
				if(this.active==ActiveType.PrimaryIn || 
					active == ActiveType.PrimaryOut)
				{
					return this.Primary;
				}
				else 
				{
					return this.Secondary;
				}
			}
		}

		
#region PublicMethod

		#region Get and Set
		public string Name
		{
			get {return name;}
			set{name=value;}
		}

		public bool NeedReply
		{
			get {return this.needReply;}
			set{this.needReply=value;}
		}

		public ActiveType Active
		{
			get 
			{
				return this.active;
			}
			set
			{
				this.active=value;
				if(active==ActiveType.PrimaryIn || 
					active == ActiveType.PrimaryOut)
				{
					this.activeMessage= this.Primary;
				}
				else 
				{
					this.activeMessage = this.Secondary;
				}
			}
		}
		public TransactionState State
		{
			get 
			{
				return this.state;
			}
			set
			{
				this.state=value;
			}
		}

		private byte[] systemByte;
		public byte[] SystemByte
		{
			get 
			{
				return this.systemByte;
			}
			set 
			{
				// Copies into a new 4-byte array. A shorter value leaves trailing zeros, and a
				// longer one throws IndexOutOfRangeException.
				systemByte=new byte[4];
				for(int i=0;i<value.Length;i++)
				{
					systemByte[i]=value[i];
				}
			}
		}
#endregion

		/// <summary>
		/// Copies the template parts only; system bytes, device ID, state, timer, callbacks and Tag
		/// start fresh. Secondary is copied only when NeedReply is set, so a no-reply copy has a
		/// null Secondary.
		/// </summary>
		public SecsTransaction Duplicate()
		{
			SecsTransaction result=new SecsTransaction(this.driver);
			result.Primary=this.Primary.Duplicate();
			result.Name=this.name;
			result.NeedReply=this.needReply;
			result.Description=this.description;
			result.AutoSystemByte=this.autoSystemByte;
			logger.Debug(Primary);
			if(this.needReply)
			{
				result.Secondary=this.Secondary.Duplicate();
				logger.Debug(Secondary);
			}
			return result;
		}

		/// <summary>
		/// Writes the ".xsc" transaction block that parseSecsTransactionBlock reads: "Name
		/// H-&gt;E", a "&lt;" line, the message names indented by tabs, then "&gt;. * description".
		/// </summary>
		public override string ToString()
		{
			string str = this.name + " H->E" + "\r\n< " + "\r\n";
			if (Primary != null)
			{
				str += "\t" + Primary.Name + "\r\n";
			}
			if (Secondary != null)
			{
				str += "\t" + Secondary.Name + "\r\n>. * ";
			}
			else
			{
				str += ">. * ";
			}
			str += this.description;
			return str;
		}
#endregion

		internal int totalSendBlockNum
		{
			get 
			{
				return this.sendBlocks.Count;
			}
		}

		#region used for reading thread when receiving secs messages
		/// <summary>
		/// Compares against the primary's stream and function; for reply blocks the manager passes
		/// the function minus one. System bytes, device ID and the expected block number must also
		/// match.
		/// </summary>
		internal bool isSecsIExpectedBlock(int stream,int function,int deviceID,byte[] systembyte,int blocknum)
		{
			if(stream!=this.Primary.Stream || function!=this.Primary.Function)
			{
				return false;
			}
			for(int i=0;i<4;i++)
			{
				if(systembyte[i]!=this.SystemByte[i])
				{
					return false;
				}
			}
			if(deviceID!=driver.DeviceID)
			{
				return false;
			}
			if(blocknum!=this.expectBlockNum)
			{
				return false;
			}
			return true;
		}

		internal void addBlock(byte[] block)
		{
			logger.Debug("bloc: block.length:"+ (block.Length-12));
			// A block is a 10-byte header, the body and a 2-byte checksum, so a 256-byte block
			// adds bytes 10 to 253, which is 244 body bytes.
			this.receivedBlockData.Write(block, 10, block.Length - 12);
			this.expectBlockNum++;
			this.state=TransactionState.Receiving;
		}

		/// <summary>
		/// Decodes the collected body into the primary when it was received as a primary, otherwise
		/// into the secondary. An empty body leaves that message unchanged, and a decoding error
		/// sets Fail. After a received primary, the reply timer starts.
		/// </summary>
		internal void ReceiveLastBlock()
		{
			try
			{
				this.receivedBlockData.Position=0;
				byte[] value=new byte[this.receivedBlockData.Length];
				int bytesRead = this.receivedBlockData.Read(value, 0, value.Length);
				if(this.active==ActiveType.PrimaryIn)
				{
					activeMessage=this.Primary;
				}
				else
				{
					activeMessage=this.Secondary;
				}
				logger.Debug("Receive following byte:"+bytesRead+",,,"+receivedBlockData.Length);
				if(receivedBlockData.Length>0)
				{
					activeMessage.setByte(value);
				}
			}
			catch(Exception e)
			{
				logger.Debug(e);
				this.state=TransactionState.Fail;
			}
			this.receivedBlockData.Flush();
			this.receivedBlockData.Position = 0;
			this.expectBlockNum = 0;
			if(this.active==ActiveType.PrimaryIn)
			{
				startReplyTimer(driver.T3,1000);
			}
		}
		#endregion

		/// <summary>
		/// Returns null while currentBlockNum is 0; a number beyond the built blocks throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		internal byte[] getCurrentBlockWithCheckSum()
		{
			if(currentBlockNum<=0)
			{
				return null;
			}
			return sendBlocks[this.currentBlockNum-1];
		}

		#region logic
		public void Init(SecsHeader header)
		{
			SystemByte=header.SystemByte;
			DeviceID=header.DeviceID;
		}

		/// <summary>
		/// The timer is created once, and TimeOut is registered on it once. Later calls reset the
		/// running run first. The run lasts driver.T3 seconds in 1000 ms ticks, so T3 = 45 gives 45
		/// ticks.
		/// </summary>
		internal void startReplyTimer(int time,int resolution)
		{
			if (this.timer == null)
			{
				this.timer = new SecsTimer();
				this.timer.addTimeOut(TimeOut);
			}
			else
			{
				timer.resetTimer();
			}
			// systemByte must be set before this, because BitConverter.ToString throws on null.
			logger.Debug("Start Reply Timer:" +BitConverter.ToString(systemByte));
			this.timer.startTimer(BitConverter.ToString(systemByte), driver.T3*1000, 1000);
		}

		internal void abortReplyTimer()
		{
			logger.Debug("Abort Reply Timer:" +BitConverter.ToString(systemByte));
			if (this.timer != null)
				this.timer.abortTimer();
		}

		internal void hasReplyTimer()
		{
			logger.Debug("Has Reply Timer:" +BitConverter.ToString(systemByte));
			if (timer != null)
				this.timer.hasReplyTimer();
		}

		internal void resetTimer()
		{
			logger.Debug("Reset Timer:" +BitConverter.ToString(systemByte));
			if (this.timer != null)
				this.timer.resetTimer();
		}

		/// <summary>
		/// Runs on the timer thread. Time_Out lets the manager prune the transaction. Only a sent
		/// primary reports a T3 error and releases SendAndWait.
		/// </summary>
		internal void TimeOut()
		{
			logger.Info("Timeout:"+BitConverter.ToString(systemByte)+","+this.activeMessage);
			// A primary that wants no reply has nothing to time out.
			if (this.active == ActiveType.PrimaryOut && !this.needReply)
				return;
			if (timer != null)
				this.timer.resetTimer();
			this.state = TransactionState.Time_Out;
			if (this.active == ActiveType.PrimaryOut)
			{
				driver.addSecsError(new SecsError("T3 reply timeout:"+BitConverter.ToString(systemByte), (int)SecsDriver.errorCode.secsIT3Timeout));
				if (isSendAndWait)
					SendAndWaitAchieve();
			}
		}
		#endregion

		/// <summary>
		/// Builds blocks only for an outgoing primary, which takes fresh system bytes from the
		/// driver, or for an outgoing reply when NeedReply is set. In every other case sendBlocks
		/// stays as it was.
		/// </summary>
		internal void setupSecsIBlock()
		{
			try
			{
				if(this.active==ActiveType.PrimaryOut)
				{
					activeMessage=this.Primary;
					systemByte=this.driver.getNextSystemByte();
				}
				else if(this.active==ActiveType.SecondaryOut)
				{
					if(this.NeedReply)
						this.activeMessage=this.Secondary;
					else
						return;
				}
				else
				{
					return;
				}
				this.currentBlockNum=1;
				this.sendBlocks.Clear();
				SecsHeader header=new SecsHeader();
				header.setHeader(driver.DeviceID,activeMessage.Stream,activeMessage.Function, currentBlockNum, driver.Direction,activeMessage.NeedReply , false,systemByte);
				
				byte[] bodyArray=SecsItemHelper.FromSecsItemToByte(activeMessage.Item);
				int blockSeq=0;
				if(bodyArray==null)
				{
					bodyArray=new byte[0];
				}
				else 
				{
					// The last block's index, with up to 244 body bytes per block. 500 bytes gives
					// (499)/244 = 2, so three blocks of 244, 244 and 12 bytes. Exactly 244 bytes
					// gives one block, and an empty body gives one header-only block.
					blockSeq=(bodyArray.Length-1)/244;
				}
				int count=0;
				for(int i=0;i<blockSeq+1;i++)
				{
					int writeLen=244;
					if(i==blockSeq)
					{
						// The last-block flag must be set before ByteValue is copied into the
						// final block.
						header.IsLastBlock=true;
						writeLen=bodyArray.Length-count;
					}
					int checksum=0;
					logger.Debug("writeCount:"+count +",writeLen:"+writeLen);

					MemoryStream ms=new MemoryStream();
					ms.Flush();
					ms.Write(header.ByteValue,0,10);
					ms.Write(bodyArray,count,writeLen);
					ms.WriteByte(0);
					ms.WriteByte(0);
					ms.Position=0;
					count=count+writeLen;

					logger.Debug("secsiBlock size:"+ms.ToArray().Length+":"+BitConverter.ToString(ms.ToArray()));

					//caculate checksum
					byte[] message = ms.ToArray();
					checksum=0;
					// The checksum is the sum of the header and body bytes, kept to 16 bits and
					// stored high byte first. BitConverter gives the low byte first on
					// little-endian hosts, so a sum of 0x0123 is stored as 01 23.
					for(int k=0;k<message.Length-2;k++)
					{
						checksum=checksum+message[k];
						checksum=checksum&0xffff;
					}
					byte[] result =BitConverter.GetBytes(checksum);
					message[message.Length-2]= result[1];
					message[message.Length-1]= result[0];
					logger.Debug("CheckSum for block"+i+":"+BitConverter.ToString(result));
					this.sendBlocks.Add(message);

					// The header object is reused, so the block number is advanced for the next
					// block.
					header.BlockNumber=header.BlockNumber+1;
				}
			}
			catch(Exception e)
			{
				logger.Error(e);
			}
		}
		internal void sendFail()
		{
			this.state=TransactionState.Fail;
			if (isSendAndWait)
				SendAndWaitAchieve();
		}

		#region send and wait logic
		/// <summary>
		/// Blocks the caller until SendAndWaitAchieve runs, with no timeout of its own. In this
		/// class that happens in sendFail and in TimeOut for a sent primary.
		/// </summary>
		public void SendAndWait()
		{
			this.active=ActiveType.PrimaryOut;
			this.state=TransactionState.Wait_For_Send;
			this.isSendAndWait=true;
			driver.Send(this);
			waitReply.WaitOne();
			this.isSendAndWait=false;
		}

		internal void SendAndWaitAchieve()
		{
			this.waitReply.Set();
		}
		#endregion

		/// <summary>
		/// Check if the transaction is the expected transaction
		/// </summary>
		/// <param name="trans"></param>
		/// <returns></returns>
		internal bool isExpectedTransaction(int stream,int function,int deviceID,byte[] systembyte)
		{
			// Like isSecsIExpectedBlock, but compares against the current active message and
			// ignores the block number.
			if(stream!=this.activeMessage.Stream || function!=this.activeMessage.Function)
			{
				return false;
			}
			for(int i=0;i<4;i++)
			{
				if(systembyte[i]!=this.SystemByte[i])
				{
					return false;
				}
			}
			if(deviceID!=driver.DeviceID)
			{
				return false;
			}
			return true;
		}
	}
}
