/// <summary>
/// DNS flags controlling the nature of a response.
/// </summary>

internal struct FLAGBITS {                    /* Flags bits */
	/// <summary>
	/// Struct holding the 16-bit DNS header flags word, from QR in the high bit down to RCODE in
	/// the low 4 bits.
	/// </summary>
	public ushort V;

	public OPCODE Opcode {
		get {
			return (OPCODE)((V & 0x7800) >> 11);
		}
	}

	public RC Rcode {
		get {
			// Only the 4 header bits are kept, so extended rcodes from EDNS never appear here.
			return (RC)(V & 0x0F);
		}
		set {
			V = (ushort)((V & 0xFFF0) | (ushort)value);
		}
	}

	public bool QR {  // Response?
		get {
			return (V & 0x8000) != 0;
		}
		set {
			if (value) V |= 0x8000;
			else V &= 0x7FFF;
		}
	}

	public bool AA {  // Authoritative Answer?
		get {
			return (V & 0x0400) != 0;
		}
		set {
			if(value) V |= 0x0400;
			else V &= 0xFBFF;
		}
	}

	public bool TC {  // Response Truncated?
		get {
			return (V & 0x0200) != 0;
		}
	}

	public bool RD {  // Recursion desired?
		get {
			return (V & 0x0100) != 0;
		}
		set {
			if(value) V |= 0x0100;
			else V &= 0xFEFF;
		}
	}

	public bool RA {  // Recursion available?
		get {
			return (V & 0x80) != 0;
		}
		set {
			if(value) V |= 0x0080;
			else V &= 0xFF7F;
		}
	}

	public bool AD {   // Authentic Data?
		get {
			return (V & 0x0020) != 0;
		}
		set {
			if(value) V |= 0x0020;
			else V &= 0xFFDF;
		}
	}

	public bool CD {  // Checking disabled?
		get {
			return (V & 0x0010) != 0;
		}
	}

	/// <summary>
	/// DO is kept outside V because it comes from the EDNS OPT record, not the header.
	/// </summary>
	public bool DO;  // DNSSEC OK bit from EDNS0 packet
}
