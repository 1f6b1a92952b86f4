/*
 * DNS over TCP header that writes a two-byte length placeholder before the message ID;
 * TcpListener.SendNext fills in the real length. The remote endpoint is read from the connection's
 * socket.
 */
using System.Net;

class TcpHeader : Header16
{
	public override TP TP { get { return TP.TCP; } }
    public override EndPoint EP { get { return L.Socket.RemoteEndPoint; } }

	public override int Write(DnsTx Tx)
	{
		Tx.Put16(0);	// Length of packet (TCP only)
		Tx.Put16(MessageID);
		return 0;
	}
}
