using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InternalInstantMessenger.Tests
{
	/// <summary>
	/// The one running copy of the program that the whole test run shares: the listeners bind
	/// fixed ports. It is started as a user starts it for the first time, then once more, in a
	/// folder of its own.
	/// </summary>
	public static class App
	{
		public static IIMDock Dock;
		public static IIMController Iimc;
		public static string FirstRunMessage;
		public static string FirstTitle;
		public static int FirstWidth;
		/// <summary>The icon that the dock first shows for the friend kept in Friends.xml.</summary>
		public static int FirstFriendIcon;

		private static bool started;

		/// <summary>Starts the copy once; every test class calls it first.</summary>
		public static void Start()
		{
			lock(typeof(App))
			{
				if(started)
					return;
				started = true;
				FirstRunThenStart();
			}
		}

		[DllImport("libc")]
		private static extern int unshare(int flags);
		[DllImport("libc")]
		private static extern int setns(int fd, int flags);
		private const int CLONE_NEWNET = 0x40000000;

		/// <summary>
		/// The first run, then the next start, which is the copy that the tests use, both on one
		/// thread as the windows' synchronization wants. The first run has a network of its own
		/// (as the listeners that it starts), so that it leaves the ports to the next start.
		/// </summary>
		private static void FirstRunThenStart()
		{
			string folder = Path.Combine(Path.GetTempPath(), "iim-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Environment.CurrentDirectory = folder;
			Environment.SetEnvironmentVariable("USERNAME", "iimtest");

			// the dock's width as a previous run left it, and a friend kept from it, an element a line as the program writes them
			new CSettings(true).SaveSetting("IIM", "IIMDock", "Width", 200);
			Guid early = Guid.NewGuid();
			File.WriteAllText("Friends.xml", "<Friends>\n<ClientInfo>\n<ScreenName>Early</ScreenName>\n<UserName>early</UserName>\n<Password></Password>\n"
				+ "<ComputerName>localhost</ComputerName>\n<GUID>" + early + "</GUID>\n</ClientInfo>\n</Friends>");

			Thread ui = new Thread(() =>
			{
				new Control().Dispose(); // the connection to the display is made on this machine's network
				using(FileStream network = File.OpenRead("/proc/thread-self/ns/net"))
				{
					if(unshare(CLONE_NEWNET) != 0)
						throw new InvalidOperationException("the first run needs a network of its own");
					Application.Run(new IIMDock());
					setns((int)network.SafeFileHandle.DangerousGetHandle(), CLONE_NEWNET);
				}
				IIMDock dock = new IIMDock();
				Iimc = (IIMController)Field(dock, "iimc");
				AnswerBeforeTheWindowExists(early);
				Dock = dock;
				Application.Run(dock);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();

			FirstRunMessage = CloseMessageBox();
			OptionsForm options = (OptionsForm)WaitForForm(f => f is OptionsForm);
			options.Invoke((Action)(() =>
			{
				((TextBox)Field(options, "ScreenNameTextBox")).Text = "Tester";
				((TextBox)Field(options, "UserNameTextBox")).Text = "tester";
				Call(options, "OKButton_Click", null, EventArgs.Empty);
			}));
			Form first = WaitForForm(f => f is IIMDock);
			first.Invoke((Action)(() => ((MenuItem)Field(first, "Exit_MenuItem")).PerformClick()));

			WaitForForm(f => f == Dock);
			Dock.Invoke((Action)(() =>
			{
				FirstTitle = Dock.Text;
				FirstWidth = Dock.Width;
				FirstFriendIcon = ((ListView)Field(Dock, "FriendsList")).Items[0].ImageIndex;
			}));
			// as Exit does, so the runtime can end the listeners' threads when the run ends
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => Iimc.ShutdownListeners();
		}

		/// <summary>The kept friend answers the start's ping as another copy would, before the dock's window exists.</summary>
		private static void AnswerBeforeTheWindowExists(Guid friend)
		{
			byte[] online = new System.Text.UnicodeEncoding().GetBytes(friend.ToString().PadRight(128, ';') + "00Early");
			System.Net.Sockets.UdpClient peer = new System.Net.Sockets.UdpClient();
			WaitUntil(() =>
			{
				if(((ClientInfo)Iimc.FriendsList[0]).Status == StatusLevel.Online)
					return true;
				peer.Send(online, online.Length, "127.0.0.1", 10006);
				return false;
			});
			peer.Close();
			Thread.Sleep(300); // until the last answer sent has been taken too
		}

		public static void Ui(Action action)
		{
			Dock.Invoke(action);
		}

		/// <summary>Starts an action on the dock's thread without waiting, for one that opens a modal dialog.</summary>
		public static void UiAsync(Action action)
		{
			Dock.BeginInvoke(action);
		}

		public static object Field(object target, string name)
		{
			return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
		}

		public static object Call(object target, string name, params object[] args)
		{
			return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
		}

		public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while(DateTime.Now < end)
			{
				if(condition())
					return true;
				Thread.Sleep(50);
			}
			return condition();
		}

		public static Form WaitForForm(Func<Form, bool> match)
		{
			Form found = null;
			Assert.True(WaitUntil(() =>
			{
				try
				{
					foreach(Form f in Application.OpenForms)
						if(match(f) && f.Visible && f.IsHandleCreated)
							found = f;
				}
				catch(InvalidOperationException)
				{
					// the list changed while it was read
				}
				return found != null;
			}), "no such window opened");
			return found;
		}

		/// <summary>Waits for a message box, closes it and returns its text.</summary>
		public static string CloseMessageBox()
		{
			Form box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
			string text = (string)Field(box, "msgbox_text");
			box.Invoke((Action)(() => box.Close()));
			WaitUntil(() => !box.Visible);
			return text;
		}

		/// <summary>Clicks a dock toolbar button; asynchronously, since most open a dialog.</summary>
		public static void Toolbar(string button)
		{
			UiAsync(() => Call(Dock, "IIMDockToolBar_ButtonClick", Field(Dock, "IIMDockToolBar"),
				new ToolBarButtonClickEventArgs((ToolBarButton)Field(Dock, button))));
		}

		/// <summary>Selects the friend's line in the dock, or none.</summary>
		public static void Select(ClientInfo friend)
		{
			Ui(() =>
			{
				foreach(ListViewItem item in ((ListView)Field(Dock, "FriendsList")).Items)
					item.Selected = friend != null && (Guid)item.Tag == friend.GUID;
			});
		}

		/// <summary>Calls a form's handler on the form's own thread.</summary>
		public static void Click(Form form, string handler)
		{
			form.Invoke((Action)(() => Call(form, handler, null, EventArgs.Empty)));
		}

		public static string History(ConversationForm form)
		{
			string text = null;
			form.Invoke((Action)(() => text = ((RichTextBox)Field(form, "ConversationDisplayBox")).Text));
			return text;
		}

		/// <summary>Another copy's user, as its answers describe it.</summary>
		public static ClientInfo Peer(string screenName)
		{
			return new ClientInfo(screenName, screenName.ToLower(), "localhost", "127.0.0.1", "", StatusLevel.Online, Guid.NewGuid());
		}

		public static ClientInfo Friend(string screenName, string ip, StatusLevel status)
		{
			ClientInfo c = Peer(screenName);
			c.ComputerIP = ip;
			c.Status = status;
			Iimc.FriendsList.Add(c);
			Ui(() => Dock.RefreshFriendsListBox());
			return c;
		}

		/// <summary>A friend that is this copy itself, so its own broadcasts update it.</summary>
		public static ClientInfo Self()
		{
			ClientInfo self = Friend("Self", "127.0.0.1", StatusLevel.Offline);
			self.GUID = Iimc.Me.GUID;
			Ui(() => Dock.RefreshFriendsListBox());
			return self;
		}

		public static void Forget(ClientInfo friend)
		{
			Iimc.FriendsList.Remove(friend);
			Ui(() => Dock.RefreshFriendsListBox());
		}
	}
}
