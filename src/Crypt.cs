using System;
using System.IO;
using NaCl;

/// <summary>
/// NaCl boxes (Curve25519, XSalsa20, Poly1305) of QRP messages, made with this server's key pair
/// from dns/qrp.key. A query carries the sender's public key; its nonce is the ID and 12 zero
/// bytes. A response's nonce is the ID and a random ClearID sent beside the box.
/// </summary>
static class Crypt {
	const string KeyFile = "dns\\qrp.key";
	static byte[] SecretKey, PublicKey;

	// Reads the key pair (secret line, public line, in hex), or makes and saves one.
	public static void LoadKey() {
		StreamReader SR = SafeFile.OpenText(KeyFile);
		if (SR != null) {
			try {
				SecretKey = BA.HexDecode("", SR.ReadLine().Trim());
				PublicKey = BA.HexDecode("", SR.ReadLine().Trim());
			}
			finally { SR.Close(); }
			return;
		}
		Curve25519XSalsa20Poly1305.KeyPair(out SecretKey, out PublicKey);
		StreamWriter SW = SafeFile.CreateText(KeyFile);
		bool Ok = false;
		try {
			SW.WriteLine(BA.Hex(SecretKey));
			SW.WriteLine(BA.Hex(PublicKey));
			Ok = true;
		}
		finally { SafeFile.Close(SW, KeyFile, Ok); }
	}

	static byte[] Seal(byte[] Peer, byte[] Plain, byte[] Nonce) {
		using (var Box = new Curve25519XSalsa20Poly1305(SecretKey, Peer)) {
			byte[] C = new byte[Plain.Length + XSalsa20Poly1305.TagLength];
			Box.Encrypt(C, 0, Plain, 0, Plain.Length, Nonce, 0);
			return C;
		}
	}

	// Leaves the opened packet in Rx, to be read from its start.
	static bool Open(DnsRx Rx, byte[] Peer, byte[] Cipher, byte[] Nonce) {
		using (var Box = new Curve25519XSalsa20Poly1305(SecretKey, Peer)) {
			if (Cipher.Length < XSalsa20Poly1305.TagLength) return false;
			byte[] P = new byte[Cipher.Length - XSalsa20Poly1305.TagLength];
			if (!Box.TryDecrypt(P, 0, Cipher, 0, Cipher.Length, Nonce, 0)) return false;
			Rx.Buffer = P;
			Rx.N = P.Length;
			Rx.Ix = 0;
			return true;
		}
	}

	public static byte[] EncodeQuery(byte[] ServerKey, byte[] Query, byte[] ID, int Token) {
		byte[] Box = Seal(ServerKey, Query, BA.Concat(ID, new byte[12]));
		DnsTx Tx = new DnsTx(2 + 12 + 4 + 32 + Box.Length);
		Tx.Put16((int)QRM.Encrypt);
		Tx.PutBytes(ID);
		Tx.Put32(Token);
		Tx.PutBytes(PublicKey);
		Tx.PutBytes(Box);
		return Tx.Buffer;
	}

	// Rx stands after the token; a box that does not open throws, and the packet is dropped.
	public static SecurityArg DecodeQuery(DnsRx Rx, byte[] ID) {
		byte[] Key = Rx.ReadBytes(32);
		byte[] Box = Rx.ReadBytes(Rx.N - Rx.Ix);
		if (!Open(Rx, Key, Box, BA.Concat(ID, new byte[12])))
			throw new Exception("QRP query does not open");
		return new SecurityArg(Key, ID);
	}

	public static byte[] EncodeResponse(byte[] Response, SecurityArg Sa) {
		byte[] ClearID = Random.Bytes(12);
		byte[] Box = Seal(Sa.PublicKey, Response, BA.Concat(Sa.ID, ClearID));
		DnsTx Tx = new DnsTx(2 + 12 + 12 + Box.Length);
		Tx.Put16((int)QRM.Encrypt);
		Tx.PutBytes(Sa.ID);
		Tx.PutBytes(ClearID);
		Tx.PutBytes(Box);
		return Tx.Buffer;
	}

	public static bool DecodeResponse(DnsRx Rx, byte[] ID, byte[] ClearID, byte[] Data, byte[] ServerKey) {
		return Open(Rx, ServerKey, Data, BA.Concat(ID, ClearID));
	}
}

// What an encrypted query brought: the client's public key and the query ID.
sealed class SecurityArg {
	public readonly byte[] PublicKey;
	public readonly byte[] ID;

	public SecurityArg(byte[] _PublicKey, byte[] _ID) { PublicKey = _PublicKey; ID = _ID; }
}
