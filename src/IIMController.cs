using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Net;
using System.IO;
using log4net;
using System.Xml;

namespace InternalInstantMessenger
{
	/// <summary>
	/// IIMController is the heart of IIM, it coordinates/controls the various components of IIM by passing messages between them.
	/// </summary>
	public class IIMController
	{
	
		private static readonly ILog log =
			LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		//IIM does NOT support multiple users logging in with one instance, these are the user related objects
		/// <summary> This is the ClientInfo object for the user that is using the current instance of the application.</summary>
		private ClientInfo me;
		
		//These objects represent conversations the user has with other peers on the network
		/// <summary> This is an ArrayList of the currently open IIM conversations. </summary>
		private ArrayList conversations;
		
		
		//These objects listen for incoming communications from peers on the network
		/// <summary> This object runs in its own thread and listens for incoming messages from other peers. </summary>
		private MessageListenServer mls;
		/// <summary> This object runs in its own thread and listens for incoming requests from other peers that are searching for a client install.</summary>
		private ClientDiscoveryListenServer cdls;
		/// <summary> This object runs in its own thread and listens for incoming client install location information from other peers. </summary>
		private ClientDiscoveryAnswerListenServer cdals;
		/// <summary> This object runs in its own thread and listens for incoming
		/// status update information from other peers and uses that information to determine what peers are online/offline.
		/// </summary>
		private ClientStatusUpdateBroadcastListenServer csuls;
		
		
		/// <summary> The thread that made this controller, which runs the conversation windows, and its message loop. </summary>
		private System.Threading.Thread uiThread;
		private System.Threading.SynchronizationContext ui;

		/// <summary> The ArrayList of current peers on the network.</summary>
		private ArrayList friendsList;
		
		/// <summary> The ArrayList of current peers on the network that the current user has seen in the past but isn't on their friendsList. </summary>
		private ArrayList knownContacts;
		
		/// <summary> This holds the glyphs that IIM uses to show status in the system tray. </summary>
		private ImageList icons;

		/// <summary> This points to the different smiley emoticons.</summary>
		private Emoticon[] emoticons;
		
		/// <summary>
		/// This controls whether or not the opacity feature is enabled.
		/// </summary>
		private bool opacityEnabled;

		/// <summary>
		/// This controls whether or not the advanced message notification system flashes and animates the main window when a new message arrives.
		/// </summary>
		private bool advancedFlashing;

		/// <summary>
		/// This controls whether or not IIM is in "Safemode" which means it doesn't do auto-notification when status changes.
		/// </summary>
		private bool safeMode;

		/// <summary>
		/// This indicates what wav file IIM should play when a new message arrives.
		/// </summary>
		private string newMessageArrivalSound;

		public string NewMessageArrivalSound
		{
			get { return this.newMessageArrivalSound; }
			set { this.newMessageArrivalSound = value; }
		}

		public bool SafeMode
		{
			get { return this.safeMode; }
			set { this.safeMode = value; }
		}

		public bool OpacityEnabled
		{
			get { return opacityEnabled; }
			set { opacityEnabled = value; }
		}


		public bool AdvancedFlashing
		{
			get { return advancedFlashing; }
		}
		public ImageList Icons
		{
			get { return icons; }
		}

		public ArrayList KnownContacts
		{
			get { return knownContacts; }
		}
		public ArrayList FriendsList
		{
			get { return friendsList; }
		}

		public ClientInfo Me
		{
			get { return me; }
		}
		public ArrayList Conversations
		{
			get { return conversations; }
		}

		public ClientDiscoveryAnswerListenServer Cdals
		{
			get { return cdals; }
		}
		
		public ClientStatusUpdateBroadcastListenServer Csuls
		{
			get { return csuls; }
		}

		public Emoticon[] Emoticons
		{
			get { return emoticons; }
		}

		public IIMController()
		{
			me = new ClientInfo();
			me.Status = StatusLevel.Online;

			uiThread = System.Threading.Thread.CurrentThread;
			// Captured once, so the controller must be built on the UI thread after a WinForms
			// context exists. Otherwise this is null and the thread check in ProcessNewMessages is
			// bypassed.
			ui = System.Threading.SynchronizationContext.Current;

			conversations = new ArrayList();
			friendsList = new ArrayList();
			knownContacts = new ArrayList();
			
			cdals = new ClientDiscoveryAnswerListenServer();
			cdls = new ClientDiscoveryListenServer(me);
			mls = new MessageListenServer();
			mls.OnNewArrival +=new ListenServer.NewArrival(ProcessNewMessages);

			// csuls keeps this same friendsList instance, so it must be created before this line
			// and never reassigned afterwards.
			csuls = new ClientStatusUpdateBroadcastListenServer(me, friendsList);
			csuls.OnPingRequestReceived += new ClientStatusUpdateBroadcastListenServer.PingRequestReceived(ProcessPingRequest);
			icons = new ImageList();
			LoadIcons();

			// The size matches the 26 entries loaded below. If a resource fails to load, that slot
			// and every later one stay null.
			emoticons = new Emoticon[26];
			LoadEmoticons();
			DetermineGraphicCapabilities();

			safeMode = false;

			newMessageArrivalSound = "NewMessage.wav";

		}
		/// <summary>
		/// Determines the capabilities of the client operating system.
		/// </summary>
		private void DetermineGraphicCapabilities()
		{
			OperatingSystem OSInfo = Environment.OSVersion;
			switch(OSInfo.Platform)
			{
				//Windows NT family, determine which:
				case PlatformID.Win32NT:
					switch (OSInfo.Version.Major) 
					{
						//Windows 5.0+ (2000, XP and later)
						case 5:
						// Major version 5 and any unlisted version, including later ones, enable
						// both features.
						default:
							opacityEnabled = true;
							advancedFlashing = true;
							break;
						//Windows NT 3.51 or prior
						case 3:
							opacityEnabled = false;
							advancedFlashing = false;
							break;
						//Windows NT 4.0
						case 4: 
							opacityEnabled = false;
							advancedFlashing = false;
							break;
					}
					break;
				//Windows 95, 98 or Me
				case PlatformID.Win32Windows:
					// Platforms and minor versions not listed leave both flags false.
					switch (OSInfo.Version.Minor) 
					{
						//win95
						case 0: 
							opacityEnabled = false;
							advancedFlashing = false;
							break;
						//win98
						case 10: 
							opacityEnabled = true;
							advancedFlashing = true;
							break;
						//winMe
						case 90: 
							opacityEnabled = true;
							advancedFlashing = true;
							break;
					}
					break;
 
			}
		}
		/// <summary>
		/// Reads the smilies in from the embedded resources.
		/// </summary>
		private void LoadEmoticons()
		{
			//Try and catch exceptions
			try
			{
				//Add each animated image in consecutively
				emoticons[0] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-1.png"), ":)");
				emoticons[1] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-2.png"), "8)");
				emoticons[2] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-3.png"), ";)");
				emoticons[3] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-4.png"), ":(");
				emoticons[4] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-5.png"), ":O");
				emoticons[5] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-6.png"), ":D");
				emoticons[6] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-7.png"), "+)");
				emoticons[7] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-8.png"), ":|");
				emoticons[8] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-9.png"),":\\");
				emoticons[9] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-10.png"), ":P");

				emoticons[10] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-11.png"), ":'");
				emoticons[11] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-12.png"), ":8");
				emoticons[12] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-13.png"), ":K");
				emoticons[13] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-14.png"), ":x");
				emoticons[14] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-15.png"), "B)");
				emoticons[15] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-16.png"), "B0");
				emoticons[16] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-17.png"), ":$");
				emoticons[17] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-18.png"), "A)");
				emoticons[18] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-19.png"), ":.");
				emoticons[19] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-20.png"), "8|");

				emoticons[20] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-21.png"), "C)");
				emoticons[21] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-22.png"), "H)");
				emoticons[22] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-23.png"), ":B");
				emoticons[23] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-24.png"), "o)");
				emoticons[24] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-25.png"), "BD");
				emoticons[25] = new Emoticon(new Bitmap(typeof(IIMController), "Emoticons.stock_smiley-26.png"), "BP"); 
			}
			//Catch all exceptions
			catch (Exception e)
			{
				log.Error("Exception while loading Emoticons", e);
			}
		}

		/// <summary>
		/// Reads the system tray glyphs in from the embedded resources.
		/// </summary>
		private void LoadIcons()
		{
			//Add each image in consecutively
			icons.Images.Add(new Icon(this.GetType(),"icons.Away.ico"));
			icons.Images.Add(new Icon(this.GetType(),"icons.Busy.ICO"));
			icons.Images.Add(new Icon(this.GetType(),"icons.Offline.ICO"));
			icons.Images.Add(new Icon(this.GetType(),"icons.Online.ICO"));
			icons.Images.Add(new Icon(this.GetType(),"icons.PeerSearch.ico"));
			icons.Images.Add(new Icon(this.GetType(),"icons.SendMessage.ICO"));
		}

		/// <summary>
		/// Sends a UDP broadcast onto the subnet indicating that the users status + screenname have changed.
		/// </summary>
		/// <param name="type">Enumeration of type UpdateType, (Online, Offline, Away, Busy) </param>
		/// <param name="data">A String containing either the screenname of the user broadcasting the update or a string indicating the user is online, offline, away or busy.</param>
		public void BroadcastStatusUpdate(UpdateType type, string data)
		{
			//Try and catch exceptions
			try
			{
				int packageType = (int)PackageType.StatusUpdate;
				// Stays 0 for any UpdateType the switch below does not list; listed values are
				// sent as their own numeric value.
				int updateType = 0;
				//UnicodeEncoding is used because it is minimum 2 bytes per character, 
				//byte-swapped, and isn't dependant on ANSI code pages.
				UnicodeEncoding ByteEncoder = new UnicodeEncoding();
			
				switch (type)
				{
					//If they indicated online update state accordingly
					case UpdateType.Online:
						updateType=(int)UpdateType.Online;
						break;
					//If they indicated offline update state accordingly
					case UpdateType.Offline:
						updateType=(int)UpdateType.Offline;
						break;
					//If they indicated away update state accordingly
					case UpdateType.Away:
						updateType=(int)UpdateType.Away;
						break;
					//If they indicated busy update state accordingly
					case UpdateType.Busy:
						updateType=(int)UpdateType.Busy;
						break;
					//If they indicated screen name update state accordingly
					case UpdateType.ScreenName:
						updateType=(int)UpdateType.ScreenName;
						break;
				}

				//Construct the GUID string that will fill the first 128 bytes of the message
				String datagram = me.GUID.ToString();
				// The pad is 128 characters, not bytes. A default-format GUID is 36 characters, so
				// 92 semicolons are added. After UTF-16 encoding the header is 256 bytes.
				while (datagram.Length < 128)
					datagram += ";";

				//Append the package type to the new string
				datagram += packageType;

				//Append the update type to the new string
				datagram += updateType;
				
				//Append the info to the new string
				datagram += data;

				//Encode the string
				Byte[] sendBytes = ByteEncoder.GetBytes(datagram);
			
				BroadcastClient client = new BroadcastClient();
			
				//Send the encoded string
				client.Connect(IPAddress.Broadcast, ListenServer.CSUBLSPORT);
				client.SetClientToBrodcastMode();			
				client.Send(sendBytes, sendBytes.Length);
				client.Close();
			}
				//Catch all exceptions
			catch (Exception e)
			{
				log.Error("Exception while sending broadcast of status update", e);
			}

		}

		/// <summary>
		/// Sends a UDP broadcast onto the subnet requesting status string from all peers.
		/// </summary>
		public void Ping()
		{
			// Same header layout as BroadcastStatusUpdate. The update type is always 0 and the
			// payload is the literal "NoData".
			int packageType = (int)PackageType.Ping;
			int updateType = 0;
			
			UnicodeEncoding ByteEncoder = new UnicodeEncoding();				
			
			//Construct the GUID string that will fill the first 128 bytes of the message
			String datagram = me.GUID.ToString();
			while (datagram.Length < 128)
				datagram += ";";

			//Append the package type to the new string
			datagram += packageType;

			//Append the update type to the new string
			datagram += updateType;
				
			//This is a ping so append noData
			datagram += "NoData";

			//Encode the string
			Byte[] sendBytes = ByteEncoder.GetBytes(datagram);
			try
			{
				BroadcastClient client = new BroadcastClient();
			
				//Send the encoded string
				client.Connect(IPAddress.Broadcast, ListenServer.CSUBLSPORT);
				client.SetClientToBrodcastMode();			
				client.Send(sendBytes, sendBytes.Length);
				client.Close();
			}
			//Catch all exceptions
			catch (Exception e)
			{
				log.Error("Exception while sending broadcast ping", e);
			}

		}

		/// <summary>
		/// Sends a targeted message to a specific IP address in an attempt to get the peer at the IP providing its status and screenname. 
		/// </summary>
		/// <param name="ip">IP string in "x.x.x.x" or "xxx.xxx.xxx.xxx" format</param>
		public void Ping(string ip)
		{
			int packageType = (int)PackageType.Ping;
			int updateType = 0;
			
			//UnicodeEncoding is used because it is minimum 2 bytes per character, 
			//byte-swapped, and isn't dependant on ANSI code pages.
			UnicodeEncoding ByteEncoder = new UnicodeEncoding();
			
			//Construct the GUID string that will fill the first 128 bytes of the message
			String datagram = me.GUID.ToString();
			while (datagram.Length < 128)
				datagram += ";";

			//Append the package type to the new string
			datagram += packageType;

			//Append the update type to the new string
			datagram += updateType;
				
			//This is a ping so append noData
			datagram += "NoData";

			//Encode the string
			Byte[] sendBytes = ByteEncoder.GetBytes(datagram);
			//Send the encoded string

			try
			{
				BroadcastClient client = new BroadcastClient();
				// Sent unicast, so broadcast mode is not set. A malformed ip throws from Parse and
				// is only logged.
				client.Connect(IPAddress.Parse(ip), ListenServer.CSUBLSPORT);
				client.Send(sendBytes, sendBytes.Length);
				client.Close();
			}
			//Catch all exceptions
			catch (Exception e)
			{
				log.Error("Exception while sending targeted ping", e);
			}
	
		}

		/// <summary>
		/// Sends a UDP broadcast onto the subnet indicating that a user software is looking for peers, and any client that overhears this message will reply.
		/// </summary>
		public void DiscoverPeers()
		{
			BroadcastClient client = new BroadcastClient();
			try
			{
				client.Connect(IPAddress.Broadcast, ListenServer.CDLSPORT);
				client.SetClientToBrodcastMode();
				// The datagram is 900 bytes: six 255 bytes and then zeros. The discovery listener
				// depends on this fixed length and content.
				byte[] SendBytes = new byte[900];
				for (int i = 0; i<6; i++)
					SendBytes[i] = 255;
				client.Send(SendBytes, 900);
			}
			//Catch all exceptions
			catch (Exception e)
			{
				log.Error("Exception while sending broadcast peer discovery", e);
			}
			finally
			{
				client.Close();
			}
		}

		/// <summary>
		/// Releases the IIM listeners, useful when IIM is shutting down. 
		/// </summary>
		public void ShutdownListeners()
		{
			// Only these two listeners are given a stop flag. The other fields are just cleared,
			// so Cdals returns null afterwards.
			cdls.Stop = true;
			csuls.Stop = true;
			cdals = null;
			cdls = null;
			mls = null;
		}

		/// <summary>
		/// Adds a newly created conversation to controller list if the conversation doesn't already exist. 
		/// </summary>
		/// <param name="convo">New conversation to track.</param>
		public void addConversation(ConversationForm convo)
		{
			bool found = false;
			//Find conversations that don't have matching names
			foreach (ConversationForm c in conversations)
			{
				// Matching ID means already tracked. A non-multi conversation with an equal Target
				// counts as a duplicate; the new form then takes the existing ID but is not added.
				// The loop does not stop at the first match, so a later match's ID wins.
				if(c.ConversationID.Equals(convo.ConversationID))
				{
					found = true;
				}
				//If the name already exists and its a non multi conversation just overwrite existing target
				else if(!c.Multi && c.Target.Equals(convo.Target))
				{
					found = true;
					convo.ConversationID = c.ConversationID;
				}
			}

			//Otherwise add the conversation
			if (!found)
				conversations.Add(convo);
		}
		
		/// <summary>
		/// Prompts user for an IP address if they have multiple possible IP addresses available.
		/// </summary>
		/// <param name="iphostentry">All of the IP addresses that resolved from IP host name.</param>
		/// <returns>A String containing the user selected IP address.</returns>
		public static String AskForIPAddress(IPHostEntry iphostentry)
		{
			ArrayList radioCollection = new ArrayList();
			String addr = "";
			
			ArrayList list = new ArrayList();

			foreach(IPAddress ip in iphostentry.AddressList)
			{
				list.Add(ip.ToString());
			}

			IPQueryForm form = new IPQueryForm(iphostentry.AddressList.GetLength(0), list, radioCollection);
			
			// ShowDialog returns only when the form closes. The form fills radioCollection, and
			// the loop below waits for one of those buttons to be checked. If several are checked,
			// the last one wins.
			form.ShowDialog(); 
			
			
			bool found = false;
			while(!found)
			{
				foreach(RadioButton radio in radioCollection)
				{
					if(radio.Checked)
					{
						addr = radio.Text;
						found = true;
					}
				}
				System.Threading.Thread.Sleep(100);
			}
			return addr;
		}
	
		/// <summary>
		/// Loads the users configuration (screen name, password, GUID) from an XML file.
		/// </summary>
		/// <returns>A bool indicating success or failure of loading local config.</returns>
		public bool LoadConfig()
		{
			FileStream fs = null;
			//Try and catch exceptions
			try
			{
				//Create a filename based on the user name
				string fileName;
				// The config file is named after the USERNAME environment variable and is resolved
				// against the current working directory.
				fileName = Environment.GetEnvironmentVariable("USERNAME");
				fileName += ".xml";

				//If the file doesn't exist return false
				if (!File.Exists(fileName))
				{
					return false;
				}

				//Open the file and setup the XML reader
				fs = new FileStream(fileName, FileMode.Open);
				Console.WriteLine("Opened Config.xml for reading.");
				XmlTextReader reader = new XmlTextReader(fs);
				// Stops the reader from fetching external DTDs or entities named in the file.
				reader.XmlResolver = null;

				//While not at end of file
				while(!reader.EOF)
				{
					//Move to the content of the XML tag
					if (reader.MoveToContent() == XmlNodeType.Element) 
					{
						//Set the ClientInfo appropriately	
						if (reader.Name == "ScreenName") me.ScreenName = reader.ReadElementString();
						else if (reader.Name == "UserName") me.UserName = reader.ReadElementString();
						else if (reader.Name == "Password") me.PasswordHash = reader.ReadElementString();
						else if (reader.Name == "GUID") me.GUID = new Guid(reader.ReadElementString());
						reader.Read();
					}
					else
					{
						reader.Read();
					}
				}
			
				//Close the reader and stream
				reader.Close();
				fs.Close();

				//Grab the client machines computername and ip
				IPHostEntry iphostentry;
				IPAddress ip;
				// A file without a UserName element counts as a failed load. An IP is chosen only
				// when a user name was read.
				if(me.UserName!=null)
				{
					me.ComputerName = Dns.GetHostName();
					//Get the IP address of the computer
					iphostentry = Dns.GetHostByName(me.ComputerName);
					
					// With several local addresses the user is asked to pick one. With none,
					// AddressList[0] throws and the catch returns false.
					if(iphostentry.AddressList.GetLength(0)>1)
						me.ComputerIP = IIMController.AskForIPAddress(iphostentry);
					else
					{
						ip = iphostentry.AddressList[0];
						me.ComputerIP=ip.ToString();
					}

				}
				else
				{
					return false;
				}
				// A successful load always leaves the user Online, whatever status was set before.
				me.Status=StatusLevel.Online;
				return true;
			}
			//Catch all exceptions
			catch (Exception e)
			{
				log.Error("Exception while loading user configuration", e);
				if (fs != null)
					fs.Close();
				return false;
			}

		}

		/// <summary>
		/// Saves the user configuration.
		/// </summary>
		public void SaveConfig()
		{
			string envUsername = Environment.GetEnvironmentVariable("USERNAME");
			string fileName = envUsername+".xml";
		
			// A null encoding gives UTF-8. Any existing file is overwritten, and write errors
			// propagate to the caller. Element names must match those read in LoadConfig.
			XmlTextWriter writer = new XmlTextWriter(fileName,null);
			writer.Formatting = Formatting.Indented;
			
			writer.WriteStartDocument();
			
			writer.WriteStartElement("ClientInfo");

			writer.WriteElementString("ScreenName",me.ScreenName);
			writer.WriteElementString("UserName",me.UserName);
			writer.WriteElementString("Password",me.PasswordHash);
			writer.WriteElementString("GUID",me.GUID.ToString());
			
			writer.WriteEndElement();

			writer.WriteEndDocument();
			writer.Flush();
			writer.Close();
		}

		/// <summary>
		/// Saves the local friends list.
		/// </summary>
		public void SaveFriends()
		{
			// One file for every Windows user in the working directory, unlike the per-USERNAME
			// config file.
			string fileName = "Friends.xml";
		
			XmlTextWriter writer = new XmlTextWriter(fileName,null);
			writer.Formatting = Formatting.Indented;
			
			writer.WriteStartDocument();
			
			writer.WriteStartElement("Friends");

			// An empty list still writes an empty Friends element, so LoadFriends reads back no
			// entries.
			if(friendsList.Count > 0)
			{
				foreach(ClientInfo c in friendsList)
				{
					writer.WriteStartElement("ClientInfo");

					writer.WriteElementString("ScreenName",c.ScreenName);
					writer.WriteElementString("UserName",c.UserName);
					writer.WriteElementString("Password",c.PasswordHash);
					// The IP is not saved. LoadFriends resolves ComputerName again on every load.
					writer.WriteElementString("ComputerName",c.ComputerName);
					writer.WriteElementString("GUID",c.GUID.ToString());
					
					writer.WriteEndElement();
				}
			}
			
			writer.WriteEndElement();

			writer.WriteEndDocument();
			writer.Flush();
			writer.Close();
		}

		/// <summary>
		/// Loads the users local friends list.
		/// </summary>
		public void LoadFriends()
		{
			ClientInfo c = new ClientInfo();
			FileStream fs = null;
			//Try and catch exceptions
			try
			{
				string fileName;
				fileName = "Friends.xml";

				//If the file doesn't exist return
				if (!File.Exists(fileName))
				{
					return;
				}

				//Open the file and setup the XML reader
				fs = new FileStream(fileName, FileMode.Open);
				XmlTextReader reader = new XmlTextReader(fs);
				reader.XmlResolver = null;

				//While not at end of file
				while(!reader.EOF)
				{
					//Move to the first tag
					if (reader.MoveToContent() == XmlNodeType.Element) 
					{
						//If its the open tag and the last record is already in the friends list
						//start a new record
						if(reader.Name == "ClientInfo")
						{
							// The same ClientInfo object is filled until the next ClientInfo tag.
							// A fresh one is started only once the current one is in the list.
							// Contains relies on ClientInfo equality.
							if(friendsList.Contains(c))
								c=new ClientInfo();
						}
						//Set the ClientInfo appropriately	
						else if (reader.Name == "ScreenName") c.ScreenName = reader.ReadElementString();
						else if (reader.Name == "UserName") c.UserName = reader.ReadElementString();
						else if (reader.Name == "Password") c.PasswordHash = reader.ReadElementString();
						else if (reader.Name == "ComputerName"){c.ComputerName = reader.ReadElementString();c.Status=StatusLevel.Offline;

							//Grab the client machines computername and ip
							try 
							{
								IPHostEntry ipHostEntry = Dns.GetHostByName(c.ComputerName);
								// Friends always take the first resolved address; there is no
								// prompt as there is for the local user.
								IPAddress ip = ipHostEntry.AddressList[0];
								c.ComputerIP=ip.ToString();
							} 
							//Catch any exceptions
							catch(Exception e)
							{
								// A name that cannot be resolved still yields a friend entry,
								// marked Offline with address 0.0.0.0.
								c.ComputerIP="0.0.0.0";
								log.Error("Exception while resolving computer name to IP", e);
							}
						}
						else if (reader.Name == "GUID") c.GUID = new Guid(reader.ReadElementString());
						reader.Read();
					}
					else
					{
						reader.Read();
						// Records are added when a non-element node such as an end tag or
						// whitespace is reached. The Contains check keeps the shared object from
						// being added twice.
						if(!friendsList.Contains(c))
							friendsList.Add(c);
					}
				}
			
				//Close the reader and stream
				reader.Close();
				fs.Close();

			}
				//Catch all exceptions
			catch (Exception e)
			{
				if (fs != null)
					fs.Close();
				//If something goes wrong let the user know
				MessageBox.Show("Something went splat: " + e.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				log.Error("Exception while loading friends list.", e);
			}
		}

		/// <summary>
		/// Processes an incoming ping request (status update broadcast request) and sends back a broadcast with users status data.
		/// </summary>
		public void ProcessPingRequest(Object sender, Event e)
		{

			try
			{
				// Any status not listed below is reported as Offline.
				UpdateType mytype = UpdateType.Offline;
			
				//Determine what type of new message this is based on current user state
				switch(me.Status)
				{
						//If user was away
					case StatusLevel.Away:
						mytype = UpdateType.Away;
						break;
						//If user was busy
					case StatusLevel.Busy:
						mytype = UpdateType.Busy;
						break;
						//If user was offline
					case StatusLevel.Offline:
						mytype = UpdateType.Offline;
						break;
						//If user was online
					case StatusLevel.Online:
						mytype = UpdateType.Online;
						break;
				}

				//Send a status update message out on the network corresponding to current users status
				BroadcastStatusUpdate(mytype, me.ScreenName);
			}
			catch (Exception ex)
			{
				log.Error("Error in ProcessPingRequest", ex);			
			}

				
		}

		/// <summary>
		/// Processes an arriving new message and routes the message to the correct conversation or creates a new conversation.
		/// </summary>
		public void ProcessNewMessages(Object sender, Event e)
		{
			//messages arrive on the listener's thread: they are shown, and new windows opened, on the windows' own thread
			if(ui != null && System.Threading.Thread.CurrentThread != uiThread)
			{
				// Send blocks the listener thread until the UI thread has run the call. Forms must
				// be created and shown on the thread that runs their message loop. If no context
				// was captured, the message is handled on the listener thread instead.
				ui.Send(delegate { ProcessNewMessages(sender, e); }, null);
				return;
			}
		
			try
			{
				//Grab the incoming message from the event passed
				MessageInfo inMessage = (MessageInfo)e.Payload; 
			
				bool found = false;
			
				//Try and update the friends list name if they are in it and they are using a different screen name.
				foreach(ClientInfo c in friendsList)
					if(inMessage.SenderInfo.GUID.ToString().Equals(c.GUID.ToString()))
					{
						c.ScreenName=inMessage.SenderInfo.ScreenName;
						break;
					}
			
				//Loop through the open conversations looking for matching ConversationID or SenderInfo.GUID for non multi convo set ConversationID
				foreach (ConversationForm convo in conversations)
				{
					//If the id matches deliver appropriately
					if(convo.ConversationID.Equals(inMessage.ConversationID))
					{
						//If it was a removal notice remove the member receiving this from the conversation form
						if(inMessage.Type == MessageType.RemovalNotice)
						{
							convo.RemoveMember(inMessage.SenderInfo);
						}
						else
						{
							convo.ProcessNewMessage(inMessage);
						}
						//Just for control flow this will be checked to see if new conversation needs to be created
						found = true;
						break;
					}
					//If id matching doesn't work try and match the GUid name if and only if this convo form is non multi
					else if(!inMessage.Multi)
					{
						lock (this)
						{
							//This check is done just in case there is some weird condition that somehow it will have changed 
							//between last loop iteration and this one. (loop passed lock true condition and was going to 
							//lock but then someone could have sneaked in and changed it before the lock got acquired).
							//And remember the lock is acquired so the next loop iteration can't do something weird in between one
							//of the locks.
							if(convo.Target.GUID.ToString().Equals(inMessage.SenderInfo.GUID.ToString()))
							{
								// The conversation adopts the sender's ConversationID, so later
								// messages match by ID.
								convo.ConversationID = inMessage.ConversationID;
								convo.ProcessNewMessage(inMessage);
								found = true;
								break;
							}
						}
					}
				}

				
				//null is needed for target since a multi becomes the target otherwise target is the senderinfo
				//Don't want to do anything if its a removal notice
				if(!found && inMessage.Type != MessageType.RemovalNotice)
				{
					//just to control flow again lock incase of oddity while creating convo
					lock(this)
					{
						ConversationForm newConversation;
						//Create a conversation with correct name
						if(inMessage.Multi)
						{
							// For a multi message the member list becomes the conversation target;
							// otherwise the sender is the target.
							newConversation = new ConversationForm(inMessage.Members, me, inMessage.ConversationID, this);
						}
						else
						{
							newConversation = new ConversationForm(inMessage.SenderInfo, me, inMessage.ConversationID, this);
						}
						//Add the new conversation to form
						addConversation(newConversation);

						//Make it minimized in the system tray and make it receive the first new message that triggered its creation
						newConversation.WindowState=FormWindowState.Minimized;
						// The triggering message is delivered before Show, so the window never
						// opens empty.
						newConversation.ProcessNewMessage(inMessage);
			
						//Actually show the new conversation
						newConversation.Show();
					}
				}
			}
			//Catch any exceptions
			catch(Exception ex)
			{
				log.Error("Exception processing incoming message", ex);
			}
		}

		
		/// <summary>
		/// Removes a conversation from the list of open IIM conversations.
		/// </summary>
		/// <param name="convo">The IIM form corresponding to a given conversation.</param>
		public void RemoveConversation(ConversationForm convo)
		{
			//Try and catch exceptions
			try
			{
				conversations.Remove(convo);
				// Clears only the local parameter. The form is not closed or disposed here.
				// Removing a form that is not in the list does nothing.
				convo=null;
			}
			//Catch all exceptions
			catch (Exception e)
			{
				log.Error("Exception when removing conversation", e);
			}

		}

		}
}
