/*
 * Collects serialized RealiveMessage objects from other processes and hands each one to a handler
 * on the form's UI thread. The producers are runTcp (one message per local TCP connection),
 * wmCopyDataMessage (WM_COPYDATA window messages), runIpc (polling a remoting object) and add.
 * Each appends to messageList under its lock, and run is the single consumer that drains it every
 * 200 ms and dispatches through runMessage with Form.Invoke. doStart launches run and runTcp on
 * their own threads, and doEnd raises terminateFlag, stops the listener and waits for those two.
 * Incoming bytes go through BinaryFormatter, with MessageBinder limiting which types may be built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using DalvoDex.overlay.message;
using DalvoDex.overlay.utils;

namespace DalvoDex.overlay.core
{
	/// <summary>
	/// Constructed in one of two modes: with a TCP port for runTcp, or with an IPC URL for runIpc;
	/// the other setting keeps its default.
	/// </summary>
	public class RealiveMessageWorker
	{
		public delegate void RealiveCommandLineDelegate(RealiveCommandLineMessage message);
		public delegate void RealiveStartDelegate(RealiveStartMessage message);
		public delegate void RealiveEndDelegate(RealiveEndMessage message);
		public delegate void RealiveErrorDelegate(RealiveErrorMessage message);
		public delegate void AppRequestDelegate(RealiveAppRequestMessage message);
		public delegate void AppResponseDelegate(RealiveAppResponseMessage message);
		public delegate void RealiveModifyDelegate(RealiveModifyMessage message);
		public delegate void OptionModifyDelegate(OptionModifyMessage message);
		public delegate void ReceiveCommentDelegate(ReceiveCommentMessage message);
		public delegate void TwitterSearchStartDelegate(TwitterSearchOptionMessage message);
		public delegate void TwitterSearchEndDelegate(TwitterSearchOptionMessage message);
		public delegate void TwitterSearchOptionModifyDelegate(TwitterSearchOptionMessage message);
		public delegate void TwitterSearchAddProcessDelegate(TwitterSearchProcessInfoMessage message);
		public delegate void TwitterSearchRemoveProcessDelegate(TwitterSearchProcessInfoMessage message);
		public delegate void TwitterSearchModifyProcessDelegate(TwitterSearchModifyMessage message);
		public delegate void TwitterSearchResultSendDelegate(TwitterSearchResultSendMessage message);
		public delegate void NextThreadRequestDelegate(NichNextThreadRequestMessage message);
		public delegate void NichThreadInfoDelegate(NichThreadInfoMessage message);
		public delegate void PostRequestDelegate(PostCommentRequestMessage message);
		public delegate void PostResponseDelegate(PostCommentResponseMessage message);

		/// <summary>
		/// Each handler field is optional; when one is null, runMessage skips messages of that
		/// order type, and they are still removed from the queue.
		/// </summary>
		public RealiveCommandLineDelegate onCommandLine;
		public RealiveStartDelegate onRealiveStart;
		public RealiveEndDelegate onRealiveEnd;
		public RealiveErrorDelegate onRealiveError;
		public AppRequestDelegate onAppRequest;
		public AppResponseDelegate onAppResponse;
		public RealiveModifyDelegate onRealiveModify;
		public OptionModifyDelegate onOptionModify;
		public ReceiveCommentDelegate onReceiveComment;
		public TwitterSearchStartDelegate onTwitterSearchStart;
		public TwitterSearchEndDelegate onTwitterSearchEnd;
		public TwitterSearchOptionModifyDelegate onTwitterSearchOptionModify;
		public TwitterSearchAddProcessDelegate onTwitterSearchAddProcess;
		public TwitterSearchRemoveProcessDelegate onTwitterSearchRemoveProcess;
		public TwitterSearchModifyProcessDelegate onTwitterSearchModifyProcess;
		public TwitterSearchResultSendDelegate onTwitterSearchResultSend;

		public NextThreadRequestDelegate onNextThreadRequest;
		public NichThreadInfoDelegate onNextThreadResponse;
		public NichThreadInfoDelegate onCurrentThreadChange;
		public PostRequestDelegate onPostCommentRequest;
		public PostResponseDelegate onPostCommentResponse;


		public const string ipc_core_server = "tcoverlay3";
		public const string ipc_core_service = "engine";
		public const string ipc_core_url = "ipc://" + RealiveMessageWorker.ipc_core_server + "/" + RealiveMessageWorker.ipc_core_service;

		public const string ipc_engine_server = "tcoverlay3engine";
		public const string ipc_engine_service = "realive";
		/// <summary>
		/// Holds only the scheme and server name, with no service segment, unlike ipc_core_url.
		/// </summary>
		public const string ipc_engine_url_base = "ipc://" + RealiveMessageWorker.ipc_engine_server;

		public const string ipc_twittersearch = "ipc/twittersearch/search";

		private List<RealiveMessage> errorMessageList;
		/// <summary>
		/// Milliseconds slept between queue passes in run and between polls in runIpc.
		/// </summary>
		private const int run_interval = 200; //message receive interval
		protected const int timeOutInterval = 5000; //message response timeout
		/// <summary>
		/// Checked by the run, runIpc and runTcp loops; doEnd sets it to end them.
		/// </summary>
		private bool terminateFlag;
		internal Thread workerThread;
		internal Thread ipcThread;
		internal Thread tcpThread;
		/// <summary>
		/// Kept as a field so doEnd can stop it from another thread and unblock a pending
		/// AcceptTcpClient.
		/// </summary>
		private TcpListener tcpListener;
		private IpcClientChannel channel;

		public Form form { get; set; }
		/// <summary>
		/// Shared queue of pending messages; every access locks the list itself, and only run
		/// removes entries, always from index 0.
		/// </summary>
		public List<RealiveMessage> messageList { get; private set; }
		public IpcRemoteObject remoteObject { get; set; }
		public string ipcUrl { get; set; }
		public int tcpPort { get; set; }

		/// <summary>
		/// TCP mode: tcpPort is the port runTcp listens on; ipcUrl stays null.
		/// </summary>
		public RealiveMessageWorker(Form form, int tcpPort)
		{
			this.form = form;
			this.tcpPort = tcpPort;

			this.onCommandLine = null;
			this.onRealiveStart = null;
			this.onRealiveEnd = null;
			this.onRealiveError = null;
			this.onAppRequest = null;
			this.onAppResponse = null;
			this.onRealiveModify = null;
			this.onTwitterSearchStart = null;
			this.onTwitterSearchEnd = null;
			this.onTwitterSearchOptionModify = null;
			this.onTwitterSearchAddProcess = null;
			this.onTwitterSearchRemoveProcess = null;
			this.onTwitterSearchModifyProcess = null;
			this.onTwitterSearchResultSend = null;

			this.messageList = new List<RealiveMessage>();
			this.errorMessageList = new List<RealiveMessage>();

			this.tcpListener = null;
		}

		/// <summary>
		/// IPC mode: ipcUrl is the remoting address runIpc polls; tcpPort stays 0.
		/// </summary>
		public RealiveMessageWorker(Form form, string ipcUrl)
		{
			this.form = form;
			this.ipcUrl = ipcUrl;

			this.onCommandLine = null;
			this.onRealiveStart = null;
			this.onRealiveEnd = null;
			this.onRealiveError = null;
			this.onAppRequest = null;
			this.onAppResponse = null;
			this.onRealiveModify = null;
			this.onTwitterSearchStart = null;
			this.onTwitterSearchEnd = null;
			this.onTwitterSearchOptionModify = null;
			this.onTwitterSearchAddProcess = null;
			this.onTwitterSearchRemoveProcess = null;
			this.onTwitterSearchModifyProcess = null;
			this.onTwitterSearchResultSend = null;

			this.messageList = new List<RealiveMessage>();
			this.errorMessageList = new List<RealiveMessage>();

			this.tcpListener = null;
			this.remoteObject = null;
		}

		/// <summary>
		/// Clears terminateFlag before the threads start, since a set flag would make both loops
		/// exit at once; only run and runTcp are started here.
		/// </summary>
		public void doStart()
		{
			terminateFlag = false;

			workerThread = new Thread(new ThreadStart(run));
			workerThread.Start();

			tcpThread = new Thread(new ThreadStart(runTcp));
			tcpThread.Start();
		}

		/// <summary>
		/// Snapshots the count, then handles that many messages from the head, so messages added
		/// meanwhile wait for the next pass. With 3 queued and 1 arriving mid-batch, it handles 3,
		/// sleeps 200 ms, then handles the fourth. The head is read under the lock but dispatched
		/// outside it, so producers are not blocked while a UI handler runs; since run is the only
		/// remover, index 0 is still the same message when it is removed.
		/// </summary>
		public void run()
		{
			while (terminateFlag == false)
			{
				// Any exception outside a single dispatch is swallowed so the loop keeps running
				// until terminateFlag is set.
				try
				{
					int messageCnt;
					lock (this.messageList)
					{
						messageCnt = this.messageList.Count;
					}

					while (messageCnt > 0)
					{
						RealiveMessage message;
						lock (this.messageList)
						{
							message = this.messageList[0];
						}
						try
						{
							this.runMessage(message);
						}
						catch
						{
							// A failed message is kept here, and the finally below still removes
							// it from the queue so it is not dispatched again.
							this.errorMessageList.Add(message);
						}
						finally
						{
							lock (this.messageList)
							{
								this.messageList.RemoveAt(0);
							}
							messageCnt--;
						}
					}

					Thread.Sleep(RealiveMessageWorker.run_interval);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Polls the remoting object at ipcUrl every 200 ms. A Counter of 0 marks a waiting
		/// message; after queuing it, Counter is incremented so the same message is not read on the
		/// next poll, and nothing more is read until Counter is 0 again. If GetObject fails,
		/// remoteObject stays null and is requested again on the next pass.
		/// </summary>
		public void runIpc()
		{
			channel = new IpcClientChannel();
			// The second argument asks the channel to enforce security; the channel is
			// unregistered after the loop ends.
			ChannelServices.RegisterChannel(channel, true);

			while (this.terminateFlag == false)
			{
				try
				{
					if (remoteObject == null)
					{
						remoteObject = Activator.GetObject(typeof(IpcRemoteObject), ipcUrl) as IpcRemoteObject;
					}

					if (remoteObject != null)
					{
						if (remoteObject.Counter == 0)
						{
							RealiveMessage message = remoteObject.realiveMessage;
							lock (this.messageList)
							{
								this.messageList.Add(message);
							}
							remoteObject.Counter++;
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
				}

				Thread.Sleep(RealiveMessageWorker.run_interval);
			}

			try
			{
				ChannelServices.UnregisterChannel(channel);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads one message per connection: bytes are read until the sender closes its side and
		/// Read returns 0, so a sender must close or shut down after writing. The 10240-byte buffer
		/// is only a chunk size; chunks accumulate in a MemoryStream, so a message may be larger.
		/// Any failure, including a type refused by MessageBinder, drops that connection's message
		/// and the loop waits for the next client.
		/// </summary>
		public void runTcp()
		{
			NetworkStream stream = null;
			MemoryStream memoryStream = null;

			//ポート番号及びIPアドレスはアプリ側に合わせる
			String strHost = "localhost";
			// AddressList[0] is whichever address the resolver lists first, which may be IPv4 or
			// IPv6, and the listener binds only to that address.
			IPAddress ipAddr = System.Net.Dns.GetHostEntry(strHost).AddressList[0];
			tcpListener = new TcpListener(ipAddr, this.tcpPort);
			tcpListener.Start();

			//Read用バッファ
			byte[] readBuff = new byte[10240];

			while (terminateFlag == false)
			{
				try
				{
					stream = null;

					//受信待ち
					TcpClient tcpClient = tcpListener.AcceptTcpClient();

					//ストリーム取得
					stream = tcpClient.GetStream();

					//受信用領域
					memoryStream = new MemoryStream();

					//受信
					int length = stream.Read(readBuff, 0, readBuff.Length);
					while (length != 0)
					{
						//データを書き込む
						memoryStream.Write(readBuff, 0, length);

						//更に続きの文字列があるかもしれないので、再度読み込んでいる。
						length = stream.Read(readBuff, 0, readBuff.Length);
					}
					//データの先頭へ移動
					memoryStream.Seek(0, SeekOrigin.Begin);

					BinaryFormatter binFomatter = new BinaryFormatter();
					// MessageBinder throws for any disallowed type, which sends this connection to
					// the catch below.
					binFomatter.Binder = new MessageBinder();
					RealiveMessage message = (RealiveMessage)binFomatter.Deserialize(memoryStream);
					lock (messageList)
					{
						messageList.Add(message);
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					// Both streams are closed in finally so a failed read or deserialize still
					// releases them before the next AcceptTcpClient.
					if (stream != null)
					{
						try
						{
							stream.Close();
						}
						catch
						{
						}
						finally
						{
							stream = null;
						}
					}

					if (memoryStream != null)
					{
						try
						{
							memoryStream.Close();
						}
						catch
						{
						}
						finally
						{
							memoryStream = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Picks a handler by orderType and casts with as; if the object's class does not match its
		/// orderType, the handler receives null. Form.Invoke runs the handler on the UI thread and
		/// waits for it, so run is blocked until the handler returns, and a handler exception comes
		/// back to run's catch. An orderType with no case here is ignored.
		/// </summary>
		private void runMessage(RealiveMessage message)
		{
			switch (message.orderType)
			{
				case RealiveMessageEnum.RealiveStart:
					if (this.onRealiveStart != null)
					{
						RealiveStartMessage realiveStartMessage = message as RealiveStartMessage;
						this.form.Invoke(this.onRealiveStart, realiveStartMessage);
					}
					break;

				case RealiveMessageEnum.RealiveEnd:
					if (this.onRealiveEnd != null)
					{
						RealiveEndMessage realiveEndMessage = message as RealiveEndMessage;
						this.form.Invoke(this.onRealiveEnd, realiveEndMessage);
					}
					break;

				case RealiveMessageEnum.Error:
					if (this.onRealiveError != null)
					{
						RealiveErrorMessage errorMessage = message as RealiveErrorMessage;
						this.form.Invoke(this.onRealiveError, errorMessage);
					}
					break;

				case RealiveMessageEnum.AppRequest:
					if (this.onAppRequest != null)
					{
						RealiveAppRequestMessage realiveAppRequestMessage = message as RealiveAppRequestMessage;
						this.form.Invoke(this.onAppRequest, realiveAppRequestMessage);
					}
					break;

				case RealiveMessageEnum.AppResponse:
					if (this.onAppResponse != null)
					{
						RealiveAppResponseMessage realiveAppResponseMessage = message as RealiveAppResponseMessage;
						this.form.Invoke(this.onAppResponse, realiveAppResponseMessage);
					}
					break;

				case RealiveMessageEnum.CommandLine:
					if (this.onCommandLine != null)
					{
						RealiveCommandLineMessage realiveCommandLineMessage = message as RealiveCommandLineMessage;
						this.form.Invoke(this.onCommandLine, realiveCommandLineMessage);
					}
					break;

				case RealiveMessageEnum.RealiveModify:
					if (this.onRealiveModify != null)
					{
						RealiveModifyMessage realiveModifyMessage = message as RealiveModifyMessage;
						this.form.Invoke(this.onRealiveModify, realiveModifyMessage);
					}
					break;

				case RealiveMessageEnum.OptionModify:
					if (this.onOptionModify != null)
					{
						OptionModifyMessage optionModifyMessage = message as OptionModifyMessage;
						this.form.Invoke(this.onOptionModify, optionModifyMessage);
					}
					break;

				case RealiveMessageEnum.ReceiveComment:
					if (this.onReceiveComment != null)
					{
						ReceiveCommentMessage receiveCommentMessage = message as ReceiveCommentMessage;
						this.form.Invoke(this.onReceiveComment, receiveCommentMessage);
					}
					break;

				case RealiveMessageEnum.TwitterSearchStart:
					if (this.onTwitterSearchStart != null)
					{
						TwitterSearchOptionMessage twitterSearchStartMessage = message as TwitterSearchOptionMessage;
						this.form.Invoke(this.onTwitterSearchStart, twitterSearchStartMessage);
					}
					break;

				case RealiveMessageEnum.TwitterSearchEnd:
					if (this.onTwitterSearchEnd != null)
					{
						TwitterSearchOptionMessage twitterSearchEndMessage = message as TwitterSearchOptionMessage;
						this.form.Invoke(this.onTwitterSearchEnd, twitterSearchEndMessage);
					}
					break;

				case RealiveMessageEnum.TwitterSearchAddProcess:
					if (this.onTwitterSearchAddProcess != null)
					{
						TwitterSearchProcessInfoMessage twitterSearchAddProcessInfoMessage = message as TwitterSearchProcessInfoMessage;
						this.form.Invoke(this.onTwitterSearchAddProcess, twitterSearchAddProcessInfoMessage);
					}
					break;

				case RealiveMessageEnum.TwitterSearchModifyProcess:
					if (this.onTwitterSearchModifyProcess != null)
					{
						TwitterSearchModifyMessage twitterSearchModifyProcessInfoMessage = message as TwitterSearchModifyMessage;
						this.form.Invoke(this.onTwitterSearchModifyProcess, twitterSearchModifyProcessInfoMessage);
					}
					break;

				case RealiveMessageEnum.TwitterSearchRemoveProcess:
					if (this.onTwitterSearchRemoveProcess != null)
					{
						TwitterSearchProcessInfoMessage twitterSearchRemoveProcessInfoMessage = message as TwitterSearchProcessInfoMessage;
						this.form.Invoke(this.onTwitterSearchRemoveProcess, twitterSearchRemoveProcessInfoMessage);
					}
					break;

				case RealiveMessageEnum.TwitterSearchOptionModify:
					if (this.onTwitterSearchOptionModify != null)
					{
						TwitterSearchOptionMessage twitterSearchOptionModifyMessage = message as TwitterSearchOptionMessage;
						this.form.Invoke(this.onTwitterSearchOptionModify, twitterSearchOptionModifyMessage);
					}
					break;

				case RealiveMessageEnum.TwitterSearchResultSend:
					if (this.onTwitterSearchResultSend != null)
					{
						TwitterSearchResultSendMessage twitterSearchResultSendMessage = message as TwitterSearchResultSendMessage;
						this.form.Invoke(this.onTwitterSearchResultSend, twitterSearchResultSendMessage);
					}
					break;

				case RealiveMessageEnum.NextThreadRequest:
					if (this.onNextThreadRequest != null)
					{
						NichNextThreadRequestMessage nichNextThreadRequestMessage = message as NichNextThreadRequestMessage;
						this.form.Invoke(this.onNextThreadRequest, nichNextThreadRequestMessage);
					}
					break;

				// NextThreadResponse and CurrentThreadChange share NichThreadInfoMessage but go to
				// different handlers.
				case RealiveMessageEnum.NextThreadResponse:
					if (this.onNextThreadResponse != null)
					{
						NichThreadInfoMessage nichThreadInfoMessage = message as NichThreadInfoMessage;
						this.form.Invoke(this.onNextThreadResponse, nichThreadInfoMessage);
					}
					break;

				case RealiveMessageEnum.CurrentThreadChange:
					if (this.onCurrentThreadChange != null)
					{
						NichThreadInfoMessage nichThreadInfoMessage = message as NichThreadInfoMessage;
						this.form.Invoke(this.onCurrentThreadChange, nichThreadInfoMessage);
					}
					break;

				case RealiveMessageEnum.PostCommentRequest:
					if (this.onPostCommentRequest != null)
					{
						PostCommentRequestMessage postCommentRequestMessage = message as PostCommentRequestMessage;
						this.form.Invoke(this.onPostCommentRequest, postCommentRequestMessage);
					}
					break;

				case RealiveMessageEnum.PostCommentResponse:
					if (this.onPostCommentResponse != null)
					{
						PostCommentResponseMessage postCommentResponseMessage = message as PostCommentResponseMessage;
						this.form.Invoke(this.onPostCommentResponse, postCommentResponseMessage);
					}
					break;
			}
		}

		/// <summary>
		/// Stops the listener first because AcceptTcpClient blocks, and stopping it makes the
		/// pending accept throw so runTcp can see terminateFlag. It then polls both threads until
		/// neither is alive, calling Application.DoEvents each pass. When doEnd is called on the UI
		/// thread, this lets a pending Form.Invoke from run complete, which otherwise could not
		/// return.
		/// </summary>
		public void doEnd()
		{
			terminateFlag = true;

			try
			{
				if (this.tcpListener != null)
				{
					this.tcpListener.Stop();
				}
			}
			catch
			{
			}

			bool isClosedWorker = false;
			bool isClosedTcp = false;

			// The loop has no timeout, so it returns only once both threads have exited.
			while (isClosedWorker == false
				|| isClosedTcp == false)
			{
				if (workerThread != null)
				{
					try
					{
						if (workerThread.IsAlive == false)
						{
							isClosedWorker = true;
						}
					}
					catch
					{
					}
				}
				else
				{
					isClosedWorker = true;
				}

				if (tcpThread != null)
				{
					try
					{
						if (tcpThread.IsAlive == false)
						{
							isClosedTcp = true;
						}
					}
					catch
					{
					}
				}
				else
				{
					isClosedTcp = true;
				}

				Application.DoEvents();
			}
		}

		/// <summary>
		/// Queues a message from inside the process; run dispatches it like one received remotely.
		/// </summary>
		public void add(RealiveMessage message)
		{
			lock (this.messageList)
			{
				this.messageList.Add(message);
			}
		}

		/// <summary>
		/// Handles a WM_COPYDATA window message. The data pointer is only valid while the message
		/// is being handled, so the bytes are copied into a managed array before deserializing. A
		/// deserialization failure, including a type refused by MessageBinder, reaches the caller
		/// because there is no catch; otherwise it returns true after queuing the message.
		/// </summary>
		public bool wmCopyDataMessage(ref System.Windows.Forms.Message message)
		{
			//COPYDATASTRUCT以外を受信した時にInvalidCastExceptionが起こる
			WinApiUtil.COPYDATASTRUCT cds = (WinApiUtil.COPYDATASTRUCT)Marshal.PtrToStructure(
				message.LParam, typeof(WinApiUtil.COPYDATASTRUCT));

			// cbData is the byte count the sender placed in the structure, and an array of that
			// length receives a copy of lpData.
			byte[] pBytes = new byte[cds.cbData];
			System.Runtime.InteropServices.Marshal.Copy(cds.lpData, pBytes, 0, pBytes.Length);

			MemoryStream ms = null;
			try
			{
				ms = new MemoryStream(pBytes);
				BinaryFormatter binFomatter = new BinaryFormatter();
				binFomatter.Binder = new MessageBinder();
				RealiveMessage msg = (RealiveMessage)binFomatter.Deserialize(ms);

				lock (this.messageList)
				{
					this.messageList.Add(msg);
				}
			}
			finally
			{
				if (ms != null)
				{
					ms.Close();
				}
			}

			return true;
		}

		/// <summary>
		/// メッセージを組み立てる型だけを通す：このプログラムの型と、それらが持つ基本型・文字列・日時・列挙・配列・
		/// ジェネリックコレクション。それ以外の型は拒否する。
		/// </summary>
		private class MessageBinder : SerializationBinder
		{
			/// <summary>
			/// Resolves the named type with throwOnError true, so an unknown type throws, then
			/// refuses anything isMessageType rejects; either exception ends the Deserialize call.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName, true);
				if (!isMessageType(type))
				{
					throw new SerializationException(typeName + " is not a message type");
				}
				return type;
			}

			/// <summary>
			/// Checks arrays by element type and generic types before anything else, so a generic
			/// type declared in this program's assembly is refused because it is not in the core
			/// library's System.Collections.Generic. For example, List&lt;string&gt; passes because
			/// List`1 is in that namespace and string is allowed, while any generic argument from
			/// another assembly fails the whole type. An enum passes from any assembly.
			/// </summary>
			private static bool isMessageType(Type type)
			{
				if (type.IsArray)
				{
					return isMessageType(type.GetElementType());
				}
				if (type.IsGenericType)
				{
					if (type.Assembly != typeof(object).Assembly || type.Namespace != "System.Collections.Generic")
					{
						return false;
					}
					foreach (Type argType in type.GetGenericArguments())
					{
						if (!isMessageType(argType))
						{
							return false;
						}
					}
					return true;
				}
				return type.Assembly == typeof(RealiveMessage).Assembly || type.IsPrimitive || type.IsEnum
					|| type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal);
			}
		}
	}
}
