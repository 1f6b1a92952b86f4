using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// One reply to a MergeRequest: its RRsets, and how many of the values it carries have not yet
/// gathered Cache.RequiredBits of entropy. A reply with nothing unchecked is the result.
/// </summary>
sealed class Response : IEnumerable<LocalRRset> {
	public Domain ReferTo;
	public RC Rcode;
	public int Unchecked;
	public int UncheckedOptional;
	public readonly List<LocalRRset> Sets = new List<LocalRRset>();

	public Response(MergeRequest MR) { }

	public IEnumerator<LocalRRset> GetEnumerator() { return Sets.GetEnumerator(); }
	IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

/// <summary>
/// A value that replies vote for: each reply carrying it adds its entropy, and once the total
/// reaches Cache.RequiredBits the value is checked in every reply that carried it.
/// </summary>
class CI {
	public int Value;
	int Entropy;
	bool Checked;
	List<Response> Carriers = new List<Response>();
	List<LocalRRset> Sets = new List<LocalRRset>();
	List<bool> Optional = new List<bool>();

	public void AddConfidence(int _Entropy, Response RE, LocalRRset L, bool Opt) {
		Entropy += _Entropy;
		if (RE != null && !Checked) {
			Count(RE, L, Opt, 1);
			Carriers.Add(RE); Sets.Add(L); Optional.Add(Opt);
		}
		if (!Checked && Entropy >= Cache.RequiredBits) {
			Checked = true;
			for (int i = 0; i < Carriers.Count; i++) Count(Carriers[i], Sets[i], Optional[i], -1);
			Carriers = null; Sets = null; Optional = null;
		}
	}

	static void Count(Response RE, LocalRRset L, bool Opt, int n) {
		RE.Unchecked += n;
		if (Opt) RE.UncheckedOptional += n;
		if (L != null) L.Unchecked += n;
	}
}

// The candidate values of one quantity: an RRset's record count, or the rcode.
sealed class CI_Set {
	readonly List<CI> L = new List<CI>();

	public void AddConfidence(int Value, int Entropy, Response RE, LocalRRset LS, bool Optional) {
		CI X = L.Find(c => c.Value == Value);
		if (X == null) { X = new CI(); X.Value = Value; L.Add(X); }
		X.AddConfidence(Entropy, RE, LS, Optional);
	}
}

// An owner and type seen in the replies of one MergeRequest; Check votes on its record count.
sealed class RRset : IEquatable<RRset> {
	public Domain Name;
	public QT T;
	public bool Optional;
	public int Marked;
	public readonly CI_Set Check = new CI_Set();
	bool Started;

	public static RRset New(QT T, Domain Owner, byte Section, bool Optional, Set<RRset> RRsets) {
		RRset X = new RRset();
		X.Name = Owner; X.T = T; X.Optional = Optional;
		return RRsets[X];
	}

	// Replies that came before this RRset was first seen count as votes for no records.
	public void Init(int ZeroBits) {
		if (Started) return;
		Started = true;
		if (ZeroBits > 0) Check.AddConfidence(0, ZeroBits, null, null, Optional);
	}

	public bool Equals(RRset x) { return x.Name == Name && x.T == T; }
	public override int GetHashCode() { return Name.GetHashCode() + (int)T; }
}

// One record of an RRset, with the votes of the replies that carried it.
sealed class RR : CI, IEquatable<RR> {
	public RRset S;
	public Single D;
	public int DupCheck;

	public static RR New(RRset S, Single D, Set<RR> RRs) {
		RR X = new RR();
		X.S = S; X.D = D;
		return RRs[X];
	}

	public bool Equals(RR x) { return x.S == S && x.D.GetT == D.GetT && x.D.EqualTo(D); }
	public override int GetHashCode() { return S.GetHashCode() + D.GetHashCode(); }
}

// The part of one RRset that one reply carries.
sealed class LocalRRset : IEnumerable<RR> {
	public readonly RRset S;
	public int Unchecked;
	readonly List<RR> L = new List<RR>();

	LocalRRset(RRset _S) { S = _S; }

	public static LocalRRset New(RRset S, Response RE) {
		foreach (LocalRRset X in RE.Sets) if (X.S == S) return X;
		LocalRRset N = new LocalRRset(S);
		RE.Sets.Add(N);
		return N;
	}

	public int Count { get { return L.Count; } }
	public void Add(RR X) { L.Add(X); }

	public IEnumerator<RR> GetEnumerator() { return L.GetEnumerator(); }
	IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}
