using System.Collections.Generic;

// Extension Options within the OPT MetaRecord.
struct Option {
    public OC Code;
    public byte[] Data;
}

// Represents an OPT Metadata RR.
class OPT {
    /// <summary>
    /// DO is the top bit of Flags; setting it leaves the other flag bits unchanged.
    /// </summary>
    public bool DO { get { return (Flags & 0x8000) != 0; } set { Flags = (ushort)(value ? Flags | 0x8000 : Flags & ~0x8000); } }

    // Create from received data.
    public OPT (DnsDataInput Rx) {
        UdpLimit = Rx.Read16();
        ExtRcode = Rx.Read8();
        Version = Rx.Read8();
        Flags = Rx.Read16();
        int end = Rx.Pos() + Rx.Read16();
        while (Rx.Pos() < end) {
            Option O;
            O.Code = (OC)Rx.Read16();
            O.Data = Rx.ReadBytes(Rx.Read16());
            Options.Add (O);
        }
    }

    /// <summary>
    /// Write the UDP/OPT - used as part of sending requests/responses.
    /// </summary>
    /// <param name="Tx">Tx to write the data to.</param>
    public void Write (DnsTx Tx) {
        // An OPT record always has the root name, a single zero byte.
        Tx.Put8 (0); // Root
        Tx.Put16 ((int)QT.OPT);
        Tx.Put16 (UdpLimit);
        Tx.Put8 (ExtRcode);
        Tx.Put8 (Version);
        Tx.Put16 (Flags);
        // Each option adds 4 header bytes plus its data. Example: one option with 8 data bytes
        // gives a size of 12.
        int size = 0;
        foreach (var o in Options)
            size += (4 + o.Data.Length);

        Tx.Put16 (size);
        foreach (var o in Options) {
            Tx.Put16 ((int)o.Code);
            Tx.Put16 (o.Data.Length);
            Tx.PutBytes (o.Data);
        }
    }

    // Create an empty record.
    public OPT() { }

    public override string ToString() { return "UdpLimit=" + UdpLimit + " ExtRcode=" + ExtRcode + " DO=" + DO + " Options=" + Options.Count; }

    // Stuff in RFC 2671
    public byte ExtRcode, Version;
    public ushort Flags; // DO is 0x8000
    public ushort UdpLimit = 4096; // Payload size we can receive.

    public List<Option> Options = new List<Option>(); // Options within the OPT 
}
