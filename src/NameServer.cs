/*
 * Holds a delegated nameserver and turns its name into an address on demand, so a MergeRequest can
 * send to it. Resolve returns null while an InternalRequest looks the name up. It then keeps the
 * address and switches to QRP when a QRP record is found. RootNameServer skips the lookup and uses
 * a fixed address list.
 */
using System;

/// <summary> Nameserver definition </summary>

class NameServer {
	public readonly Domain BW;    // Parent
	public readonly Domain Name;  // Name of NS record

	public Single D;            // Actual nameserver
	public byte[] IP;           // Raw IP address
	public long Scope;          // IPv6 scope

	InternalRequest Ir;

	public QRP QRPdata;
	public byte[] PublicKey;

	// Implementation of TTL on NS record
	public readonly int TTL;

	TP SavedProtocol;
	public TP Protocol {
		get {
			// Zero means the protocol was never set, and that reads as UDP.
			if (SavedProtocol == 0) return TP.UDP;
			return SavedProtocol;
		}
		set {
			SavedProtocol = value;
		}
	}

	public NameServer(Domain _BW, Domain _Name, int _TTL) {
		BW = _BW;
		Name = _Name;
		TTL = _TTL;
	}

	public virtual byte[] Resolve(MergeRequest Mr) {
		if (IP == null) {
			if (Ir == null) {
				Ir = new InternalRequest(Cache.Any_Address, Name, Mr);
				Ir.Go(RC.Ok);
				// Mr is handed to the InternalRequest, and a later call here reads Ir's outcome.
				return null;       // Wait till later
			} else if (Ir.Rcode != RC.Ok) {
				Mr.Go(RC.ServerFail);
			} else if (Ir.Answer == null) {
				Mr.Go(RC.ServerFail);
			} else {
				D = Ir.Answer;

				QRPdata = (QRP)Name.Pick(QT.QRP, DCAT.Any);

				if (QRPdata != null) {
					SavedProtocol = TP.QRP;
					if (QRPdata.Alg == Algorithm.NACL)
						PublicKey = QRPdata.Key;
				}

				IP = D.Bytes;
				if (D is AAAA) Scope = ((AAAA)D).Scope;
				Ir = null;
			}
		}

		return IP;
	}
}

sealed class RootNameServer: NameServer {
	byte[][] IP_List;

	public RootNameServer(byte[][] _IP_List) : base(Domain.Root, null, 40 * 24 * 3600) {
		IP_List = _IP_List;
	}

	public  override byte[] Resolve(MergeRequest Mr) {
		// One root address is chosen from the list on first use and then kept.
		if (IP == null) IP = IP_List[Random.Number(IP_List.Length)];

		return IP;
	}
}
