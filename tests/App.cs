using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InternalInstantMessenger.Tests
{
	/// <summary>
	/// The one running copy of the program that the whole test run shares: the listeners bind
	/// fixed ports. It is started as a user starts it for the first time, in a folder of its own.
	/// </summary>
	public static class App
	{
		public static IIMDock Dock;
		public static IIMController Iimc;
		public static string FirstRunMessage;
		public static string FirstTitle;
		public static int FirstWidth;

		private static bool started;

		/// <summary>Starts the copy once; every test class calls it first.</summary>
		public static void Start()
		{
			lock(typeof(App))
			{
				if(started)
					return;
				started = true;
				StartFirstRun();
			}
		}

		private static void StartFirstRun()
		{
			string folder = Path.Combine(Path.GetTempPath(), "iim-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Environment.CurrentDirectory = folder;
			Environment.SetEnvironmentVariable("USERNAME", "iimtest");

			// the dock's width as a previous run left it
			new CSettings(true).SaveSetting("IIM", "IIMDock", "Width", 200);

			ManualResetEvent ready = new ManualResetEvent(false);
			Thread ui = new Thread(() => { Dock = new IIMDock(); ready.Set(); Application.Run(Dock); });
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
			ready.WaitOne();
			Iimc = (IIMController)Field(Dock, "iimc");
			Dock.Invoke((Action)(() => { FirstTitle = Dock.Text; FirstWidth = Dock.Width; }));
			// as Exit does, so the runtime can end the listeners' threads when the run ends
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => Iimc.ShutdownListeners();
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
