/*
 * Binds one UDP socket to a given address and port, served by a dedicated thread that receives
 * datagrams into 1024-byte buffers and passes each one to Cache.Respond. Replies are built in a
 * buffer sized by the request's UdpLimit, and never smaller than 512 bytes, the classic DNS UDP
 * size. GetHeader can be overridden by subclasses that need another header type.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

class UdpListener : Listener
{
	protected bool IPv6;

	protected virtual UdpHeader GetHeader()
	{
		return new UdpHeader(IPv6);
	}


	public override void SendResponse(ExternalRequest E, Header H)
	{
		int UdpLimit = E.UdpLimit;
		if (UdpLimit < 512)
			UdpLimit = 512;
		DnsTx T = new DnsTx(UdpLimit);
		T.PutResponse(E);
		byte[] Response = T.TrimBuffer();
		H.SendBytes(Response);
	}


	protected void Listen()
	{
		for (;;)
		{
			DnsRx Rx = new DnsRx(1024);
			try
			{
				try
				{
					UdpHeader H = GetHeader();
					H.L = this;
					Rx.H = H;
					Rx.N = Socket.ReceiveFrom(Rx.Buffer, ref H.REP);
				}
				catch (SocketException)
				{
					// A socket error ends the loop only during shutdown.
					if (Cache.Stopping)
						break;
				}

				Cache.Respond(Rx);
			}
			catch (Exception)
			{
			}
		}
	}


	public UdpListener(int Port, IPAddress Address)
	{
		IPv6 = Address.AddressFamily == AddressFamily.InterNetworkV6;
		// If creating or binding fails, no receive thread is started.
		try
		{
			Socket = new Socket(IPv6 ? AddressFamily.InterNetworkV6 :
				AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			EndPoint ep = new IPEndPoint(Address, Port);

			Socket.Bind(ep);
			new Thread(Listen).Start();
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Creates no socket; the subclass must set one up.
	/// </summary>
	public UdpListener() { }
}
