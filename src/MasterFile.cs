/*
 * Turns master-file text into DnsRecord values. Load opens a file and ReadAll repeats NextEntry
 * and Entry: NextEntry gathers lines into Toks until parentheses balance, and Entry applies a
 * $ORIGIN or $TTL directive or reads owner, TTL, class and type, then lets Single.Read pull the
 * record's fields through the DnsDataInput overrides below. Each override takes tokens from Ix
 * onward. Origin, LastOwner and DefaultTTL carry from one entry to the next, while Toks, DataStart
 * and Ix are reset for every entry. Any error is rethrown with the file name and the entry's first
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Reader of RFC 1035 master (zone) files. Each entry is split into tokens, and the record
// classes then read their fields from the data tokens through the DnsDataInput methods.
class MasterFile : DnsDataInput
{
	TextReader Reader;
	/// <summary>
	/// LastOwner lets an entry whose first line starts with whitespace reuse the owner of the
	/// previous record.
	/// </summary>
	Domain Origin, LastOwner;
	string FileName;
	/// <summary>
	/// Used by every record that has no TTL token, until a $TTL directive replaces it.
	/// </summary>
	int DefaultTTL = 3600;
	int LineNo; // Lines read so far
	int Line; // Line on which the current entry starts
	bool OwnerGiven; // The entry's first line did not start with whitespace
	List<string> Toks = new List<string>(); // Tokens of the current entry
	int DataStart, Ix; // First data token, next token to read

	public MasterFile( TextReader Reader, Domain Origin )
	{
		this.Reader = Reader;
		this.Origin = Origin;
	} // MasterFile constructor

	public static List<DnsRecord> Load( string FileName, Domain Origin )
	{
		using (TextReader R = File.OpenText(FileName))
			return new MasterFile(R, Origin) { FileName = FileName }.ReadAll();
	} // Load

	public List<DnsRecord> ReadAll()
	{
		var Result = new List<DnsRecord>();
		try {
			while (NextEntry()) {
				DnsRecord R = Entry();
				if (R != null) Result.Add(R);
			}
		} catch (Exception e) {
			// Line is the line where the entry starts, not LineNo, so an error inside a multi-line
			// parenthesised entry points to its first line.
			throw new Exception((FileName == null ? "" : FileName + " ") + "line " + Line + ": " + e.Message, e);
		}
		return Result;
	} // ReadAll

	// Reads lines until one whole entry (parentheses balanced) has been split into Toks.
	bool NextEntry()
	{
		Toks.Clear();
		int Depth = 0;
		string L;
		while ((L = Reader.ReadLine()) != null) {
			LineNo++;
			// Line and OwnerGiven are taken only from an entry's first line. Blank or comment-only
			// lines add no tokens, so the next line becomes the first line again.
			if (Toks.Count == 0 && Depth == 0) {
				Line = LineNo;
				OwnerGiven = L.Length > 0 && !char.IsWhiteSpace(L[0]);
			}
			Depth = Split(L, Depth);
			// "x SOA ( a b" followed by "c )" becomes one entry, because the entry only ends once
			// Depth is back to 0.
			if (Depth == 0 && Toks.Count > 0) return true;
		}
		if (Depth != 0) throw new FormatException("unbalanced parentheses");
		return false;
	} // NextEntry

	// Adds the tokens of one line to Toks. Quotes are removed, escapes are kept for Unescape.
	int Split( string L, int Depth )
	{
		int i = 0, n = L.Length;
		while (i < n) {
			char c = L[i];
			if (char.IsWhiteSpace(c)) { i++; continue; }
			// A semicolon starts a comment only outside quotes; inside a quoted string it is
			// handled by the branch below.
			if (c == ';') break;
			if (c == '(') { Depth++; i++; continue; }
			if (c == ')') { if (--Depth < 0) throw new FormatException("unbalanced parentheses"); i++; continue; }
			var S = new StringBuilder();
			if (c == '"') {
				for (i++; ; ) {
					if (i >= n) throw new FormatException("unterminated quoted string");
					c = L[i++];
					if (c == '"') break;
					S.Append(c);
					// The backslash and the character after it are both kept, so an escaped quote
					// does not end the string and Unescape still sees the escape.
					if (c == '\\' && i < n) S.Append(L[i++]);
				}
			} else {
				while (i < n) {
					c = L[i];
					// A token also ends at a parenthesis or quote, so "a(b" gives the tokens a and
					// b with Depth raised by one.
					if (char.IsWhiteSpace(c) || c == ';' || c == '(' || c == ')' || c == '"') break;
					S.Append(c);
					i++;
					if (c == '\\' && i < n) S.Append(L[i++]);
				}
			}
			Toks.Add(S.ToString());
		}
		return Depth;
	} // Split

	// Handles a directive (returning null) or reads one record.
	DnsRecord Entry()
	{
		int i = 0;
		// A $ token is read as a directive only when it stands in the first column.
		if (OwnerGiven && Toks[0].StartsWith("$")) {
			if (Toks.Count != 2) throw new FormatException(Toks[0] + " needs one argument");
			string Dir = Toks[0].ToUpperInvariant();
			if (Dir == "$ORIGIN") Origin = ParseName(Toks[1]);
			else if (Dir == "$TTL") DefaultTTL = (int)Num(Toks[1], int.MaxValue);
			else throw new FormatException("unsupported directive " + Toks[0]);
			return null;
		}
		if (OwnerGiven) LastOwner = ParseName(Toks[i++]);
		else if (LastOwner == null) throw new FormatException("no owner name");

		// Optional TTL and class, in either order.
		int TTL = DefaultTTL;
		for (bool HasTTL = false, HasClass = false; i < Toks.Count; i++) {
			string t = Toks[i];
			if (!HasTTL && t.Length > 0 && char.IsDigit(t[0])) { TTL = (int)Num(t, int.MaxValue); HasTTL = true; }
			else if (!HasClass && string.Equals(t, "IN", StringComparison.OrdinalIgnoreCase)) HasClass = true;
			else break;
		}
		if (i >= Toks.Count) throw new FormatException("missing type");
		QT T = ParseType(Toks[i++]);
		// DataStart is kept so that RRDataStart can rewind Ix and the record's fields can be read
		// again.
		DataStart = Ix = i;

		Single D;
		// For the generic form "\# 4 0a000001", the length 4 must equal the byte count of the
		// joined hex, and the bytes are read as wire data.
		if (Ix < Toks.Count && Toks[Ix] == "\\#") { // RFC 3597 generic data
			Ix++;
			int N = (int)Num(Next(), 65535);
			byte[] B = Hex(Rest());
			if (B.Length != N) throw new FormatException("\\# length " + N + " but " + B.Length + " bytes given");
			D = Single.Read(T, TTL, new DnsRxTemp(B));
		} else D = Single.Read(T, TTL, this);
		return new DnsRecord(LastOwner, T, 1, D, null);
	} // Entry

	string Next() { return Ix < Toks.Count ? Toks[Ix++] : throw new FormatException("missing data"); }

	// All remaining tokens joined together.
	string Rest()
	{
		// Tokens are joined with no separator, so hex or base64 split over spaces or lines becomes
		// one string, for example "0a00 0001" gives "0a000001".
		string S = string.Concat(Toks.GetRange(Ix, Toks.Count - Ix));
		Ix = Toks.Count;
		return S;
	} // Rest

	static ulong Num( string S, ulong Max )
	{
		// NumberStyles.None accepts digits only, so a sign, spaces or a decimal point throw.
		ulong V = ulong.Parse(S, NumberStyles.None, CultureInfo.InvariantCulture);
		return V <= Max ? V : throw new FormatException("number too large: " + S);
	} // Num

	// Token text to bytes, resolving \X and \DDD escapes.
	static byte[] Unescape( string S )
	{
		var B = new List<byte>();
		for (int i = 0; i < S.Length; i++) {
			int c = S[i];
			if (c == '\\' && i + 1 < S.Length) {
				c = S[++i];
				// \DDD must have exactly three decimal digits, up to 255, so "a\046b" gives a, 46,
				// b. Any other escaped character is taken literally.
				if (c >= '0' && c <= '9') {
					if (i + 3 > S.Length) throw new FormatException("bad escape in " + S);
					B.Add((byte)Num(S.Substring(i, 3), 255));
					i += 2;
					continue;
				}
			}
			if (c > 127) throw new FormatException("non-ASCII character in " + S);
			B.Add((byte)c);
		}
		return B.ToArray();
	} // Unescape

	// A name relative to the origin unless it ends with an unescaped dot.
	Domain ParseName( string S )
	{
		if (S == "@") return Origin ?? throw new FormatException("@ with no origin");
		if (S == ".") return Domain.Root;
		var Labels = new List<byte[]>();
		int Start = 0;
		bool Abs = false;
		// The loop runs one step past the end to close the last label. An escaped character is
		// skipped, so "a\.b" stays one label, and an empty label as in "a..b" throws.
		for (int i = 0; i <= S.Length; i++) {
			if (i < S.Length && S[i] == '\\') { i++; continue; }
			if (i < S.Length && S[i] != '.') continue;
			if (i == S.Length && Start == i && Labels.Count > 0) { Abs = true; break; } // Trailing dot
			byte[] L = Unescape(S.Substring(Start, i - Start));
			if (L.Length == 0 || L.Length > 63) throw new FormatException("bad label in name " + S);
			BA.LowerCase(L);
			Labels.Add(L);
			Start = i + 1;
		}
		Domain D = Abs ? Domain.Root : Origin;
		if (D == null) throw new FormatException("relative name " + S + " with no origin");
		for (int k = Labels.Count - 1; k >= 0; k--)
			D = Domain.New(Labels[k], D);
		return D;
	} // ParseName

	static QT ParseType( string S )
	{
		// The letter check stops TryParse from accepting a number. Names must be defined QT
		// members, and any other code needs the TYPEnnn form, for example TYPE65280.
		if (S.Length > 0 && char.IsLetter(S[0]) && Enum.TryParse(S, true, out QT T) && Enum.IsDefined(typeof(QT), T))
			return T;
		if (S.StartsWith("TYPE", StringComparison.OrdinalIgnoreCase))
			return (QT)Num(S.Substring(4), 65535);
		throw new FormatException("unknown type " + S);
	} // ParseType

	static byte[] Hex( string S )
	{
		if (S.Length % 2 != 0) throw new FormatException("odd number of hex digits");
		byte[] B = new byte[S.Length / 2];
		for (int i = 0; i < S.Length; i++) {
			int V = "0123456789abcdef".IndexOf(char.ToLowerInvariant(S[i]));
			if (V < 0) throw new FormatException("bad hex digit '" + S[i] + "'");
			// Each digit shifts the partly built byte by four bits, so "0a" gives 0, then 0*16+10
			// = 10.
			B[i / 2] = (byte)(B[i / 2] * 16 + V);
		}
		return B;
	} // Hex

	// RFC 4648 base32 with the extended hex alphabet, no padding.
	static byte[] Base32Hex( string S )
	{
		var B = new List<byte>();
		int Acc = 0, Bits = 0;
		foreach (char c in S.ToLowerInvariant()) {
			int V = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'v' ? c - 'a' + 10 : -1;
			if (V < 0) throw new FormatException("bad base32hex digit '" + c + "'");
			// Acc keeps only the last 16 bits, and a byte is taken whenever 8 bits are pending.
			// For "vg", 31 and 16 give Acc 1008 with 10 bits, so byte 252 is output and the 2
			// leftover bits are dropped.
			Acc = ((Acc << 5) | V) & 0xFFFF;
			Bits += 5;
			if (Bits >= 8) { Bits -= 8; B.Add((byte)(Acc >> Bits)); }
		}
		return B.ToArray();
	} // Base32Hex

	public override void RRDataStart() { Ix = DataStart; }
	public override bool RRDataMore() { return Ix < Toks.Count; }
	/// <summary>
	/// Throws when the record type stopped reading before the entry's last token.
	/// </summary>
	public override void RRDataCheck() { if (Ix < Toks.Count) throw new FormatException("unexpected data " + Toks[Ix]); }

	public override int Pos() { return Ix; }
	public override byte Read8() { return (byte)Num(Next(), 255); }
	public override ushort Read16() { return (ushort)Num(Next(), 65535); }
	public override int Read32() { return (int)Num(Next(), uint.MaxValue); }
	public override ulong Read64() { return Num(Next(), ulong.MaxValue); }
	public override uint ReadTime() { return (uint)DateConv.Parse(Next()); }

	public override Domain ReadName() { return ParseName(Next()); }
	public override byte[] ReadBytes() { return Hex(Rest()); }
	public override byte[] ReadBytes( int N )
	{
		byte[] B = Hex(Rest());
		// Uses every remaining token, and the decoded length must equal N exactly.
		return B.Length == N ? B : throw new FormatException(N + " bytes expected, " + B.Length + " given");
	} // ReadBytes

	public override uint ReadIpAddress()
	{
		string[] P = Next().Split('.');
		if (P.Length != 4) throw new FormatException("bad IPv4 address");
		uint IP = 0;
		foreach (string p in P) IP = IP * 256 + (uint)Num(p, 255);
		return IP;
	} // ReadIpAddress

	public override byte[] ReadAAAA( out long Scope )
	{
		IPAddress A = IPAddress.Parse(Next());
		if (A.AddressFamily != AddressFamily.InterNetworkV6) throw new FormatException("bad IPv6 address");
		// The scope comes from a suffix such as "fe80::1%3".
		Scope = A.ScopeId;
		return A.GetAddressBytes();
	} // ReadAAAA

	public override byte[] ReadString()
	{
		byte[] B = Unescape(Next());
		return B.Length <= 255 ? B : throw new FormatException("string longer than 255");
	} // ReadString

	public override byte[] ReadBase64() { return Convert.FromBase64String(Rest()); }
	public override byte[] ReadBase32DC() { return Base32Hex(Next()); }
	public override byte[] ReadExtHex() { return Base32Hex(Next()); }
	public override byte[] ReadHex() { return Hex(Rest()); }
	public override byte[] ReadTestData() { return Hex(Rest()); }
	/// <summary>
	/// A lone "-" stands for an empty salt.
	/// </summary>
	public override byte[] ReadSalt() { string S = Next(); return S == "-" ? new byte[0] : Hex(S); }

	public override QT ReadType() { return ParseType(Next()); }
	public override byte[] ReadTypeBitMap()
	{
		var L = new List<QT>();
		while (Ix < Toks.Count) L.Add(ParseType(Next()));
		return BitMap.Create(L);
	} // ReadTypeBitMap

	public override Algorithm ReadAlgorithm()
	{
		string S = Next();
		// A token starting with a digit is an algorithm number up to 255; anything else must name
		// a defined Algorithm.
		if (S.Length > 0 && char.IsDigit(S[0])) return (Algorithm)Num(S, 255);
		if (Enum.TryParse(S, true, out Algorithm A) && Enum.IsDefined(typeof(Algorithm), A)) return A;
		throw new FormatException("unknown algorithm " + S);
	} // ReadAlgorithm

	public override byte[] ReadDigest( Algorithm Alg, out DigestType DT )
	{
		// The digest type is a number token, and the digest is the hex of all remaining tokens.
		DT = (DigestType)Read8();
		return ReadHex();
	} // ReadDigest

} // MasterFile
