using System;
using System.Collections;
using System.Collections.Generic;

// A record: owner, type, class and data; questions carry the case of the name as asked.
sealed class DnsRecord : IEquatable<DnsRecord> {
	public readonly Domain Name;
	public readonly QT T;
	public readonly int C;
	public readonly Single D;
	public readonly BitArray Case;

	public DnsRecord(Domain _Name, QT _T, int _C, Single _D, BitArray _Case) {
		Name = _Name; T = _T; C = _C; D = _D; Case = _Case;
	}

	public DnsRecord(Domain _Name, QT _T, int _C, Single _D) : this(_Name, _T, _C, _D, null) { }
	public DnsRecord(Domain _Name, Single _D) : this(_Name, _D.GetT, 1, _D, null) { }

	public bool Equals(DnsRecord x) {
		return x.Name == Name && x.T == T && (x.D == D || x.D != null && D != null && D.EqualTo(x.D));
	}

	public override int GetHashCode() { return Name.GetHashCode() + (int)T + (D == null ? 0 : D.GetHashCode()); }
}

/// <summary>
/// Records gathered for one section of a response. With an owner, a record the owner already
/// holds is skipped, and the record's version is handed to the owner.
/// </summary>
sealed class RecordList {
	public readonly List<DnsRecord> L = new List<DnsRecord>();
	public readonly bool SaveSigs;
	public int Validated;
	public readonly FullRequest Owner;

	public RecordList(FullRequest _Owner, bool _SaveSigs) { Owner = _Owner; SaveSigs = _SaveSigs; }

	public int Count { get { return L.Count; } }

	public void Add(DnsRecord R) {
		if (Owner != null) {
			if (Owner.DupCheck.Include(R)) return;
			Owner.SetVersion(R.D.Version);
		}
		L.Add(R);
	}

	public void Reset() {
		L.Clear();
		Validated = 0;
	}
}

// The values of one owner and type.
sealed class SimpleRRset : IEquatable<SimpleRRset> {
	public readonly Domain Owner;
	public readonly QT T;
	public readonly List<Single> Values = new List<Single>();

	public SimpleRRset(Domain _Owner, QT _T) { Owner = _Owner; T = _T; }

	public bool Equals(SimpleRRset x) { return x.Owner == Owner && x.T == T; }
	public override int GetHashCode() { return Owner.GetHashCode() + (int)T; }
}

// A record kept as proof with a negative or wildcard cache entry.
sealed class CacheKey {
	public readonly Domain Owner;
	public readonly Single D;

	public CacheKey(Domain _Owner, Single _D) { Owner = _Owner; D = _D; }

	// Hands the proof record, and its signatures where the list keeps them, to L. The signatures
	// share the record's category: W from an answer, PW from a referral.
	public void AddTo(RecordList L) {
		L.Add(new DnsRecord(Owner, D));
		if (L.SaveSigs) Owner.FetchSignature(L, D.GetT, D.Category, Owner);
	}
}

static class Meta {
	// Types a response leaves out unless the client set DO or asked for them.
	public static bool IsDnssec(QT T) {
		switch (T) {
		case QT.RRSIG: case QT.NSEC: case QT.NSEC3: case QT.DNSKEY: case QT.DS: case QT.CDS: case QT.NSEC3PARAM:
			return true;
		default:
			return false;
		}
	}
}
