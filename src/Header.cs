/*
 * Abstract base for the transport-specific part of a DNS message: its origin, how its leading
 * fields are read and written, and how a reply is sent back. SendResponse hands the reply to the
 * owning listener, which builds the bytes and may call SendBytes. Header16 reads and writes the
 * 16-bit message ID.
 */
using System.Net;

abstract class Header
{
	public Listener L;
    public long Version;

    public abstract EndPoint EP { get; }
	public abstract void Read(DnsRx Rx);
	public abstract int Write(DnsTx Tx);
    public abstract TP TP { get; }
	public virtual bool HasPayload { get { return true; } }

	public virtual void SendResponse(ExternalRequest E)
	{
		L.SendResponse(E, this);
	}

	public virtual void SendBytes(byte[] Response) { }

    public virtual byte[] GetPublicKey() { return null; }
}


abstract class Header16 : Header
{
	protected ushort MessageID;

	public override void Read(DnsRx Rx)
	{
		MessageID = Rx.Read16();
	}

	public override int Write(DnsTx Tx)
	{
		Tx.Put16(MessageID);
		return 0;
	}
}
