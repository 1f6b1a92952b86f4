/*
 * Parses, writes and compares the DNSSEC record data types: keys, signatures, delegation digests
 * and NSEC/NSEC3 denial records. Each class reads its fields from a DnsDataInput in wire order in
 * one constructor and writes them back in the same order in Write. A second constructor builds a
 * record locally for signing, with category and TTL set by hand. DNSKEY derives its KeyTag through
 * KeyTagAcc whenever it is built, and NSEC and NSEC3 encode and query their type lists through
 * BitMap. NSEC3 reuses NSEC3PARAM's fields and Write, then appends its hash and bitmap.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

/// <summary>
/// KeyTag and DsValidated are not part of the wire data. KeyTag is recomputed in both constructors,
/// so changing Flags, Alg or PublicKey afterwards needs another ComputeTag call.
/// </summary>
class DNSKEY : Single {
    public ushort Flags;
    public byte Protocol;
    public Algorithm Alg;
    public byte[] PublicKey;
    public ushort KeyTag;
    public bool DsValidated;

    public override QT GetT { get { return QT.DNSKEY; } }

    public DNSKEY (DnsDataInput Rx) {
        Flags = Rx.Read16();
        Protocol = Rx.Read8();
        Alg = (Algorithm)Rx.Read8();
        PublicKey = Rx.ReadBase64();
        ComputeTag();
    }

    public DNSKEY (Algorithm _Alg, RSA_PrivateKey Secret, bool KSK) {
        // Both values set the zone-key flag; 257 also sets the low flag bit, for a key-signing
        // key.
        Flags = (ushort)(KSK ? 257 : 256);
        // Protocol 3 is the only value DNSSEC accepts in a DNSKEY.
        Protocol = 3;
        Alg = _Alg;
        PublicKey = Secret.PublicKey();
        ComputeTag();

        // Artificial initialization.
        Category = DCAT.Apex;
        // 172800 seconds is two days.
        TTL = 172800;
    }

    /// <summary>
    /// Sums the RDATA as 16-bit big-endian words: bytes at even offsets go in the high half, odd
    /// ones in the low half. Flags fills offsets 0 and 1, Protocol offset 2 and Alg offset 3, so
    /// key byte ix sits at offset 4 + ix and has the same parity as ix. Example: Flags 256,
    /// Protocol 3, Alg 8 and key bytes {1,2} give 0x0100 + 0x0308 + 0x0102 = 0x050A.
    /// </summary>
    public void ComputeTag() {
        KeyTagAcc KT = new KeyTagAcc();
        KT.Add(Flags);
        KT.Add(false, Protocol);
        KT.Add(true, (byte)Alg);
        for (int ix = 0; ix < PublicKey.Length; ix++)
            KT.Add((ix & 1) != 0, PublicKey[ix]);
        KeyTag = (ushort)KT.Value();
    }

    public override void Write (DnsTx Tx) {
        Tx.Put16(Flags);
        Tx.Put8(Protocol);
        Tx.Put8((byte)Alg);
        Tx.PutBytes(PublicKey);
    }

    /// <summary>
    /// TTLs are compared through Data.EqualTTL rather than ==, and KeyTag and DsValidated are
    /// ignored.
    /// </summary>
    public override bool EqualTo (Single _D) {
        DNSKEY D = (DNSKEY)_D;
        return
            D.Flags == Flags
            && D.Protocol == Protocol
            && D.Alg == Alg
            && BA.Equal(D.PublicKey, PublicKey)
            && Data.EqualTTL(D.TTL, this.TTL);
    }
}

/// <summary>
/// Status is kept alongside the wire fields but is never written or compared.
/// </summary>
class RRSIG : Single {
    public QT TypeCovered;
    public Algorithm Alg;
    public byte Labels;
    public int OriginalTTL;
    public uint SignatureExpiration;
    public uint SignatureInception;
    public ushort KeyTag;
    public Domain SignerName;
    public byte[] Signature;

    // This is just so when the validation comes in, we can
    // keep track of them.
    public AS Status;

    public override QT GetT { get { return QT.RRSIG; } }

    public RRSIG (DnsDataInput Rx) {
        TypeCovered = Rx.ReadType();
        Alg = Rx.ReadAlgorithm();
        Labels = Rx.Read8();
        OriginalTTL = Rx.Read32();
        SignatureExpiration = Rx.ReadTime();
        SignatureInception = Rx.ReadTime();
        KeyTag = Rx.Read16();
        SignerName = Rx.ReadName();
        Signature = Rx.ReadBase64();
    }

    public RRSIG (SimpleRRset S) {
        TypeCovered = S.T;
        Labels = S.Owner.Level;
        // A wildcard owner counts one label fewer than its Level.
        if (S.Owner.L == Label.Wildcard) Labels--;
        OriginalTTL = S.Values[0].TTL;
        TTL = OriginalTTL;

        // Inception is one day before current time, expiration 10 days after
        // whatever the TTL is.
        uint T = (uint)ZoneSigner.DnssecClock;
        // Example: a clock of 1,000,000 and a TTL of 3600 give inception 913,600 and expiration
        // 1,867,600. The uint subtraction wraps if the clock is below 86400.
        SignatureInception = T - 86400;
        SignatureExpiration = T + (uint)TTL + 864000;
        // Category is taken from the first value, as OriginalTTL is, so Values must hold at least
        // one record.
        Category = S.Values[0].Category;
    }

    public byte[] SigToWire() {
        DnsTx Tx = new DnsTx(this, true);
        return Tx.TrimBuffer();
    }

    public override void Write(DnsTx Tx) {
        Tx.Put16((int)TypeCovered);
        Tx.Put8((byte)Alg);
        Tx.Put8(Labels);
        Tx.Put32(OriginalTTL);
        Tx.PutTime(SignatureExpiration);
        Tx.PutTime(SignatureInception);
        Tx.Put16(KeyTag);
        Tx.PutNameU(SignerName);
        // In canonical mode the Signature is omitted, leaving only the fields that precede it.
        if (!Tx.Canon) Tx.PutBytes(Signature);
    }

    /// <summary>
    /// SignerName is compared by reference, so two signatures match only when they hold the same
    /// Domain object.
    /// </summary>
    public override bool EqualTo (Single _D) {
        RRSIG D = (RRSIG)_D;
        return
            D.TypeCovered == TypeCovered
            && D.Alg == Alg
            && D.Labels == Labels
            && D.OriginalTTL == OriginalTTL
            && D.SignatureExpiration == SignatureExpiration
            && D.SignatureInception == SignatureInception
            && D.KeyTag == KeyTag
            && ((Object)D.SignerName == (Object)SignerName)
            && BA.Equal(D.Signature, Signature)
            && Data.EqualTTL(D.TTL, this.TTL);
    }

    // Use this because signatures are retained separately, but at some point they are also retained within records.
    public override int GetHashCode()
    { return KeyTag + (int)TypeCovered; }

    // If RRset has both a signature retained within it and as part of the
    // signature collection, this method puts the name an extra time into a signature
    // response, but no other methods are involved, so putting in extras can
    // only be fixed this way.
    public override Data Remove (QT T, DCAT _Category)
    {
        // Returning this keeps the signature. Returning null drops it, which happens only for a
        // signature that covers type T in the same category.
        if (T != TypeCovered || Category != _Category) return this;
        else return null;
    }

    // Turns out this is pretty complicated - sometimes signature comes along with the RRset, sometimes
    // it has to be retrieved separately, depending on where an answer is lifted from.
    public override void FetchSignature (RecordList L, QT T, Domain Name, DCAT Category)
    {
        // Wraps this signature in a new DnsRecord under Name only when the covered type and
        // category match and AbsTTL has not fallen behind Cache.Clock. Otherwise L is left
        // unchanged.
        if (T == TypeCovered && Category == this.Category && (this.AbsTTL >= Cache.Clock))
            L.Add (new DnsRecord (Name, QT.RRSIG, 1, this, null));
    }
}

/// <summary>
/// KeyTag is held as an int but written with Put16, so only its low 16 bits reach the wire.
/// </summary>
class DS : Single {
    public int KeyTag;
    public Algorithm Alg;
    public DigestType DT;
    public byte[] Digest;

    public DS (DnsDataInput Rx) {
        KeyTag = Rx.Read16();
        Alg = Rx.ReadAlgorithm();
        // ReadDigest is steered by Alg and also yields the digest type through DT.
        this.Digest = Rx.ReadDigest(Alg, out DT);
    }

    public DS() { }
    public override QT GetT { get { return QT.DS; } }

    public override void Write(DnsTx Tx) {
        Tx.Put16 (KeyTag);
        Tx.Put8 ((byte)Alg);
        Tx.Put8 ((byte)DT);
        Tx.PutBytes (Digest);
    }

    public override bool EqualTo (Single _D) {
        DS D = (DS)_D;
        return
            D.KeyTag == KeyTag
            && D.Alg == Alg
            && D.DT == DT
            && BA.Equal(D.Digest, Digest);
    }
}

class CDS : DS {
    public override QT GetT { get { return QT.CDS; } }
    public CDS (DnsDataInput Rx) : base(Rx) { }
    /// <summary>
    /// Builds the SHA-256 digest record for key k at the zone apex, copying k's KeyTag and Alg.
    /// Both DNSKEY constructors compute that KeyTag beforehand.
    /// </summary>
    public CDS (Domain Zone, DNSKEY k) {
        KeyTag = k.KeyTag;
        Alg = k.Alg;
        DT = DigestType.SHA256;
        Digest = Auth.Hash (Zone, k, DT);
        Category = DCAT.Apex;
        TTL = 172800;
    }
}

/// <summary>
/// Lets NSEC and NSEC3 answer the same question: whether type T is in the record's bitmap.
/// </summary>
interface NSECX {
    bool Test (QT T);
}

class NSEC : Single, NSECX {
    public Domain NextName;
    public byte[] TypeBitMap;

    public NSEC (DnsDataInput Rx) {
        NextName = Rx.ReadName();
        TypeBitMap = Rx.ReadTypeBitMap();
    }

    // Else creating one from whole cloth.
    public NSEC (Domain _NextName, List<QT> TL) {
        // TL is changed in place: NSEC and RRSIG are appended, and BitMap.Create then sorts it.
        // Category is chosen only after TypeBitMap is set, because Test reads it; a list holding
        // SOA marks an apex record.
        NextName = _NextName;
        TL.Add (QT.NSEC);
        TL.Add (QT.RRSIG);
        TypeBitMap = BitMap.Create(TL);
        Category = Test(QT.SOA) ? DCAT.Apex : DCAT.Data;
        TTL = 86400;
    }

    public bool Test(QT T) { return BitMap.Test(TypeBitMap, T); }

    public override QT GetT { get { return QT.NSEC; } }

    public override void Write(DnsTx Tx) {
        Tx.PutNameU(NextName);
        Tx.PutBytes(TypeBitMap);
    }

    public override bool EqualTo (Single _D) {
        NSEC D = (NSEC)_D;
        return ((Object)D.NextName == (Object)NextName)
            && BA.Equal(D.TypeBitMap, TypeBitMap);
    }

    public override int GetHashCode() { return NextName.GetHashCode(); }
}

/// <summary>
/// The reading constructor and Write use the same field order, which NSEC3 relies on by handling
/// these fields first.
/// </summary>
class NSEC3PARAM : Single {
    public Nsec3Hash HashAlgorithm; // SHA1 only for now, could change
    public byte Flags;

    /// <summary>Hash iterations after initial hash/salt has been computed.</summary>
    public ushort Iterations;
    public byte[] Salt;

    public NSEC3PARAM (DnsDataInput Rx) {
        HashAlgorithm = (Nsec3Hash)Rx.Read8();
        Flags = Rx.Read8(); // Always zero
        Iterations = Rx.Read16();
        Salt = Rx.ReadSalt();
    }

    public NSEC3PARAM (NSEC3PARAM p) {
        HashAlgorithm = p.HashAlgorithm;
        Flags = p.Flags;
        Iterations = p.Iterations;
        // Only the array reference is copied, so p and this share one Salt array.
        Salt = p.Salt; // Careful, don't change values though!
    }

    public override QT GetT { get { return QT.NSEC3PARAM; } }

    public override void Write(DnsTx Tx) {
        Tx.Put8((byte)HashAlgorithm);
        Tx.Put8(Flags);
        Tx.Put16(Iterations);
        Tx.PutBytes(Salt, null);
    }

    public override bool EqualTo (Single _D) {
        NSEC3PARAM D = (NSEC3PARAM)_D;
        return D.HashAlgorithm == HashAlgorithm
            && D.Flags == Flags
            && D.Iterations == Iterations
            && BA.Equal(D.Salt, Salt);
    }
}

class NSEC3 : NSEC3PARAM, NSECX {
    public byte[] Hash;
    public byte[] TypeBitMap;

    public NSEC3 (DnsDataInput Rx) : base(Rx) {
        Hash = Rx.ReadExtHex();
        TypeBitMap = Rx.ReadTypeBitMap();
    }

    // Create from whole cloth
    public NSEC3 (NSEC3PARAM p, Domain _NextName, List<QT> TL) : base(p) {
        // Decodes the first label of the next name from base32hex into a 20-byte hash. FromBase32
        // returns null when the label is too short or holds a character outside 0-9 and a-v.
        Hash = Hashing.FromBase32 (p, _NextName.L);
        // A null list gives an empty bitmap, for which Test reports false for every type, ANY
        // included.
        TypeBitMap = (TL == null) ? (new byte [0]) : BitMap.Create(TL);
        Category = DCAT.Data;
        TTL = 86400;
        // Overrides any flags copied from p by the base constructor.
        Flags = 0; // all names included.
    }

    public bool Test(QT T) { return BitMap.Test(TypeBitMap, T); }

    public override QT GetT { get { return QT.NSEC3; } }

    public override void Write(DnsTx Tx) {
        // inherited
        base.Write(Tx);
        Tx.PutBytes(Hash, null);
        Tx.PutBytes(TypeBitMap);
    }

    public override bool EqualTo (Single _D) {
        NSEC3 D = (NSEC3)_D;
        return base.EqualTo(_D)
            && BA.Equal(D.Hash, Hash)
            && BA.Equal(D.TypeBitMap, TypeBitMap);
    }

    /// <summary>
    /// Only the first hash byte is used, so there are at most 256 distinct hash codes; EqualTo
    /// settles collisions.
    /// </summary>
    public override int GetHashCode()
    { return Hash [0]; }
}

/// <summary>
/// Accumulates in an int, and Value folds the carry above bit 16 back in once. Example: ac 0x1FFFF
/// gives (0x1FFFF + 0x1) &amp; 0xFFFF = 0.
/// </summary>
struct KeyTagAcc {
    int ac;
    public void Add (bool odd, byte b)
    { ac += odd ? b : b << 8; }
    public void Add (int u)
    { Add(false, (byte)(u >> 8)); Add(true, (byte)(u & 255)); }
    public int Value () { return (ac + (ac>>16)) & 0xffff; }
}

// Support type used all over for denial of existence.
sealed class BitMap {
    /// <summary>
    /// Walks window blocks laid out as window number, byte length, then bitmap bytes, with bit 0 as
    /// the top bit of the first byte. Example: type 28 falls in window 0 at bit 28, which is byte 3
    /// shifted right by 7 - 4 = 3. A type past the block's length is absent, and blocks are read as
    /// ascending, so a larger window ends the search.
    /// </summary>
    public static bool Test (byte[] Map, QT T) {
        // ANY is answered by whether the map is non-empty, not by any bit.
        if (T == QT.ANY) return Map.Length != 0; // *WEIRD LOGIC* -- affects response logic!
        int t0 = (int)T;
        int win = t0 >> 8;

        int ix = 0;
        while (ix < Map.Length) {
            var w = Map[ix++];
            var len = Map[ix++];
            if (w == win) {
                var loc = t0 & 255;
                if (loc >= len * 8) return false;
                var octet = Map [ix + (loc/8)] >> 7-(loc&7);
                return (octet & 1) != 0;
            }
            if (w > win) break;
            ix += len;
        }
        return false;
    }

    // Create a bitmap of the requested values.
    public static byte[] Create (List<QT> TL) {
        // Sorts the caller's list in place so that types, and therefore windows, come in ascending
        // order.
        TL.Sort();
        List<byte> Ba = new List<byte>();
        int WinID = 0;
        int WinBase = -1; //ensure update 1st time thru loop

        foreach (QT ix in TL) {
            int n = (int)ix;
            int w = n >> 8;
            if (WinBase < 0) // First time through, fix window block
                WinBase = w;
            else if (WinBase != w) { // Current window is different, so write it.
                // Closing a block writes the window number and the byte count so far into the
                // header placeholders at WinID and WinID + 1. The next block starts right after
                // it.
                int L = Ba.Count - WinID - 2; // strlen L field
                Ba[WinID] = (byte)WinBase;
                Ba[WinID + 1] = (byte)L;
                WinBase = w;
                WinID += L + 2;
            }
            int bitnum = n & 255; // for 256 per window.
            int little = bitnum / 8;
            // The two header bytes are counted in arrayid, so the padding loop also reserves them
            // for each new block. Example: types 1 and 15 give {0, 2, 0x40, 0x01}. An empty list
            // gives an empty array, and a repeated type only sets its bit again.
            int arrayid = WinID + 2 + little;
            while (arrayid >= Ba.Count) Ba.Add (0);
            Ba[arrayid] = (byte)(Ba[arrayid] | ((byte)(1 << (7 - (bitnum & 7)))));
        }
        if (WinBase >= 0) {
            int L = Ba.Count - WinID - 2; // strlen L field
            Ba[WinID] = (byte)WinBase;
            Ba[WinID + 1] = (byte)L;
        }
        return Ba.ToArray();
    }
}
