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
		public JobTests()
		{
			App.Start();
		}

		private static ConversationForm OpenConversationWith(ClientInfo friend)
		{
			App.Select(friend);
			App.Toolbar("SendMessageToolbarButton");
			ConversationForm form = null;
			Assert.True(App.WaitUntil(() =>
			{
				foreach(ConversationForm c in App.Iimc.Conversations.ToArray())
					if(c.Target == friend)
						form = c;
				return form != null;
			}));
			return form;
		}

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
			Assert.Same(App.Iimc.Icons, ((ListView)App.Field(App.Dock, "FriendsList")).SmallImageList);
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
			Assert.Equal(ClientInfo.GetPasswordHash("secret"), App.Iimc.Me.PasswordHash);
			string config = File.ReadAllText("iimtest.xml");
			Assert.Contains("<ScreenName>Tester</ScreenName>", config);
			Assert.Contains("<Password>" + ClientInfo.GetPasswordHash("secret") + "</Password>", config);
		}

		[Fact]
		public void FindPeers_ListsNewPeersOnceAndAddsTheCheckedOnes()
		{
			ClientInfo friend = App.Friend("Already", "127.0.0.1", StatusLevel.Online);
			ClientInfo peer = new ClientInfo("Peer", "peer", "localhost", "127.0.0.1", "", StatusLevel.Online, Guid.NewGuid());
			App.Toolbar("PeerSearchToolbarButton");
			AddFriendForm form = (AddFriendForm)App.WaitForForm(f => f is AddFriendForm);
			App.Click(form, "FindPeersButton_Click");
			// a peer answers the query as ClientDiscoveryListenServer does
			foreach(ClientInfo answer in new ClientInfo[] { peer, peer, friend, App.Iimc.Me })
			{
				ClientDiscoveryListenServer responder = (ClientDiscoveryListenServer)FormatterServices.GetUninitializedObject(typeof(ClientDiscoveryListenServer));
				responder.GetType().GetField("me", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(responder, answer);
				App.Call(responder, "SendResponse", new IPEndPoint(IPAddress.Loopback, 0));
			}
			CheckedListBox list = (CheckedListBox)App.Field(form, "knownContactsListBox");
			Assert.True(App.WaitUntil(() => list.Items.Count == 1 && ((ClientInfo)list.Items[0]).GUID == peer.GUID));
			Thread.Sleep(500);
			Assert.Equal(1, list.Items.Count);

			App.UiAsync(() => App.Call(form, "AddToFriendsButton_Click", null, EventArgs.Empty));
			Assert.Equal("Nothing to do.", App.CloseMessageBox());
			App.Click(form, "SelectAllButton_Click");
			App.UiAsync(() => App.Call(form, "AddToFriendsButton_Click", null, EventArgs.Empty));
			Assert.Equal("Done.", App.CloseMessageBox());
			Assert.Contains(App.Iimc.FriendsList.ToArray(), c => ((ClientInfo)c).GUID == peer.GUID);
			ListView dockList = (ListView)App.Field(App.Dock, "FriendsList");
			App.Ui(() => Assert.Contains(dockList.Items.Cast<ListViewItem>(), i => i.Text == "Peer"));

			App.Click(form, "FindPeersButton_Click");
			Thread.Sleep(500);
			App.UiAsync(() => App.Call(form, "AddToFriendsButton_Click", null, EventArgs.Empty));
			Assert.Equal("No Contacts to add.", App.CloseMessageBox());
			App.Click(form, "CloseButton_Click");
		}

		[Fact]
		public void OneToOneMessage_SendsShowsAndReportsFailures()
		{
			App.Select(null);
			App.Toolbar("SendMessageToolbarButton");
			Assert.Equal("You need to select a friend to send a message to.", App.CloseMessageBox());

			// Bob's address is this copy's own, so what is sent to him comes back through the listener
			ConversationForm form = OpenConversationWith(App.Friend("Bob", "127.0.0.1", StatusLevel.Online));
			Send(form, "   ");
			Assert.Equal("", App.History(form));
			Send(form, "hello bob");
			Assert.StartsWith("Tester says:\nhello bob", App.History(form));
			StatusBar status = (StatusBar)App.Field(form, "statusBar");
			Assert.True(App.WaitUntil(() => status.Text.StartsWith("Last message received at")));
			Assert.EndsWith("Tester says:\nhello bob", App.History(form).TrimEnd());
			form.Invoke((Action)(() => form.Close()));

			ConversationForm lost = OpenConversationWith(App.Friend("Gone", "", StatusLevel.Online));
			Send(lost, "anyone?");
			Assert.Contains("Your message could not be sent to Gone", App.History(lost));
			lost.Invoke((Action)(() => lost.Close()));
		}

		[Fact]
		public void GroupConversation_InvitesOnlineFriendsSendsToAllAndLeaves()
		{
			ClientInfo first = App.Friend("First", "127.0.0.1", StatusLevel.Online);
			ClientInfo second = App.Friend("Second", "127.0.0.1", StatusLevel.Away);
			App.Friend("Asleep", "127.0.0.1", StatusLevel.Offline);
			ConversationForm form = OpenConversationWith(first);

			form.BeginInvoke((Action)(() => App.Call(form, "InviteOthersButton_Click", null, EventArgs.Empty)));
			InviteOthersForm invite = (InviteOthersForm)App.WaitForForm(f => f is InviteOthersForm);
			ListView offered = (ListView)App.Field(invite, "friendsListView");
			invite.Invoke((Action)(() =>
			{
				Assert.Contains(offered.Items.Cast<ListViewItem>(), i => i.Text == "Second");
				Assert.DoesNotContain(offered.Items.Cast<ListViewItem>(), i => i.Text == "Asleep" || i.Text == "First");
				foreach(ListViewItem i in offered.Items)
					i.Selected = i.Text == "Second";
				App.Call(invite, "OKButton_Click", null, EventArgs.Empty);
			}));
			Assert.True(App.WaitUntil(() => form.Multi));
			Assert.Equal(new[] { App.Iimc.Me, first, second }, form.Members.Cast<ClientInfo>());

			// the receiving side of the same conversation, ahead of the sender in the routing list
			ConversationForm other = null;
			App.Ui(() => { other = new ConversationForm(new ArrayList(form.Members), second, form.ConversationID, App.Iimc); other.Show(); });
			App.Iimc.Conversations.Insert(0, other);
			Send(form, "hi all");
			Assert.True(App.WaitUntil(() => App.History(other).Split(new[] { "hi all" }, StringSplitOptions.None).Length == 3));

			form.Invoke((Action)(() => form.Close()));
			Assert.True(App.WaitUntil(() => App.History(other).Contains("Tester has left the conversation.")));
			Assert.DoesNotContain(App.Iimc.Me, other.Members.Cast<ClientInfo>());
			App.Iimc.RemoveConversation(other);
		}
	}
}
