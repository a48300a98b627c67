/*
 * Tests the messenger's core rules against a running client: saved settings come back, status
 * broadcasts reach the listener, length-prefixed TCP messages are reassembled or rejected, and
 * incoming messages are routed to the right conversation window. xUnit builds a new instance for
 * each test, so App.Start runs before every one. Routing tests skip sockets and hand events
 * straight to App.Iimc.ProcessNewMessages. Windows are created through App.Ui and closed through
 * Invoke, so each form lives on the windows' thread.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace InternalInstantMessenger.Tests
{
	/// <summary>The rules that the jobs rest on.</summary>
	public class RuleTests
	{
		public RuleTests()
		{
			App.Start();
		}

		[Fact]
		public void Settings_EachKindComesBackAsItselfAndMissingOnesAsTheDefault()
		{
			// The GUID suffix gives each run its own section, so values left by earlier runs
			// cannot satisfy the asserts; the "N" format has no dashes.
			string section = "Test" + Guid.NewGuid().ToString("N");
			CSettings saved = new CSettings(true);
			saved.SaveSetting("IIM", section, "Int", 42);
			saved.SaveSetting("IIM", section, "Double", 0.75);
			saved.SaveSetting("IIM", section, "Bool", true);
			saved.SaveSetting("IIM", section, "String", "Blue");

			// A second instance reads the values, so they must come back through the store and not
			// only from the object that saved them.
			CSettings read = new CSettings(true);
			Assert.Equal(42, read.GetSetting("IIM", section, "Int", 0));
			Assert.Equal(0.75, read.GetSetting("IIM", section, "Double", 1.0));
			Assert.True(read.GetSetting("IIM", section, "Bool", false));
			Assert.Equal("Blue", read.GetSetting("IIM", section, "String", "Black"));
			// This covers a missing key in a section that exists; the next assert covers a section
			// that was never written. Both must return the default passed in.
			Assert.Equal(7, read.GetSetting("IIM", section, "Never", 7));
			Assert.Equal("x", read.GetSetting("IIM", "No" + section, "Never", "x"));
		}

		[Fact]
		public void StatusDatagram_TheListenerReadsWhatTheBroadcastWrites()
		{
			ClientInfo self = App.Self();
			try
			{
				App.Iimc.BroadcastStatusUpdate(UpdateType.Away, "Tester");
				// The update reaches self through the listener at some later point, so the test
				// polls rather than asserting at once.
				Assert.True(App.WaitUntil(() => self.Status == StatusLevel.Away));
				App.Iimc.BroadcastStatusUpdate(UpdateType.ScreenName, "New Name");
				Assert.True(App.WaitUntil(() => self.ScreenName == "New Name"));
				// A screen-name update must not reset the status set before it.
				Assert.Equal(StatusLevel.Away, self.Status);
			}
			finally
			{
				App.Forget(self);
			}
		}

		private static void Connect(out Socket sender, out Socket receiver)
		{
			// Port 0 lets the system pick a free port, which LocalEndpoint then reports. Stopping
			// the listener after the accept leaves the accepted pair connected.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			sender.Connect((IPEndPoint)listener.LocalEndpoint);
			receiver = listener.AcceptSocket();
			listener.Stop();
		}

		[Fact]
		public void Packetizer_AssemblesAMessageThatArrivesInPieces()
		{
			Socket sender, receiver;
			Connect(out sender, out receiver);

			// The body is 300 bytes, more than one byte can count, so the length prefix needs two
			// nonzero bytes. On a little-endian machine it is 44, 1, 0, 0.
			byte[] body = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
			byte[] received = null;
			ManualResetEvent done = new ManualResetEvent(false);
			TcpPacketizer packetizer = new TcpPacketizer(receiver);
			// The receive starts before anything is sent, so it has to wait across several partial
			// reads.
			packetizer.BeginReceive(ar => { received = packetizer.EndReceive(ar); done.Set(); }, null);

			byte[] length = BitConverter.GetBytes(body.Length);
			// There are four pieces: 1 prefix byte, the other 3, 100 body bytes, then the last
			// 200. The sleeps make separate reads likely, so both the prefix and the body arrive
			// split.
			foreach(byte[] piece in new[] { length.Take(1), length.Skip(1), body.Take(100), body.Skip(100) }.Select(p => p.ToArray()))
			{
				sender.Send(piece);
				Thread.Sleep(100);
			}
			Assert.True(done.WaitOne(5000));
			Assert.Equal(body, received);
			sender.Close();
			receiver.Close();
		}

		/// <summary>
		/// In the first case no body bytes follow the prefix, so the refusal must come from the
		/// length alone.
		/// </summary>
		[Theory]
		[InlineData(TcpPacketizer.MaxMessageLength + 1, false, typeof(System.IO.InvalidDataException))] // longer than a peer sends: refused before its body
		[InlineData(300, true, typeof(System.IO.EndOfStreamException))] // the peer closes after 100 of 300 bytes
		public void Packetizer_AnOverlongOrCutMessageEndsInAnError(int length, bool cut, Type error)
		{
			Socket sender, receiver;
			Connect(out sender, out receiver);
			Exception ended = null;
			ManualResetEvent done = new ManualResetEvent(false);
			TcpPacketizer packetizer = new TcpPacketizer(receiver);
			packetizer.BeginReceive(ar =>
			{
				// EndReceive throws the receive's failure on the callback thread; keeping it lets
				// the test thread check its type.
				try { packetizer.EndReceive(ar); }
				catch(Exception e) { ended = e; }
				done.Set();
			}, null);

			sender.Send(BitConverter.GetBytes(length));
			if(cut)
			{
				sender.Send(new byte[100]);
				// Closing partway through the body makes the receive reach end of stream with 200
				// bytes still owed.
				sender.Close();
			}
			Assert.True(done.WaitOne(5000));
			Assert.IsType(error, ended);
			sender.Close();
			receiver.Close();
		}

		private static ConversationForm Open(Func<ConversationForm> make)
		{
			ConversationForm form = null;
			// The form is built and shown on the windows' thread, then registered with the client
			// so routing can find it.
			App.Ui(() => { form = make(); form.Show(); });
			App.Iimc.addConversation(form);
			return form;
		}

		private static void Deliver(MessageInfo message)
		{
			// The event carries the message as its payload, with no sender object and no socket
			// involved.
			App.Iimc.ProcessNewMessages(null, new Event(EventType.MessageEvent) { Payload = message });
		}

		private static void Close(ConversationForm form)
		{
			form.Invoke((Action)(() => form.Close()));
		}

		[Fact]
		public void Routing_ByConversationThenBySenderElseANewWindow()
		{
			ClientInfo ada = App.Peer("Ada");
			ClientInfo cy = App.Peer("Cy");
			ArrayList members = new ArrayList { App.Iimc.Me, ada, cy };
			ConversationForm withAda = Open(() => new ConversationForm(ada, App.Iimc.Me, Guid.NewGuid(), App.Iimc));
			ConversationForm group = Open(() => new ConversationForm(members, App.Iimc.Me, Guid.NewGuid(), App.Iimc));

			// by conversation: Ada writes to the group, not to her own window
			Deliver(new MessageInfo("by id", members, ada, group.ConversationID, true, MessageType.Message));
			Assert.Contains("Ada says:", App.History(group));
			Assert.DoesNotContain("by id", App.History(withAda));

			// by sender: Ada starts a new conversation, her open window takes it over
			Guid fresh = Guid.NewGuid();
			Deliver(new MessageInfo("by sender", App.Iimc.Me, ada, fresh, false, MessageType.Message));
			Assert.Contains("by sender", App.History(withAda));
			// The window adopts the new conversation's id, so later messages in it match by
			// conversation.
			Assert.Equal(fresh, withAda.ConversationID);

			// otherwise: a new window on the windows' own thread, not modal: the listener's thread returns while it is open
			ClientInfo stranger = App.Peer("Stranger");
			Guid other = Guid.NewGuid();
			// Delivery runs on its own thread. Join succeeds only if that thread returns while the
			// new window stays open, which rules out showing it modally there.
			Thread listener = new Thread(() => Deliver(new MessageInfo("hello", App.Iimc.Me, stranger, other, false, MessageType.Message)));
			listener.Start();
			ConversationForm opened = (ConversationForm)App.WaitForForm(f => f is ConversationForm && ((ConversationForm)f).ConversationID == other);
			Assert.Equal(stranger.GUID, opened.Target.GUID);
			Assert.True(listener.Join(5000));
			App.Ui(() =>
			{
				Assert.False(opened.InvokeRequired);
				Assert.False(opened.Modal);
				// it started minimized, and its Send button is still inside it
				Assert.True(opened.ClientRectangle.Contains(((Button)App.Field(opened, "SendButton")).Bounds));
			});
			Assert.Contains("Stranger says:", App.History(opened));
			Close(opened);

			// a removal notice for no open conversation opens nothing
			int open = App.Iimc.Conversations.Count;
			// The notice has an empty member list and an id no window holds.
			Deliver(new MessageInfo("", new ArrayList(), stranger, Guid.NewGuid(), true, MessageType.RemovalNotice));
			Assert.Equal(open, App.Iimc.Conversations.Count);
			Close(withAda);
			App.Iimc.RemoveConversation(group);
			Close(group);
		}

		[Fact]
		public void Routing_ARemovalNoticeDropsTheMemberFromTheGroup()
		{
			ClientInfo ada = App.Peer("Ada");
			ClientInfo cy = App.Peer("Cy");
			ArrayList members = new ArrayList { App.Iimc.Me, ada, cy };
			ConversationForm group = Open(() => new ConversationForm(members, App.Iimc.Me, Guid.NewGuid(), App.Iimc));

			Deliver(new MessageInfo("", members, cy, group.ConversationID, true, MessageType.RemovalNotice));
			// Cy is removed and the remaining members keep their order.
			Assert.Equal(new[] { App.Iimc.Me, ada }, group.Members.Cast<ClientInfo>());
			Assert.Contains("Cy has left the conversation.", App.History(group));
			App.Iimc.RemoveConversation(group);
			Close(group);
		}
	}
}
