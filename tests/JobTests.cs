/*
 * Exercises the user's jobs end to end against the single running copy that App starts. Each test
 * makes friends with App.Friend or App.Self and drives the dock and its dialogs through their
 * private handlers on the form's own thread. It then polls until the listeners' answers show up.
 * The tests share that copy's friends list and conversations, so several of them put back what
 * they change. A test that opens a modal dialog starts it with UiAsync and closes it with
 * CloseMessageBox or by clicking inside the found form.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace InternalInstantMessenger.Tests
{
	/// <summary>One test for each job, through the running copy as IIMDock and IIMController join it.</summary>
	public class JobTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so this runs before each one; only the first
		/// call starts the copy.
		/// </summary>
		public JobTests()
		{
			App.Start();
		}

		/// <summary>
		/// The toolbar click is queued without waiting, so this polls a copy of Conversations,
		/// taken with ToArray because the dock's thread may change the list meanwhile. It returns
		/// the visible, handle-created form whose Target is this friend object, and fails after
		/// App.WaitUntil's default of five seconds.
		/// </summary>
		private static ConversationForm OpenConversationWith(ClientInfo friend)
		{
			App.Select(friend);
			App.Toolbar("SendMessageToolbarButton");
			ConversationForm form = null;
			Assert.True(App.WaitUntil(() =>
			{
				foreach(ConversationForm c in App.Iimc.Conversations.ToArray())
					if(c.Target == friend && c.Visible && c.IsHandleCreated)
						form = c;
				return form != null;
			}));
			return form;
		}

		/// <summary>
		/// Sets the text and runs the send handler on the form's thread, as a click on Send would.
		/// </summary>
		private static void Send(ConversationForm form, string text)
		{
			form.Invoke((Action)(() =>
			{
				((RichTextBox)App.Field(form, "MessageInputBox")).Text = text;
				App.Call(form, "SendButton_Click", null, EventArgs.Empty);
			}));
		}

		[Fact]
		public void Start_FirstRunAsksForSettingsThenShowsTheDock()
		{
			Assert.Contains("configuration file is either missing", App.FirstRunMessage);
			Assert.Equal("IIM Dock - Tester on " + Dns.GetHostName(), App.FirstTitle);
			Assert.Equal(7, ((ToolBar)App.Field(App.Dock, "IIMDockToolBar")).Buttons.Count);
			// The same ImageList object, not a copy, so status icons come from the controller's
			// list.
			Assert.Same(App.Iimc.Icons, ((ListView)App.Field(App.Dock, "FriendsList")).SmallImageList);
			// the friend from Friends.xml, with the status it answered while the dock was starting
			Assert.Equal(3, App.FirstFriendIcon);
		}

		[Fact]
		public void ChangeUserSettings_OkRetitlesAndSavesCancelKeepsAll()
		{
			App.Toolbar("ChangeSettingsToolbarButton");
			OptionsForm options = (OptionsForm)App.WaitForForm(f => f is OptionsForm);
			options.Invoke((Action)(() =>
			{
				((TextBox)App.Field(options, "ScreenNameTextBox")).Text = "Renamed";
				((Button)App.Field(options, "FormCancelButton")).PerformClick();
			}));
			// An empty Invoke returns only after the dock's thread has handled the queued toolbar
			// click, including the modal dialog and its close, so the asserts below see the
			// result.
			App.Ui(() => { });
			Assert.Equal("tester", App.Iimc.Me.UserName);
			Assert.NotEqual("Renamed", App.Iimc.Me.ScreenName);

			App.Toolbar("ChangeSettingsToolbarButton");
			options = (OptionsForm)App.WaitForForm(f => f is OptionsForm);
			options.Invoke((Action)(() =>
			{
				((TextBox)App.Field(options, "ScreenNameTextBox")).Text = "Tester";
				((TextBox)App.Field(options, "PasswordTextBox")).Text = "secret";
				App.Call(options, "OKButton_Click", null, EventArgs.Empty);
			}));
			Assert.True(App.WaitUntil(() => App.Dock.Text == "IIM Dock - Tester on " + Dns.GetHostName()));
			// salted: the same password never hashes alike twice
			string hash = App.Iimc.Me.PasswordHash;
			Assert.DoesNotContain("secret", hash);
			// GetPasswordHash is called again on "secret"; a different result shows that hashing
			// is not repeatable.
			Assert.NotEqual(ClientInfo.GetPasswordHash("secret"), hash);
			// the dock saves the config once more after retitling
			Assert.True(App.WaitUntil(() =>
			{
				// The config file is named after the USERNAME that App sets (iimtest) and lies in
				// the test's own temporary folder.
				string config = File.ReadAllText("iimtest.xml");
				return config.Contains("<ScreenName>Tester</ScreenName>") && config.Contains("<Password>" + hash + "</Password>");
			}));
		}

		[Fact]
		public void FindPeers_ListsNewPeersOnceAndAddsTheCheckedOnes()
		{
			ClientInfo friend = App.Friend("Already", "127.0.0.1", StatusLevel.Online);
			ClientInfo peer = App.Peer("Peer");
			App.Toolbar("PeerSearchToolbarButton");
			AddFriendForm form = (AddFriendForm)App.WaitForForm(f => f is AddFriendForm);
			App.Click(form, "FindPeersButton_Click");
			// a peer answers the query as ClientDiscoveryListenServer does
			foreach(ClientInfo answer in new ClientInfo[] { peer, peer, friend, App.Iimc.Me })
			{
				// Built without running any constructor, so the only state is the me field set
				// next.
				ClientDiscoveryListenServer responder = (ClientDiscoveryListenServer)FormatterServices.GetUninitializedObject(typeof(ClientDiscoveryListenServer));
				responder.GetType().GetField("me", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(responder, answer);
				App.Call(responder, "SendResponse", new IPEndPoint(IPAddress.Loopback, 0));
			}
			CheckedListBox list = (CheckedListBox)App.Field(form, "knownContactsListBox");
			Assert.True(App.WaitUntil(() => list.Items.Count == 1 && ((ClientInfo)list.Items[0]).GUID == peer.GUID));
			// Waits so that a late duplicate answer would have time to add a second line.
			Thread.Sleep(500);
			Assert.Equal(1, list.Items.Count);

			// Queued without waiting because the handler shows a modal message box; nothing is
			// checked yet, hence "Nothing to do.".
			App.UiAsync(() => App.Call(form, "AddToFriendsButton_Click", null, EventArgs.Empty));
			Assert.Equal("Nothing to do.", App.CloseMessageBox());
			App.Click(form, "SelectAllButton_Click");
			App.UiAsync(() => App.Call(form, "AddToFriendsButton_Click", null, EventArgs.Empty));
			Assert.Equal("Done.", App.CloseMessageBox());
			Assert.Contains(App.Iimc.FriendsList.ToArray(), c => ((ClientInfo)c).GUID == peer.GUID);
			ListView dockList = (ListView)App.Field(App.Dock, "FriendsList");
			App.Ui(() => Assert.Contains(dockList.Items.Cast<ListViewItem>(), i => i.Text == "Peer"));

			// A new search after the peer became a friend finds no new peer, so adding reports "No
			// Contacts to add.".
			App.Click(form, "FindPeersButton_Click");
			Thread.Sleep(500);
			App.UiAsync(() => App.Call(form, "AddToFriendsButton_Click", null, EventArgs.Empty));
			Assert.Equal("No Contacts to add.", App.CloseMessageBox());
			// closed with the window's close box, it takes no more answers
			form.Invoke((Action)(() => form.Close()));
			Delegate answers = (Delegate)App.Field(App.Iimc.Cdals, "OnNewArrival");
			// A null delegate means there are no subscribers at all; otherwise no subscribed
			// handler may belong to the closed form.
			Assert.True(answers == null || answers.GetInvocationList().All(d => d.Target != form));
		}

		[Fact]
		public void OneToOneMessage_SendsShowsAndReportsFailures()
		{
			App.Select(null);
			App.Toolbar("SendMessageToolbarButton");
			Assert.Equal("You need to select a friend to send a message to.", App.CloseMessageBox());

			// Bob's address is this copy's own, so what is sent to him comes back through the listener
			ConversationForm form = OpenConversationWith(App.Friend("Bob", "127.0.0.1", StatusLevel.Online));
			// Whitespace only is not sent, so the history stays empty.
			Send(form, "   ");
			Assert.Equal("", App.History(form));
			Send(form, "hello bob");
			Assert.StartsWith("Tester says:\nhello bob", App.History(form));
			StatusBar status = (StatusBar)App.Field(form, "statusBar");
			// The status bar changes once the message has come back through this copy's listener.
			Assert.True(App.WaitUntil(() => status.Text.StartsWith("Last message received at")));
			Assert.EndsWith("Tester says:\nhello bob", App.History(form).TrimEnd());

			// what a peer never sends is not made, and the listener takes the next message
			System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
				System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
			// 10002 is the port this copy's message listener takes connections on.
			socket.Connect(IPAddress.Loopback, 10002);
			MemoryStream stream = new MemoryStream();
			new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, new NotAMessage());
			new TcpPacketizer(socket).Send(stream.ToArray());
			Send(form, "still there");
			// Splitting into three pieces means "still there" appears exactly twice: the local
			// copy and the one received back. So the listener kept working after the foreign
			// object.
			Assert.True(App.WaitUntil(() => App.History(form).Split(new[] { "still there" }, StringSplitOptions.None).Length == 3));
			Assert.False(NotAMessage.Made);
			socket.Close();
			form.Invoke((Action)(() => form.Close()));

			// With no address, the send fails and the failure is written into the history instead.
			ConversationForm lost = OpenConversationWith(App.Friend("Gone", "", StatusLevel.Online));
			Send(lost, "anyone?");
			Assert.Contains("Your message could not be sent to Gone", App.History(lost));
			lost.Invoke((Action)(() => lost.Close()));
		}

		/// <summary>
		/// OnDeserialized sets the static flag, so any rebuilt instance in this process would show
		/// in Made.
		/// </summary>
		[Serializable]
		private class NotAMessage
		{
			public static bool Made;

			[OnDeserialized]
			private void Deserialized(StreamingContext context)
			{
				Made = true;
			}
		}

		[Fact]
		public void GroupConversation_InvitesOnlineFriendsSendsToAllAndLeaves()
		{
			ClientInfo first = App.Friend("First", "127.0.0.1", StatusLevel.Online);
			ClientInfo second = App.Friend("Second", "127.0.0.1", StatusLevel.Away);
			// Offline, so the invite dialog is expected to leave this friend out.
			App.Friend("Asleep", "127.0.0.1", StatusLevel.Offline);
			ConversationForm form = OpenConversationWith(first);

			form.BeginInvoke((Action)(() => App.Call(form, "InviteOthersButton_Click", null, EventArgs.Empty)));
			InviteOthersForm invite = (InviteOthersForm)App.WaitForForm(f => f is InviteOthersForm);
			ListView offered = (ListView)App.Field(invite, "friendsListView");
			invite.Invoke((Action)(() =>
			{
				Assert.Contains(offered.Items.Cast<ListViewItem>(), i => i.Text == "Second");
				// The conversation's own target is not offered again.
				Assert.DoesNotContain(offered.Items.Cast<ListViewItem>(), i => i.Text == "Asleep" || i.Text == "First");
				foreach(ListViewItem i in offered.Items)
					i.Selected = i.Text == "Second";
				App.Call(invite, "OKButton_Click", null, EventArgs.Empty);
			}));
			Assert.True(App.WaitUntil(() => form.Multi));
			// Members in order: this user first, then the original target, then the invited
			// friend.
			Assert.Equal(new[] { App.Iimc.Me, first, second }, form.Members.Cast<ClientInfo>());

			// the receiving side of the same conversation, ahead of the sender in the routing list
			ConversationForm other = null;
			// A second form with the same ConversationID and a copy of the members stands in for
			// the receiving copy, with second as its target.
			App.Ui(() => { other = new ConversationForm(new ArrayList(form.Members), second, form.ConversationID, App.Iimc); other.Show(); });
			App.Iimc.Conversations.Insert(0, other);
			Send(form, "hi all");
			// Both members have this copy's address, and the inserted form is found first. So "hi
			// all" reaches it twice, and splitting gives three pieces.
			Assert.True(App.WaitUntil(() => App.History(other).Split(new[] { "hi all" }, StringSplitOptions.None).Length == 3));

			form.Invoke((Action)(() => form.Close()));
			Assert.True(App.WaitUntil(() => App.History(other).Contains("Tester has left the conversation.")));
			Assert.DoesNotContain(App.Iimc.Me, other.Members.Cast<ClientInfo>());
			App.Iimc.RemoveConversation(other);
		}

		/// <summary>
		/// Reads the dock's line on its own thread. It returns -1 when no line carries the friend's
		/// GUID.
		/// </summary>
		private static int IconOf(ClientInfo friend)
		{
			int index = -1;
			App.Ui(() =>
			{
				foreach(ListViewItem item in ((ListView)App.Field(App.Dock, "FriendsList")).Items)
					if((Guid)item.Tag == friend.GUID)
						index = item.ImageIndex;
			});
			return index;
		}

		[Fact]
		public void MyStatus_BusyIsSetBroadcastAndAnsweredToPings()
		{
			// Self carries Me's GUID, so this copy's own broadcasts and answers update it.
			ClientInfo self = App.Self();
			try
			{
				App.Ui(() => ((MenuItem)App.Field(App.Dock, "Status_Busy_MenuItem")).PerformClick());
				Assert.Equal(StatusLevel.Busy, App.Iimc.Me.Status);
				// Icon 1 is what the dock shows for Busy.
				Assert.True(App.WaitUntil(() => self.Status == StatusLevel.Busy && IconOf(self) == 1));

				self.Status = StatusLevel.Offline;
				App.Iimc.Ping();
				// Only the answer to this ping can set the status back to Busy.
				Assert.True(App.WaitUntil(() => self.Status == StatusLevel.Busy));
			}
			finally
			{
				// Online is restored even on failure, since later tests expect it.
				App.Ui(() => ((MenuItem)App.Field(App.Dock, "Status_Online_MenuItem")).PerformClick());
				App.Forget(self);
			}
		}

		[Fact]
		public void PeerStatusRefresh_MarksOfflineThenTakesTheAnswers()
		{
			ClientInfo self = App.Self();
			ClientInfo unresolved = App.Friend("Unresolved", "0.0.0.0", StatusLevel.Online);
			try
			{
				self.Status = StatusLevel.Away;
				App.Toolbar("RequestStatusUpdateToolbarButton");
				Assert.True(App.WaitUntil(() => unresolved.Status == StatusLevel.Offline));
				// The refresh first marks everyone offline. Self then answers with Me's Online
				// status (icon 3), while nothing answers for the unresolved friend.
				Assert.True(App.WaitUntil(() => self.Status == StatusLevel.Online && IconOf(self) == 3));

				// the minute's ping resolves a friend's name when it has no address
				App.Ui(() => App.Call(App.Dock, "OnRefreshTimer", null, null));
				// Peer sets ComputerName to "localhost", which resolves to 127.0.0.1.
				Assert.Equal("127.0.0.1", unresolved.ComputerIP);
			}
			finally
			{
				App.Forget(self);
			}
		}

		[Fact]
		public void RemoveFriend_RemovesTheSelectedOneOrAsksForOne()
		{
			ClientInfo friend = App.Friend("Leaving", "127.0.0.1", StatusLevel.Online);
			App.Select(null);
			App.Toolbar("EditFriendsListToolbarButton");
			Assert.Equal("Please highlight a contact then press delete.", App.CloseMessageBox());
			Assert.Contains(friend, App.Iimc.FriendsList.Cast<ClientInfo>());

			App.Select(friend);
			App.Toolbar("EditFriendsListToolbarButton");
			Assert.True(App.WaitUntil(() => !App.Iimc.FriendsList.Contains(friend)));
			// -1 from IconOf means the dock no longer has a line for the friend.
			Assert.Equal(-1, IconOf(friend));
		}

		[Fact]
		public void FriendsKept_SavedFriendsLoadBackOfflineAndApart()
		{
			ArrayList kept = new ArrayList(App.Iimc.FriendsList);
			try
			{
				App.Iimc.FriendsList.Clear();
				ClientInfo ann = App.Friend("Ann", "127.0.0.1", StatusLevel.Online);
				ClientInfo ben = App.Friend("Ben", "127.0.0.1", StatusLevel.Busy);
				App.Iimc.SaveFriends();
				App.Iimc.FriendsList.Clear();
				App.Iimc.LoadFriends();

				Assert.Equal(new[] { "Ann", "Ben" }, App.Iimc.FriendsList.Cast<ClientInfo>().Select(c => c.ScreenName));
				Assert.Equal(new[] { ann.GUID, ben.GUID }, App.Iimc.FriendsList.Cast<ClientInfo>().Select(c => c.GUID));
				// Online and Busy were saved, yet both come back Offline; the addresses are kept.
				Assert.All(App.Iimc.FriendsList.Cast<ClientInfo>(), c =>
				{
					Assert.Equal(StatusLevel.Offline, c.Status);
					Assert.Equal("127.0.0.1", c.ComputerIP);
				});
			}
			finally
			{
				App.Iimc.FriendsList.Clear();
				App.Iimc.FriendsList.AddRange(kept);
			}
		}

		[Fact]
		public void DockWindow_HidesShowsStaysOnTopAndKeepsItsSettings()
		{
			// 200 is the width App saved in the registry before the first run.
			Assert.Equal(200, App.FirstWidth);
			App.Ui(() =>
			{
				((MenuItem)App.Field(App.Dock, "Hide_MenuItem")).PerformClick();
				Assert.False(App.Dock.Visible);
				((MenuItem)App.Field(App.Dock, "Show_MenuItem")).PerformClick();
				Assert.True(App.Dock.Visible);
				// Close only hides the dock; the next block checks that it is not disposed.
				App.Dock.Close();
			});
			App.Ui(() =>
			{
				Assert.False(App.Dock.Visible);
				Assert.False(App.Dock.IsDisposed);
				((MenuItem)App.Field(App.Dock, "Show_MenuItem")).PerformClick();
				((MenuItem)App.Field(App.Dock, "AlwaysOnTop_MenuItem")).PerformClick();
				Assert.True(App.Dock.TopMost);
				Assert.False(((MenuItem)App.Field(App.Dock, "menuItem7")).Enabled);

				// Saves with Left 40, on top and safe mode, then changes all three. The load must
				// bring each one back, so each must be among the saved settings.
				App.Dock.Left = 40;
				App.Iimc.SafeMode = true;
				App.Call(App.Dock, "SaveFormSettings");
				((MenuItem)App.Field(App.Dock, "AlwaysOnTop_MenuItem")).PerformClick();
				App.Dock.Left = 90;
				App.Iimc.SafeMode = false;
				App.Call(App.Dock, "LoadFormSettings");
				Assert.Equal(40, App.Dock.Left);
				Assert.True(App.Dock.TopMost);
				Assert.True(App.Iimc.SafeMode);

				App.Iimc.SafeMode = false;
				App.Dock.TopMost = false;
				App.Dock.Left = Screen.PrimaryScreen.WorkingArea.Right;
				// With Left at the working area's right edge, PositionWindow pulls the window back
				// so that its right edge equals that edge.
				App.Dock.PositionWindow();
				Assert.Equal(Screen.PrimaryScreen.WorkingArea.Right, App.Dock.Right);
				App.Dock.Left = 0;
			});
		}

		[Fact]
		public void ConversationExtras_FontKeptEmoticonReplacedKeysForwarded()
		{
			ClientInfo friend = App.Friend("Fonts", "127.0.0.1", StatusLevel.Online);
			ConversationForm form = OpenConversationWith(friend);
			RichTextBox input = (RichTextBox)App.Field(form, "MessageInputBox");
			form.Invoke((Action)(() =>
			{
				// Keys typed into the history box go to the input box. The backspace deletes
				// nothing, which leaves "k ".
				App.Call(form, "ConversationDisplayBox_KeyPress", null, new KeyPressEventArgs('k'));
				App.Call(form, "ConversationDisplayBox_KeyPress", null, new KeyPressEventArgs(' '));
				App.Call(form, "ConversationDisplayBox_KeyPress", null, new KeyPressEventArgs('\b'));
				Assert.Equal("k ", input.Text);

				// typed one key at a time
				input.Text = "hi ";
				// The caret goes to the end, and ':' and ')' are typed as two insertions, so the
				// shortcut completes only with the second.
				input.Select(3, 0);
				input.SelectedText = ":";
				input.SelectedText = ")";
			}));
			// Polled, because the smiley replacement may happen after the insertion returns.
			Assert.True(App.WaitUntil(() => !input.Text.Contains(":)")));
			Assert.Contains("hi ", input.Text);

			form.Invoke((Action)(() =>
			{
				input.Font = new System.Drawing.Font(input.Font.FontFamily, 14f);
				input.ForeColor = System.Drawing.Color.Red;
				form.Close();
			}));
			ConversationForm next = OpenConversationWith(friend);
			RichTextBox nextInput = (RichTextBox)App.Field(next, "MessageInputBox");
			// A new conversation starts with the font size and colour the last input box had.
			Assert.Equal(14f, nextInput.Font.Size);
			Assert.Equal("Red", nextInput.ForeColor.Name);
			next.Invoke((Action)(() =>
			{
				// Puts the earlier font and black back for later tests.
				nextInput.Font = input.Font;
				nextInput.ForeColor = System.Drawing.Color.Black;
				next.Close();
			}));
		}

		[Fact]
		public void FriendTooltip_SaysWhoAndWhere()
		{
			ClientInfo friend = App.Friend("Tip", "127.0.0.1", StatusLevel.Online);
			App.Select(friend);
			App.Ui(() => App.Call(App.Dock, "FriendsList_SelectedIndexChanged", null, EventArgs.Empty));
			// The tooltip gives screen name, user name, computer name and address; for Peer("Tip")
			// these are Tip, tip, localhost and 127.0.0.1.
			App.Ui(() => Assert.Equal("Tip is tip on localhost at 127.0.0.1",
				((ToolTip)App.Field(App.Dock, "ContactToolTip")).GetToolTip((Control)App.Field(App.Dock, "FriendsList"))));
		}

		[Fact]
		public void ChooseAddress_TheFirstOfSeveralIsPreselected()
		{
			IPHostEntry host = new IPHostEntry();
			host.AddressList = new IPAddress[] { IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.2") };
			string chosen = null;
			// Queued without waiting, because AskForIPAddress shows a modal dialog and returns
			// only after it closes.
			App.UiAsync(() => chosen = IIMController.AskForIPAddress(host));
			// The test accepts the dialog without changing the selection, so the result is the
			// preselected address.
			App.Click(App.WaitForForm(f => f is IPQueryForm), "button1_Click");
			Assert.True(App.WaitUntil(() => chosen != null));
			Assert.Equal("127.0.0.1", chosen);
		}
	}
}
