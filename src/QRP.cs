/*
 * Implements the client and server sides of a paged query transport for DNS over UDP. QRP records
 * built from DS records carry a port, an algorithm and an optional key for a target name.
 * QRP_Asker sends each query through a per-server QRP_Sock, which first gets a server token
 * through a Setup exchange. The socket then sends the query, encrypted when a public key is known
 * and wrapped in a 27-byte header when tunnelled. A reply arriving as pages goes through QRP_Query
 * into an AssemblyBuffer, which requests missing pages using QRP_LinkInfo's window and timeout
 * estimates. QrpHeader parses these requests on the server side.
 */
using System;
using System.Collections.Generic;
using System.Net;

class QRP : Single
{
	public int Port;
	public Algorithm Alg;
	public byte[] Key;

	public QRP( DS ds, byte[] _Key )
	{
		Port = ds.KeyTag;
		Alg = ds.Alg;
		Key = _Key;
	} // QRP constructor

	public override QT GetT { get { return QT.QRP; } }

	public override void Write( DnsTx Tx )
	{}

	public override bool EqualTo( Single _X )
	{
		QRP X = (QRP)_X;
		return X.Port == Port && X.Alg == Alg && Data.EqualTTL(X.TTL, TTL) && BA.Equal(X.Key, Key);
	} // EqualTo

	static int GetDomain( byte[] D, int i, Domain Origin, out Domain Result )
	{
		// Reads length-prefixed labels until a zero length and then appends Origin, so names in
		// the digest are relative to the DS owner; returns the index just past the terminator.
		int n = D[i++];
		if (n == 0)
			Result = Origin;
		else {
			byte[] Part = BA.Extract(D, i, n);
			BA.LowerCase(Part);
			i += n;
			i = GetDomain(D, i, Origin, out Result);
			Result = Domain.New(Part, Result);
		}
		return i;
	} // GetDomain

	public static void MakeFromDS( Domain Owner, DS ds, List<DnsRecord> RecordList )
	{
		if (ds.DT != DigestType.QRP)
			return;
		if (ds.Alg != Algorithm.NULL && ds.Alg != Algorithm.NACL)
			return;
		byte[] D = ds.Digest;
		int i = 0;
		// The digest holds a sequence of entries, each a relative name optionally followed by a
		// key, so one DS can yield several QRP records.
		while (i < D.Length) {
			Domain Target;
			i = GetDomain(D, i, Owner, out Target);
			byte[] Key = new byte[0];
			// NACL entries carry a 32-byte key after each name; NULL entries carry none.
			if (ds.Alg == Algorithm.NACL) {
				Key = BA.Extract(D, i, 32);
				i += 32;
			}
			QRP X = new QRP(ds, Key);
			X.AbsTTL = ds.AbsTTL;
			// Category W maps to S, and any other category maps to SD.
			X.Category = ds.Category == DCAT.W ? DCAT.S : DCAT.SD;
			Target.Replace(QT.QRP, X.Category, X);
			if (RecordList != null)
				RecordList.Add(new DnsRecord(Owner, X));
		}
	} // MakeFromDS

} // QRP

/// <summary>
/// Collects the pages of one large reply into a single buffer and decides which pages to request
/// next. Page times are ticks measured from the query's StartTicks.
/// </summary>
sealed class AssemblyBuffer
{
	public readonly QRP_Sock Sock;
	public readonly int PageSize;
	public readonly ulong Cookie;

	byte[] Buf;
	enum PageStatus : byte {
		Initial,
		Requested,
		Sent,
		TimedOut,
		Done
	}
	PageStatus[] Status;
	long[] Time;
	int InFlight;
	int InFlightHigh;

	int NotDone;
	int TimeoutTotal;

	public bool ProgressOk()
	{
		return TimeoutTotal < 3;
	} // ProgressOk

	public bool Add( int PageNum, DnsRx Rx )
	{
		if (PageNum < 0 || PageNum >= Status.Length)
			return false;
		int To = PageNum * PageSize;
		int Len = Rx.N - Rx.Ix;
		if (Len < 0 || Len > PageSize || Len > Buf.Length - To)
			return false;
		// The in-flight count drops for every accepted packet, including a repeat of a page
		// already Done, whose bytes are not copied again.
		InFlight--;
		if (Status[PageNum] != PageStatus.Done) {
			System.Buffer.BlockCopy(
				Rx.Buffer, Rx.Ix,
				Buf, To,
				Len );
			Status[PageNum] = PageStatus.Done;
			NotDone--;
		}
		// Once every page is in, Rx is repointed at the assembled buffer from offset 0, so the
		// caller parses it like a single datagram.
		if (NotDone == 0) {
			Rx.Buffer = Buf;
			Rx.N = Buf.Length;
			Rx.Ix = 0;
			return true;
		}
		return false;
	} // Add

	public void NoteSent( int PageNum, int Sent, int Requested, long Now )
	{
		// The server reports sending Sent of the Requested pages from PageNum. The shortfall
		// leaves the window, and those pages return to Initial to be asked for again.
		InFlight -= Requested - Sent;
		int Last = PageNum + Sent;
		if (Last > Status.Length)
			Last = Status.Length;
		int i;

		for (i = PageNum; i < Last; i++) {
			Status[i] = PageStatus.Sent;
			Time[i] = Now;
		}

		int FirstTimedOut = PageNum + Requested;
		if (FirstTimedOut > Status.Length)
			FirstTimedOut = Status.Length;
		for (int j = Last; j < FirstTimedOut; j++) {
			Status[j] = PageStatus.Initial;
			Time[j] = Now;
		}
	} // NoteSent

	public void RequestMore( SimpleQuery Sq )
	{
		long Time64 = DateTime.Now.Ticks;
		long TimeoutLimit = Sock.LinkInfo.GetTimeout(Time64, InFlightHigh);
		// Times are stored relative to the query start, matching the values NoteSent receives.
		Time64 -= Sq.StartTicks;
		int i;

		for (i = 0; i < Status.Length; i++) {
			if (Status[i] == PageStatus.Requested || Status[i] == PageStatus.Sent) {
				long T = Time64 - Time[i];
				if (T > TimeoutLimit) {
					InFlight--;
					Status[i] = PageStatus.TimedOut;
					TimeoutTotal++;
				}
			}
		}

		int InFlightNeed = Sock.LinkInfo.GetMaxInFlight();
		int Requests = InFlightNeed - InFlight;
		// New requests go out only when at least two window slots are free.
		if (Requests <= 1) return;

		for (i = 0; i < Status.Length && Status[i] != PageStatus.Initial; i++);
		if (i < Status.Length)
		for (;;) {
			int Cluster = i;
			// A request names a first page and a one-byte count, so each cluster is capped at 255
			// consecutive Initial pages.
			int End = Cluster + (Requests <= 255 ? Requests : 255);
			if (End > Status.Length) End = Status.Length;
			while (i < End && Status[i] == PageStatus.Initial) {
				Status[i] = PageStatus.Requested;
				Time[i] = Time64;
				i++;
			}
			int Num = i - Cluster;
			InFlight += Num;
			if (InFlight > InFlightHigh) InFlightHigh = InFlight;
			Requests -= Num;
			Sock.FollowUp(Sq, Cluster, (byte)Num);
			if (Requests == 0) return;
			for (i = Cluster; i < Status.Length && Status[i] != PageStatus.Initial; i++);
			if (i == Status.Length) break;
		}

		// If we get here, the rest of the file is either Sent/Requested or TimedOut
		// To make safest use of available bandwidth, prefer the longest waits

		for (;;) {
			long Oldest = 0;
			int Worst = 0;
			bool gotOne = false;
			for (i = 0; i < Status.Length; i++) {
				// Picks the TimedOut page with the smallest stored time and re-requests it alone,
				// repeating until the request budget is spent or none remain.
				if (Status[i] == PageStatus.TimedOut)
				if (!gotOne || Time[i] < Oldest) {
					Oldest = Time[i];
					gotOne = true;
					Worst = i;
				}
			}
			if (!gotOne) break;
			Status[Worst] = PageStatus.Requested;
			Time[Worst] = Time64;
			InFlight++;
			if (InFlight > InFlightHigh) InFlightHigh = InFlight;
			Requests--;
			Sock.FollowUp(Sq, Worst, 1);
			if (Requests == 0) break;
		}
	} // RequestMore

	public AssemblyBuffer( int _InFlight, int _PageSize, int Total, ulong _Cookie, QRP_Sock _Sock )
	{
		InFlight = _InFlight;
		InFlightHigh = _InFlight;
		PageSize = _PageSize;
		Cookie = _Cookie;
		Sock = _Sock;
		Buf = new byte[Total];
		// The page count rounds up: 3000 bytes in 1000-byte pages give 3 pages, and 3001 bytes
		// give 4.
		NotDone = 1 + (Total-1)/PageSize;
		Status = new PageStatus[NotDone];
		Time = new long[NotDone];
	} // AssemblyBuffer

} // AssemblyBuffer

/// <summary>
/// Keeps per-local-address estimates of round-trip time and bandwidth in 100 ns ticks and turns
/// them into a window size and a page timeout.
/// </summary>
sealed class QRP_LinkInfo
{
	const long ms = 10000;
	public int ServerToken;
	long SessionStart;
	byte Packets;
	byte Sessions;
	byte SessionsLarge;
	float SessionBytes;
	float RTT_Recent;
	float RTT_New;
	float RTT;
	float RTT_Session_Min;
	float RTT_Session_Max;
	float BandWidth;

	public byte GetMaxInFlight()
	{
		// Slice is the number of ticks one 1400-byte packet takes at the estimated bandwidth; the
		// default of 0.014 bytes per tick gives 100000 ticks, or 10 ms.
		double Slice = 1400.0 / GetBandWidth();

		// Four, plus three times the packets that fit in one best RTT, scaled down as recent RTTs
		// exceed the best. For example, RTT equal to Slice and RTT_Recent equal to RTT give 7.
		double D = 4 + 3.0 * (RTT / Slice) * (RTT/RTT_Recent);
		byte B = D > 255 ? (byte)255 : (byte)D;
		if (Packets < 4 && B > 4) // first query looked premature
			B = 4;
		return B;
	} // GetMaxInFlight

	static float Smooth( double V, double A, byte N )
	{
		// Below 10 samples the weight 1/N makes the result a running mean; after that, each new
		// sample gets a fixed 10%.
		double w = N < 10 ? 1.0 / N : 0.1;
		return (float)(w * V + (1 - w) * A);
	} // Smooth

	double GetBandWidth()
	{
		if (SessionBytes > 0) {
			// Counts only bytes from packets of 600 or more, over the time since the session
			// started.
			double BW = SessionBytes / (DateTime.Now.Ticks - SessionStart); // Bytes/tick
			return Smooth(BW, BandWidth, SessionsLarge);
		} else if (BandWidth == 0)
			return 0.014;
		else return BandWidth;
	} // GetBandWidth

	public long GetTimeout( long Now, int InFlightHigh )
	{
		// Tick = 100 ns
		double BW = GetBandWidth();
		double Slice = 1400.0 / BW;
		// Allows time to transmit the highest window plus two worst session RTTs, with a floor of
		// 800000 ticks (80 ms). For example, window 4 and Slice 100000 with no RTT yet give
		// 400000, which is raised to 800000.
		long T = (long)(InFlightHigh * Slice + 2 * RTT_Session_Max);
		if (T < 800000)
			T = 800000;
		return T;
	} // GetTimeout

	public void StartSession()
	{
		SessionStart = DateTime.Now.Ticks;
		SessionBytes = 0;
		RTT_Session_Min = 0;
		RTT_Session_Max = RTT;
		Sessions++;
	} // StartSession

	public void RecordPacket( QRP_Query Q, int Size )
	{
		float L = DateTime.Now.Ticks - Q.StartTicks;
		if (L > RTT_Session_Max)
			RTT_Session_Max = L;
		if (RTT_Session_Min == 0 || L < RTT_Session_Min)
			RTT_Session_Min = L;
		// RTT keeps the fastest round trip seen, while RTT_Recent tracks the typical one.
		if (Packets == 0 || L < RTT)
			RTT = L;
		if (Packets < 255) Packets++;
		RTT_Recent = Smooth(L, RTT_Recent, Packets);
		if (Size >= 600) {
			// SessionsLarge counts sessions with at least one large packet, incremented on the
			// session's first such packet.
			if (SessionBytes == 0 && SessionsLarge < 255)
				SessionsLarge++;
			SessionBytes += Size;
		}
	} // RecordPacket

	public void EndSession()
	{
		BandWidth = (float)GetBandWidth();

		// RTT_New gathers the lowest session minimum and replaces RTT every eighth session, so the
		// best-RTT estimate can rise again.
		if (RTT_New == 0 || RTT_Session_Min < RTT_New)
			RTT_New = RTT_Session_Min;
		if (Sessions % 8 == 0) {
			RTT = RTT_New;
			RTT_New = RTT_Session_Min;
		}
	} // EndSession

	public QRP_LinkInfo()
	{} // QRP_LinkInfo

} // QRP_LinkInfo

sealed class QRP_Asker : Asker
{
	public static QRP_Asker Instance = new QRP_Asker();
	Set<QRP_Sock> Sockets = new Set<QRP_Sock>();

	public QRP_Asker()
	{} // QRP_Asker

	public override void Ask( SimpleQuery Question, NameServer NS )
	{
		// The set is indexed with a new QRP_Sock, which compares equal by server IP and tunnel
		// flag.
		QRP_Sock Sock = Sockets[new QRP_Sock(NS)];
		Sock.StartSession();
		Sock.Send(new QRP_Query(Question, 0, 0), false);
	} // Ask

	public override void CleanUp()
	{
		QRP_Sock.CleanUp();
		foreach (QRP_Sock S in Sockets) {
			// Sockets idle for more than 2 Cache.Clock units are closed; StartSession reconnects
			// them through Connect.
			if (Cache.Clock - S.LastActive > 2)
				S.Close();
		}
	} // CleanUp

} // QRP_Asker

sealed class QRP_Query
{
	public SimpleQuery Sq;
	public Int64 StartTicks;
	public int FirstPage;
	public byte Requested;
	int NotDone;

	public void ProcessResponse( RC ErrorCode, DnsRx Rx )
	{
		Sq.ProcessResponse(ErrorCode, Rx);
	} // ProcessResponse

	// return true if this thread handled the response
	public bool ProcessPartialResponse( DnsRx Rx, QRP_Sock Sock )
	{
		if (Sq.GotResponse) return true;
		int Cursor = Rx.Ix;
		// The last 18 bytes of a page hold the total size (4), cookie (8), pages sent (1), page
		// number (3) and page size (2); after reading, N is cut so only page data remains.
		Rx.Ix = Rx.N - 18;
		int Size = Rx.Read32();
		ulong Cookie = Rx.Read64();
		byte PagesSent = Rx.Read8();
		int PageNum = Rx.Read24();
		int PageSize = Rx.Read16();
		Rx.Ix = Cursor;
		Rx.N -= 18;
		Sq.Mr.RecvCount++;

		if (Size > 1048576 || Size < 0) { // 1 MB, overall size limit
			ProcessResponse(RC.ServerFail, Rx);
			return true;
		}
		if (Sq.AB == null && PageSize <= 0) {
			ProcessResponse(RC.ServerFail, Rx);
			return true;
		}
		if (Sq.AB == null)
			Sq.AB = new AssemblyBuffer(Requested, PageSize, Size, Cookie, Sock);
		// The first packet answering this request reports how many pages the server sent, and
		// NotDone counts the rest. The method returns true on the last one, so the caller removes
		// the ID from Active.
		if (NotDone == 0) {
			NotDone = (byte)(PagesSent-1);
			Sq.AB.NoteSent(FirstPage, PagesSent, Requested, DateTime.Now.Ticks - Sq.StartTicks);
		} else NotDone--;

		if (Sq.AB.Add(PageNum, Rx)) {
			Sock.EndSession();
			Sq.ProcessResponse(RC.Ok, Rx);
			return true;
		} else {
			Sq.AB.RequestMore(Sq);
			return NotDone == 0;
		}
	} // ProcessPartialResponse

	public QRP_Query( SimpleQuery _Sq, int _FirstPage, byte Count )
	{
		Sq = _Sq;
		FirstPage = _FirstPage;
		Requested = Count;
		StartTicks = DateTime.Now.Ticks;
	} // QRP_Query

} // QRP_Query

/// <summary>
/// UDP socket to one name server, equal by server IP and tunnel flag. It owns the receive buffer,
/// the token flag and one QRP_LinkInfo per local address.
/// </summary>
class QRP_Sock : Sock, IEquatable<QRP_Sock>
{
	DnsRx SRx;
	int SessionActive;
	byte[] LocalIP;
	public QRP_LinkInfo LinkInfo;
	Map<byte[], QRP_LinkInfo> LinkInfoMap = new Map<byte[], QRP_LinkInfo>(ByteComparer.Instance); // by LocalIP
	bool GotToken;
	bool Tunnel;

	/// <summary>
	/// Maps each outstanding 12-byte random ID to its request and is shared by all sockets.
	/// </summary>
	public static Map<byte[], QRP_Query> Active = new Map<byte[], QRP_Query>(ByteComparer.Instance);

	public bool Equals( QRP_Sock x )
	{
		return BA.Equal(NS.IP, x.NS.IP) && Tunnel == x.Tunnel;
	}

	public QRP_Sock( NameServer _NS )
	{
		NS = _NS;
		Tunnel = NS.QRPdata.Port == 53;
	} // QRP_Sock

	public void StartSession()
	{
		Connect();
		SessionActive++;
		// Only the first of overlapping sessions starts link measurement, and EndSession ends it
		// when the last one finishes.
		if (SessionActive == 1)
			LinkInfo.StartSession();
		// else one still in progress
	} // StartSession

	public void EndSession()
	{
		SessionActive--;
		if (SessionActive == 0)
			LinkInfo.EndSession();
	}

	public byte[] GetID( QRP_Query Question )
	{
		byte[] ID;
		do ID = Random.Bytes(12); while (Active[ID] != null);
		Active[ID] = Question;
		return ID;
	} // GetID

	public static void CleanUp()
	{
		// 1200000000 ticks of 100 ns is 120 s.
		long Older = DateTime.Now.Ticks - 1200000000L; // two minutes
		foreach (Map<byte[], QRP_Query>.Pair kv in Active.S)
			if (kv.V.StartTicks < Older)
				Active.S.Remove(kv);
	} // CleanUp

	public void Send( QRP_Query Question, bool CheckConnect )
	{
		if (CheckConnect)
			Connect();
		bool Encrypt = GotToken && NS.PublicKey != null;

		byte[] ID = GetID(Question);

		DnsTx Tx;
		if (!GotToken) {
			// Without a token, only a 14-byte Setup of opcode plus ID is sent.
			Tx = new DnsTx(14);
			Tx.Put16((UInt16)QRM.Setup);
			Tx.PutBytes(ID);
		} else {
			if (Question.Requested == 0)
				Question.Requested = LinkInfo.GetMaxInFlight();
			// 22 = 2 opcode + 12 ID + 4 token + 1 count + 1 zero + 2 size; encrypted queries omit
			// the ID and token, leaving 6, and EncodeQuery is given them instead.
			Tx = new DnsTx(Encrypt?6:22, Question.Sq);
			Tx.Put16((UInt16)QRM.Single);
			if (!Encrypt) {
				Tx.PutBytes(ID);
				Tx.Put32(LinkInfo.ServerToken);
			}
			Tx.Put8(Question.Requested);
			Tx.Put8(0);
			Tx.Put16(1400); // MaxPacketSize
		}
		Send(Tx.Buffer, ID);
	} // Send

	public void FollowUp( SimpleQuery Sq, int FirstPage, byte Count )
	{
		QRP_Query Question = new QRP_Query(Sq, FirstPage, Count);
		Connect();
		bool Encrypt = NS.PublicKey != null;
		byte[] ID = GetID(Question);
		// 32 = 2 + 12 + 4 + 8 cookie + 1 count + 3 first page + 2 page size, or 16 without the ID
		// and token.
		DnsTx Tx = new DnsTx(Encrypt?16:32, Question.Sq);
		Tx.Put16((UInt16)QRM.Multi);
		if (!Encrypt) {
			Tx.PutBytes(ID);
			Tx.Put32(LinkInfo.ServerToken);
		}
		Tx.Put64(Question.Sq.AB.Cookie);
		Tx.Put8(Count);
		Tx.Put24(FirstPage);
		Tx.Put16(Question.Sq.AB.PageSize);
		Send(Tx.Buffer, ID);
	} // FollowUp

	static void ReceiveCallback( IAsyncResult ar )
	{
		if (Cache.Stopping) return;
		QRP_Sock S = (QRP_Sock)ar.AsyncState;
		lock (Cache.Workers) {
			try {
				if (S.Socket == null) return;
				DnsRx Rx = S.SRx;
				// A receive error (e.g. an unreachable port) still leaves the socket listening.
				try { Rx.N = S.Socket.EndReceive(ar); } finally { S.Listen(); }
				// Listen has already made a fresh SRx, so the Rx held here stays intact; tunnelled
				// replies begin with a 27-byte tunnel header, which is skipped.
				if (S.Tunnel)
					Rx.Ix += 27;

				// A setup response only has the ID and a token value to return.
				// If we get a match, set the token, and send a real query.

				QRM Opcode = (QRM)Rx.Read16();
				byte[] ID = Rx.ReadBytes(12);
				QRP_Query Question = Active[ID];
				if (Question == null) return;
				
				// An encrypted reply is decoded back into Rx with the server's public key before
				// the inner opcode is read; a failed decode drops the datagram.
				if (Opcode == QRM.Encrypt) {
					byte[] ClearID = Rx.ReadBytes(12);
					byte[] Data = Rx.ReadBytes(Rx.N - Rx.Pos());
					if (!Crypt.DecodeResponse(Rx, ID, ClearID, Data, S.NS.PublicKey))
						return;
					Opcode = (QRM)Rx.Read16();
				}
				if (Question != null) {
					S.LinkInfo.RecordPacket(Question, Rx.N);
					if (Opcode == QRM.Setup) {
						Active.Remove(ID);
						S.GotToken = true;
						S.LinkInfo.ServerToken = Rx.Read32();
						byte PagesSent = Rx.Read8();
						// Only when this byte is below 10 is the question resent as a full query,
						// with its assembly buffer cleared.
						if (PagesSent < 10) {
							Question.Sq.AB = null;
							S.Send(Question, true);
						}
					} else if (Opcode == QRM.Single) {
						S.EndSession();
						Active.Remove(ID);
						Question.ProcessResponse(RC.Ok, Rx);
					} else if (Opcode == QRM.Multi) {
						if (Question.ProcessPartialResponse(Rx, S))
							Active.Remove(ID);
					}
				}
			} catch (Exception) {
				;
			}
		}
	} // ReceiveCallback

	void Send( byte[] Query, byte[] ID )
	{
		// Encryption needs both a token and the server's public key, the same test Send(QRP_Query)
		// uses to leave out the ID and token.
		if (GotToken && NS.PublicKey != null)
			Query = Crypt.EncodeQuery(NS.PublicKey, Query, ID, LinkInfo.ServerToken);
		if (Tunnel) {
			DnsTx Tx = new DnsTx(27 + Query.Length);
			Tx.PutTunnelHeader(false);
			Tx.PutBytes(Query);
			Query = Tx.Buffer;
		}
		Socket.Send(Query);
		LastActive = Cache.Clock;
	} // Send

	void Listen()
	{
		LastActive = Cache.Clock;
		const int RxMax = 1400;
		SRx = new DnsRx(RxMax);
		Socket.BeginReceive(SRx.Buffer, 0, SRx.Buffer.Length, System.Net.Sockets.SocketFlags.None, ReceiveCallback, this); // start
	} // Listen

	void Connect()
	{
		// A changed local address closes the socket, first ending any running link measurement, so
		// the socket reopens from the new address.
		if (Socket != null && !BA.Equal(GetLocalIP, LocalIP)) {
			if (SessionActive > 0)
				LinkInfo.EndSession();
			Close();
		}
		if (Socket == null) { 
			Socket = GetSocket(false);
			Socket.Bind(GetAnyEndPoint(false));
			EndPoint EP = GetEndPoint(NS.QRPdata.Port);
			Socket.Connect( EP ); // and maybe throw an exception
			Listen();
			LocalIP = GetLocalIP;
			int Token = GotToken ? LinkInfo.ServerToken : 0;
			// A new per-address entry inherits the current token, so GotToken stays valid without
			// another Setup.
			LinkInfo = LinkInfoMap[LocalIP];
			if (LinkInfo == null) {
				LinkInfo = new QRP_LinkInfo();
				LinkInfo.ServerToken = Token;
				LinkInfoMap[LocalIP] = LinkInfo;
			}
			// A session still in progress restarts its measurement on the new LinkInfo.
			if (SessionActive > 0)
				LinkInfo.StartSession();
		}
	} // Connect

	public void Close()
	{
		if (Socket != null) {
			Socket.Close();
			Socket = null;
		}
	} // Close

} // QRP_Sock

/// <summary>
/// Server-side reading of the QRP header that precedes a DNS message, plus writing of the matching
/// reply header.
/// </summary>
class QrpHeader : UdpHeader
{
	bool IPv6;
	protected bool Tunnel;
	public QRM Opcode;
	public QRS Status;
	public byte[] ID;
	public ulong Cookie;
	public byte Count;
	public int PageNum;
	public int PageSize;
	public SecurityArg Sa;

	public bool Encrypt { get { return Sa != null; } }

	public QrpHeader( bool IPv6 ) : base(IPv6)
	{
		this.IPv6 = IPv6;
	} // QrpHeader

	public override TP TP { get { return global::TP.QRP; } }

	/// <summary>
	/// Only Single and Multi requests carry a DNS message for Parse2 to read.
	/// </summary>
	public override bool HasPayload { get { return Opcode == QRM.Single || Opcode == QRM.Multi; } }
	public override byte[] GetPublicKey() { return Sa == null ? null : Sa.PublicKey; }

	public override void Read( DnsRx Rx )
	{
		Opcode = (QRM)Rx.Read16();
		ID = Rx.ReadBytes(12);
		if (Opcode == QRM.Setup)
			return;

		byte[] Tok = Rx.ReadBytes(4);

		// A missing or wrong server token turns the request into a Setup answer with status
		// ServerToken.
		if (!BA.Equal(Tok, Hashing.GetServerToken(REP))) {
			Opcode = QRM.Setup;
			Status = QRS.ServerToken;
			return;
		}

		if (Opcode == QRM.Encrypt) {
			Sa = Crypt.DecodeQuery(Rx, ID);
			Opcode = (QRM)Rx.Read16();
		}
		if (Opcode == QRM.Single || Opcode == QRM.Multi) {
			int HeaderSize = IPv6 ? 40 : 20;
			// Over IPv4 the overhead is 60 bytes, or 90 encrypted, plus 27 when tunnelled. For
			// example, a plaintext MaxPacket of 1400 gives 1340-byte pages, which sit under the
			// 1440 cap and above the 510 floor.
			int UdpOverhead = HeaderSize + (Encrypt ? 24+12+16+18 : 12+12+16);
			if (Tunnel) UdpOverhead += 27;
			if (Opcode == QRM.Single) {
				Count = Rx.Read8();
				Rx.Read8();
				int MaxPacket = Rx.Read16();
				PageSize = MaxPacket - UdpOverhead;
			} else {
				Cookie = Rx.Read64();
				Count = Rx.Read8();
				PageNum = Rx.Read24();
				PageSize = Rx.Read16();
			}
			if (PageSize > 1500 - UdpOverhead)
				PageSize = 1500 - UdpOverhead;
			if (PageSize < 510)
				PageSize = 510;
			// At most 8 pages are sent per request.
			if (Count > 8) {
				Count = 8;
			}
		} else {
			Opcode = QRM.Setup;
		}
	} // Read

	public override int Write( DnsTx Tx )
	{
		Tx.CanOverflow = false;

		// Returns 0 for a single reply, or otherwise the byte offset of the requested page; for
		// example, page 3 of 1340-byte pages starts at 4020.
		if (Opcode == QRM.Single) {
			Tx.Put16((UInt16)Opcode);
			if (!Encrypt)
				Tx.PutBytes(ID);
			return 0;
		} else
			return PageNum * PageSize;
	} // Write

} // QrpHeader
