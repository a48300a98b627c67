/*
 * Frames messages on a socket, each as a four-byte little-endian length followed by its body.
 * BeginReceive resets the shared receive fields and starts a chain of reads. OnReceiveLength
 * collects the four prefix bytes, then OnReceiveMessage fills a body buffer of that length. On
 * failure, either callback stores the exception before calling the caller's callback, and
 * EndReceive then rethrows it or returns the body. Sending runs the blocking Send through a
 * delegate, so the fields allow only one receive at a time per instance.
 */
using System;
using System.IO;
using System.Net.Sockets;
using log4net;
using System.Reflection;

namespace InternalInstantMessenger
{
	public class TcpPacketizer
	{
		private Socket	m_Socket;
		private int		m_Offset;
		private byte[]	m_LengthBuffer = new byte[4];
		private byte[]	m_MessageBuffer;
		private Exception m_Exception;
		private InternalAsyncResult m_AsyncResult;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>The longest message body taken from a peer, in bytes.</summary>
		public const int MaxMessageLength = 16 * 1024 * 1024;

		/// <summary>
		/// Holds the caller's callback and state; callers learn of completion through the callback,
		/// since no wait handle is given.
		/// </summary>
		internal class InternalAsyncResult : IAsyncResult
		{
			private AsyncCallback m_Callback;
			private object m_State;
			private bool m_Completed;

	
			internal InternalAsyncResult(AsyncCallback cb, object state)
			{
				m_Callback = cb;
				m_State = state;
				m_Completed = false;
			}
		
			internal AsyncCallback Callback
			{
				get {return m_Callback;}
			}

			public object AsyncState
			{
				get {return m_State;}
			}

			public System.Threading.WaitHandle AsyncWaitHandle 
			{
				get {return null;}
			}

			public bool CompletedSynchronously
			{
				get {return false;}
			}

			public bool IsCompleted
			{
				get {return m_Completed;}
			}
		}

		public TcpPacketizer (Socket socket)
		{
			m_Socket = socket;
		}

		// properties

		public Socket Socket
		{
			get {return m_Socket;}
			set {m_Socket = value;}
		}

		
		public IAsyncResult BeginReceive (AsyncCallback callback, object state)
		{
			// Each call replaces the stored result, so a callback still pending from an earlier
			// receive would report to this one.
			m_AsyncResult = new InternalAsyncResult(callback, state);
			
			//start receiving
			m_Offset = 0;
			m_Exception = null;
			m_MessageBuffer = null;
			// The socket may deliver fewer than four bytes, so OnReceiveLength keeps asking until
			// the prefix is full.
			m_Socket.BeginReceive (m_LengthBuffer, m_Offset, m_LengthBuffer.Length, SocketFlags.None,
				new AsyncCallback(OnReceiveLength), null);

			return m_AsyncResult;
		}

		public byte[] EndReceive(IAsyncResult ar)
		{
			// if got exception log the exception, and pass it on: the buffer holds no whole message.
			if (m_Exception!=null)
			{
				log.Error("Exception in Ending receive", m_Exception);
				throw m_Exception;
			}
			return m_MessageBuffer;
		}

		private void OnReceiveLength (IAsyncResult ar)
		{
			try
			{
				int CountRead = m_Socket.EndReceive(ar);
				// A zero-byte read means the peer closed the socket; it is reported through the
				// callback as an end of stream.
				if (CountRead == 0)
				{
					m_Exception = new EndOfStreamException("The peer closed the connection before a whole message arrived");
					m_AsyncResult.Callback(m_AsyncResult);
					return;
				}
				m_Offset += CountRead;
				if (m_Offset < m_LengthBuffer.Length)
				{
					// Asks only for the missing bytes at the current offset; after 3 bytes it
					// reads 1 into index 3.
					m_Socket.BeginReceive (m_LengthBuffer, m_Offset, m_LengthBuffer.Length-m_Offset, SocketFlags.None,
						new AsyncCallback(OnReceiveLength), null);
				}
				else
				{
					// The first byte is least significant: bytes 0x2C, 0x01, 0x00, 0x00 give 44 +
					// 256 = 300.
					int MsgLength = (m_LengthBuffer[3]<<24) + (m_LengthBuffer[2]<<16) + (m_LengthBuffer[1]<<8) + m_LengthBuffer[0];
					// Checked before allocating, so a huge prefix cannot force a huge buffer; the
					// throw reaches the catch below and the callback.
					if (MsgLength > MaxMessageLength)
						throw new InvalidDataException("A message of " + MsgLength + " bytes is longer than a peer sends");
					m_MessageBuffer = new byte[MsgLength];
					m_Offset = 0;
					m_Socket.BeginReceive(m_MessageBuffer, 0, m_MessageBuffer.Length, SocketFlags.None,
						new AsyncCallback(OnReceiveMessage), null);
				}

			}
			catch (Exception exp)
			{
				// notify the callback that this has completed
				m_Exception = exp;
				m_AsyncResult.Callback(m_AsyncResult);
			}
		}

		private void OnReceiveMessage(System.IAsyncResult ar)
		{
			try
			{
				int read = m_Socket.EndReceive(ar);
				if (read == 0)
				{
					m_Exception = new EndOfStreamException("The peer closed the connection before a whole message arrived");
					m_AsyncResult.Callback(m_AsyncResult);
					return;
				}
				m_Offset += read;
				// Keeps reading into the remaining space until the whole body has arrived.
				if (m_Offset < m_MessageBuffer.Length)
				{
					m_Socket.BeginReceive(	m_MessageBuffer, m_Offset, m_MessageBuffer.Length-m_Offset, SocketFlags.None,
						new AsyncCallback(OnReceiveMessage), null);
				}
				else
				{
					// notify the callback that this has completed
					m_AsyncResult.Callback(m_AsyncResult);
				}
			}
			catch (Exception exp)
			{
				// notify the callback that this has completed
				m_Exception = exp;
				m_AsyncResult.Callback(m_AsyncResult);
			}
		}

		// async send is implemented using begininvoke on a delegate.
		// this is a blocking that is executed asynchrously. If we used socket.begin/end send then the
		// writes could be interleaved.

		public delegate void SendDelegate(byte[] buffer);
		
		public IAsyncResult BeginSend(byte[] buffer, AsyncCallback callback, object state)
		{
			SendDelegate d = new SendDelegate(Send);
			// Send runs on a thread-pool thread, and the given callback receives this result when
			// it finishes.
			IAsyncResult ar = d.BeginInvoke(buffer, callback, state);
			return ar;
		}

		public void EndSend(IAsyncResult ar)
		{
			// Only a result returned by BeginSend works here; EndInvoke rethrows any exception
			// Send raised.
			System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
			SendDelegate d = (SendDelegate)asyncResult.AsyncDelegate;
			d.EndInvoke(ar);
		}

		public void Send(byte[] Buffer)
		{
			byte[] LengthBuffer = new byte[4];

			int Length = Buffer.Length;
			// Writes the length low byte first, the same order OnReceiveLength reads it: 300
			// becomes 0x2C, 0x01, 0x00, 0x00.
			LengthBuffer[0] = (byte)(Length & 0xff);
			LengthBuffer[1] = (byte)((Length >> 8) & 0xff);
			LengthBuffer[2] = (byte)((Length >> 16) & 0xff);
			LengthBuffer[3] = (byte)((Length >> 24) & 0xff);
			
			// The lock keeps each prefix next to its own body when several threads send on this
			// socket.
			lock (m_Socket)
			{
				m_Socket.Send(LengthBuffer);
				m_Socket.Send(Buffer);
			}
		}
	}
}
