/*
 * Decodes a received DNS message from a byte buffer and serves as the binary DnsDataInput that
 * record parsers read through. Parse1 rewinds the buffer and lets the transport header H read its
 * own bytes. Parse2 then reads the flags, the counts, the questions and three record sections from
 * wherever H stopped. Every read advances the shared cursor Ix in network byte order. RRDataStart
 * sets an end mark that the record-data readers use to size their trailing fields.
 */
using System;
using System.Collections.Generic;
using System.Collections;

class DnsRx : DnsDataInput
{
	public Header H;
	int HeaderSize;
	public FLAGBITS F;
	public OPT Opt;
	public List<DnsRecord> Questions = new List<DnsRecord>(1);
	public List<DnsRecord>[] Section = new List<DnsRecord>[3];
	public byte[] Buffer;
	public int N; // Size of datagram
	public int Ix; // Index of next byte to read

	public DnsRx( int BufferSize )
	{
		if (BufferSize > 0) Buffer = new byte[BufferSize];
	} // DnsRx constructor

	public override int Pos() { return Ix; }
	public override Byte Read8()
	{
		return Buffer[Ix++];
	} // Read8

	public override UInt16 Read16()
	{
		uint a = Read8();
		return (UInt16)(a * 256 + Read8());
	} // Read16

	public int Read24()
	{
		int a = Read16();
		return (a << 8) + Read8();
	} // Read24

	public override Int32 Read32()
	{
		int a = Read16();
		return (a << 16) + Read16();
	} // Read32

	public override UInt64 Read64()
	{
		ulong a = Read16();
		a = (a << 16) + Read16();
		a = (a << 16) + Read16();
		a = (a << 16) + Read16();
		return a;
	} // Read64

	public override UInt32 ReadTime()
	{
		uint a = Read16();
		return a * 256u * 256u + Read16();
	} // ReadTime

	public override void RRDataStart()
	{
		int N = Read16();
		// Reads the 16-bit data length and records where this record's data ends, so ReadBytes()
		// and RRDataMore know how far the variable-length part runs.
		RRDataEnd = Ix + N;
	} // RRDataStart

	protected int RRDataEnd;

	public override bool RRDataMore()
	{
		return Ix < RRDataEnd;
	} // RRDataMore

	public override void RRDataCheck()
	{
		if (Ix != RRDataEnd) throw new System.Exception("RRDataEnd");
	} // RRDataCheck

	public override byte[] ReadBytes( int N )
	{
		byte[] Ret = new byte[N];
		for (int i = 0; i < N; i++)
			Ret[i] = Read8();
		return Ret;
	} // ReadBytes

	public override byte[] ReadBytes() { return ReadBytes(RRDataEnd - Ix); }
	public override byte[] ReadHex() { return ReadBytes(); }
	public override byte[] ReadBase64() { return ReadBytes(); }
	public override byte[] ReadBase32DC() { return ReadBytes(); }
	public override byte[] ReadSalt() { int N = Read8(); return ReadBytes(N); }
	public override byte[] ReadExtHex() { int N = Read8(); return ReadBytes(N); }

	public override QT ReadType() { return (QT)Read16(); }
	public override Algorithm ReadAlgorithm() { return (Algorithm)Read8(); }

	public override byte[] ReadDigest(Algorithm Alg, out DigestType DT)
	{
		DT = (DigestType)Read8();
		return ReadHex();
	} // ReadDigest

	public override byte[] ReadTypeBitMap() { return ReadBytes(); }

	public override UInt32 ReadIpAddress()
	{
		UInt32 IP = 0;
		for (int i = 4; i > 0; i--)
			IP = IP * 256 + Read8();
		return IP;
	} // ReadIpAddress

	public override byte[] ReadTestData() { return ReadBytes(); }
	public override byte[] ReadAAAA( out long Scope ) { Scope = 0; return ReadBytes(16); }
	public override byte[] ReadString() { int N = Read8(); return ReadBytes(N); }
	public override Domain ReadName() { return ReadName(null); }

	Domain ReadName( BitArray Case )
	{
		int i;
		int c = Read8();
		if (c == 0) return Domain.Root;
		if (c >= 192) {
			// Name compression means that multiple names can be combined into the same bytes.
			// We use the least significant 6 bits from the length field, and then use the next
			// byte as an offset (in bytes) from the start of the header.
			int Pos = (c - 192) * 256 + Read8();
			// Offsets count as if the message began with a 2-byte ID, which this buffer lacks
			// after HeaderSize, so 2 is subtracted: offset 12 lands at HeaderSize + 10, just past
			// the flags and four counts. The target must lie before the pointer itself.
			int DomainLength = Ix + 2 - HeaderSize;
			if (Pos >= DomainLength - 2) throw new System.Exception("Invalid Compression Offset");
			int Save = Ix;
			Ix = Pos + HeaderSize - 2;

			Domain D = ReadName(Case);

			Ix = Save;
			return D;
		}
		// Normal name - 1 to 63 bytes
		Byte[] domain = new Byte[c];
		for (i = 0; i < c; i++) {
			int cb = Read8();
			// Case gets one bit per letter, true for an uppercase one, so the question's original
			// letter case can be reproduced while the stored name is lowercase; non-letters add no
			// bit.
			if (Case != null && cb >= 'a' && cb <= 'z') Case.Length += 1;
			else if (cb >= 'A' && cb <= 'Z') {
				cb += 32;
				if (Case != null) {
					Case.Length += 1;
					Case[Case.Length-1] = true;
				}
			}
			domain[i] = (byte)cb;
		}
		return Domain.New(domain, ReadName(Case));
	} // ReadName

	public int ReadTTL()
	{
		int TTL = Read32();
		if (TTL < 20) TTL = 20;
		if (TTL > 3456000) TTL = 3456000;
		return TTL;
	} // ReadTTL

	void ReadQuestion()
	{
		BitArray Case = new BitArray(0);
		Domain D = ReadName(Case);
		QT T = (QT)Read16();
		int C = Read16(); // Q Class should be IN, but not checking
		Questions.Add(new DnsRecord(D, T, C, null, Case));
	} // ReadQuestion

	void ReadSection(int sect, int N)
	{
		List<DnsRecord> RRs = new List<DnsRecord>();
		Section[sect] = RRs;
		for (int i = 0; i < N; i++) {
			Domain D = ReadName();
			QT T = (QT)Read16();
			// OPT reads its own fields after the type, and its DO flag is copied into F.
			if (T == QT.OPT) {
				Opt = new OPT(this);
				F.DO = Opt.DO;
			} else {
				int C = Read16();
				Single X = Single.Read(T, ReadTTL(), this);
				// Records of other classes are still fully read, so the cursor moves past them,
				// and are then dropped.
				if (C == 1) // IN
					RRs.Add(new DnsRecord(D, T, C, X, null));
			}
		}
	} // ReadSection

	public void Parse1()
	{
		Ix = 0;
		H.Read(this);
	} // Parse1

	public void Parse2()
	{
		// Everything after the transport header is the DNS message, and ReadName counts
		// compression offsets from this position.
		HeaderSize = Ix;
		if (H != null && !H.HasPayload) return;
		Opt = null;
		Questions.Clear();
		int[] RecordCount = new int[3];
		try {
			F.V = Read16();
			int QRecords = Read16();
			for (int i = 0; i <= 2; i++) RecordCount[i] = Read16();
			for (int i = 0; i < QRecords; i++) ReadQuestion();
			for (int i = 0; i <= 2; i++) ReadSection(i, RecordCount[i]);
		} catch (Exception) {
			F.Rcode = RC.ServerFail;
			Questions = new List<DnsRecord>();
			for (int i = 0; i <= 2; i++)
				Section[i] = new List<DnsRecord>();
		}
	} // Parse2

} // DnsRx
