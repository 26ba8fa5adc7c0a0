/*
 * Loads SECS message and transaction templates, keeps them in two name-keyed dictionaries, hands
 * out transaction copies, and saves the set back out. The templates come from a text ".xsc" file
 * or a binary file. ParseXSCFile splits the text into blocks and routes each block to one of the
 * three parse methods. A transaction block looks up its messages in messageMap, so message blocks
 * must come before the transactions that name them. The raw transaction text is collected in
 * transblock, which GenerateBinaryfile stores and ReadBinaryFile re-parses after restoring the
 * messages. SecsMessage holds one message header and body and renders itself back into ".xsc"
 * form.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Torvonix.SECS.Driver
{
	public class SecsLibrary : IDisposable
	{
		private log4net.ILog logger = log4net.LogManager.GetLogger("Torvonix.SECS.Driver");
		private string name="Default";
		private SecsDriver driver;

		/// <summary>
		/// Keyed by message name; transaction blocks refer to these entries by name, so the primary
		/// and secondary of a parsed transaction are the very objects stored here.
		/// </summary>
		public Dictionary<string,SecsMessage> messageMap=new Dictionary<string,SecsMessage>();
		/// <summary>
		/// Templates keyed by transaction name; callers get copies through GetTransaction rather
		/// than these objects.
		/// </summary>
		public Dictionary<string,SecsTransaction> transactionMap=new Dictionary<string,SecsTransaction>();
		private string description=null;
		/// <summary>
		/// Each parsed transaction block's text, each followed by ".\n"; this is the only form in
		/// which transactions reach the binary file.
		/// </summary>
		private string transblock="";

		public SecsLibrary(SecsDriver driver)
		{
			this.driver=driver;
		}

		public SecsDriver Driver
		{
			get {return driver;}
		}

		public string Name
		{
			get {return name;}
			set{name=value;}
		}
		public string Description
		{
			get{return description;}
			set{description=value;}
		}

		/// <summary>
		/// Find Secs Transaction by its name
		/// </summary>
		/// <param name="name">name of secs transaction</param>
		/// <returns>a duplicated secs transaction</returns>
		public SecsTransaction GetTransaction(string name)
		{
			// A missing name makes the dictionary indexer throw KeyNotFoundException, which is
			// logged, and null is returned.
			try
			{
				SecsTransaction trans=null;
				lock(this.transactionMap)
				{
					trans=this.transactionMap[name];
				}
				if(trans!=null)
				{
					return trans.Duplicate();
				}
			}
			catch(Exception ex)
			{
				logger.Error(ex);
			}
			return null;
		}

		/// <summary>
		/// Add the transaction template to the library
		/// </summary>
		/// <param name="transaction">a secs transaction</param>
		public void AddTransaction(SecsTransaction transaction)
		{
			try
			{
				lock(this.transactionMap)
				{
					// A name already present makes Add throw ArgumentException; the error is only
					// logged and the earlier template stays in place.
					this.transactionMap.Add(transaction.Name, transaction);
				}
			}
			catch(Exception e)
			{
				logger.Error(e);
			}
		}

		/// <summary>
		/// Remove the secs transaction from the library
		/// </summary>
		/// <param name="transaction">a secs transaction</param>
		public void RemoveTransaction(SecsTransaction transaction)
		{
			try
			{
				lock(this.transactionMap)
				{
					// Removal is by name only, so any stored transaction with the same name is
					// removed; an absent name does nothing.
					this.transactionMap.Remove(transaction.Name);
				}
			}
			catch(Exception e)
			{
				logger.Error(e);
			}
		}

		/// <summary>
		/// Remove the secs transaction by its name from the library
		/// </summary>
		/// <param name="name">name of transaction</param>
		public void RemoveTransaction(string name)
		{
			try
			{
				lock(transactionMap)
				{
					this.transactionMap.Remove(name);
				}
			}
			catch(Exception e)
			{
				logger.Error(e);
			}
		}

		/// <summary>
		/// Clear all transactions in the library
		/// </summary>
		public void Clear()
		{
			// Only transactions are cleared; messageMap keeps its entries.
			lock(transactionMap)
			{
				transactionMap.Clear();
			}
		}

		#region Parse xsc file
		public string parseLibraryName(string input)
		{
			try
			{
				// Takes the text between the first two single quotes, e.g. ".Library ( 'Tool')"
				// gives "Tool". With no quote, name first becomes the whole line, and the second
				// Substring(0,-1) throws, so the exception message is returned.
				this.name=input.Substring(input.IndexOf("'")+1);
				this.name=name.Substring(0,name.IndexOf("'"));
			}
			catch(Exception e)
			{
				return e.Message;
			}
			return "";
		}

		/// <summary>
		/// Expects "Name H-&gt;E &lt;Primary Secondary&gt;. * desc". For example, "T1
		/// H-&gt;E\n&lt;\n\tS1F1\n\tS1F2\n&gt;. * ping" yields the name "T1", the messages S1F1 and
		/// S1F2, and the description "ping". A successful parse returns an empty string.
		/// </summary>
		public string parseSecsTransactionBlock(string input)
		{
			string transactionName="";
			string[] messageNames=new string[0];
			string descStr="";
			try
			{
				transactionName=input.Substring(0,input.IndexOf(" "));
				// Names between "<" and ">." are split on spaces, tabs and newlines; only the
				// first two are used, as primary and secondary.
				messageNames  = input.Substring(input.IndexOf("<")+1,input.IndexOf(">.")-input.IndexOf("<")-1).Split(new char[] {' ', '\t', '\n'}, StringSplitOptions.RemoveEmptyEntries);		
					
				int index = input.IndexOf("* ");
				if (index >= 0)
				{
					descStr=input.Substring(index+2).TrimEnd(" \t\n".ToCharArray());
				}

				SecsTransaction trans=new SecsTransaction(driver);

				// The primary must already be in messageMap, or KeyNotFoundException ends the
				// parse. The transaction's NeedReply comes from the primary's W flag.
				trans.Primary=this.messageMap[messageNames[0]];
				trans.NeedReply=trans.Primary.NeedReply;
				if(messageNames.Length>1)
				{
					trans.Secondary=this.messageMap[messageNames[1]];
				}
				trans.Name=transactionName;
				trans.Description=descStr;
				// A duplicate transaction name is only logged by AddTransaction and is not
				// reported in the returned text.
				AddTransaction(trans);
			}
			catch(Exception e)
			{
				return "Transaction Name:"+transactionName+":"+e.Message+"\n";
			}
			return "";
		}

		/// <summary>
		/// The text before the first '&lt;' is the header "Name: SsFf [W] [* desc]"; the rest is
		/// the SML body. "Ping: S1F1 W * hi" splits on space, ':' and '&lt;' into Ping, S1F1, W, *,
		/// hi. That gives stream 1, function 1 and NeedReply true.
		/// </summary>
		public string parseSecsMessageBlock(string input)
		{
			string name="";
			try
			{
				int startIndex=input.IndexOf('<');
				string headerStr="";
				string itemSml="";
				if(startIndex>=0)
				{
					headerStr=input.Substring(0,startIndex);
					itemSml=input.Substring(startIndex);
				}
				else
				{
					headerStr=input;
				}

				string[] headerTokens = headerStr.Split(new Char[] {' ', ':', '<'}, StringSplitOptions.RemoveEmptyEntries);
				name=headerTokens[0].Trim("\n".ToCharArray());
				headerTokens[1]=headerTokens[1].Trim("\n".ToCharArray());
				int index=headerTokens[1].ToLower().IndexOf("s");
				int index_f=headerTokens[1].ToLower().IndexOf("f");
				// The digits between 's' and 'f' are the stream, and the digits after 'f' are the
				// function. The match ignores case, so "s6f11" gives 6 and 11.
				string stream=headerTokens[1].Substring(index+1,index_f-index-1);
				string function=headerTokens[1].Substring(index_f+1);
				bool needReply=false;
				// Only an uppercase 'W' as the first character of the third token counts. When a
				// description follows without W, that token is "*".
				if(headerTokens.Length>2 && headerTokens[2][0]=='W')
				{
					needReply=true;
				}


				string descStr="";
				int desc_index=headerStr.IndexOf("* ");
				if (desc_index >= 0)
				{
					descStr=headerStr.Substring(desc_index+2).TrimEnd(" \t\n".ToCharArray());
				}

				SecsMessage secsMessage=new SecsMessage();


				secsMessage.Name=name;
				// Non-numeric stream or function digits make int.Parse throw FormatException,
				// which is returned with the message name.
				secsMessage.Stream=int.Parse(stream);
				secsMessage.Function=int.Parse(function);
				secsMessage.NeedReply=needReply;
				secsMessage.Description=descStr;

				if(!string.IsNullOrEmpty(itemSml))
				{
					SecsItem valueItem=SecsItemHelper.FromSmlToSecsItem(itemSml);
					secsMessage.Item=valueItem;
				}
				else
				{
					// A header-only block still gets a non-null body, which Duplicate and ToString
					// rely on.
					secsMessage.Item=new SecsItem();
				}

				lock(this.messageMap)
				{
					// A repeated message name throws ArgumentException here and is reported as an
					// error line; the first message with that name is kept.
					this.messageMap.Add(secsMessage.Name,secsMessage);
				}
			}
			catch(Exception e)
			{
				return "Message Name:"+name+":"+e.Message+"\n";
			}
			return "";
		}

		/// <summary>
		/// Lines are collected until one starting with "." or "&gt;." closes a block. Parse errors
		/// from single blocks are joined into the returned text, and the loop continues. An empty
		/// result means the whole file parsed.
		/// </summary>
		public string ParseXSCFile(string filename)
		{
			string errorMsg="";
			StreamReader file=null;
			try
			{
				file=File.OpenText(filename);
				string line=null;
				string block="";
				while((line=file.ReadLine())!=null)
				{
					if(!line.StartsWith(".") && !line.StartsWith(">."))
					{
						block+=line+"\n";
					}
					else
					{
						// For a ">." line, the whole line is appended when it carries a '*'
						// description; otherwise only ">" is appended, keeping the closing bracket
						// of the SML body.
						if(line.StartsWith(">."))
						{
							if(line.IndexOf("*")>0)
							{
								block+=line;
							}
							else
							{
								block+=">";
							}
						}
						block=block.Trim("\n".ToCharArray());
						// A "->" after the first character, as in "H->E", marks a transaction
						// block.
						if(block.IndexOf("->")>0)
						{
							errorMsg+=parseSecsTransactionBlock(block);
							transblock+=block+".\n";
							block="";
						}
						else
						{
							// A ".library" line, in any case, only sets the library name; the
							// lines collected before it are dropped.
							if(line.ToLower().StartsWith(".library"))
							{
								errorMsg+=parseLibraryName(line);
							}
							else
							{
								errorMsg+=parseSecsMessageBlock(block);
							}
							block="";
						}
					}
				}
			}
			catch(Exception e)
			{
				// A failure to open or read the file replaces every collected block error with the
				// full exception text.
				logger.Error(e);
				errorMsg=e.ToString();
			}		
			finally
			{
				if(file!=null)
					file.Close();
			}
			return errorMsg;
		}
#endregion

		/// <summary>
		/// Reads the whole file into memory and deserializes it through SerializeLibraryBinder.
		/// Both maps are cleared only after deserialization succeeds, so a rejected or corrupt file
		/// leaves the current contents in place. Messages are restored before transactions are
		/// re-parsed because the transaction blocks look them up by name.
		/// </summary>
		public void ReadBinaryFile(string filename)
		{
			BinaryReader br=null;
			try
			{
				br = new BinaryReader(File.OpenRead(filename));
				int count = (int)br.BaseStream.Length;
				MemoryStream ms=new MemoryStream();

				ms.Write(br.ReadBytes(count),0,count);

				BinaryFormatter formatter=new BinaryFormatter();
				formatter.Binder=new SerializeLibraryBinder();
				ms.Position=0;
				SerializeLibrary library=(SerializeLibrary)formatter.Deserialize(ms);

				transactionMap.Clear();
				messageMap.Clear();
				transblock=library.transactionBlock;
				
				for(int i=0;i<library.messageList.Length;i++)
				{
					messageMap.Add(library.messageList[i].Name,library.messageList[i]);
				}

				// Splitting on ".\n" leaves an empty piece after the final separator. Its parse
				// fails, and here, as for every block, the returned error text is discarded.
				string[] block=library.transactionBlock.Split(new string[] {".\n"}, StringSplitOptions.None);
				for(int i=0;i<block.Length;i++)
				{
					parseSecsTransactionBlock(block[i]);
				}
			}
			catch(Exception e)
			{
				logger.Error(e);
			}
			finally
			{
				if(br!=null)
					br.Close();
			}
		}


		/// <summary>
		/// Stores the messages and the transaction text from transblock, so only transactions that
		/// came from parsing are written.
		/// </summary>
		public void GenerateBinaryfile(string filename)
		{
			BinaryWriter writer=null;
			try
			{
				SerializeLibrary library=new SerializeLibrary();
				library.transactionBlock=transblock;
				
				library.messageList=messageMap.Values.ToArray();
				
				// Deleting first means OpenWrite starts from an empty file instead of overwriting
				// the start of a longer old one; File.Delete does not throw when the file is
				// absent.
				File.Delete(filename);
				
				BinaryFormatter formatter=new BinaryFormatter();
				MemoryStream ms=new MemoryStream();
				formatter.Serialize(ms,library);
				ms.Position=0;
				
				writer=new BinaryWriter(File.OpenWrite(filename));
				writer.Write(ms.ToArray());
				writer.Close();
			}
			catch(Exception ex)
			{
				logger.Error(ex);
			}
			finally
			{
				if(writer!=null)
					writer.Close();
			}
		}

		/// <summary>
		/// Writes the library line, then every message, then every transaction, in dictionary
		/// order. Messages come first so that ParseXSCFile finds them when it reads the
		/// transactions. ElementAt walks the dictionary from the start on each pass.
		/// </summary>
		public void GenerateXSCFile(string filename)
		{
			StreamWriter xsc=null;
			try
			{
				File.Delete(filename);
				xsc=new StreamWriter(File.OpenWrite(filename));
				xsc.WriteLine(".Library ( '"+name+"')\r\n");
				for(int i=0;i<messageMap.Count;i++)
				{
					KeyValuePair<string,SecsMessage> pair=messageMap.ElementAt(i);
					SecsMessage message=pair.Value;
					string messageText=message.ToString();
					// A message whose body text ends in a closing ">" line becomes ">." so that
					// the line ends the block. A header-only message gets a separate "." line.
					if(messageText.EndsWith("\r\n>"))
					{
						xsc.WriteLine(messageText+".\r\n");
					}
					else
					{
						xsc.WriteLine(messageText+"\r\n.\r\n");
					}
				}
				for(int i=0;i<transactionMap.Count;i++)
				{
					KeyValuePair<string,SecsTransaction> pair=transactionMap.ElementAt(i);
					SecsTransaction trans=pair.Value;
					xsc.WriteLine(trans+"\r\n");
				}
				xsc.Close();
			}
			catch(Exception ex)
			{
				logger.Error(ex);
			}
			finally
			{
				if(xsc!=null)
					xsc.Close();
			}
		}

		private bool isDisposed=false;
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// After disposal both maps are null, so the library must not be used again. The logger is
		/// cleared even when disposing is false, and a second call only repeats that step.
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
						messageMap.Clear();
						messageMap = null;
						transactionMap.Clear();
						transactionMap = null;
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
	}

	/// <summary>
	/// The object graph that GenerateBinaryfile writes with BinaryFormatter; it must stay
	/// [Serializable].
	/// </summary>
	[Serializable]
	internal class SerializeLibrary
	{
		internal string transactionBlock="";
		internal SecsMessage[] messageList=new SecsMessage[0];
	}

	/// <summary>
	/// Lets ReadBinaryFile build only the types that GenerateBinaryfile writes.
	/// </summary>
	internal class SerializeLibraryBinder : SerializationBinder
	{
		/// <summary>
		/// BindToType compares only the full type name, ignoring the assembly name. Any type
		/// outside this list makes deserialization fail with SerializationException, which
		/// ReadBinaryFile logs.
		/// </summary>
		private static readonly Type[] allowed={typeof(SerializeLibrary),typeof(SecsMessage),typeof(SecsMessage[]),
			typeof(SecsItem),typeof(SecsItem[]),typeof(SecsItem.ItemType),typeof(List<SecsItem>)};

		public override Type BindToType(string assemblyName, string typeName)
		{
			foreach(Type type in allowed)
			{
				if(type.FullName==typeName)
					return type;
			}
			throw new SerializationException("Type not allowed in a library file: "+typeName);
		}
	}

	/// <summary>
	/// describe a standard SECS II message, has SxxFxx, has W or not
	/// </summary>
	[Serializable]
	public class SecsMessage
	{		
		private string name;
		private string description;
		private bool needReply;
		
		private int stream = 0;
		private int function = 0;

		private SecsItem root;
		
		/// <summary>
		/// the element of the body
		/// </summary>
		private SecsItem template;

		#region default generate function and duplicate function
		/// <summary>
		/// The body is duplicated twice, so the returned message's Item and template are separate
		/// objects. A null body makes this throw.
		/// </summary>
		public SecsMessage Duplicate()
		{
			SecsMessage secsMessage=new SecsMessage();
			
			//copy base attribute
			secsMessage.Name=name;
			secsMessage.Description=description;
			secsMessage.NeedReply=needReply;

			//copy header
			secsMessage.Stream=stream;
			secsMessage.Function=function;

			//copy item
			secsMessage.Item=root.Duplicate();
			secsMessage.template=root.Duplicate();

			return secsMessage;
		}
		#endregion

		#region get template

		/// <summary>
		/// Get the name of this template
		/// </summary>
		public string Name
		{
			get 
			{
				return name;
			}
			set
			{
				this.name=value;
			}
		}

		/// <summary>
		/// Get or set the description of this template message
		/// </summary>
		public string Description
		{
			get{return this.description;}
			set{this.description=value;}
		}

		/// <summary>
		/// describe if the message need reply or not
		/// </summary>
		public bool NeedReply
		{
			get 
			{
				return needReply;
			}
			set{needReply=value;}
		}
		public int Stream
		{
			get 
			{
				return stream;
			}
			set
			{
				stream = value;
			}
		}

		public int Function
		{
			get 
			{
				return function;
			}
			set
			{
				function = value;
			}
		}

		/// <summary>
		/// Get the value of this message
		/// </summary>
		public SecsItem Item
		{
			get 
			{
				return root; 
			}
			set
			{
				root = value;
			}
		}
#endregion

		/// <summary>
		/// Produces the header line, for example "Ping: S1F1 W * hi". The body follows in ToXsc
		/// form unless it is a Variant with no name and no comment.
		/// </summary>
		public override string ToString()
		{
			string str=Name+": "+"S"+Stream+"F"+Function+(NeedReply==true?" W":"");
			if (!string.IsNullOrEmpty(this.Description))
			{
				str+=" * "+Description;
			}
			if(!(this.Item.Type==SecsItem.ItemType.Variant  
				&& string.IsNullOrEmpty(Item.Name))
				|| !string.IsNullOrEmpty(Item.Comment))
			{
				str+="\r\n"+this.Item.ToXsc();
			}
			return str;
		}

		/// <summary>
		/// Replaces the body with one decoded from the assembled block data, then copies item names
		/// from the template.
		/// </summary>
		internal void setByte(byte[] b)
		{
			this.root = SecsItemHelper.FromByteToSecsItem(b);
			this.root.CopyNameFromSecsItem(this.template);
		}
	}
}
