using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Timers;
using System.Runtime.InteropServices;
using System.Net;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;


namespace InternalInstantMessenger
{

	public class IIMDock : System.Windows.Forms.Form
	{

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.NotifyIcon IIMIcon;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem Status_Away_MenuItem;
		private System.Windows.Forms.MenuItem Status_Busy_MenuItem;
		private System.Windows.Forms.MenuItem Status_Offline_MenuItem;
		private System.Windows.Forms.MenuItem Status_Online_MenuItem;
		private System.Windows.Forms.ContextMenu IIMIconContextMenu;
		private System.Windows.Forms.MenuItem Hide_MenuItem;
		private System.Windows.Forms.MenuItem Show_MenuItem;
		private System.Windows.Forms.MenuItem Exit_MenuItem;
		private System.Windows.Forms.MenuItem AlwaysOnTop_MenuItem;
		private System.Windows.Forms.ContextMenu IIMDockContextMenu;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.MenuItem Opacity25MenuItem;
		private System.Windows.Forms.MenuItem Opacity50MenuItem;
		private System.Windows.Forms.MenuItem Opacity75MenuItem;
		private System.Windows.Forms.MenuItem Opacity100MenuItem;
		private System.Windows.Forms.ImageList menuImageList;
		private System.Windows.Forms.ToolBarButton SendMessageToolbarButton;
		private System.Windows.Forms.ToolBarButton PeerSearchToolbarButton;
		private System.Windows.Forms.ToolBarButton ChangeSettingsToolbarButton;
		private System.Windows.Forms.ToolBarButton EditFriendsListToolbarButton;
		private System.Windows.Forms.ToolBarButton SeperatorToolbarButton;
		private System.Windows.Forms.ToolBarButton CloseApplicationToolbarButton;
		private System.Windows.Forms.ToolBar IIMDockToolBar;
		private System.Windows.Forms.ToolBarButton RequestStatusUpdateToolbarButton;
		private System.ComponentModel.IContainer components;
		//our other stuff
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private System.Windows.Forms.ListView FriendsList;
		private System.Windows.Forms.ToolTip ContactToolTip;
		private System.Windows.Forms.MenuItem menuItem2;
		private bool sessionEnding;
		private double desiredOpacity;
		private int mouseEnterCount;
		private System.Timers.Timer mouseTimer;
		private System.Timers.Timer refreshTimer;
		private System.Timers.Timer userStatusTimer;
		private int fadeOutDelayCounter;
		private IIMController iimc;
		private int desiredTop;
		private int desiredLeft;
		private int desiredWidth;
		private int desiredHeight;
		private ArrayList friends;
		/// <summary>Whether the user status timer last found the desktop locked.</summary>
		private bool desktopLocked;



		public IIMDock()
		{
			iimc = new IIMController();
			InitializeComponent();
			//set up our form transparency
			desiredOpacity = 1.0;

			Startup();
		}

		/// <summary>
		/// Each stored value falls back to the current designer value when absent. The desired
		/// fields are filled as well as the live properties, because SaveFormSettings writes the
		/// desired fields. Any failure is logged, and whatever was loaded up to that point is kept.
		/// </summary>
		private void LoadFormSettings()
		{
			try
			{
				CSettings settings = new CSettings(true);
			
				//the saved bounds are pixels: scaling the form to its font when it loads would
				//widen the dock again at every start
				this.AutoScale = false;
				this.desiredLeft = settings.GetSetting("IIM", "IIMDock", "Left", this.Left);
				this.Left = this.desiredLeft;
				this.desiredTop = settings.GetSetting("IIM", "IIMDock", "Top", this.Top);
				this.Top = this.desiredTop;
				this.desiredHeight = settings.GetSetting("IIM", "IIMDock", "Height", this.Height);
				this.Height = this.desiredHeight;
				this.desiredWidth = settings.GetSetting("IIM", "IIMDock", "Width", this.Width);
				this.Width = this.desiredWidth;
				this.desiredOpacity = settings.GetSetting("IIM", "IIMDock", "Opacity", this.Opacity);
				this.Opacity = this.desiredOpacity;
				this.TopMost = settings.GetSetting("IIM", "IIMDock", "AlwaysOnTop", this.TopMost);
				this.AlwaysOnTop_MenuItem.Checked = this.TopMost;
				//load safemode setting
				this.iimc.SafeMode = settings.GetSetting("IIM", "IIMDock", "SafeMode", this.iimc.SafeMode);
				//Message arrival sounds
				this.iimc.NewMessageArrivalSound = settings.GetSetting("IIM", "Sounds", "NewMessageArrival", this.iimc.NewMessageArrivalSound);

			}
			catch (Exception e)
			{
				log.Error("Exception while loading IIMDock Settings", e);
			}
		}

		/// <summary>
		/// Writes the desired fields, not the live properties, so a fade in progress or a minimized
		/// state is never persisted.
		/// </summary>
		private void SaveFormSettings()
		{
			try
			{
				CSettings settings = new CSettings(true);
			
				settings.SaveSetting("IIM", "IIMDock", "Left", desiredLeft);
				settings.SaveSetting("IIM", "IIMDock", "Top", desiredTop);
				settings.SaveSetting("IIM", "IIMDock", "Height", desiredHeight);
				settings.SaveSetting("IIM", "IIMDock", "Width", desiredWidth);
				settings.SaveSetting("IIM", "IIMDock", "Opacity", desiredOpacity);
				settings.SaveSetting("IIM", "IIMDock", "AlwaysOnTop", this.TopMost);
				//save safemode setting
				settings.SaveSetting("IIM", "IIMDock", "SafeMode", this.iimc.SafeMode);
				settings.SaveSetting("IIM", "Sounds", "NewMessageArrival", this.iimc.NewMessageArrivalSound); 
			
			}
			catch (Exception e) 
			{
				log.Error ("Exception while saving IIMDock Settings", e);
			}
		}

		/// <summary>
		/// Safe mode forces OpacityEnabled off. With opacity disabled, the window stays fully
		/// opaque, the Opacity menu is greyed and the mouse timer stops, so no fading ever happens.
		/// This must run after Startup creates mouseTimer.
		/// </summary>
		private void SetGUICapabilties()
		{
			//first disable if safemode
			if (this.iimc.SafeMode == true)
			{
				this.iimc.OpacityEnabled = false;
				this.mouseTimer.Stop();
			}

			//now disable capabilites
			if(this.iimc.OpacityEnabled == false)
			{
				this.Opacity = 1.0;
				this.desiredOpacity = 1.0;
				this.menuItem7.Enabled = false;
				mouseTimer.Stop();
			}	

		}
  

		/// <summary>
		/// Rebuilds the list from friends. Each item's Tag holds the friend's GUID, which
		/// OpenConversationForm and OnRefreshTimer cast back to Guid.
		/// </summary>
		public void RefreshFriendsListBox()
		{
				

			//remove all items
			this.FriendsList.Items.Clear();
			
			//suspend layout
			this.FriendsList.BeginUpdate();

			//add friends to list box
			foreach (ClientInfo c in friends)
			{
				// Image indices must match the order in iimc.Icons: 0 Away, 1 Busy, 2 Offline, 3
				// Online. An unknown status shows as offline.
				int iIndex = 2;
				switch (c.Status)
				{
					case StatusLevel.Away:
						iIndex = 0;
						break;
					case StatusLevel.Busy:
						iIndex = 1;
						break;
					case StatusLevel.Offline:
						iIndex = 2;
						break;
					case StatusLevel.Online:
						iIndex = 3;
						break;
				}
				ListViewItem lvItem = new ListViewItem();
				lvItem.Text = c.ScreenName;
				lvItem.Tag = c.GUID;
				lvItem.ImageIndex = iIndex;
				this.FriendsList.Items.Add(lvItem);
			}

			//resume layout
			this.FriendsList.EndUpdate();
		}


		/// <summary>
		/// Clamps the form into the primary screen's working area. Bottom and right are corrected
		/// first, then left and top, so a form larger than the area ends up aligned to the top-left
		/// corner.
		/// </summary>
		public void PositionWindow() 
		{
			Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
 
			//bottom
			if (this.Bottom  > workingArea.Bottom) 
			{
				this.Top = workingArea.Bottom - this.Height;
			}
			//right side of screen
			if (this.Right > workingArea.Right) 
			{
				this.Left = workingArea.Right - this.Width;
			}
			//left side of screen
			if (this.Left < workingArea.Left) 
			{
				this.Left = workingArea.Left;
			}
			//top of screen
			if (this.Top < workingArea.Top) 
			{
				this.Top = workingArea.Top;
			}
			this.Refresh();
		}

		/// <summary>
		/// Single-instance check by process name. Any other process with the same executable name
		/// counts as a running copy.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			//get reference to current process
			Process current = Process.GetCurrentProcess();

			//get process name
			string sCurrentName = current.ProcessName;

			//see if there is another process with this name that is running
			if(Process.GetProcessesByName(sCurrentName).Length > 1 || CountCopiesOnProc(sCurrentName) > 1)
			{
				MessageBox.Show("The application is already running.", "Whoops", MessageBoxButtons.OK,MessageBoxIcon.Error);
				Application.ExitThread();
			}
			else
			{
				Application.Run(new IIMDock());
			}

		}


		/// <summary>
		/// Under Mono every copy's process is named after the runtime (mono-sgen), not after the
		/// program, so copies are counted by the program named on their command line in /proc.
		/// Where there is no /proc this counts none.
		/// </summary>
		private static int CountCopiesOnProc(string name)
		{
			int copies = 0;
			if(!System.IO.Directory.Exists("/proc"))
			{
				return copies;
			}
			foreach(string dir in System.IO.Directory.GetDirectories("/proc"))
			{
				int pid;
				if(!int.TryParse(System.IO.Path.GetFileName(dir), out pid))
				{
					continue; // self and thread-self are the current process again
				}
				try
				{
					foreach(string arg in System.IO.File.ReadAllText(dir + "/cmdline").Split('\0'))
					{
						if(arg.EndsWith(".exe") && System.IO.Path.GetFileNameWithoutExtension(arg).Equals(name))
						{
							copies++;
							break;
						}
					}
				}
				catch(Exception)
				{
					// the process has ended, or its command line can't be read
				}
			}
			return copies;
		}

		private void IIMIcon_Click(object sender, EventArgs e)
		{
			ShowApp();
		}

		/// <summary>
		/// Closing normally hides to the tray. The form closes for real only once WndProc has set
		/// sessionEnding. Exit paths from the menu and toolbar call ShutDown directly and never
		/// rely on this.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e) 
		{
			log.Debug(String.Format("Onclosing called, this.sessionEnding = {0}", this.sessionEnding));
			if (this.sessionEnding)
			{
				e.Cancel = false;
				ShutDown();
			}
			else
			{
				//cancel this thing
				e.Cancel = true;
				this.WindowState = FormWindowState.Minimized;
				this.Hide();
			}
		}

		private void FriendsList_DoubleClick(object sender, System.EventArgs e)
		{
			OpenConversationForm();
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 17) 
			{
				this.sessionEnding = true;
				log.Debug(String.Format("Session is ending, this.sessionEnding = :{0}", this.sessionEnding));
			}
			base.WndProc (ref m);
		}

		//this gets executed every time refresharray times out
		protected void OnRefreshTimer(Object sender, ElapsedEventArgs eea)
		{
			foreach(ClientInfo ci in iimc.FriendsList)
			{
				//if friend local overwrite image to offline, this will then get overwritten
				//by Ping() below if lista repieved from GUID, otherwise will stay offline
	
				foreach(ListViewItem lvItem in this.FriendsList.Items)
				{
					if (ci.GUID == (Guid)lvItem.Tag)
					{
						lvItem.ImageIndex = 2;
						break;
					}
				}

				//is the ip address not set?
				if(ci.ComputerIP.Equals("0.0.0.0"))
				{
					try
					{
						//get IP address of friend
						IPHostEntry ipHost = Dns.GetHostByName(ci.ComputerName);
						// Only the first resolved address is used.
						IPAddress ipAddr = ipHost.AddressList[0];
						ci.ComputerIP = ipAddr.ToString();
					}
					catch (Exception e)
					{
						log.Error ("Exception while resolving computer name to IP", e);
					}	
				}
				//ping computer name
				iimc.Ping(ci.ComputerIP);
			}

			try
			{
				MemoryManagement.FlushMemory();
			}
			catch(Exception e)
			{
				log.Error("Exception while clearing memory", e);
			}
			
		}

		//this is executed when user status timer times out
		protected void OnUserStatusTimer(Object sender, ElapsedEventArgs eea)
		{
			//check for screen saver
			OperatingSystem osInfo = Environment.OSVersion;

			if(osInfo.Platform == PlatformID.Win32NT & osInfo.Version.Major >= 5) 
			{
				//check screensaver status
				try
				{
					if (SystemParameterInfoWrapper.IsScreenSaverRunning())
					{
						if (iimc.Me.Status != StatusLevel.Away) 
						{
							iimc.Me.Status = StatusLevel.Away;
							//broadcast
							iimc.BroadcastStatusUpdate(UpdateType.Away,iimc.Me.GUID.ToString());
						}
					}
					else
					{
						//not while the desktop is locked, which keeps the user away
						if (iimc.Me.Status == StatusLevel.Away && !desktopLocked) 
						{
							iimc.Me.Status = StatusLevel.Online;
							//broadcast
							iimc.BroadcastStatusUpdate(UpdateType.Online,iimc.Me.GUID.ToString());
						}
					}
				}
				catch (Exception e)
				{
					log.Error("Exception while detecting screen saver presence", e);
				}



				//check desktop status
				//NOTE: this is the proper way to check for lock screen.  So fucking easy with p/invoke.
				//from http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dllproc/base/desktop_functions.asp

				try
				{
					Desktop desk = new Desktop();
					desk.Open("Default");
					desktopLocked = desk.Show() == false;
					if(desktopLocked && iimc.Me.Status != StatusLevel.Away) 
					{
						log.Debug("Screen is locked");
						iimc.Me.Status = StatusLevel.Away;
						//broadcast
						iimc.BroadcastStatusUpdate(UpdateType.Away,iimc.Me.GUID.ToString());
					}
				}
				catch (Exception e)
				{
					log.Error("Exception while checked screen lock.", e);
				}
			}
		}

		/// <summary>
		/// Order matters. Config must load before the title and settings, and LoadFriends runs
		/// after the config error dialog so that dialog is not overwritten. The tray menu is wired
		/// to the status listener before the online broadcast and ping, so replies are not missed.
		/// SetGUICapabilties must follow timer creation because it stops mouseTimer.
		/// </summary>
		private void Startup()
		{
			//load our config (which includes prefs, friends, and message logs)
			if(!iimc.LoadConfig())
			{
				MessageBox.Show(this, "Your configuration file is either missing or damaged.  If this is the first time that you've started Internal Instant Messenger then this is normal.", "Error Loading Config", MessageBoxButtons.OK,MessageBoxIcon.Information);

				//fire off options forms
				OptionsForm newOptions = new OptionsForm(iimc);
				newOptions.TopMost = true;
				
				// If the user cancels first-time options, everything is disabled except Exit, so
				// the dock cannot be used unconfigured.
				if (newOptions.ShowDialog(this) != DialogResult.OK)
				{
					MessageBox.Show(this, "You must configure IIM before you can use it.");
					FriendsList.Enabled = false;
					
					foreach (ToolBarButton current in IIMDockToolBar.Buttons )
						{
							if (!current.Equals(this.CloseApplicationToolbarButton))
							{
								current.Enabled = false;
							}
						}
									}

			}

			//set title
			Text = "IIM Dock - " + iimc.Me.ScreenName + " on " + iimc.Me.ComputerName;  
			//load our form settings
			LoadFormSettings();

			//this was intentionally moved after the load config 'if' above because it would stomp the config load error
			iimc.LoadFriends();
			friends = iimc.FriendsList;

			//now add friends
			FriendsList.SmallImageList = iimc.Icons;
			FriendsList.LargeImageList = iimc.Icons;
			RefreshFriendsListBox();

			//attach status update callback to status listening server
			iimc.Csuls.OnStatusUpdateReceived += new ClientStatusUpdateBroadcastListenServer.StatusUpdateReceived( BroadcastStatusUpdateReceived );
			//send a broadcast that we're online
			iimc.BroadcastStatusUpdate(UpdateType.Online, iimc.Me.GUID.ToString());
			//find other people on network
			iimc.Ping();
			//set bool to let us know that system is shuttind down
			sessionEnding = false;
			//start mouse enter count
			mouseEnterCount = 0;
			//start fade out counter
			fadeOutDelayCounter = 0;
			//set timer for listening every half second to see if mouse is hovering over form
			mouseTimer = new System.Timers.Timer(500);
			//stuff that shit in the approp. hanbdle
			mouseTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnMouseTimer);
			//on the form's thread, since it fades the form
			mouseTimer.SynchronizingObject = this;
			//start that sucker up!
			mouseTimer.Start();
			//set timer for frinds ping
			refreshTimer = new System.Timers.Timer(60000); //60 sec or 1 minutes
			//stuff that shit in the approp. hanbdle
			refreshTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnRefreshTimer);
			//on the form's thread, since it changes the friends list
			refreshTimer.SynchronizingObject = this;
			//start that sucker up!
			refreshTimer.Start();
			//start the users status timer
			userStatusTimer = new System.Timers.Timer(5000); //5 seconds
			//hook subroutine
			userStatusTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnUserStatusTimer);
			//start that sucker up!
			userStatusTimer.Start();
			//set gui settings that are app/user requests
			SetGUICapabilties();
			//set the form onto the screen
			PositionWindow();
			//free memory if any
			MemoryManagement.FlushMemory();
		}


		/// <summary>
		/// Settings are saved and Offline is broadcast before the listeners shut down. The tray
		/// icon is hidden so it does not linger after exit.
		/// </summary>
		private void ShutDown()
		{
			//save form settings
			SaveFormSettings();

			//send other systems message that you are dying
			iimc.BroadcastStatusUpdate(UpdateType.Offline, iimc.Me.GUID.ToString());
			
			//kill the tray icon
			IIMIcon.Visible = false;

			//hide the windows
			this.Hide();

			//save config (friends, prefs, etc);
			iimc.SaveFriends();
			iimc.ShutdownListeners();

			//close this form
			Application.ExitThread();
		}


		private void FindPeers()
		{
			//load add friends form
			AddFriendForm newAddFriendForm = new AddFriendForm(iimc, this, iimc.FriendsList);
			//load add friends form
			newAddFriendForm.ShowDialog(this);
		}

		/// <summary>
		/// The new name is broadcast, and the config is saved, only when the options dialog returns
		/// OK.
		/// </summary>
		private void ChangeUserName()
		{
			//load options form
			OptionsForm newOptions = new OptionsForm(iimc);
			//show it
			if (newOptions.ShowDialog(this) == DialogResult.OK)
			{
				//broadcast new name
				iimc.BroadcastStatusUpdate(UpdateType.ScreenName, iimc.Me.ScreenName);
				//set new title
				Text = "IIM Dock - " + iimc.Me.ScreenName + " on " + iimc.Me.ComputerName;
				//save config (friends, prefs, etc);
				iimc.SaveConfig();

			}
		}
 

		/// <summary>
		/// The friend is looked up by the GUID in Tag. If none matches, cWho stays a fresh
		/// ClientInfo. An existing single-person window whose title matches cWho is reused, and
		/// otherwise a new conversation gets a new GUID.
		/// </summary>
		private void OpenConversationForm()
		{
			ClientInfo cWho = new ClientInfo();
			int selectedCount = FriendsList.SelectedIndices.Count;
			if (selectedCount > 0)
			{
				ListViewItem lvItem = FriendsList.Items[FriendsList.SelectedIndices[0]];
				
				foreach (ClientInfo c in iimc.FriendsList)
				{
					if (c.GUID == (Guid)lvItem.Tag)
					{
						cWho = c;
						break;
					}
				}

				//see if there's already a conversation open for that person in non-multi mode
				bool isFound = false;

				foreach (ConversationForm cf in iimc.Conversations )
				{
					if ((!cf.Multi) && cf.Text.Equals(cWho.ToString()))
					{
						cf.Show();
						cf.WindowState = FormWindowState.Normal;
						cf.BringToFront();
						isFound = true;
						break;
					}
				}

				if (!isFound)
				{
					ConversationForm cf = new ConversationForm(cWho, iimc.Me, System.Guid.NewGuid(), iimc);
					iimc.addConversation(cf);
					cf.Show();
					cf.WindowState = FormWindowState.Normal;
					cf.BringToFront();
				}
				
			}
			else
			{
				MessageBox.Show(this, "You need to select a friend to send a message to.", "Whoops!");
			
			}

		}

		public void HideApp()
		{
			//Hide the form
			this.WindowState = FormWindowState.Minimized;
			this.Hide();
		}


		/// <summary>
		/// TopMost is raised for a moment so the restored form comes above other windows. It is
		/// then dropped again unless Always On Top is checked, and the position is re-clamped in
		/// case the screen size changed.
		/// </summary>
		public void ShowApp()
		{
			//is this to set the window so that it's always visible
			this.TopMost = true;
			//again, not sure what this is for
			this.Show();
			this.WindowState = FormWindowState.Normal;
			//force the form to be propertly drawn and visiable
			this.BringToFront();
			this.Show();
			if (AlwaysOnTop_MenuItem.Checked != true)
			{
				this.TopMost = false;
			}
			//fix forms position in the event of a resolution change
			PositionWindow();
		}


		private void Hide_MenuItem_Click(object sender, System.EventArgs e)
		{
			HideApp();
		}

		private void Show_MenuItem_Click(object sender, System.EventArgs e)
		{
			ShowApp();
		}

		private void Exit_MenuItem_Click(object sender, System.EventArgs e)
		{
			ShutDown();
		}

		private void AlwaysOnTop_MenuItem_Click(object sender, System.EventArgs e)
		{
			if (AlwaysOnTop_MenuItem.Checked == true)
			{
				AlwaysOnTop_MenuItem.Checked = false;
				this.TopMost = false;
			}
			else
			{
				AlwaysOnTop_MenuItem.Checked = true;
				this.TopMost = true;
			}
		}

		private void BroadcastStatusUpdateReceived(object sender, Event e)
		{
			//the listener's thread hands the list over to the form's thread, once its window
			//exists; what arrives before then is shown when the form loads
			if(this.IsHandleCreated)
				this.BeginInvoke(new MethodInvoker(this.RefreshFriendsListBox));
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			RefreshFriendsListBox();
		}

		/// <summary>
		/// These menu items set iimc.Me.Status, which ping answers and the conversation windows
		/// read, then broadcast it with the screen name as payload.
		/// </summary>
		private void Status_Away_MenuItem_Click(object sender, System.EventArgs e)
		{
			iimc.Me.Status = StatusLevel.Away;
			iimc.BroadcastStatusUpdate(UpdateType.Away, iimc.Me.ScreenName);
		}

		private void Status_Busy_MenuItem_Click(object sender, System.EventArgs e)
		{
			iimc.Me.Status = StatusLevel.Busy;
			iimc.BroadcastStatusUpdate(UpdateType.Busy, iimc.Me.ScreenName);
		}

		private void Status_Online_MenuItem_Click(object sender, System.EventArgs e)
		{
			iimc.Me.Status = StatusLevel.Online;
			iimc.BroadcastStatusUpdate(UpdateType.Online, iimc.Me.ScreenName);
		}

		private void Status_Offline_MenuItem_Click(object sender, System.EventArgs e)
		{
			iimc.Me.Status = StatusLevel.Offline;
			iimc.BroadcastStatusUpdate(UpdateType.Offline, iimc.Me.ScreenName);
		}

		/// <summary>
		/// Only desiredOpacity changes here. The visible opacity moves to it on the next fade-out
		/// from the mouse timer, not straight away.
		/// </summary>
		private void Opacity25MenuItem_Click(object sender, System.EventArgs e)
		{
			desiredOpacity = .25;
			Opacity100MenuItem.Checked = false;
			Opacity75MenuItem.Checked = false;
			Opacity50MenuItem.Checked = false;
			Opacity25MenuItem.Checked = true;
			this.Refresh();
		}

		private void Opacity50MenuItem_Click(object sender, System.EventArgs e)
		{
			desiredOpacity = .5;
			Opacity100MenuItem.Checked = false;
			Opacity75MenuItem.Checked = false;
			Opacity50MenuItem.Checked = true;
			Opacity25MenuItem.Checked = false;
			this.Refresh();
		}

		private void Opacity75MenuItem_Click(object sender, System.EventArgs e)
		{
			desiredOpacity = .75;
			Opacity100MenuItem.Checked = false;
			Opacity75MenuItem.Checked = true;
			Opacity50MenuItem.Checked = false;
			Opacity25MenuItem.Checked = false;
			this.Refresh();
		}

		private void Opacity100MenuItem_Click(object sender, System.EventArgs e)
		{
			desiredOpacity = 1;
			Opacity100MenuItem.Checked = true;
			Opacity75MenuItem.Checked = false;
			Opacity50MenuItem.Checked = false;
			Opacity25MenuItem.Checked = false;
			this.Refresh();
		}

		private void IIMDockToolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			if (e.Button.Equals(this.SendMessageToolbarButton))
			{
				OpenConversationForm();
			}
			else if (e.Button.Equals(this.PeerSearchToolbarButton))
			{
				FindPeers();
			}
			else if (e.Button.Equals(this.ChangeSettingsToolbarButton))
			{
				ChangeUserName();
			}
			else if (e.Button.Equals(this.CloseApplicationToolbarButton))
			{
				ShutDown();
			}
			else if (e.Button.Equals(this.RequestStatusUpdateToolbarButton)) 
			{
				foreach (ClientInfo c in iimc.FriendsList)
				{
					c.Status = StatusLevel.Offline;
				}
				iimc.Ping();
			}
			else if (e.Button.Equals(this.EditFriendsListToolbarButton))
			{
				int selectedCount = FriendsList.SelectedIndices.Count;
				if (selectedCount > 0)
				{
					// Removal matches on the GUID in Tag. It removes the friend from the shared
					// list that Startup got from iimc.FriendsList.
					ListViewItem lvItem = FriendsList.Items[FriendsList.SelectedIndices[0]];
				
					foreach (ClientInfo c in iimc.FriendsList)
					{
						if (c.GUID == (Guid)lvItem.Tag)
						{
							FriendsList.Items.Remove(lvItem);
							log.Debug(String.Format("# of contacts in friends: {0} BEFORE removal", this.friends.Count));
							this.friends.Remove(c);
							log.Debug(String.Format("# of contacts in friends: {0} AFTER removal", this.friends.Count));
							break;
						}
					}
				}
				else
				{
					MessageBox.Show(this, "Please highlight a contact then press delete.", "Whoops!");
				}
			}
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// fucking shut these timers off
				mouseTimer.Stop();
				refreshTimer.Stop();
				userStatusTimer.Stop();

			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(IIMDock));
			this.FriendsList = new System.Windows.Forms.ListView();
			this.IIMDockContextMenu = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.Status_Away_MenuItem = new System.Windows.Forms.MenuItem();
			this.Status_Busy_MenuItem = new System.Windows.Forms.MenuItem();
			this.Status_Offline_MenuItem = new System.Windows.Forms.MenuItem();
			this.Status_Online_MenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.Opacity25MenuItem = new System.Windows.Forms.MenuItem();
			this.Opacity50MenuItem = new System.Windows.Forms.MenuItem();
			this.Opacity75MenuItem = new System.Windows.Forms.MenuItem();
			this.Opacity100MenuItem = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.IIMIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.IIMIconContextMenu = new System.Windows.Forms.ContextMenu();
			this.Hide_MenuItem = new System.Windows.Forms.MenuItem();
			this.Show_MenuItem = new System.Windows.Forms.MenuItem();
			this.AlwaysOnTop_MenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.Exit_MenuItem = new System.Windows.Forms.MenuItem();
			this.menuImageList = new System.Windows.Forms.ImageList(this.components);
			this.IIMDockToolBar = new System.Windows.Forms.ToolBar();
			this.SendMessageToolbarButton = new System.Windows.Forms.ToolBarButton();
			this.PeerSearchToolbarButton = new System.Windows.Forms.ToolBarButton();
			this.RequestStatusUpdateToolbarButton = new System.Windows.Forms.ToolBarButton();
			this.ChangeSettingsToolbarButton = new System.Windows.Forms.ToolBarButton();
			this.EditFriendsListToolbarButton = new System.Windows.Forms.ToolBarButton();
			this.SeperatorToolbarButton = new System.Windows.Forms.ToolBarButton();
			this.CloseApplicationToolbarButton = new System.Windows.Forms.ToolBarButton();
			this.ContactToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// FriendsList
			// 
			this.FriendsList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.FriendsList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.FriendsList.ContextMenu = this.IIMDockContextMenu;
			this.FriendsList.Cursor = System.Windows.Forms.Cursors.Hand;
			this.FriendsList.Location = new System.Drawing.Point(8, 16);
			this.FriendsList.Name = "FriendsList";
			this.FriendsList.Size = new System.Drawing.Size(144, 288);
			this.FriendsList.TabIndex = 1;
			this.FriendsList.View = System.Windows.Forms.View.SmallIcon;
			this.FriendsList.DoubleClick += new System.EventHandler(this.FriendsList_DoubleClick);
			this.FriendsList.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this.FriendsList.MouseLeave += new System.EventHandler(this.OnMouseLeave);
			this.FriendsList.SelectedIndexChanged += new System.EventHandler(this.FriendsList_SelectedIndexChanged);
			// 
			// IIMDockContextMenu
			// 
			this.IIMDockContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							   this.menuItem1,
																							   this.menuItem7});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.Status_Away_MenuItem,
																					  this.Status_Busy_MenuItem,
																					  this.Status_Offline_MenuItem,
																					  this.Status_Online_MenuItem});
			this.menuItem1.Text = "Status";
			// 
			// Status_Away_MenuItem
			// 
			this.Status_Away_MenuItem.Index = 0;
			this.Status_Away_MenuItem.Text = "Away";
			this.Status_Away_MenuItem.Click += new System.EventHandler(this.Status_Away_MenuItem_Click);
			// 
			// Status_Busy_MenuItem
			// 
			this.Status_Busy_MenuItem.Index = 1;
			this.Status_Busy_MenuItem.Text = "Busy";
			this.Status_Busy_MenuItem.Click += new System.EventHandler(this.Status_Busy_MenuItem_Click);
			// 
			// Status_Offline_MenuItem
			// 
			this.Status_Offline_MenuItem.Index = 2;
			this.Status_Offline_MenuItem.Text = "Offline";
			this.Status_Offline_MenuItem.Click += new System.EventHandler(this.Status_Offline_MenuItem_Click);
			// 
			// Status_Online_MenuItem
			// 
			this.Status_Online_MenuItem.Index = 3;
			this.Status_Online_MenuItem.Text = "Online";
			this.Status_Online_MenuItem.Click += new System.EventHandler(this.Status_Online_MenuItem_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 1;
			this.menuItem7.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.Opacity25MenuItem,
																					  this.Opacity50MenuItem,
																					  this.Opacity75MenuItem,
																					  this.Opacity100MenuItem});
			this.menuItem7.Text = "Opacity";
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
			this.Opacity100MenuItem.Index = 3;
			this.Opacity100MenuItem.Text = "100%";
			this.Opacity100MenuItem.Click += new System.EventHandler(this.Opacity100MenuItem_Click);
			// 
			// label1
			// 
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 16);
			this.label1.TabIndex = 2;
			this.label1.Text = "Friends:";
			this.label1.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this.label1.MouseLeave += new System.EventHandler(this.OnMouseLeave);
			// 
			// IIMIcon
			// 
			this.IIMIcon.ContextMenu = this.IIMIconContextMenu;
			this.IIMIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("IIMIcon.Icon")));
			this.IIMIcon.Text = "Internal Instant Messenger";
			this.IIMIcon.Visible = true;
			this.IIMIcon.Click += new System.EventHandler(this.IIMIcon_Click);
			// 
			// IIMIconContextMenu
			// 
			this.IIMIconContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								this.Hide_MenuItem,
																								this.Show_MenuItem,
																								this.AlwaysOnTop_MenuItem,
																								this.menuItem2,
																								this.Exit_MenuItem});
			// 
			// Hide_MenuItem
			// 
			this.Hide_MenuItem.Index = 0;
			this.Hide_MenuItem.Text = "Hide";
			this.Hide_MenuItem.Click += new System.EventHandler(this.Hide_MenuItem_Click);
			// 
			// Show_MenuItem
			// 
			this.Show_MenuItem.Index = 1;
			this.Show_MenuItem.Text = "Show";
			this.Show_MenuItem.Click += new System.EventHandler(this.Show_MenuItem_Click);
			// 
			// AlwaysOnTop_MenuItem
			// 
			this.AlwaysOnTop_MenuItem.Index = 2;
			this.AlwaysOnTop_MenuItem.Text = "Always On Top";
			this.AlwaysOnTop_MenuItem.Click += new System.EventHandler(this.AlwaysOnTop_MenuItem_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 3;
			this.menuItem2.Text = "-";
			// 
			// Exit_MenuItem
			// 
			this.Exit_MenuItem.Index = 4;
			this.Exit_MenuItem.Text = "Exit";
			this.Exit_MenuItem.Click += new System.EventHandler(this.Exit_MenuItem_Click);
			// 
			// menuImageList
			// 
			this.menuImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.menuImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.menuImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("menuImageList.ImageStream")));
			this.menuImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// IIMDockToolBar
			// 
			this.IIMDockToolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																							  this.SendMessageToolbarButton,
																							  this.PeerSearchToolbarButton,
																							  this.RequestStatusUpdateToolbarButton,
																							  this.ChangeSettingsToolbarButton,
																							  this.EditFriendsListToolbarButton,
																							  this.SeperatorToolbarButton,
																							  this.CloseApplicationToolbarButton});
			this.IIMDockToolBar.ContextMenu = this.IIMDockContextMenu;
			this.IIMDockToolBar.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.IIMDockToolBar.DropDownArrows = true;
			this.IIMDockToolBar.ImageList = this.menuImageList;
			this.IIMDockToolBar.Location = new System.Drawing.Point(0, 309);
			this.IIMDockToolBar.Name = "IIMDockToolBar";
			this.IIMDockToolBar.ShowToolTips = true;
			this.IIMDockToolBar.Size = new System.Drawing.Size(160, 25);
			this.IIMDockToolBar.TabIndex = 0;
			this.IIMDockToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.IIMDockToolBar_ButtonClick);
			this.IIMDockToolBar.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this.IIMDockToolBar.MouseLeave += new System.EventHandler(this.OnMouseLeave);
			// 
			// SendMessageToolbarButton
			// 
			this.SendMessageToolbarButton.ImageIndex = 0;
			this.SendMessageToolbarButton.ToolTipText = "Send Message to Selected Contact";
			// 
			// PeerSearchToolbarButton
			// 
			this.PeerSearchToolbarButton.ImageIndex = 1;
			this.PeerSearchToolbarButton.ToolTipText = "Search for Peers";
			// 
			// RequestStatusUpdateToolbarButton
			// 
			this.RequestStatusUpdateToolbarButton.ImageIndex = 6;
			this.RequestStatusUpdateToolbarButton.ToolTipText = "Refresh Peer Status";
			// 
			// ChangeSettingsToolbarButton
			// 
			this.ChangeSettingsToolbarButton.ImageIndex = 4;
			this.ChangeSettingsToolbarButton.ToolTipText = "Change User Settings";
			// 
			// EditFriendsListToolbarButton
			// 
			this.EditFriendsListToolbarButton.ImageIndex = 2;
			this.EditFriendsListToolbarButton.ToolTipText = "Remove Selected Contact from Friends List";
			// 
			// SeperatorToolbarButton
			// 
			this.SeperatorToolbarButton.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// CloseApplicationToolbarButton
			// 
			this.CloseApplicationToolbarButton.ImageIndex = 3;
			this.CloseApplicationToolbarButton.ToolTipText = "Exit";
			// 
			// IIMDock
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(160, 334);
			this.ContextMenu = this.IIMDockContextMenu;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.IIMDockToolBar,
																		  this.FriendsList,
																		  this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(168, 184);
			this.Name = "IIMDock";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Resize += new System.EventHandler(this.SizeWatcher);
			this.Move += new System.EventHandler(this.SizeWatcher);
			this.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this.MouseLeave += new System.EventHandler(this.OnMouseLeave);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Steps of 0.05 every 25 ms take about 0.5 s to go from 0.25 to 1.0. The loop blocks its
		/// calling thread for that time, and the last assignment snaps the value to exactly 1
		/// despite floating-point drift.
		/// </summary>
		private void FadeIn()
		{
			//fade in
			while (this.Opacity < 1.0)
			{
				this.Opacity = this.Opacity + .05;
				//let each step show: the fade runs on the form's thread
				Thread.Sleep(25);
			}
			//make sure it's complete
			this.Opacity = 1;
		}


		/// <summary>
		/// Mirrors FadeIn but stops at desiredOpacity. The final assignment lands exactly on the
		/// chosen level, because 0.05 steps can overshoot it.
		/// </summary>
		private void FadeOut()
		{
			//fade out
			while (this.Opacity > desiredOpacity)
			{
				this.Opacity = this.Opacity - .05;
				//let each step show: the fade runs on the form's thread
				Thread.Sleep(25);
			}
			//make sure it's complete
			this.Opacity = desiredOpacity;

		}


		/// <summary>
		/// Enter and leave events from the form, label, list and toolbar all share mouseEnterCount,
		/// so nesting can push it above 1 or below 0. Any positive value counts as inside, and a
		/// negative value is pulled back to 0 so that a later enter is not swallowed.
		/// </summary>
		protected bool IsMouseInside()
		{
			bool isMouseInside = false;
			//make sure that for whatever reason the timer didn't propgate this to a value outside of our needs
			

			if (mouseEnterCount > 0) 
			{
				isMouseInside = true;
			}
			if (mouseEnterCount < 0) 
			{
				mouseEnterCount = 0;
			}


			//return the value
			return isMouseInside;
			}


		protected void OnMouseEnter(Object sender, EventArgs ea)
		{
			mouseEnterCount++;

			//so user doesn't see form fade away once they move there mouse, 
			//the problem is that we want fade in to be quick, but we also want the form to stay there for about 1 second after user leaves it (if they've left it)
			//so we reset the fadeout counter whenever the mouse is in the 
			fadeOutDelayCounter = 0;
		}

		protected void OnMouseLeave(Object sender, EventArgs ea)
		{
			mouseEnterCount--;
		}


		/// <summary>
		/// Runs every 500 ms. It samples mouseEnterCount instead of reacting to enter and leave
		/// directly, because fast mouse moves can produce unbalanced events. The fade-out waits
		/// until fadeOutDelayCounter passes 4, which is five quiet ticks, or about 2.5 seconds with
		/// the pointer outside.
		/// </summary>
		protected void OnMouseTimer(Object sender, ElapsedEventArgs eea)
		{
			//we don't use the leave or enter function because if the mouse moves too fast to form or onto form, it kills it
			//this routine takes one reading every half second
			if (IsMouseInside()) 
			{
				if ((this.Opacity < 1.0))
				{
					FadeIn();
				}
			} 
			else 
			{
				//first give user 2 seconds to spot check form
				if (fadeOutDelayCounter > 4) 
				{
					if (this.Opacity > desiredOpacity)
					{
						FadeOut();
					}
					//reset delay counter
					fadeOutDelayCounter = 0;
				} 
				else 
				{
					fadeOutDelayCounter++;
				}

			}
			
		}

		/// <summary>
		/// The lookup is by the GUID in Tag. With no match, the tooltip shows the fields of an empty
		/// ClientInfo.
		/// </summary>
		private void FriendsList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			ClientInfo cWho = new ClientInfo();
			int selectedCount = FriendsList.SelectedIndices.Count;
			if (selectedCount > 0)
			{
				ListViewItem lvItem = FriendsList.Items[FriendsList.SelectedIndices[0]];
				
				foreach (ClientInfo c in iimc.FriendsList)
				{
					if (c.GUID == (Guid)lvItem.Tag)
					{
						cWho = c;
						break;
					}
				}
				ContactToolTip.SetToolTip(this.FriendsList, string.Format("{0} is {1} on {2} at {3}", cWho.ScreenName, cWho.UserName, cWho.ComputerName, cWho.ComputerIP));
				
				
			}
			this.FriendsList.Refresh();

		}

		/// <summary>
		/// Records bounds only while the form is not minimized. Hiding to the tray minimizes the
		/// form, and without this check the minimized position would be saved as the user's layout.
		/// </summary>
		private void SizeWatcher(object sender, System.EventArgs e)
		{
			if (this.WindowState != FormWindowState.Minimized)
			{
				this.desiredHeight = this.Height;
				this.desiredLeft = this.Left;
				this.desiredTop = this.Top;
				this.desiredWidth = this.Width;
			}
		}


	}
}
