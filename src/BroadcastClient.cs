/*
 * A UdpClient whose one addition turns on broadcast sending for its socket.
 */
using System.Net.Sockets;


namespace InternalInstantMessenger
{
	/// <summary>
	/// Summary description for BroadcastClient.
	/// </summary>
	public class BroadcastClient:UdpClient
	{
        
		public BroadcastClient() : base()
		{
            
		}

		public void SetClientToBrodcastMode()
		{
			// Active is true only after Connect, so calling this earlier does nothing.
			if( this.Active )
			{
				this.Client.SetSocketOption( SocketOptionLevel.Socket, 
												System.Net.Sockets.SocketOptionName.Broadcast,
												1 );
			}
		}
	}
}
