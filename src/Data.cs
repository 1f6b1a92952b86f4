using System;
using System.Collections.Generic;

/// <summary>
/// What a Domain holds: one value (Single), a chain of values (Alt), an NS set (AltNameServers),
/// or negative (NX) and wildcard (WILDMATCH) cache entries. Category arguments of Fetch and
/// Remove are exact; those of Test, GetBest and Pick are masks.
/// </summary>
abstract class Data {
	public abstract DCAT GetBest(QT T, DCAT Mask);
	public abstract RC Test(QT T, int Clock, DCAT Mask);
	public abstract int ExistsData(Single D, int Clock);
	public abstract void Fetch(RecordList L, QT T, Domain Name, DCAT Category);
	public virtual void FetchSignature(RecordList L, QT T, Domain Name, DCAT Category) { }
	public abstract Data CheckExpiry();
	public abstract Data Remove(QT T, DCAT Category);
	public abstract Single Pick(QT T, DCAT Mask);
	public virtual bool UpdateNx(NX NewNx, int NegTTL) { return false; }

	public static bool EqualTTL(int A, int B) { return A == B; }

	// An NS list becomes one AltNameServers; other lists chain their values.
	public static implicit operator Data(List<Single> Values) {
		if (Values.Count == 0) return null;
		if (Values[0] is NS) return new AltNameServers(Values.ToArray());
		Data D = Values[Values.Count - 1];
		for (int i = Values.Count - 2; i >= 0; i--) D = new Alt(Values[i], D);
		return D;
	}
}

/// <summary>
/// Two pieces of data held at one name.
/// </summary>
sealed class Alt : Data {
	readonly Data A, B;

	public Alt(Data _A, Data _B) { A = _A; B = _B; }

	static Data Join(Data a, Data b) {
		if (a == null) return b;
		if (b == null) return a;
		return new Alt(a, b);
	}

	public override DCAT GetBest(QT T, DCAT Mask) {
		// Categories are single bits, and the higher bit is the better source.
		DCAT a = A.GetBest(T, Mask), b = B.GetBest(T, Mask);
		return a > b ? a : b;
	}

	public override RC Test(QT T, int Clock, DCAT Mask) {
		RC a = A.Test(T, Clock, Mask), b = B.Test(T, Clock, Mask);
		if (a == RC.Ok || b == RC.Ok) return RC.Ok;
		return a != RC.NotFound ? a : b;
	}

	public override int ExistsData(Single D, int Clock) { return A.ExistsData(D, Clock) + B.ExistsData(D, Clock); }

	public override void Fetch(RecordList L, QT T, Domain Name, DCAT Category) {
		A.Fetch(L, T, Name, Category);
		B.Fetch(L, T, Name, Category);
	}

	public override void FetchSignature(RecordList L, QT T, Domain Name, DCAT Category) {
		A.FetchSignature(L, T, Name, Category);
		B.FetchSignature(L, T, Name, Category);
	}

	public override Data CheckExpiry() {
		Data a = A.CheckExpiry(), b = B.CheckExpiry();
		return a == A && b == B ? this : Join(a, b);
	}

	public override Data Remove(QT T, DCAT Category) {
		Data a = A.Remove(T, Category), b = B.Remove(T, Category);
		return a == A && b == B ? this : Join(a, b);
	}

	public override Single Pick(QT T, DCAT Mask) { return A.Pick(T, Mask) ?? B.Pick(T, Mask); }

	public override bool UpdateNx(NX NewNx, int NegTTL) { return A.UpdateNx(NewNx, NegTTL) || B.UpdateNx(NewNx, NegTTL); }
}

/// <summary>
/// A cached negative answer: NameError covers every type at the name, other codes cover T alone.
/// Fetch hands out the proof records (SOA, NSEC, NSEC3) it was saved with.
/// </summary>
sealed class NX : Data {
	QT T;
	RC Rcode;
	int AbsTTL;
	List<CacheKey> NSecs;

	public NX(QT _T, RC _Rcode, int NegTTL, List<CacheKey> _NSecs, Domain Owner) {
		T = _T; Rcode = _Rcode; NSecs = _NSecs;
		AbsTTL = Cache.Clock + NegTTL;
	}

	bool Covers(QT X, int Clock, DCAT Mask) {
		return (Mask & DCAT.W) != 0 && AbsTTL >= Clock && (Rcode == RC.NameError || X == T);
	}

	public override DCAT GetBest(QT X, DCAT Mask) { return DCAT.Null; }
	public override RC Test(QT X, int Clock, DCAT Mask) { return Covers(X, Clock, Mask) ? Rcode : RC.NotFound; }
	public override int ExistsData(Single D, int Clock) { return 0; }

	public override void Fetch(RecordList L, QT X, Domain Name, DCAT Category) {
		if (NSecs == null || !Covers(X, Cache.Clock, Category)) return;
		foreach (CacheKey K in NSecs) K.AddTo(L);
	}

	public override Data CheckExpiry() { return AbsTTL + 172800 < Cache.Clock ? null : this; }
	public override Data Remove(QT X, DCAT Category) { return Category == DCAT.W && X == T ? null : this; }
	public override Single Pick(QT X, DCAT Mask) { return null; }

	public override bool UpdateNx(NX NewNx, int NegTTL) {
		if (NewNx.T != T) return false;
		Rcode = NewNx.Rcode; AbsTTL = NewNx.AbsTTL; NSecs = NewNx.NSecs;
		return true;
	}
}

/// <summary>
/// A cached answer that a wildcard produced, kept with the proof that the name itself is absent.
/// </summary>
sealed class WILDMATCH : Data {
	public QT T;
	public DCAT Category;
	public CacheKey NSec;
	public List<Single> Values;
	int AbsTTL;

	public void SetTTL(int TTL) {
		AbsTTL = Cache.Clock + TTL;
		foreach (Single S in Values) S.SetTTL(TTL);
	}

	bool Covers(QT X, int Clock, DCAT Mask) { return (Mask & Category) != 0 && AbsTTL >= Clock && (X == T || X == QT.ANY); }

	public override DCAT GetBest(QT X, DCAT Mask) { return Covers(X, Cache.Clock, Mask) ? Category : DCAT.Null; }
	public override RC Test(QT X, int Clock, DCAT Mask) { return Covers(X, Clock, Mask) ? RC.Ok : RC.NotFound; }

	public override int ExistsData(Single D, int Clock) {
		int n = 0;
		foreach (Single S in Values) n += S.ExistsData(D, Clock);
		return n;
	}

	public override void Fetch(RecordList L, QT X, Domain Name, DCAT Cat) {
		if (Cat != Category || !Covers(X, Cache.Clock, Cat)) return;
		foreach (Single S in Values) L.Add(new DnsRecord(Name, S));
		// The proof goes to the authority section of the request, where validation looks for it.
		if (L.Owner != null && NSec != null) NSec.AddTo(L.Owner.AuthSect);
	}

	public override Data CheckExpiry() { return AbsTTL + 172800 < Cache.Clock ? null : this; }
	public override Data Remove(QT X, DCAT Cat) { return X == T && Cat == Category ? null : this; }
	public override Single Pick(QT X, DCAT Mask) { return Covers(X, Cache.Clock, Mask) ? Values[0] : null; }
}
