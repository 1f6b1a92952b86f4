using System;

/// <summary>
/// Class DnsTx wraps a byte buffer for constructing DNS messages.
/// </summary>
internal sealed class DnsTx {
	/// <summary>
	/// Class that builds a DNS message. Writes past the end or at negative indexes are skipped
	/// while Ix still advances, so the intended size stays known.
	/// </summary>
	public readonly byte[] Buffer;
	public int Ix;
	public bool Canon;
	public bool CanOverflow = true;
	bool Overflowed;

	int HeaderSize;
	int Reserve;

	Map<Domain, int> Compress;

	public DnsTx(int N) {
		Buffer = new byte[N];
	}

	public DnsTx(int HeaderSize, SimpleQuery Sq) {
		this.HeaderSize = HeaderSize;
		// The size is header + 12-byte DNS header - 2 + name + 4 for type and class. The OPT RR
		// adds 11 bytes, or 15 plus the ID bytes when ExtID is present.
		int N = HeaderSize + 10 + Sq.Name.IoLength + 4;

		if (Sq.Edns) {
			if (Sq.ExtID == null) N += 11; else N += 15 + Sq.ExtID.Length;
		}

		Buffer = new byte[N];
		Ix = HeaderSize;

		// DNS header
		Put16(0);   // ID
		Put16(1);   // QDCOUNT
		Put16(0);   // ANSCOUNT
		Put16(0);   // NSCOUNT
		Put16(Sq.Edns ? 1 : 0);       // ARCOUNT

		// query
		PutName(Sq.Name, Sq.Case, true);
		Put16((int)Sq.T);
		Put16(1);

		// EDNS0
		if (Sq.Edns) {
			Put8(0);                 // 0
			Put16((int)QT.OPT);      // 41
			Put16(Sq.EdnsResponseBufferSize);  // 4096
			Put8(0);        // extrcode
			Put8(0);        // version
			Put16(0x8000);  // Z DO

			if (Sq.ExtID != null) {
				Put16(4 + Sq.ExtID.Length);
				Put16((int)OC.Ping);
				Put16(Sq.ExtID.Length);
				PutBytes(Sq.ExtID);
			} else {
				Put16(0);
			}
		}
		// Ix is reset to 0 so the caller can write its own transport header into the first
		// HeaderSize bytes.
		Ix = 0;
	}

	public DnsTx(Single D, bool _Canon) {
		Buffer = new byte[5000];
		Canon = _Canon;
		D.Write(this);
	}

	public DnsTx(Domain D) {
		Buffer = new byte[5000];
		Canon = true;
		PutNameU(D);
	}

	// Store a byte if it falls inside the buffer
	public void Put8(int b) {
		if (Ix >= 0 && Ix < Buffer.Length) Buffer[Ix] = (byte)b;

		Ix++;
	}

	// Copy bytes with bounds check
	public void PutSlice(byte[] d, int offset, int N) {
		// We do not have negative indexes.
		// Split data, so that a part goes in negative indexes and part in positives.
		if (Ix < 0) {
			// Which part is negative?
			int NegCpy = -Ix;
			// Bytes aimed at negative offsets are dropped, and the rest is copied starting at
			// index 0.
			if (NegCpy > N) NegCpy = N;

			Ix += NegCpy;
			offset += NegCpy;
			N -= NegCpy;

			if (N == 0) return;
		}

		// Room is measured up to Reserve, which keeps space at the end for the OPT record.
		int BytesToCopy = Buffer.Length - Reserve - Ix;
		if (BytesToCopy >= 0) { // Is there any room in buffer?
			if (BytesToCopy > N) BytesToCopy = N;
			System.Buffer.BlockCopy(d, offset, Buffer, Ix, BytesToCopy);
		}

		Ix += N;
	}

	bool CheckOverflow() {
		if (CanOverflow && Ix > Buffer.Length - Reserve)
			Overflowed = true;

		return Overflowed;
	}

	public void PutBytes(byte[] d) {
		PutSlice(d, 0, d.Length);
	}

	public byte[] TrimBuffer() {
		if (Ix < Buffer.Length)
			return BA.Extract(Buffer, 0, Ix);

		return Buffer;
	}

	public void Put16(int i) {
		Put8(i >> 8);
		Put8(i & 0xFF);
	}

	public void Put24(int i) {
		Put8(i >> 16);
		Put16(i & 0xFFFF);
	}

	public void Put32(int i) {
		Put16(i >> 16);
		Put16(i & 0xFFFF);
	}

	public void PutU32(uint i) {
		Put16((int)(i >> 16));
		Put16((int)i & 0xFFFF);
	}

	public void Put64(ulong u) {
		PutU32((uint)(u >> 32));
		PutU32((uint)(u & 0xFFFFFFFF));
	}

	// Identical to put32(), but takes a uint argument
	public void PutTime(uint i) {
		PutU32(i);
	}

	public void PutBytes(byte[] L, BitStream Case) {
		Put8(L.Length);

		for (int i = 0; i < L.Length; i++) {
			byte b = L[i];
			if (b >= 'a' && b <= 'z' && Case != null && Case.GetBit()) b -= 32;

			Put8(b);
		}
	}

	public void PutName(Domain Name) {
		PutName(Name, null, true);
	}

	public void PutNameU(Domain Name) {
		PutName(Name, null, false);
	}

	public void PutName(Domain Name, BitStream Case, bool CompressOn) {
		do {
			if (!Name.IsRoot) {
				int ptr = 0;
				if (CompressOn && Compress != null)
					ptr = Compress[Name];

				if (ptr > 0) {
					Put8(0xC0 + (ptr / 256));
					Put8(ptr % 256);
					return;
				}

				if (CompressOn && Compress != null) {
					// Compression offsets count from the start of the DNS message. The extra 2
					// allows for the length of the name just written.
					int NextPos = Ix + 2 - HeaderSize;

					// Offsets must fit in the 14 bits of a compression pointer, which is why the
					// limit is 16384.
					if (NextPos < 16384)
						Compress[Name] = NextPos;
				}
			}

			PutBytes(Name.L, Case);
			Name = Name.Parent;
		} while (Name != null);
	}

	// Note: Also see: RR.Write()
	public void PutTTL(int TTL) {
		if (TTL < 0) TTL = 0;

		Put32(TTL);
	}

	public void PutString(byte[] d) {
		Put8(d.Length);
		PutBytes(d);
	}

	// Put Single D
	void PutData(Single D) {
		// Two bytes are skipped for RDLENGTH, which is filled in after the data is written and its
		// length is known.
		Ix += 2;
		int oldIx = Ix;

		D.Write(this);

		int newIx = Ix;
		Ix = oldIx - 2;
		Put16(newIx - oldIx);
		Ix = newIx;
	}

	// Put DnsRecord data
	void Put(DnsRecord A) {
		PutName(A.Name);
		Put16((int)A.T);
		Put16(A.C);
		PutTTL(A.D.LiveTTL);
		PutData(A.D);
	}

	// Put a section in message
	void PutSection(RecordList RL, int Sect, int Extra, bool DO, QT Explicit) {
		int Count = 0;
		int SaveIx;

		foreach (DnsRecord A in RL.L) {
			SaveIx = Ix;   // Saves for overflow handling

			if (!Overflowed)
				if (DO || A.T == Explicit || !Meta.IsDnssec(A.T)) { // Leave out superfluous records
					Put(A);
					if (CheckOverflow()) {
						// A record that overflows is rolled back entirely, and no further records
						// in the section are written.
						Ix = SaveIx;
						break;
					}
					Count++;
				}
		}

		// Update counter
		int Save = Ix;
		// The counts begin 4 bytes into the DNS header, after ID and flags. Sect 0, 1 and 2 select
		// ANCOUNT, NSCOUNT and ARCOUNT.
		Ix = HeaderSize + 4 + Sect * 2;
		Put16(Count + Extra);
		Ix = Save;
	}

	// Write a response built in ExternalRequest r.
	public void PutResponse(ExternalRequest R) {
		Compress = new Map<Domain, int>();

		if (CanOverflow && R.Opt != null) {
			// The OPT record is written once first, only to measure its size so that room is
			// reserved at the end. It is then overwritten.
			R.Opt.Write(this);
			Reserve = Ix;
			Ix = 0;
		}

		int opt = R.H.Write(this);

		HeaderSize = Ix;
		// The header writer returns how many bytes of ID it wrote. Ix moves back over them, so
		// flags come right after the ID.
		Ix -= opt;
		HeaderSize -= opt;

		Put16(R.F.V);  // flags

		Domain Q = R.Question;

		// QDCOUNT
		Put16((Q == null) ? 0 : 1);

		// section counts come later
		Ix += 6;

		// Question section
		QT Explicit = QT.Null;

		if (Q != null) {
			Explicit = R.T; // Remember explicit request

			PutName(Q, new BitStream(R.Case), true);
			Put16((int)Explicit);
			Put16(1);
		}

		// Other Sections
		bool DO = R.F.DO;
		PutSection(R.Answers, 0, 0, DO, Explicit);
		PutSection(R.AuthSect, 1, 0, DO, QT.Null);

		if (Overflowed) {
			// Sets TC in the high flags byte (0x0200) when the answer or authority section
			// overflowed.
			Buffer[HeaderSize] |= 2;
		}

		PutSection(R.AdditionalSect, 2, (R.Opt == null) ? 0 : 1, DO, QT.Null);

		if (R.Opt != null) {
			Reserve = 0;
			R.Opt.Write(this);
		}
	}

	public void PutTunnelHeader(bool Response) {
		// This is an anycast request ...
		Put16(0);      // ID
		Put16(Response ? 0x8000 : 0);      // FLAGS
		Put16(0);      // QDCOUNT
		Put16(0);      // ANSCOUNT
		Put16(0);      // NSCOUNT
		Put16(1);      // ARCOUNT

		// No-name OPT pseudo RR with optional data
		Put8(0);       // Domain root
		Put16((int)QT.OPT);  // 41
		Put16(4096);   // Bufsize
		Put8(0);       // extrcode
		Put8(0);       // version
		Put16(0);      // Z (esp. DO bit)

		// Tunneled Option
		Put16(Buffer.Length - (Ix + 2));  // Var. length
		Put16((int)OC.QRPT);
		Put16(Buffer.Length - (Ix + 2));  // Var. length
	}
}
