using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Hash set that hands back the stored element equal to a key, so equal values can share one
/// instance. Enumeration walks a copy, so the element in hand (or any other) may be removed.
/// </summary>
sealed class Set<T> : IEnumerable<T> {
	readonly Dictionary<T, T> D;

	public Set() { D = new Dictionary<T, T>(); }
	public Set(IEqualityComparer<T> Eq) { D = new Dictionary<T, T>(Eq); }

	public int Count { get { return D.Count; } }

	// Finds or adds Key, and returns the stored element.
	public T this[T Key] { get { bool Found; return Lookup(Key, 0, out Found); } }

	public T Lookup(T Key, uint Hash, out bool Found) {
		T V;
		Found = D.TryGetValue(Key, out V);
		if (Found) return V;
		D[Key] = Key;
		return Key;
		}

	public T Look(T Key) { T V; D.TryGetValue(Key, out V); return V; }
	public T Look(T Key, uint Hash) { return Look(Key); }

	// Stores X in place of an equal element; says whether one was there.
	public bool Include(T X) {
		bool Had = D.Remove(X);
		D[X] = X;
		return Had;
		}

	public bool Remove(T Key) { return D.Remove(Key); }

	public IEnumerator<T> GetEnumerator() { return new List<T>(D.Values).GetEnumerator(); }
	IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
