/*
 * Sends DNS queries to name servers over UDP or TCP and routes each reply back to the SimpleQuery
 * waiting for it. Ask finds the socket wrapper for the server, reserves a random 16-bit ID in that
 * wrapper's Active map, writes the ID into the outgoing message and sends it. The receive
 * callbacks read the ID from each reply and call ProcessResponse on the matching query. Every
 * callback runs under a lock on Cache.Workers and ends with Cache.Tidyup. CleanUp closes sockets
 * that have been idle past a Cache.Clock threshold.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace EldaVio
{
  abstract class Asker
  {
    public abstract void Ask(SimpleQuery Sq, NameServer NS);
    public abstract void CleanUp();
  }

  class Sock
  {
    public NameServer NS;
    public long LastActive;
    public Socket Socket;

    /// <summary>
    /// The hash depends only on the server address, so set lookups group wrappers by server, while
    /// each subclass defines its own equality.
    /// </summary>
    public override int GetHashCode() { return BA.GetHashCode(NS.IP); }

    /// <summary>
    /// A four-byte address is IPv4; anything longer is treated as IPv6, which also needs the scope
    /// id when the endpoint is built.
    /// </summary>
    public bool IPv6 { get { return NS.IP.Length > 4; } }

    public EndPoint GetEndPoint(int Port)
    {
      return new IPEndPoint(IPv6 ? new IPAddress(NS.IP,NS.Scope) : new IPAddress(NS.IP),Port);
    }

    public EndPoint GetAnyEndPoint(bool RandomPort)
    {
      // With RandomPort the local port is 10000 plus Random.Number(50000); port 0 lets the
      // operating system choose.
      int Port = RandomPort ? 10000 + Random.Number(50000) : 0;
      return new IPEndPoint(IPv6?IPAddress.IPv6Any:IPAddress.Any,Port);
    }

    public Socket GetSocket(bool Tcp)
    {
      return new Socket(IPv6?AddressFamily.InterNetworkV6:AddressFamily.InterNetwork, Tcp?SocketType.Stream:SocketType.Dgram, Tcp?ProtocolType.Tcp:ProtocolType.Udp);
    }

    public byte[] GetLocalIP
    { get { return ((IPEndPoint)Socket.LocalEndPoint).Address.GetAddressBytes(); } }
  }

  class Sock16 : Sock
  {
    public int GetID(SimpleQuery Question)
    {
      ushort ID;
      // Draws IDs until one is free in Active, so two outstanding queries on one socket never
      // share an ID.
      do { ID = Random.Number16(); } while (Active[ID]!=null);
      Active[ID] = Question;
      return ID;
    }

    protected Map<ushort,SimpleQuery> Active = new Map<ushort,SimpleQuery>();
  }

  sealed class UDP_Asker : Asker
  {
    public static UDP_Asker Instance = new UDP_Asker();

    public override void Ask(SimpleQuery Question, NameServer NS)
    {
      UDP_Sock Us = new UDP_Sock(NS);
      // The Sockets indexer supplies the wrapper to use; note that UDP_Sock equality is by
      // reference, not by server.
      Us = Sockets[Us];
      int ID = Us.GetID(Question);
      DnsTx Tx = new DnsTx(2,Question);
      Tx.Put16(ID);
      Us.Send(Tx.Buffer);
    }

    public override void CleanUp()
    {
      // A socket idle for more than 2 clock units is removed and closed; setting Socket to null
      // makes a pending ReceiveCallback return without posting another receive.
      foreach (UDP_Sock Us in Sockets)
        if (Cache.Clock-Us.LastActive > 2)
        {
          Sockets.Remove(Us);
          if (Us.Socket!=null)
          {
            Us.Socket.Close();
            Us.Socket=null;
          }
        }
    }

    Set<UDP_Sock> Sockets = new Set<UDP_Sock>();
  }

  sealed class UDP_Sock : Sock16, IEquatable<UDP_Sock>
  {
    DnsRx Rx;

    /// <summary>
    /// Object identity, unlike TCP_Sock, which compares server addresses.
    /// </summary>
    public bool Equals(UDP_Sock x) { return (object)x==(object)this; }

    public void Send(byte[] Query)
    {
      EndPoint EP = GetEndPoint(53);
      // Init lazily creates, binds and starts listening on the first send, so the receive is
      // already posted before the query leaves.
      Init();
      Socket.SendTo(Query,EP);
    }

    void Listen()
    {
      // Each receive gets a fresh buffer, so the reply being processed is not overwritten by the
      // next receive.
      Rx = new DnsRx(4096);
      EndPoint EP=GetAnyEndPoint(false);
      Socket.BeginReceiveFrom(Rx.Buffer,0,Rx.Buffer.Length,SocketFlags.None,ref EP,ReceiveCallback,this);
    }

    static void ReceiveCallback(IAsyncResult ar)
    {
      lock (Cache.Workers)
      try
      {
        UDP_Sock Us = (UDP_Sock)ar.AsyncState;
        if (Us.Socket==null) return;
        Us.LastActive = Cache.Clock;
        DnsRx Rx=Us.Rx;
        // The next receive is posted before the reply is processed, so a failure while receiving or
        // processing does not stop the socket from listening.
        try { Rx.N = Us.Socket.EndReceive(ar); } finally { Us.Listen(); }
        // A reply whose ID has no entry in Active is only counted in Cache.BadID.
        ushort ID = Rx.Read16();
        SimpleQuery Sq=Us.Active[ID];
        if (Sq!=null) Sq.ProcessResponse(EldaVio.RC.Ok,Rx);
        else Cache.BadID.Add();
      }
      catch (Exception)
      {}
      finally
      { Cache.Tidyup(); }
    }

    void Init()
    {
      if (Socket==null)
      {
        Socket = GetSocket(false);
        EndPoint EP = GetAnyEndPoint(true);
        Socket.Bind(EP);
        Listen();
      }
    }

    public UDP_Sock(NameServer _NS) { LastActive=Cache.Clock; NS=_NS; }
  }

  sealed class TCP_Asker : Asker
  {
    public static TCP_Asker Instance = new TCP_Asker();

    Set<TCP_Sock> Sockets = new Set<TCP_Sock>();

    public override void Ask(SimpleQuery Question, NameServer NS)
    {
      TCP_Sock Ts = new TCP_Sock(NS);
      Ts = Sockets[Ts];
      Ts.Queue(Question);
    }

    public override void CleanUp()
    {
      foreach (TCP_Sock Ts in Sockets)
        if (Cache.Clock-Ts.LastActive > 120)
        {
          Sockets.Remove(Ts);
          Ts.Close();
        }
    }
  }

  sealed class TCP_Sock : Sock16, IEquatable<TCP_Sock>
  {
    /// <summary>
    /// Queries waiting to be written; SendNext takes them one at a time.
    /// </summary>
    Queue<SimpleQuery> Q = new Queue<SimpleQuery>();
    DnsRx Rx;
    /// <summary>
    /// Connected becomes true only after EndConnect succeeds; Sending stays true while a BeginSend
    /// is in flight, so only one message is written at a time.
    /// </summary>
    bool Connected;
    bool Sending;

    public TCP_Sock(NameServer _NS) { NS=_NS; }
    
    /// <summary>
    /// Equality by server address makes Sockets[Ts] reuse one TCP connection per name server.
    /// </summary>
    public bool Equals(TCP_Sock x) { return BA.Equal(NS.IP,x.NS.IP); }

    public void Queue(SimpleQuery Question)
    {
      Q.Enqueue(Question);
      Init();
      SendNext();
    }

    void Init()
    {
      if (Socket==null)
      {
        LastActive = Cache.Clock;
        Socket = GetSocket(true);
        // The connect is asynchronous; queued queries wait until ConnectCallback sets Connected
        // and calls SendNext.
        Socket.BeginConnect(GetEndPoint(53),ConnectCallback,this);
      }
    }

    static void ConnectCallback(IAsyncResult ar)
    {
      TCP_Sock Ts = (TCP_Sock)ar.AsyncState;
      lock (Cache.Workers)
      try
      {
        Ts.Socket.EndConnect(ar);
        Ts.Connected = true;
        // DNS over TCP puts a 2-byte length before every message; this buffer receives that
        // prefix.
        Ts.Rx = new DnsRx(2);
        Ts.Listen();
        Ts.SendNext();
      }
      catch (Exception)
      { Ts.Close(); }
      finally
      { Cache.Tidyup(); }
    }

    void SendNext()
    {
      if (!Connected||Sending||Q.Count==0) return;
      SimpleQuery Sq = Q.Dequeue();
      int ID = GetID(Sq);
      DnsTx Tx = new DnsTx(4,Sq);
      int Overall = Tx.Buffer.Length;
      // The prefix counts the message without itself: a 50-byte buffer gets the prefix 48.
      Tx.Put16(Overall-2);
      Tx.Put16(ID);
      byte[] Query = Tx.Buffer;
      Sending = true;
      LastActive = Cache.Clock;
      Socket.BeginSend(Query,0,Query.Length,SocketFlags.None,SendCallback,this);
    }

    static void SendCallback(IAsyncResult ar)
    {
      TCP_Sock Ts=(TCP_Sock)ar.AsyncState;
      lock (Cache.Workers)
      try
      {
        Ts.Socket.EndSend(ar);
        Ts.Sending = false;
        // Clearing Sending before SendNext lets the next queued query go out.
        Ts.SendNext();
      }
      catch (Exception)
      { Ts.Close(); }
      finally
      { Cache.Tidyup(); }
    }

    /// <summary>
    /// Listen reads just the 2-byte length; Listen2 keeps filling the rest of the buffer from
    /// offset Rx.N until it is full.
    /// </summary>
    void Listen()
    { Socket.BeginReceive(Rx.Buffer,0,2,SocketFlags.None,ReceiveCallback1,this); }
    
    void Listen2()
    { Socket.BeginReceive(Rx.Buffer,Rx.N,Rx.Buffer.Length-Rx.N,SocketFlags.None,ReceiveCallback2,this); }

    static void ReceiveCallback1(IAsyncResult ar)
    {
      TCP_Sock Ts = (TCP_Sock)ar.AsyncState;
      lock (Cache.Workers)
      try
      {
        if (Ts.Socket==null) return;
        Ts.Rx.N = Ts.Socket.EndReceive(ar);
        Ts.Rx.Ix = 0;
        int Overall = Ts.Rx.Read16();
        // The buffer is replaced by one of the announced size; a prefix of 300 gives a 300-byte
        // buffer that Listen2 fills, possibly over several receives.
        Ts.Rx.Buffer = new byte[Overall];
        Ts.Rx.Ix = 0;
        Ts.Rx.N = 0;
        Ts.Listen2();
      }
      catch (Exception)
      { Ts.Close(); }
      finally
      { Cache.Tidyup(); }
    }

    static void ReceiveCallback2(IAsyncResult ar)
    {
      TCP_Sock Ts = (TCP_Sock)ar.AsyncState;
      lock (Cache.Workers)
      try
      {
        if (Ts.Socket==null) return;
        int Got = Ts.Socket.EndReceive(ar);
        // Zero bytes before the message is complete means the peer closed the connection.
        if (Got==0 && Ts.Rx.N<Ts.Rx.Buffer.Length) { Ts.Close(); return; }
        Ts.Rx.N += Got;
        if (Ts.Rx.N==Ts.Rx.Buffer.Length)
        {
          ushort ID = Ts.Rx.Read16();
          SimpleQuery Sq = Ts.Active[ID];
          if (Sq!=null) Sq.ProcessResponse(EldaVio.RC.Ok,Ts.Rx);
          // After a complete message, reading starts again with the next length prefix.
          Ts.Listen();
        }
        else Ts.Listen2();
      }
      catch (Exception)
      { Ts.Close(); }
      finally
      { Cache.Tidyup(); }
    }

    /// <summary>
    /// Resetting Socket to null lets a later Queue reconnect through Init; entries still in Q are
    /// kept.
    /// </summary>
    public void Close()
    {
      if (Socket!=null)
      {
        Socket.Close();
        Socket=null;
        Connected=false;
        Sending=false;
        Rx=null;
      }
    }
  }
}
