/*
 * Each port-bound instance accepts connections, and each accepted socket gets its own instance
 * that reads length-prefixed DNS messages and writes replies. Reading alternates between
 * collecting the two-byte length and then exactly that many bytes, and each complete message goes
 * to Cache.Respond. Replies are queued and sent one at a time, each send restarting the idle
 * deadline. Callbacks run under the TcpListeners lock, which serialises all connection state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

sealed class TcpListener : Listener
{
	Queue<byte[]> SendQ = new Queue<byte[]>();

	int PacketLength;
	DnsRx Rx;
	public long TimeoutEnd;
	bool Sending;

	public TcpListener(Socket s)
	{
		Socket = s;
		Rx = new DnsRx(2);
		// 300000000 ticks of 100 ns is 30 seconds.
		TimeoutEnd = DateTime.Now.Ticks + 300000000L;

		// Remember in set
		lock (TcpListeners)
		{
			// Indexing the set enters this connection so CheckTimeout can see it.
			TcpListener Remembered = TcpListeners[this];
		}

		Receive();
	}

	void Receive()
	{
		// Until the length is known, read only the rest of the two-byte prefix; after that, fill
		// the rest of the message buffer.
		int n = (PacketLength == 0 ? 2 - Rx.N : Rx.Buffer.Length - Rx.N);

		Socket.BeginReceive(Rx.Buffer, Rx.N, n, SocketFlags.None,
			ReceiveCallback, this);
	}

	static void ReceiveCallback(IAsyncResult ar)
	{
		TcpListener L = (TcpListener)ar.AsyncState;
		lock (TcpListeners)
			L.Respond(ar);
	}

	void Respond(IAsyncResult ar)
	{
		if (this.Socket == null)
			return;

		try
		{
			int Got = Socket.EndReceive(ar);
			Rx.N += Got;
			// A zero-byte read means the peer has closed, so no further receive is posted; the idle
			// timeout closes the connection once any pending answer has gone out.
			if (Got != 0)
			{
				if (PacketLength == 0)
				{
					// The length prefix may come in two reads.
					if (Rx.N < 2) { Receive(); return; }
					Rx.Ix = 0;
					PacketLength = Rx.Read16();
					// Example: a prefix giving 44 allocates a 44-byte buffer, and reading
					// continues until N reaches 44.
					Rx.Buffer = new byte[PacketLength];
					Rx.N = 0;
					Receive();
				}
				else
				{
					if (Rx.N == PacketLength)
					{
						TcpHeader H = new TcpHeader();
						H.L = this;
						Rx.H = H;
						Cache.Respond(Rx);
						// Resetting lets one connection carry further queries, each with its own
						// prefix.
						PacketLength = 0;
						Rx = new DnsRx(2);
						Receive();
					}
					else
						Receive();
				}
			}
		}
		catch (Exception)
		{
			Close();
		}
	}


	public override void Close()
	{
		lock (TcpListeners)
			if (Socket != null)
			{
				Socket.Close();
				Socket = null;
				// Only accepted connections set TimeoutEnd, so only they are removed; removal is
				// skipped while stopping.
				if (TimeoutEnd != 0 && !Cache.Stopping)
					TcpListeners.Remove(this);
			}
	}


	public override void SendResponse(ExternalRequest E, Header H)
	{
		DnsTx T = new DnsTx(65537);	// 2**16+1, because of redundant length
		T.PutResponse(E);
		byte[] Response = T.TrimBuffer();
		SendQ.Enqueue(Response);
		SendNext();
	}


	private void SendNext()
	{
		if (Sending || SendQ.Count == 0)
			return;

		Sending = true;

		byte[] Response = SendQ.Dequeue();
        TimeoutEnd = DateTime.Now.Ticks + 300000000L;

		// The first two bytes are TcpHeader's placeholder, and l excludes them. Example: a 46-byte
		// buffer gets 0 and 44.
		int l = Response.Length - 2;
		Response[0] = (byte)(l / 256);
		Response[1] = (byte)(l % 256);

		// Sending stays true until the callback, so replies go out whole and in queue order.
		Socket.BeginSend(Response, 0, Response.Length, SocketFlags.None,
			SendCallback, this);
	}


	static void SendCallback(IAsyncResult ar)
	{
		TcpListener L = (TcpListener)ar.AsyncState;
		lock (TcpListeners)
		{
			try
			{
				L.Socket.EndSend(ar);
				L.Sending = false;
				L.SendNext();
			}
			catch (Exception)
			{
				L.Close();
			}
		}
	}


	public TcpListener(int Port, bool IPv6)
	{
		try
		{
			Socket = new Socket(IPv6 ? AddressFamily.InterNetworkV6 :
				AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			EndPoint ep = new IPEndPoint(IPv6 ? IPAddress.IPv6Any : IPAddress.Any, Port);
			Socket.Bind(ep);
			Listen();
		}
		catch (Exception)
		{
			// If the socket cannot be opened, Cache.Any_Address is set to the other family's
			// address type.
			Cache.Any_Address = IPv6 ? QT.A : QT.AAAA;
		}
	}


	void Listen()
	{
		Socket.Listen(1000);
		Socket.BeginAccept(AcceptCallback, this);
	}


	public static void AcceptCallback(IAsyncResult ar)
	{
		// Once stopping, no new accept is posted.
		if (Cache.Stopping)
			return;

		TcpListener L = (TcpListener)ar.AsyncState;

		try
		{
			Socket s = L.Socket.EndAccept(ar);
			new TcpListener(s);
		}
		catch (Exception)
		{
			// L might be dead
		}

		//Get a new client
		if (L.Socket != null)
			L.Socket.BeginAccept(AcceptCallback, L);
	}
}
