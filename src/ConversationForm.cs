/*
 * A Windows Forms chat window for one conversation, either with a single peer or with a group.
 * Outgoing text is taken from the input box as RTF and echoed into the display box. It is then
 * sent to each other member over a fresh TCP connection per recipient: a MessageInfo is serialized
 * with BinaryFormatter and handed to a TcpPacketizer whose completion callback closes the socket.
 * Incoming messages arrive through ProcessNewMessage, which merges new group members, appends the
 * RTF body and flashes or sounds when the user is not Busy. The members list and the multi flag
 * are shared by sending, receiving, inviting and closing, and font settings are loaded at
 * construction and saved on closing.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace InternalInstantMessenger
{
	public class ConversationForm : Form
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Managed mirror of the native flash-info structure passed to FlashWindowEx; sequential
		/// layout keeps the field order the native call reads, and cbSize must be set to the
		/// structure's size before the call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct FLASHINFO
		{
			public int cbSize;
			public IntPtr hwnd;
			public int dwFlags; 
			public uint uCount;
			public int dwTimeout;
		}
		
		[DllImport("user32.dll")]
		public static extern bool FlashWindow(IntPtr hwnd, bool flash);

		[DllImport("user32.dll")]
		public static extern bool FlashWindowEx(ref FLASHINFO fInfo);

		private ExRichTextBox MessageInputBox;
		private System.Windows.Forms.Button SendButton;
		/// <summary>
		/// Peer of a one-to-one conversation; in group mode, or after that peer leaves, it is a
		/// blank ClientInfo.
		/// </summary>
		private ClientInfo target;
		/// <summary>
		/// Group participants, matched everywhere by the string form of their GUID; it may include
		/// the local user, whom sending and closing skip.
		/// </summary>
		private ArrayList members;
		private Guid conversationID;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.ContextMenu ConversationFormContextMenu;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem Opacity25MenuItem;
		private System.Windows.Forms.MenuItem Opacity50MenuItem;
		private System.Windows.Forms.MenuItem Opacity75MenuItem;
		private System.Windows.Forms.MenuItem Opacity100MenuItem;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private ExRichTextBox ConversationDisplayBox;
		private IIMController iimc;
		private System.Windows.Forms.Button InviteOthersButton;
		private System.Windows.Forms.ListView membersListView;
		private System.Windows.Forms.Label ParticipantsLabel;
		/// <summary>
		/// True once the conversation is a group; it picks the MessageInfo constructor in
		/// SendSingle and whether OnClosing sends removal notices.
		/// </summary>
		private bool multi;
		/// <summary>
		/// True while the participants list and label sit 96 pixels to the right, past the
		/// 424-pixel client width, with the display box widened to fill the gap.
		/// </summary>
		private bool hiddenControls;

		private System.Windows.Forms.Button Input_Font_Button;

		private System.Windows.Forms.FontDialog FORM_Font_Dialog;

		/// <summary>
		/// Style reapplied to the input box after each send so the next message keeps the chosen
		/// font and color.
		/// </summary>
		private Font desiredFont;
		private Color desiredColor;

		public Guid ConversationID
		{
			get
			{
				return conversationID;
			}
			set
			{
				conversationID = value;
			}
		}

		public ClientInfo Target
		{
			get
			{
				return target;
			}
		}

		public ArrayList Members
		{
			get { return members; }
		}

		public bool Multi
		{
			get { return multi; }
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// One-to-one constructor. InitializeComponent must run first because every later step
		/// touches the controls; with multi false the resize hides the participants list. The input
		/// box's font and color are captured before LoadFormSettings so they remain if loading
		/// fails.
		/// </summary>
		public ConversationForm(ClientInfo target, ClientInfo me, Guid convoID, IIMController iimc)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			NoAutoScale();

			this.Text = target.ToString();
			this.target = target;
			this.conversationID = convoID;

			this.iimc = iimc;
			
			multi = false;
			ResizeConversationDisplayBox();

			members = new ArrayList();
			desiredFont = MessageInputBox.Font;
			desiredColor = MessageInputBox.ForeColor;

			LoadFormSettings();
		}

		/// <summary>
		/// Group constructor. The title lists every member except the local user, e.g. members A, B
		/// and me give "A, B,  - Conversation". The resize is not called, so the participants list
		/// stays visible, and desiredFont stays null unless LoadFormSettings succeeds.
		/// </summary>
		public ConversationForm(ArrayList members, ClientInfo me, Guid convoID, IIMController iimc)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			NoAutoScale();
			
			this.Text = "";

			foreach(ClientInfo member in members)
			{
				if(!member.GUID.ToString().Equals(me.GUID.ToString()))
				{
					this.Text = this.Text + member.ScreenName + ", ";
				}
			}

			this.Text = this.Text + " - Conversation";

			this.members = members;

			target = new ClientInfo(); // just a blank client info.
			multi = true;
			this.conversationID = convoID;
			this.iimc = iimc;
		
			LoadFormSettings();
		}

		/// <summary>
		/// The window keeps the layout it was designed with. Scaling it to its font when it
		/// loads misplaces the anchored controls of a window that starts minimized (a new
		/// conversation from the network): its Send button ends up outside it.
		/// </summary>
		private void NoAutoScale()
		{
			this.AutoScale = false;
		}

		/// <summary>
		/// With multi false, widens the display box by 96 and moves the list and label right by 96,
		/// e.g. the list's left edge goes from 336 to 432, beyond the client area. With multi true,
		/// it undoes the shift only if hiddenControls says it was applied, so repeated group calls
		/// never move the controls twice; the one-to-one branch has no such guard and must run only
		/// once.
		/// </summary>
		private void ResizeConversationDisplayBox()
		{
			if(!multi)
			{
				Size temp = this.ConversationDisplayBox.Size;
				temp.Width += 96;
				this.ConversationDisplayBox.Size = temp;
				this.membersListView.Left += 96;
				this.ParticipantsLabel.Left += 96;
				hiddenControls = true;
			}
			else
			{
				if(hiddenControls)
				{
					Size temp = this.ConversationDisplayBox.Size;
					temp.Width -= 96;
					this.ConversationDisplayBox.Size = temp;
					this.membersListView.Left -= 96;
					this.ParticipantsLabel.Left -= 96;
					hiddenControls = false;
				}
			}
		}

		/// <summary>
		/// Appends a plain-text entry: a zero-length selection at the end makes each SelectedText
		/// assignment insert there, with a blue header line and a black body. The lock serializes
		/// appends made from different callers.
		/// </summary>
		private void UpdateConversationDisplayBox(String talker, String message)
		{
			lock(this)
			{
				this.ConversationDisplayBox.Select(this.ConversationDisplayBox.Text.Length, 0);
				this.ConversationDisplayBox.SelectionColor = Color.Blue;
				this.ConversationDisplayBox.SelectedText = talker + " says:\n";
				this.ConversationDisplayBox.SelectionColor = Color.Black;
				this.ConversationDisplayBox.SelectedText = message;
				ConversationDisplayBox.ScrollToEnd();
				ConversationDisplayBox.Refresh();
			}
		}

		/// <summary>
		/// Same as the plain-text append, but the body goes in through AppendRtf; any exception
		/// from the RTF insertion is logged instead of reaching the caller.
		/// </summary>
		private void UpdateConversationDisplayBoxRtf(String talker, String message)
		{
			lock(this)
			{
				try
				{
					this.ConversationDisplayBox.Select(this.ConversationDisplayBox.Text.Length, 0);
					this.ConversationDisplayBox.SelectionColor = Color.Blue;
					this.ConversationDisplayBox.SelectedText = talker + " says:\n";
					this.ConversationDisplayBox.AppendRtf(message);
					ConversationDisplayBox.ScrollToEnd();
					ConversationDisplayBox.Refresh();
				}
				catch(Exception e)
				{
					log.Error("Exception occured while appending rich text to Conversation displaybox.",e);
				}
			}
		}
		
		/// <summary>
		/// Handles a received message. For group messages each incoming member is added unless a
		/// member with the same GUID exists; add means "already present" and is reset for each
		/// incoming member. For example, members {A, B} and incoming {B, C} leave {A, B, C}. The
		/// first group message also switches a one-to-one window into group mode and reveals the
		/// list.
		/// </summary>
		public void ProcessNewMessage(MessageInfo message)
		{

			if(message.Multi)
			{
				bool add = false;

				foreach(ClientInfo member in message.Members)
				{
					foreach(ClientInfo existing in members)
					{
						if(existing.GUID.ToString().Equals(member.GUID.ToString()))
						{
							add=true;
						}
					}

					if(!add)
					{
						members.Add(member);
					}
					add = false;
				}

				RefreshMembersListBox();

				if(!multi)
				{
					multi = true;
					ResizeConversationDisplayBox();
				}
			}
			UpdateConversationDisplayBoxRtf(message.SenderInfo.ScreenName, message.MessageBody);
			this.MessageInputBox.Focus();	
			this.statusBar.Text = "Last message received at: " + DateTime.Now.TimeOfDay.ToString();
			// Alerts only when the window is minimized or lacks focus, and never while the local
			// status is Busy; both branches do the same thing.
			if(this.WindowState == FormWindowState.Minimized && iimc.Me.Status != StatusLevel.Busy)
			{
				FlashChatWindow();
				SoundPlayer.Play(iimc.NewMessageArrivalSound);
			}
			else if((!FocusHelper.HasFocus(this)) && iimc.Me.Status != StatusLevel.Busy)
			{
				FlashChatWindow();
				SoundPlayer.Play(iimc.NewMessageArrivalSound);
			}
		}

		/// <summary>
		/// Removes the first member whose GUID matches, using i to track its index; the break stops
		/// enumeration right after RemoveAt, so the enumerator is never advanced over the modified
		/// list. If the leaver was the target, the target becomes blank, and the departure is shown
		/// as a System line.
		/// </summary>
		public void RemoveMember(ClientInfo member)
		{
			log.Debug("Remove member = " + member.UserName);
			int i =0;
			foreach(ClientInfo existing in members)
			{
				if(existing.GUID.ToString().Equals(member.GUID.ToString()))
				{
					log.Debug("Found Member to remove = " + existing.UserName);
					log.Debug("About the remove member " + ((ClientInfo)members[i]).UserName);
					members.RemoveAt(i);
					break;
				}
				i++;
			}
			if(member.GUID.ToString().Equals(target.GUID.ToString()))
			{
				target = new ClientInfo();
			}
			RefreshMembersListBox();
			UpdateConversationDisplayBox("System",member.ScreenName + " has left the conversation.\n");
		}

		/// <summary>
		/// Leaving cleanup: the close is allowed to proceed. In group mode a RemovalNotice carrying
		/// the member list goes to every other member, each on its own socket, and a failure for
		/// one member is logged and does not stop the rest. Settings are saved and the window
		/// unregisters from the controller before the text boxes are dropped.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			e.Cancel= false;
			if(multi)
			{
				this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
				MessageInfo m = new MessageInfo("",members,iimc.Me,conversationID,multi,MessageType.RemovalNotice);
				foreach(ClientInfo member in members)
				{
					if(!member.GUID.ToString().Equals(iimc.Me.GUID.ToString()))
					{
						Socket socket = null;
						try
						{
							socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
							socket.Connect(new IPEndPoint(IPAddress.Parse(member.ComputerIP),ListenServer.MLSPORT));
							BinaryFormatter fmt = new BinaryFormatter();
							MemoryStream stm = new MemoryStream();
							System.Byte[] abData;
							fmt.Serialize(stm, m);
							// Serialize leaves the stream position at its end, so it is rewound
							// before Read copies all Length bytes into the array.
							abData = new byte[stm.Length];
							stm.Seek(0, SeekOrigin.Begin);
							stm.Read(abData, 0, abData.Length);

							TcpPacketizer packetizer = new TcpPacketizer(socket);
							// The socket is not closed here; OnSend shuts it down once the send
							// completes.
							packetizer.BeginSend(abData, new AsyncCallback(OnSend), packetizer);
						}
						catch(Exception se)
						{
							log.Error("Exception while trying to notify " + member.ComputerIP + " that I'm leaving.",se); 
							if(socket != null)
								socket.Close();
						}
					}
				}
			}
			SaveFormSettings();
			iimc.RemoveConversation(this);

			ConversationDisplayBox=null;
			MessageInputBox=null;
		}

		/// <summary>
		/// Whitespace-only input is not sent and only refocuses the box. Otherwise the RTF is
		/// echoed locally first, sent, and the box is cleared and restyled with the chosen font.
		/// </summary>
		private void SendButton_Click(object sender, System.EventArgs e)
		{
			if(MessageInputBox.Text.Trim().Length != 0)
			{	
				UpdateConversationDisplayBoxRtf(iimc.Me.ScreenName, MessageInputBox.Rtf);
				if(multi)
				{
					SendMultiple(MessageInputBox.Rtf);		
				}
				else
				{
					SendSingle(target, MessageInputBox.Rtf);
				}

				this.MessageInputBox.Clear();
				this.MessageInputBox.Focus();

				if (desiredFont != null)
				{
					MessageInputBox.Font = desiredFont;
					MessageInputBox.ForeColor = desiredColor;
				}
			}
			else
				this.MessageInputBox.Focus();    
		}
		
		/// <summary>
		/// Sends one copy per member, skipping the local user by GUID.
		/// </summary>
		private void SendMultiple(String message)
		{
			foreach(ClientInfo member in Members)
			{
				if(!member.GUID.ToString().Equals(iimc.Me.GUID.ToString()))
				{
					SendSingle(member, message);
				}
			}
		}

		/// <summary>
		/// Group messages carry the whole member list so that recipients can merge it; one-to-one
		/// messages carry only the recipient. A failure to connect or serialize is shown to the
		/// user as an Error line and closes the socket.
		/// </summary>
		private void SendSingle(ClientInfo recip, String message)
		{
			MessageInfo m;
			if(multi)
			{
				m = new MessageInfo(message,members,iimc.Me,this.conversationID, multi,MessageType.Message);
			}
			else
			{
				m = new MessageInfo(message,recip,iimc.Me,this.conversationID, multi,MessageType.Message);
			}

			Socket socket = null;
			try
			{
				
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
				socket.Connect(new IPEndPoint(IPAddress.Parse(recip.ComputerIP),ListenServer.MLSPORT));
				BinaryFormatter fmt = new BinaryFormatter();
				MemoryStream stm = new MemoryStream();
				System.Byte[] abData;
				fmt.Serialize(stm, m);
				abData = new byte[stm.Length];
				stm.Seek(0, SeekOrigin.Begin);
				stm.Read(abData, 0, abData.Length);

				TcpPacketizer packetizer = new TcpPacketizer(socket);
				packetizer.BeginSend(abData, new AsyncCallback(OnSend), packetizer);
			}
			catch(Exception ex)
			{
				UpdateConversationDisplayBox("Error", "Your message could not be sent to " + recip.ScreenName + "\n");
				log.Error("Exception while sending message to " + recip.ComputerIP, ex);
				if(socket != null)
					socket.Close();
			}
			
		}

		/// <summary>
		/// Static completion callback: the packetizer travels as the async state, and its socket is
		/// shut down in both directions and then closed.
		/// </summary>
		private static void OnSend(IAsyncResult ar)
		{
			TcpPacketizer packetizer = (TcpPacketizer)ar.AsyncState;

			packetizer.Socket.Shutdown(SocketShutdown.Both);
			packetizer.Socket.Close();
		}

		/// <summary>
		/// A printable key without Ctrl or Alt typed into the read-only display box is appended to
		/// the end of the input box in its current selection font, and the caret is left at the
		/// end.
		/// </summary>
		private void ConversationDisplayBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs kea)
		{
			/* The idea here is that users won't have to be 
			 * clicking and going back and forth to continue text entry.
			 * This is only if someone wants to send a 1-character message.
			 * The idea is basic functionality.
			 */
			if((Control.ModifierKeys & (Keys.Control | Keys.Alt)) == 0 && !char.IsControl(kea.KeyChar))
			{
				MessageInputBox.Select(this.MessageInputBox.Text.Length, 0);
				this.MessageInputBox.AppendTextAsRtf(kea.KeyChar.ToString(), MessageInputBox.SelectionFont);
				this.MessageInputBox.Focus();   
				this.MessageInputBox.Select();
				this.MessageInputBox.Select(this.MessageInputBox.Text.Length, 0);
			}
			
		}

		/// <summary>
		/// Quotes inside the link become %22, so the link stays a single quoted argument to the
		/// browser process.
		/// </summary>
		private void ConversationDisplayBox_LinkClicked(object sender, System.Windows.Forms.LinkClickedEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start("IExplore.exe","\"" + e.LinkText.Replace("\"", "%22") + "\"");
			}
			catch(Exception ee)
			{
				log.Error("Exception in LinkClicked: ",ee);
			}
		}

		/// <summary>
		/// Advanced mode combines the two flags (0x3 | 0xC = 0xF), so the caption and taskbar
		/// button flash until the window reaches the foreground; a zero timeout uses the cursor
		/// blink rate. Otherwise FlashWindow runs three times with 500 ms sleeps, blocking the
		/// calling thread for about 1.5 seconds. unsafe is needed for sizeof on the struct.
		/// </summary>
		public unsafe void FlashChatWindow()
		{
			if(this.iimc.AdvancedFlashing) 
			{
				const int FLASHW_ALL			= 0x00000003;// Flash both the window caption and taskbar button.
				const int FLASHW_TIMERNOFG	= 0x0000000C;// Flash continuously, until the window comes to the foreground.
			

				FLASHINFO fInfo					= new FLASHINFO();
				fInfo.cbSize					= sizeof (FLASHINFO);
				fInfo.dwFlags					= FLASHW_ALL | FLASHW_TIMERNOFG;
				fInfo.hwnd						= this.Handle;
				fInfo.uCount					= 5;
				fInfo.dwTimeout					= 0;

				FlashWindowEx(ref fInfo);
			}
				// User hasn't selected to use advanced flashing
				// We will use the regular pop and flash technique built into windows
			else
			{
				try 
				{
					for (int i = 0; i < 3; i++)
					{
						FlashWindow(this.Handle, true);
						Thread.Sleep(500);
					} 
				}	
				catch(Exception ex) 
				{
					log.Debug("Exception while flashing the window:\n"+ex); 
				}
			}
		}

		/// <summary>
		/// Each opacity handler sets the form's opacity and checks exactly one of the four menu
		/// items.
		/// </summary>
		private void Opacity25MenuItem_Click(object sender, System.EventArgs e)
		{
			this.Opacity = .25;
			Opacity100MenuItem.Checked = false;
			Opacity75MenuItem.Checked = false;
			Opacity50MenuItem.Checked = false;
			Opacity25MenuItem.Checked = true;
			this.Refresh();
		}

		private void Opacity50MenuItem_Click(object sender, System.EventArgs e)
		{
			this.Opacity = .5;
			Opacity100MenuItem.Checked = false;
			Opacity75MenuItem.Checked = false;
			Opacity50MenuItem.Checked = true;
			Opacity25MenuItem.Checked = false;
			this.Refresh();
		}

		private void Opacity75MenuItem_Click(object sender, System.EventArgs e)
		{
			this.Opacity = .75;
			Opacity100MenuItem.Checked = false;
			Opacity75MenuItem.Checked = true;
			Opacity50MenuItem.Checked = false;
			Opacity25MenuItem.Checked = false;
			this.Refresh();
		}

		private void Opacity100MenuItem_Click(object sender, System.EventArgs e)
		{
			this.Opacity = 1.0;
			Opacity100MenuItem.Checked = true;
			Opacity75MenuItem.Checked = false;
			Opacity50MenuItem.Checked = false;
			Opacity25MenuItem.Checked = false;
			this.Refresh();
		}

		/// <summary>
		/// The member list is created if absent and passed to the invite dialog; if it is non-empty
		/// after the dialog closes, the window becomes a group. wasMulti makes the layout change
		/// run only on that transition.
		/// </summary>
		private void InviteOthersButton_Click(object sender, System.EventArgs e)
		{
			InviteOthersForm ioform;

			try
			{
				bool wasMulti = multi;

				if(members == null)
				{
					members = new ArrayList();
				}
				ioform = new InviteOthersForm(iimc, target, members);

				ioform.ShowDialog(this);
					
					if(members.Count > 0)
					{
						multi = true;
						if(!wasMulti)
							ResizeConversationDisplayBox();

						RefreshMembersListBox();
					}
				
				MessageInputBox.Select();
			}
			catch(Exception err)
			{
				log.Error("Exception in Invite Others",err);
			}

		}

		/// <summary>
		/// Rebuilds the list from members. The icon index follows status: Away 0, Busy 1, Offline
		/// 2, Online 3, and any other status keeps the default of 2. Errors are logged, not thrown.
		/// </summary>
		public void RefreshMembersListBox()
		{
			try
			{
				this.membersListView.SmallImageList = iimc.Icons;
				this.membersListView.LargeImageList = iimc.Icons;
				int i;
				membersListView.Items.Clear();
				membersListView.BeginUpdate();
				foreach(ClientInfo buddy in members)
				{
					i = 2;
					switch(buddy.Status)
					{
						case StatusLevel.Away:
							i=0;
							break;
						case StatusLevel.Busy:
							i=1;
							break;
						case StatusLevel.Offline:
							i=2;
							break;
						case StatusLevel.Online:
							i=3;
							break;
						default:
							break;
					}
					membersListView.Items.Add(new ListViewItem(buddy.ScreenName,i));
				}
				membersListView.EndUpdate();
			}
			catch(Exception e)
			{
				log.Error("Exception in RefreshMembersListBox()",e);
			}
		}

		/// <summary>
		/// After each change, compares the two characters just before the caret with each emoticon
		/// string and replaces the first match with its image. For example, ":)" typed with the
		/// caret at 5 selects 3..5, deletes it, and inserts the image at 3. Only two-character
		/// emoticon strings can match.
		/// </summary>
		private void MessageInputBox_TextChanged(object sender, System.EventArgs e)
		{
			string text = MessageInputBox.Text;
			if(text.Length > 1)
			{
				for (int x = 0; x < iimc.Emoticons.Length; x++)
				{
					// length is at least two.
					int selStart = MessageInputBox.SelectionStart;
					if(selStart >= 2 && text.Substring(selStart-2,2).Equals(iimc.Emoticons[x].Str))
					{
						// getting rid of the smiley string.
						try
						{
							MessageInputBox.Select(selStart-2, 2);
							MessageInputBox.SelectedText = "";
						}
						catch(Exception ex)
						{
							log.Error("Exception while replacing text with blank for emoticon.", ex);
						}
						MessageInputBox.Select(selStart-2, 0);
						try
						{
							MessageInputBox.InsertImage(iimc.Emoticons[x].Image);
						}
						catch(Exception ex)
						{
							log.Error("Exception while inserting emoticon.",ex);
						}
						break;
					}
				}
			}
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ConversationForm));
			this.ConversationFormContextMenu = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.Opacity25MenuItem = new System.Windows.Forms.MenuItem();
			this.Opacity50MenuItem = new System.Windows.Forms.MenuItem();
			this.Opacity75MenuItem = new System.Windows.Forms.MenuItem();
			this.Opacity100MenuItem = new System.Windows.Forms.MenuItem();
			this.MessageInputBox = new ExRichTextBox();
			this.SendButton = new System.Windows.Forms.Button();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.ConversationDisplayBox = new ExRichTextBox();
			this.InviteOthersButton = new System.Windows.Forms.Button();
			this.membersListView = new System.Windows.Forms.ListView();
			this.ParticipantsLabel = new System.Windows.Forms.Label();
			this.Input_Font_Button = new System.Windows.Forms.Button();
			this.FORM_Font_Dialog = new System.Windows.Forms.FontDialog();
			this.SuspendLayout();
			// 
			// ConversationFormContextMenu
			// 
			this.ConversationFormContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																										this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.Opacity25MenuItem,
																					  this.Opacity50MenuItem,
																					  this.Opacity75MenuItem,
																					  this.Opacity100MenuItem});
			this.menuItem1.Text = "Opacity";
			// 
			// Opacity25MenuItem
			// 
			this.Opacity25MenuItem.Index = 0;
			this.Opacity25MenuItem.Text = "25%";
			this.Opacity25MenuItem.Click += new System.EventHandler(this.Opacity25MenuItem_Click);
			// 
			// Opacity50MenuItem
			// 
			this.Opacity50MenuItem.Index = 1;
			this.Opacity50MenuItem.Text = "50%";
			this.Opacity50MenuItem.Click += new System.EventHandler(this.Opacity50MenuItem_Click);
			// 
			// Opacity75MenuItem
			// 
			this.Opacity75MenuItem.Index = 2;
			this.Opacity75MenuItem.Text = "75%";
			this.Opacity75MenuItem.Click += new System.EventHandler(this.Opacity75MenuItem_Click);
			// 
			// Opacity100MenuItem
			// 
			this.Opacity100MenuItem.Checked = true;
			this.Opacity100MenuItem.Index = 3;
			this.Opacity100MenuItem.Text = "100%";
			this.Opacity100MenuItem.Click += new System.EventHandler(this.Opacity100MenuItem_Click);
			// 
			// MessageInputBox
			// 
			this.MessageInputBox.AllowDrop = true;
			this.MessageInputBox.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.MessageInputBox.ContextMenu = this.ConversationFormContextMenu;
			this.MessageInputBox.Font = new System.Drawing.Font("Comic Sans MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.MessageInputBox.HiglightColor = InternalInstantMessenger.RtfColor.White;
			this.MessageInputBox.Location = new System.Drawing.Point(0, 344);
			this.MessageInputBox.Name = "MessageInputBox";
			this.MessageInputBox.Size = new System.Drawing.Size(360, 48);
			this.MessageInputBox.TabIndex = 0;
			this.MessageInputBox.Text = "";
			this.MessageInputBox.TextColor = InternalInstantMessenger.RtfColor.Black;
			this.MessageInputBox.TextChanged += new System.EventHandler(this.MessageInputBox_TextChanged);
			// 
			// SendButton
			// 
			this.SendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.SendButton.BackColor = System.Drawing.SystemColors.Control;
			this.SendButton.Font = new System.Drawing.Font("Comic Sans MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.SendButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("SendButton.Image")));
			this.SendButton.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.SendButton.Location = new System.Drawing.Point(368, 344);
			this.SendButton.Name = "SendButton";
			this.SendButton.Size = new System.Drawing.Size(48, 48);
			this.SendButton.TabIndex = 1;
			this.SendButton.Text = "Send";
			this.SendButton.Click += new System.EventHandler(this.SendButton_Click);
			// 
			// statusBar
			// 
			this.statusBar.ContextMenu = this.ConversationFormContextMenu;
			this.statusBar.Location = new System.Drawing.Point(0, 400);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(424, 22);
			this.statusBar.TabIndex = 3;
			// 
			// menuItem2
			// 
			this.menuItem2.Index = -1;
			this.menuItem2.Text = "";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = -1;
			this.menuItem3.Text = "";
			// 
			// ConversationDisplayBox
			// 
			this.ConversationDisplayBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.ConversationDisplayBox.Font = new System.Drawing.Font("Comic Sans MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ConversationDisplayBox.HiglightColor = InternalInstantMessenger.RtfColor.White;
			this.ConversationDisplayBox.Name = "ConversationDisplayBox";
			this.ConversationDisplayBox.ReadOnly = true;
			this.ConversationDisplayBox.Size = new System.Drawing.Size(328, 312);
			this.ConversationDisplayBox.TabIndex = 2;
			this.ConversationDisplayBox.Text = "";
			this.ConversationDisplayBox.TextColor = InternalInstantMessenger.RtfColor.Black;
			this.ConversationDisplayBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.ConversationDisplayBox_KeyPress);
			this.ConversationDisplayBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.ConversationDisplayBox_LinkClicked);
			// 
			// InviteOthersButton
			// 
			this.InviteOthersButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.InviteOthersButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("InviteOthersButton.Image")));
			this.InviteOthersButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.InviteOthersButton.Location = new System.Drawing.Point(72, 312);
			this.InviteOthersButton.Name = "InviteOthersButton";
			this.InviteOthersButton.Size = new System.Drawing.Size(72, 32);
			this.InviteOthersButton.TabIndex = 4;
			this.InviteOthersButton.Text = "Invite";
			this.InviteOthersButton.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.InviteOthersButton.Click += new System.EventHandler(this.InviteOthersButton_Click);
			// 
			// membersListView
			// 
			this.membersListView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.membersListView.LabelWrap = false;
			this.membersListView.Location = new System.Drawing.Point(336, 24);
			this.membersListView.Name = "membersListView";
			this.membersListView.Size = new System.Drawing.Size(80, 312);
			this.membersListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.membersListView.TabIndex = 5;
			this.membersListView.View = System.Windows.Forms.View.List;
			// 
			// ParticipantsLabel
			// 
			this.ParticipantsLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.ParticipantsLabel.Location = new System.Drawing.Point(336, 8);
			this.ParticipantsLabel.Name = "ParticipantsLabel";
			this.ParticipantsLabel.Size = new System.Drawing.Size(80, 16);
			this.ParticipantsLabel.TabIndex = 6;
			this.ParticipantsLabel.Text = "Participants:";
			// 
			// Input_Font_Button
			// 
			this.Input_Font_Button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.Input_Font_Button.Image = ((System.Drawing.Bitmap)(resources.GetObject("Input_Font_Button.Image")));
			this.Input_Font_Button.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.Input_Font_Button.Location = new System.Drawing.Point(8, 312);
			this.Input_Font_Button.Name = "Input_Font_Button";
			this.Input_Font_Button.Size = new System.Drawing.Size(56, 32);
			this.Input_Font_Button.TabIndex = 7;
			this.Input_Font_Button.Text = "Font";
			this.Input_Font_Button.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.Input_Font_Button.Click += new System.EventHandler(this.Input_Font_Button_Click);
			// 
			// FORM_Font_Dialog
			// 
			this.FORM_Font_Dialog.AllowScriptChange = false;
			this.FORM_Font_Dialog.FontMustExist = true;
			this.FORM_Font_Dialog.ScriptsOnly = true;
			this.FORM_Font_Dialog.ShowColor = true;
			// 
			// ConversationForm
			// 
			this.AcceptButton = this.SendButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(424, 422);
			this.ContextMenu = this.ConversationFormContextMenu;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.Input_Font_Button,
																		  this.ParticipantsLabel,
																		  this.membersListView,
																		  this.InviteOthersButton,
																		  this.ConversationDisplayBox,
																		  this.MessageInputBox,
																		  this.statusBar,
																		  this.SendButton});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(184, 144);
			this.Name = "ConversationForm";
			this.Text = "ConversationForm";
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Releases designer components and the base form, then calls MemoryManagement.FlushMemory,
		/// logging any failure from that call.
		/// </summary>
		protected override void Dispose( bool disposing )
		{ 
			log.Debug(String.Format("Conversation Window Dispose is called, Disposing = {0} ", disposing));
			if(disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);

			try
			{
				MemoryManagement.FlushMemory();
			}
			catch(Exception e)
			{
				log.Error("Exception while doing Dispose.",e);
			}
		}

		private void Input_Font_Button_Click(object sender, System.EventArgs e)
		{
			ChangeFont();
		}

		/// <summary>
		/// Opens the font dialog seeded with the input box's current font and color, limited to
		/// sizes 8 to 24. On OK the choice styles the current selection and becomes the style
		/// restored after each send.
		/// </summary>
		private void ChangeFont()
		{
			try
			{
				//Show the font dialog box:
				FORM_Font_Dialog.Font = MessageInputBox.Font;
				FORM_Font_Dialog.Color = MessageInputBox.ForeColor;
				FORM_Font_Dialog.MaxSize = 24;
				FORM_Font_Dialog.MinSize = 8;
				FORM_Font_Dialog.AllowSimulations = false;
				FORM_Font_Dialog.AllowVerticalFonts = false;
				FORM_Font_Dialog.FontMustExist = true;
				FORM_Font_Dialog.ShowColor = true;
				FORM_Font_Dialog.ShowEffects = true;


				if (DialogResult.OK == FORM_Font_Dialog.ShowDialog())	//If the user pressed okay,
																		// set the font's text.
				{
					MessageInputBox.SelectionFont = FORM_Font_Dialog.Font;
					MessageInputBox.SelectionColor = FORM_Font_Dialog.Color;
					desiredColor = FORM_Font_Dialog.Color;
					desiredFont = FORM_Font_Dialog.Font;
				}
				MessageInputBox.Focus();
			}
			catch(Exception ex)
			{
				log.Error("Exception in ChangeFont()",ex);
			}

		}

		/// <summary>
		/// Stores the input font in font.dat as an invariant-culture string, relative to the
		/// working directory, and stores the color's name through CSettings under
		/// IIMChat/Chat/FontColorName.
		/// </summary>
		private void SaveFormSettings()
		{
			try
			{
				File.WriteAllText("font.dat", TypeDescriptor.GetConverter(typeof(Font)).ConvertToInvariantString(MessageInputBox.Font));
				CSettings setting = new CSettings(true);
				setting.SaveSetting("IIMChat","Chat", "FontColorName",MessageInputBox.ForeColor.Name);
			}
			catch(Exception e)
			{
				log.Error("Exception during saving font settings in conversation Window",e);
			}
		}

		/// <summary>
		/// Reverses SaveFormSettings. A missing or unreadable font.dat throws before the color is
		/// read, so both keep their current values and the error is logged. The stored color name
		/// is looked up with the current color's name as the default.
		/// </summary>
		private void LoadFormSettings()
		{
			try
			{
				Font font = (Font)TypeDescriptor.GetConverter(typeof(Font)).ConvertFromInvariantString(File.ReadAllText("font.dat"));
				MessageInputBox.Font = font;
				MessageInputBox.SelectionFont = font;
				desiredFont = font;

				CSettings setting = new CSettings(true);
				MessageInputBox.ForeColor = Color.FromName(setting.GetSetting("IIMChat","Chat", "FontColorName", MessageInputBox.ForeColor.Name));
				desiredColor = Color.FromName(setting.GetSetting("IIMChat","Chat", "FontColorName", MessageInputBox.ForeColor.Name));
				MessageInputBox.SelectionColor = Color.FromName(setting.GetSetting("IIMChat","Chat", "FontColorName", MessageInputBox.ForeColor.Name));
				
			}
			catch(Exception e)
			{
				log.Error("Exception during loading font settings in conversation Window ",e);
			}
		}

	}
}
