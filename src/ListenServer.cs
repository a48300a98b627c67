using System;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Net ;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Collections;

using log4net;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Provides support for listening to connections at a port - bound Tcp network service
	/// </summary>
	public abstract class ListenServer
	{
		/// <summary>
		/// Being static on the base, this one logger, named after ListenServer, serves every
		/// subclass.
		/// </summary>
		protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region Delegates

		// Delegate to hold references to all all NewArrival events
		public delegate void NewArrival(Object sender, Event e);

		#endregion
	
		/// <summary>
		/// CDLSPORT - Client Discovery Listener Port - 10000 
		/// CDALSPORT - Client Discovery Answer - 10001
		/// MLSPORT - Message Listener Port - 10002
		/// FTLSPORT - File Transfer Listenr Port - 10003
		/// MPLSPORT - Misc Packet Listener Port - 10004
		/// MPBLSPORT - Multicast Packet Broadcast Listener Port - 10005
		/// CSUBLSPORT - Client Status Update Broadcast Listener Port - 10006
		/// </summary>
		
		//******************WARNING**********************
		
		// DO NOT CHANGE THESE VALUES: UNLESS YOU ACTUALLY WANT TO!
		
		//***********************************************

		#region Constants
		
		public const int CDLSPORT = 10000;
		/// <summary>
		/// Peers reach each other only at these fixed ports, so every copy must agree on them.
		/// </summary>
		public const int CDALSPORT = 10001;
		public const int MLSPORT = 10002;
		public const int FTLSPORT = 10003;
		public const int MPLSPORT = 10004;
		public const int MPBLSPORT = 10005;
		public const int CSUBLSPORT = 10006;

		#endregion 

		#region Protected Data Members

		protected Thread serverThread;
		/// <summary>
		/// Loops test this only after Accept or Receive returns, so setting it alone does not end a
		/// blocked listener.
		/// </summary>
		protected bool stop;
		
		#endregion

		#region Public properties

		public bool Stop
		{
			set
			{
				stop = value;
			}
		}

		public ListenServer()
		{
			stop = false;
		}
		
		#endregion
	}

	/// <summary>
	/// Class for implementing MessageListenServer
	/// </summary>
	public class MessageListenServer:ListenServer
	{
		#region Events
		/// <summary>
		/// Event raised when a new message arrives.
		/// </summary>
		/// 
		public event NewArrival OnNewArrival;
		#endregion
	
		#region Public singletons

		private Socket server;	
		public Socket Server
		{
			get {return server;}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public MessageListenServer()
		{
			// A background thread, so a listener never keeps the process alive.
			serverThread = new Thread(new ThreadStart(Start));
			serverThread.IsBackground = true;
			serverThread.Start();
		}

		#endregion

		#region Methods

		/// <summary>
		/// The loopback connection wakes the blocking Accept. stop is set first so that connection
		/// is dropped at the check after Accept rather than read as a message.
		/// </summary>
		public void StopServer()
		{
			stop = true;
			Socket s = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			s.Connect(new IPEndPoint(IPAddress.Loopback,MLSPORT));
			s.Close();
			serverThread.Abort();
		}

		/// <summary>
		/// Starts the MLS, accepts TCP connections at the well defined port.
		/// </summary>
		private void Start()
		{
			server = new Socket(AddressFamily.InterNetwork ,SocketType.Stream , ProtocolType.Tcp);
			server.Bind(new IPEndPoint(IPAddress.Any,MLSPORT));
			server.Listen(5);

			while(!stop)
			{
				Socket client = server.Accept();
				if(!stop)
				{
					TcpPacketizer packetizer = new TcpPacketizer(client);
					packetizer.BeginReceive(new AsyncCallback(OnReceive), packetizer);				
				}
			}
			server.Close();
		}

		/// <summary>
		/// One message per connection: the whole packet is read, handed to subscribers, then the
		/// socket is closed. A failure anywhere still closes the socket.
		/// </summary>
		private void OnReceive(IAsyncResult ar)
		{
			TcpPacketizer packetizer = (TcpPacketizer)ar.AsyncState;

			try
			{
				byte[] data = packetizer.EndReceive(ar);

				MemoryStream ms = new MemoryStream(data);
				BinaryFormatter formatter = new BinaryFormatter();
				// Only the types PeerTypesBinder lists can be built from bytes a peer sent.
				formatter.Binder = new PeerTypesBinder();
				MessageInfo msginfo = (MessageInfo)formatter.Deserialize(ms);

				Event messageEvent = new Event(EventType.MessageEvent);
				messageEvent.Payload = msginfo;
				OnNewArrival(this, messageEvent);

				packetizer.Socket.Shutdown(SocketShutdown.Both);
				packetizer.Socket.Close();
			}
			catch(Exception e)
			{
				log.Error("Exception in receiving a message", e);
				packetizer.Socket.Close();
			}
		}
		#endregion 
	}

	/// <summary>
	/// Class for implementing ClientDiscoveryListenServer
	/// </summary>
	public class ClientDiscoveryListenServer : ListenServer
	{
		#region Private singletons

		private ClientInfo me;

		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public ClientDiscoveryListenServer(ClientInfo me)
		{
			this.me = me;

			serverThread = new Thread(new ThreadStart(Start));
			serverThread.IsBackground = true;
			serverThread.Start();
		}

		#region Methods

		/// <summary>
		/// Starts the CDLS listening at a well defined UDP port.
		/// Sends a response in case it recieves a query.
		/// </summary>
		private void Start()
		{
			//a failed receive opens the port again here, not by a new call, so the stack doesn't grow
			while(!stop)
			{
				// A fresh UdpClient on each pass. After a failure the old one is closed first, so
				// the port can be bound again.
				UdpClient listener = new UdpClient(CDLSPORT);
				IPEndPoint endPoint = new IPEndPoint(IPAddress.Any,0);

				try
				{
					while(!stop) 
					{
						// The datagram's contents are ignored: any datagram counts as a query, and
						// only its source address is used.
						listener.Receive(ref endPoint);
						if(!stop)
							SendResponse(endPoint);					
					}
					Console.WriteLine("ClientDiscoveryLsitener Closing");
				}
				catch(Exception e)
				{
					log.Error("Exception while waiting for broadcasts", e);
					listener.Close();
				}
			}
		}

		/// <summary>
		/// Callback for send response
		/// </summary>
		/// <param name="ar"></param>
		private void OnSend(IAsyncResult ar)
		{
			TcpPacketizer packetizer = (TcpPacketizer)ar.AsyncState;
			Console.WriteLine("Client {0} disconnecting", packetizer.Socket.RemoteEndPoint);
			packetizer.Socket.Shutdown(SocketShutdown.Both);
			packetizer.Socket.Close();
		}

		/// <summary>
		/// Send response to the querying host
		/// </summary>
		/// <param name="endPoint"></param>
		private void SendResponse(EndPoint endPoint)
		{
			Socket responder = null;
			try
			{
				responder = new Socket(AddressFamily.InterNetwork ,SocketType.Stream , ProtocolType.Tcp);
				
				// The reply goes by TCP to the querier's answer listener, so the UDP source port
				// is replaced by CDALSPORT while the IP is kept.
				IPEndPoint p = (IPEndPoint) endPoint;
				p.Port = CDALSPORT;
				
				responder.Connect(endPoint);

				BinaryFormatter bFormatter = new BinaryFormatter();

				MemoryStream stream = new MemoryStream();

				bFormatter.Serialize(stream, me);
				
				byte[] data = new byte[(int)stream.Length];
				stream.Seek(0,System.IO.SeekOrigin.Begin);
				stream.Read(data, 0 , data.Length);

				TcpPacketizer packetizer = new TcpPacketizer(responder);
				// On success the socket is closed by OnSend once the send completes, not here.
				packetizer.BeginSend(data, new AsyncCallback(OnSend), packetizer);

				Console.WriteLine("Sent response to ClientDiscoveryAnswerListenServer...");
			}
			catch(Exception e)
			{
				log.Error("Exception while sending data to " + endPoint.ToString(), e);
				if(responder != null)
					responder.Close();
			}
		}
		#endregion
	}

	/// <summary>
	/// Class for implementing ClientDiscoveryAnswerListenServer
	/// </summary>
	/// 
	public class ClientDiscoveryAnswerListenServer : ListenServer
	{
		#region Events
		/// <summary>
		/// Event raised when a response is recieved for the discovery request sent.
		/// </summary>
		/// 
		public event NewArrival OnNewArrival;
		#endregion

		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public ClientDiscoveryAnswerListenServer()
		{
			serverThread = new Thread(new ThreadStart(Start));
			serverThread.IsBackground = true;
			serverThread.Start();
		}
		#endregion

		#region Methods

		/// <summary>
		/// Starts the CDALS as TCP connection
		/// </summary>
		/// 
		private void Start()
		{
			Socket server = new Socket(AddressFamily.InterNetwork ,SocketType.Stream , ProtocolType.Tcp);
			server.Bind(new IPEndPoint(IPAddress.Any, CDALSPORT));
			// Every peer that hears one discovery broadcast connects here at about the same time,
			// hence the larger backlog.
			server.Listen(100);

			while(!stop)
			{
				Socket client = server.Accept();
				if(!stop)
				{
					TcpPacketizer packetizer = new TcpPacketizer(client);
					packetizer.BeginReceive(new AsyncCallback(OnReceive), packetizer);				
				}
			}
			server.Close();
		}

		/// <summary>
		/// Callback for the discovery response received - closes the connection
		/// </summary>
		///  
		private void OnReceive(IAsyncResult ar)
		{
			TcpPacketizer packetizer = (TcpPacketizer)ar.AsyncState;
			try
			{
				byte [] data = packetizer.EndReceive(ar);

				MemoryStream ms = new MemoryStream(data);
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new PeerTypesBinder();
				ClientInfo peer = (ClientInfo) formatter.Deserialize(ms);
		
				// The connection is closed before subscribers run, so a slow handler does not hold
				// it open.
				packetizer.Socket.Shutdown(SocketShutdown.Both);
				packetizer.Socket.Close();
		
				log.Debug(String.Format("Got a Response from {0} on machine {1} at {2}", 
					peer.UserName, peer.ComputerName, peer.ComputerIP));

				Event e = new Event(EventType.PeerAddRequestEvent);
				e.Payload = peer;
				OnNewArrival(this,e);
			}
			catch(Exception e)
			{
				log.Error("Exception in receiving peer discovery request", e);
				packetizer.Socket.Close();
			}
		}
		#endregion 
	}

	/// <summary>
	/// Class for implementing MiscPackageListenServer
	/// </summary>
	public class MiscPackageListenServer : ListenServer
	{
		#region Delegates
		public delegate void ContactStatusChange(Object sender, Event e);
		#endregion

		/// <summary>
		/// Constructor 
		/// </summary>
		/// 
		public MiscPackageListenServer()
		{
			serverThread = new Thread(new ThreadStart(Start));
			serverThread.IsBackground = true;
			serverThread.Start();
		}

		#region Methods

		/// <summary>
		/// Starts the MPLS as the TCP listening service 
		/// </summary>
		/// 
		private void Start()
		{
			try
			{
				// Any exception ends this thread; unlike the UDP listeners, nothing reopens the
				// port.
				Socket server = new Socket(AddressFamily.InterNetwork ,SocketType.Stream , ProtocolType.Tcp);
				server.Bind(new IPEndPoint(IPAddress.Any, MPLSPORT));
				server.Listen(100);

				while(!stop)
				{
					Socket client = server.Accept();
					if(!stop)
					{
						TcpPacketizer packetizer = new TcpPacketizer(client);
						packetizer.BeginReceive(new AsyncCallback(OnReceive), packetizer);				
					}
				}
				server.Close();
			}
			catch(Exception e)
			{
				log.Error("Exception in Misc Package Listener", e);
			}
		}
		
		/// <summary>
		/// Receives a peer's client info and closes the connection
		/// </summary>
		/// <param name="ar"></param>
		private void OnReceive(IAsyncResult ar)
		{
			TcpPacketizer packetizer = (TcpPacketizer)ar.AsyncState;
			try
			{
				byte [] data = packetizer.EndReceive(ar);

				MemoryStream ms = new MemoryStream(data);
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new PeerTypesBinder();
				ClientInfo peer = (ClientInfo) formatter.Deserialize(ms);
		
				packetizer.Socket.Shutdown(SocketShutdown.Both);
				packetizer.Socket.Close();
		
				Event e = new Event(EventType.PeerAddRequestEvent);
				e.Payload= peer;
			}
			catch(Exception e)
			{
				log.Error("Exception in OnReceive in MiscPackageListener", e);
				packetizer.Socket.Close();
			}
		}

		#endregion
	}

	/// <summary>
	/// Class for implementing ClientStatusUpdateBroadcastListenServer
	/// </summary>
	public class ClientStatusUpdateBroadcastListenServer : ListenServer
	{
		#region Delegates
		public delegate void StatusUpdateReceived(Object sender, Event e);
		public delegate void PingRequestReceived(Object sender, Event e);
		#endregion

		#region Events
		public event StatusUpdateReceived OnStatusUpdateReceived;
		public event PingRequestReceived OnPingRequestReceived;
		#endregion

		#region Private singletons
		private ClientInfo me;
		private ArrayList friends;
		#endregion

		#region Constructors

		public ClientStatusUpdateBroadcastListenServer(ClientInfo me , ArrayList friends)
		{
			this.me = me;
			this.friends = friends;

			serverThread = new Thread(new ThreadStart(Start));
			serverThread.IsBackground = true;
			serverThread.Start();
		}

		#endregion

		#region Methods

		private void Start()
		{
			//a failed receive opens the port again here, not by a new call, so the stack doesn't grow
			while(!stop)
			{
				UdpClient listener = new UdpClient(CSUBLSPORT);
				IPEndPoint endPoint = new IPEndPoint(IPAddress.Any,0);

				try
				{
					UnicodeEncoding u = new UnicodeEncoding();

					while(!stop) 
					{
						// Datagram layout in UTF-16: bytes 0-255 hold the sender's GUID as up to
						// 128 chars padded with ';'. Bytes 256-257 and 258-259 hold the package
						// and update types, and the rest is the screen name. A datagram shorter
						// than 260 bytes throws, and the outer loop reopens the port.
						byte[] data = listener.Receive(ref endPoint);

						string senderGuid =  u.GetString(data , 0 , 256);
                          
					
						string buff = "";
						bool found = false;
						//searching and checking if there is ';' padding after friend's GUID
						 int i = 0;
	
						// The first pass searches for a single ';', so the cut falls at the first
						// one. For a 36-char GUID followed by 92 ';' (36 + 92 = 128 chars), it
						// leaves the 36 chars. With no ';', all 128 chars remain and no friend
						// matches.
						for(; i < 129 && !found; i++)
						{
							buff += ';';
						
							int j = senderGuid.IndexOf(buff, 0, senderGuid.Length);
						
							if(j != -1) // padding found, cut it off
							{
								senderGuid = senderGuid.Remove(j, senderGuid.Length - j);
								found = true;
							}
						}
					
						// Two bytes are one UTF-16 character, so each type is a single digit, 0 to
						// 9. A non-digit makes Parse throw.
						int packageType = int.Parse(u.GetString(data, 256, 2));
						int updateType = int.Parse(u.GetString(data, 258, 2));
						string screenName = u.GetString(data, 260 , data.Length - 260);

						if(!stop) //unless server is forced to stop
						{
							switch((PackageType)packageType)
							{
								case PackageType.StatusUpdate:
									foreach(ClientInfo contact in friends)
									{
										// Guid.ToString gives the lowercase hyphenated form, so
										// the sender must write the GUID that way.
										if(contact.GUID.ToString().Equals(senderGuid))
										{
											// Every status datagram also updates the contact's
											// address to where it came from.
											contact.ComputerIP = endPoint.Address.ToString();

											switch((UpdateType)updateType)
											{
												case UpdateType.Online:
													contact.Status = StatusLevel.Online;
													break;
												case UpdateType.Offline:
													contact.Status = StatusLevel.Offline;
													break;
												case UpdateType.Away:
													contact.Status = StatusLevel.Away;
													break;
												case UpdateType.Busy:
													contact.Status = StatusLevel.Busy;
													break;
												case UpdateType.ScreenName:
													contact.ScreenName = screenName;
													break;
											}
										}
									}
									// The payload carries nothing; the changes are already in the
									// shared friends list. This is raised even when no friend
									// matched.
									Event e1 = new Event(EventType.MessageEvent);
									e1.Payload = "whatever";
									OnStatusUpdateReceived(this,e1);
								break;
								case PackageType.Ping:
								{
									Event e2 = new Event(EventType.StatusChange);
									e2.Payload = "whatever";
									OnPingRequestReceived(this,e2);
								}
								break;
							}
						}
					}
				}
				catch(Exception e)
				{
					log.Error("Exception occured while waiting for UDP broadcast.",e);
					listener.Close();
				}
			}
		}

		/// <summary>
		/// Callback for send response
		/// </summary>
		/// <param name="ar"></param>
		private void OnSend(IAsyncResult ar)
		{
			TcpPacketizer packetizer = (TcpPacketizer)ar.AsyncState;
			Console.WriteLine("Client {0} disconnecting", packetizer.Socket.RemoteEndPoint);
			packetizer.Socket.Shutdown(SocketShutdown.Both);
			packetizer.Socket.Close();
		}

		/// <summary>
		/// Send response to the querying host
		/// </summary>
		/// <param name="endPoint"></param>
		private void SendResponse(EndPoint endPoint)
		{
			try
			{
				Socket responder = new Socket(AddressFamily.InterNetwork ,SocketType.Stream , ProtocolType.Tcp);
				
				IPEndPoint p = (IPEndPoint) endPoint;
				p.Port = MPLSPORT;
				
				responder.Connect(endPoint);

				BinaryFormatter bFormatter = new BinaryFormatter();

				MemoryStream stream = new MemoryStream();

				bFormatter.Serialize(stream, me);
				
				byte[] data = new byte[(int)stream.Length];
				stream.Seek(0,System.IO.SeekOrigin.Begin);
				stream.Read(data, 0 , data.Length);

				TcpPacketizer packetizer = new TcpPacketizer(responder);
				packetizer.BeginSend(data, new AsyncCallback(OnSend), packetizer);

				Console.WriteLine("Sent response to ClientDiscoveryAnswerListenServer...");
			}
			catch(Exception e)
			{
				log.Error("Exception while sending data to " + endPoint.ToString(), e);
			}
		}
		#endregion
	}

	/// <summary>
	/// Lets the listeners' binary formatter make only the types that peers send one another: a
	/// message, a peer's client info and what they hold. Any other type in a stream is refused.
	/// </summary>
	public class PeerTypesBinder : System.Runtime.Serialization.SerializationBinder
	{
		/// <summary>
		/// Adding a field of any other type to MessageInfo or ClientInfo means listing it here too,
		/// or every such stream is refused.
		/// </summary>
		private static readonly Type[] peerTypes = { typeof(MessageInfo), typeof(ClientInfo), typeof(StatusLevel),
			typeof(MessageType), typeof(ArrayList), typeof(Guid) };

		public override Type BindToType(string assemblyName, string typeName)
		{
			foreach(Type t in peerTypes)
			{
				// Matching is by full type name only; the assembly name is not checked.
				if(t.FullName == typeName)
					return t;
			}
			throw new System.Runtime.Serialization.SerializationException("Peers never send a " + typeName);
		}
	}
}
