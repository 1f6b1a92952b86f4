/*
 * Byte-array helpers for DNS names and keys: equality, hashing, a bytewise ordering that Covers
 * uses for range checks, hex conversion, slicing and ASCII lower-casing. HexDecode(prefix, data)
 * passes the text through ToBytes and then through the per-character decoder.
 */
using System;

internal sealed class BA {
	static string HexAlphabet = "0123456789ABCDEF";

	public static bool Equal(byte[] A, byte[] B) {
		int N = A.Length;

		if (B.Length != N) return false;

		for (int i = 0; i < N; i++)
			if (A[i] != B[i]) return false;

		return true;
	}

	public static int GetHashCode(byte[] x) {
		int N = 0;

		foreach (byte b in x)
			N = (N * 257) | b;

		return N;
	}

	/// <summary>DNS sorting. Note: NOT symmetric</summary>
	public static int Cf(byte[] A, byte[] B) {
		// Compares unsigned bytes up to the shorter length; if those all match, the longer array
		// sorts after, so "ab" follows "a".
		int M = A.Length;
		if (M > B.Length) M = B.Length;

		for (int i = 0; i < M; i++) {
			if (A[i] != B[i]) {
				if (A[i] >= B[i])
					return 1;
				else
					return -1;
			}
		}

		if (A.Length != B.Length) {
			if (A.Length >= B.Length)
				return 1;
			else
				return -1;
		}

		return 0;
	}

	/// <summary>
	/// True when Name lies strictly between Before and After. If Before is not below After, the
	/// range wraps: with Before "m" and After "c", both "z" and "a" are covered but "f" is not.
	/// </summary>
	public static bool Covers(byte[] Before, byte[] Name, byte[] After) {
		if (Cf(Before, After) >= 0)
			return Cf(Before, Name) < 0 || Cf(Name, After) < 0;
		else
			return Cf(Before, Name) < 0 && Cf(Name, After) < 0;
	}

	public static byte[] HexDecode(String prefix, String data) {
		if (!data.StartsWith(prefix)) return null;

		byte[] B = ToBytes(data, prefix.Length);

		return HexDecode(B);
	}

	/// <summary>
	/// Characters outside 0-9, a-f and A-F decode as 0.
	/// </summary>
	static byte HexDecode(byte b) {
		if (b >= '0' && b <= '9') return (byte)(b - '0');
		if (b >= 'a' && b <= 'f') return (byte)(b + 10 - 'a');
		if (b >= 'A' && b <= 'F') return (byte)(b + 10 - 'A');
		return 0;
	}

	// Characters argument known to be even length and in [a-zA-Z0-9]+
	static byte[] HexDecode(byte[] b) {
		// An odd trailing character is dropped by the halving.
		byte[] r = new byte[b.Length / 2];

		for (int i = 0; i < r.Length; i++)
			r[i] = (byte)((HexDecode(b[i * 2]) << 4) | (HexDecode(b[i * 2 + 1])));

		return r;
	}

	public static string Hex(byte[] x) {
		char[] seq = new Char[x.Length * 2];

		for (int i = 0; i < x.Length; i++) {
			byte b = x[i];
			// Digits are upper-case with the high nibble first, so 0xAB (171) gives 171/16 = 10 →
			// 'A' and 171%16 = 11 → 'B'.
			seq[i * 2] = HexAlphabet[b / 16];
			seq[i * 2 + 1] = HexAlphabet[b % 16];
		}

		return new String(seq);
	}

	/// <summary> String 's' to byte[], from character at position 'Offset' on </summary>
	public static byte[] ToBytes(string s, int Offset) {
		int N = s.Length - Offset;
		byte[] B = new byte[N];

		for (int i = 0; i < N; i++)
			B[i] = (byte)s[Offset + i];

		return B;
	}

	public static byte[] Concat(byte[] a, byte[] b) {
		int an = a.Length;
		int bn = b.Length;
		byte[] r = new byte[an + bn];

		Buffer.BlockCopy(a, 0, r, 0, an);
		Buffer.BlockCopy(b, 0, r, an, bn);

		return r;
	}

	public static byte[] Extract(byte[] a, int start, int length) {
		byte[] t = new byte[length];

		Buffer.BlockCopy(a, start, t, 0, length);
		return t;
	}

	public static void LowerCase(byte[] L) {
		for (int i = 0; i < L.Length; i++) {
			byte b = L[i];
			if (b >= 'A' && b <= 'Z') {
				b += 32;
				L[i] = b;
			}
		}
	}
}
