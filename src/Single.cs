using System;
using System.Collections.Generic;
using System.Net;

/// <summary>
/// One record's data. Wire data (PW, W, S) keeps the absolute expiry it was read with; local data
/// in Answer keeps one that never passes, and other categories count live from now, as
/// AltNameServers does.
/// </summary>
abstract class Single : Data {
	public const int Never = 0x3FFFFFFF;   // Far enough ahead that adding two days cannot overflow.

	public int TTL;
	public DCAT Category;
	public long Version = ++Cache.Version;
	int StoredAbsTTL = Never;

	public abstract QT GetT { get; }
	public abstract void Write(DnsTx Tx);
	public abstract bool EqualTo(Single D);

	// The address of an A or AAAA record.
	public virtual byte[] Bytes { get { return null; } }

	public int AbsTTL {
		get {
			if ((Category & DCAT.Additional) != 0) return StoredAbsTTL;
			if ((Category & DCAT.Answer) != 0) return Never;
			return TTL + Cache.Clock;
		}
		set { StoredAbsTTL = value; }
	}

	// The TTL sent out: what is left of it for cached data.
	public int LiveTTL { get { return (Category & DCAT.Additional) != 0 ? AbsTTL - Cache.Clock : TTL; } }

	public void SetTTL(int _TTL) {
		TTL = _TTL;
		StoredAbsTTL = Cache.Clock + _TTL;
	}

	public byte[] ToWire(bool Canon) { return new DnsTx(this, Canon).TrimBuffer(); }

	public override int GetHashCode() {
		int h = (int)GetT;
		foreach (byte b in Bytes ?? ToWire(true)) h = h * 31 + b;   // An address needs no wire copy.
		return h;
	}

	bool Matches(QT T) {
		QT M = GetT;
		return T == M || T == QT.ANY && M != QT.QRP || T == QT.ANY_ADDRESS && (M == QT.A || M == QT.AAAA);
	}

	bool Valid(QT T, int Clock, DCAT Mask) { return Matches(T) && (Mask & Category) != 0 && AbsTTL >= Clock; }

	public override DCAT GetBest(QT T, DCAT Mask) { return Valid(T, Cache.Clock, Mask) ? Category : DCAT.Null; }
	public override RC Test(QT T, int Clock, DCAT Mask) { return Valid(T, Clock, Mask) ? RC.Ok : RC.NotFound; }
	public override Single Pick(QT T, DCAT Mask) { return Valid(T, Cache.Clock, Mask) ? this : null; }

	public override int ExistsData(Single D, int Clock) {
		return D.GetT == GetT && AbsTTL >= Clock && EqualTo(D) ? 1 : 0;
	}

	public override void Fetch(RecordList L, QT T, Domain Name, DCAT _Category) {
		if (_Category == Category && Valid(T, Cache.Clock, Category))
			L.Add(new DnsRecord(Name, this));
	}

	public override Data CheckExpiry() { return AbsTTL + 172800 < Cache.Clock ? null : this; }
	public override Data Remove(QT T, DCAT _Category) { return T == GetT && _Category == Category ? null : this; }

	// Reads the data of a record of type T; records read this way start as wire data (PW).
	public static Single Read(QT T, int TTL, DnsDataInput Rx) {
		Single X;
		Rx.RRDataStart();
		switch (T) {
		case QT.A: X = new A(Rx); break;
		case QT.AAAA: X = new AAAA(Rx); break;
		case QT.NS: X = new NS(Rx); break;
		case QT.CNAME: X = new CNAME(Rx); break;
		case QT.DNAME: X = new DNAME(Rx); break;
		case QT.SOA: X = new SOA(Rx); break;
		case QT.DNSKEY: X = new DNSKEY(Rx); break;
		case QT.RRSIG: X = new RRSIG(Rx); break;
		case QT.DS: X = new DS(Rx); break;
		case QT.CDS: X = new CDS(Rx); break;
		case QT.NSEC: X = new NSEC(Rx); break;
		case QT.NSEC3PARAM: X = new NSEC3PARAM(Rx); break;
		case QT.NSEC3: X = new NSEC3(Rx); break;
		default: X = new Unknown(T, Rx); break;
		}
		Rx.RRDataCheck();
		X.SetTTL(TTL);
		X.Category = DCAT.PW;
		return X;
	}
}

class A : Single {
	byte[] IP;
	public override QT GetT { get { return QT.A; } }
	public override byte[] Bytes { get { return IP; } }

	public A(DnsDataInput Rx) {
		uint V = Rx.ReadIpAddress();
		IP = new byte[] { (byte)(V >> 24), (byte)(V >> 16), (byte)(V >> 8), (byte)V };
	}

	public override void Write(DnsTx Tx) { Tx.PutBytes(IP); }
	public override bool EqualTo(Single D) { return BA.Equal(IP, D.Bytes); }
}

class AAAA : Single {
	byte[] IP;
	public long Scope;
	public override QT GetT { get { return QT.AAAA; } }
	public override byte[] Bytes { get { return IP; } }

	public AAAA(DnsDataInput Rx) { IP = Rx.ReadAAAA(out Scope); }

	public override void Write(DnsTx Tx) { Tx.PutBytes(IP); }
	public override bool EqualTo(Single D) { return BA.Equal(IP, D.Bytes); }
}

// Records whose data is one domain name.
abstract class DomainData : Single {
	public Domain D;

	protected DomainData(Domain _D) { D = _D; }
	protected DomainData(DnsDataInput Rx) { D = Rx.ReadName(); }

	public override void Write(DnsTx Tx) { Tx.PutName(D); }
	public override bool EqualTo(Single X) { return ((DomainData)X).D == D; }
	public override int GetHashCode() { return D.GetHashCode() + (int)GetT; }
}

class NS : DomainData {
	public override QT GetT { get { return QT.NS; } }
	public NS(Domain _D) : base(_D) { }
	public NS(DnsDataInput Rx) : base(Rx) { }
}

class CNAME : DomainData {
	public override QT GetT { get { return QT.CNAME; } }
	public CNAME(Domain _D) : base(_D) { }
	public CNAME(DnsDataInput Rx) : base(Rx) { }
}

class DNAME : DomainData {
	public override QT GetT { get { return QT.DNAME; } }
	public DNAME(DnsDataInput Rx) : base(Rx) { }
	public override void Write(DnsTx Tx) { Tx.PutNameU(D); }   // Never compressed (RFC 6672).
}

// D is the MNAME.
class SOA : DomainData {
	public Domain RNAME;
	public int SERIAL, REFRESH, RETRY, EXPIRE, MINIMUM;
	public override QT GetT { get { return QT.SOA; } }

	public SOA(DnsDataInput Rx) : base(Rx) {
		RNAME = Rx.ReadName();
		SERIAL = Rx.Read32();
		REFRESH = Rx.Read32();
		RETRY = Rx.Read32();
		EXPIRE = Rx.Read32();
		MINIMUM = Rx.Read32();
	}

	public override void Write(DnsTx Tx) {
		Tx.PutName(D);
		Tx.PutName(RNAME);
		Tx.Put32(SERIAL);
		Tx.Put32(REFRESH);
		Tx.Put32(RETRY);
		Tx.Put32(EXPIRE);
		Tx.Put32(MINIMUM);
	}

	public override bool EqualTo(Single X) {
		SOA S = (SOA)X;
		return S.D == D && S.RNAME == RNAME && S.SERIAL == SERIAL && S.REFRESH == REFRESH
			&& S.RETRY == RETRY && S.EXPIRE == EXPIRE && S.MINIMUM == MINIMUM;
	}
}

// The raw data of any type that has no class of its own.
class Unknown : Single {
	QT T;
	byte[] Raw;
	public override QT GetT { get { return T; } }

	public Unknown(QT _T, DnsDataInput Rx) { T = _T; Raw = Rx.ReadTestData(); }

	public override void Write(DnsTx Tx) { Tx.PutBytes(Raw); }
	public override bool EqualTo(Single X) { return BA.Equal(Raw, ((Unknown)X).Raw); }
}
