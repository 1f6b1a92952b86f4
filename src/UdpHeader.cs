/*
 * UDP header whose REP starts as a wildcard of the right family; ReceiveFrom overwrites it with
 * the sender, and SendBytes sends the reply datagram there.
 */
using System.Net;

class UdpHeader : Header16
{
	public EndPoint REP;
    public override TP TP { get { return TP.UDP; } }
    public override EndPoint EP { get { return REP; } }

    public override void SendBytes(byte[] Response)
	{
		L.Socket.SendTo(Response, REP);
	}

	public UdpHeader(bool IPv6)
	{
		REP = new IPEndPoint(IPv6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
	}
}
