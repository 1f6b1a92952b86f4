/*
 * Hash containers built on Set<BT>. BigSet spreads keys over 8192 buckets that are created lazily,
 * picks a bucket by the low bits of the comparer's hash, and keeps a running Count. Map keeps
 * key/value Pairs in one Set, and BigMap keeps them in a BigSet. In both maps a Pair's equality
 * and hash look only at the key, so a probe pair carrying default(BT) matches the stored pair and
 * its value.
 */
using System;
using System.Collections;
using System.Collections.Generic;

sealed class BigSet<BT> : IEnumerable<BT> {
	/// <summary>
	/// 8&lt;&lt;10 is 8192, a power of two, so Hash &amp; (Slots - 1) keeps the low 13 bits; a hash
	/// of 0x12345 lands in bucket 0x345 (837).
	/// </summary>
	const int Slots = 8<<10;
	/// <summary>
	/// Rises when the indexer's Lookup reports the key not found and falls only on a successful
	/// Remove; Look never changes it.
	/// </summary>
	public int Count;

	IEqualityComparer<BT> Eq;

	Set<BT>[] A = new Set<BT>[Slots];

	public BigSet(IEqualityComparer<BT> _Eq) { Eq = _Eq; }

	public BT this[BT Key] {
		get {
			// The cast to uint keeps a negative hash code from giving a negative index after the
			// mask.
			uint Hash = (uint)Eq.GetHashCode(Key);
			Set<BT> S = A[Hash & (Slots - 1)];
			if (S == null) {
				S = new Set<BT>(Eq);
				A[Hash & (Slots - 1)] = S;
				}
			bool Found;
			BT Result = S.Lookup(Key, Hash, out Found);
			if (!Found) Count++;
			return Result;
			}
		}

	/// <summary>
	/// Unlike the indexer, Look creates no bucket and leaves Count alone; an empty bucket yields
	/// default(BT).
	/// </summary>
	public BT Look(BT Key) {
		uint Hash = (uint)Eq.GetHashCode(Key);
		Set<BT> S = A[Hash & (Slots - 1)];
		if (S == null) return default(BT);
		return S.Look(Key, Hash);
		}

	/// <summary>
	/// Count is only lowered when the key was present.
	/// </summary>
	public void Remove(BT Key) {
		uint Hash = (uint)Eq.GetHashCode(Key);
		Set<BT> S = A[Hash & (Slots - 1)];
		if (S != null && S.Remove(Key)) Count--;
		}

	// Enumeration is non-atomic unless all threads hold the big lock.
	public IEnumerator<BT> GetEnumerator() {
		// Walks the buckets in slot order, skips null ones, and yields each bucket's keys in turn.
		for (int SlotIndex = 0; SlotIndex < A.Length; SlotIndex++) {
			Set<BT> S = A[SlotIndex];
			if (S != null)
				foreach (BT Key in S)
					yield return Key;
			}
		}

	IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

sealed class Map<KT,BT> {
	// A set of pairs where equality and hashing are based on the key only.
	public struct Pair : IEquatable<Pair> {
		public KT K;
		public BT V;
		public bool Equals(Pair x) {
			// Two null keys count as equal, and a null key never matches a non-null one.
			if (K == null && x.K == null) return true;
			if (K == null) return false;
			if (x.K == null) return false;
			return K.Equals(x.K);
			}
		public override int GetHashCode() { return K.GetHashCode(); }
		public Pair(KT _K, BT _V) { K = _K; V = _V; }
		}
	class PairComparer : IEqualityComparer<Pair> {
		IEqualityComparer<KT> Ec;
		public bool Equals(Pair x, Pair y) {
			if (x.K == null && y.K == null) return true;
			if (x.K == null) return false;
			if (y.K == null) return false;
			return Ec.Equals(x.K, y.K);
			}
		public int GetHashCode(Pair x) { return Ec.GetHashCode(x.K); }
		public PairComparer(IEqualityComparer<KT> _Ec) { Ec = _Ec; }
		}

	public Set<Pair> S;

	public BT this[KT K] {
		get {
			Pair Z = new Pair(K, default(BT));
			Z = S.Look(Z);
			return Z.V;
			}
		set {
			S.Include(new Pair(K, value));
			}
		}

	public void Remove(KT K) {
		Pair Z = new Pair(K, default(BT));
		S.Remove(Z);
		}

	public Map() { S = new Set<Pair>(); }
	public Map(IEqualityComparer<KT> _Ec) { S = new Set<Pair>(new PairComparer(_Ec)); }
	}

sealed class BigMap<KT,BT> {
	struct Pair : IEquatable<Pair> {
		public KT K;
		public BT V;
		public bool Equals(Pair x) {
			if (K == null && x.K == null) return true;
			if (K == null) return false;
			if (x.K == null) return false;
			return K.Equals(x.K);
			}
		public override int GetHashCode() { return K.GetHashCode(); }
		public Pair(KT _K, BT _V) { K = _K; V = _V; }
		}
	class PairComparer : IEqualityComparer<Pair> {
		IEqualityComparer<KT> Ec;
		public bool Equals(Pair x, Pair y) {
			if (x.K == null && y.K == null) return true;
			if (x.K == null) return false;
			if (y.K == null) return false;
			return Ec.Equals(x.K, y.K);
			}
		public int GetHashCode(Pair x) { return Ec.GetHashCode(x.K); }
		public PairComparer(IEqualityComparer<KT> _Ec) { Ec = _Ec; }
		}

	BigSet<Pair> S;

	public BT this[KT K] {
		get {
			Pair Z = new Pair(K, default(BT));
			Z = S.Look(Z);
			return Z.V;
			}
		// The indexer returns the existing pair when the key is present, so that pair is removed
		// first and the new value takes its place.
		set {
			Pair Z = new Pair(K, value);
			S.Remove(Z);
			Z = S[Z];
			}
		}

	public void Remove(KT K) {
		Pair Z = new Pair(K, default(BT));
		S.Remove(Z);
		}

	public BigMap(IEqualityComparer<KT> _Ec) { S = new BigSet<Pair>(new PairComparer(_Ec)); }
	}
