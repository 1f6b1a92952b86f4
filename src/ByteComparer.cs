/*
 * Lets byte arrays act as keys in hashed collections and be sorted. It uses content equality and
 * the same hash as BA, and ordering comes from BA.Cf, through one shared Instance.
 */
using System.Collections.Generic;

internal sealed class ByteComparer: IEqualityComparer<byte[]>, IComparer<byte[]> {
	public static ByteComparer Instance = new ByteComparer();
	public bool Equals(byte[] A, byte[] B) {
		int N = A.Length;
		if (B.Length != N) return false;

		for (int i = 0; i < N; i++)
			if (A[i] != B[i]) return false;

		return true;
	}

	public int GetHashCode(byte[] x) {
		int N = 0;

		foreach (byte b in x)
			N = (N * 257) | b;

		return N;
	}

	public int Compare(byte[] a, byte[] b) {
		return BA.Cf(a, b);
	}
 }
