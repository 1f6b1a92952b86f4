/*
 * Signs zones with RSA keys kept in text files and loads the signed records into the cache on a
 * timer. Each ZoneSigner adds itself to a static list, and Run loops forever, calling Sign on each
 * one and then sleeping until the earliest re-sign time returned. Sign sets the shared DnssecClock
 * first, because Key reads it for Created and Age. It then loads or creates the keys, builds the
 * DNSKEY, CDS and NSEC or NSEC3 records, signs them and loads the zone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

class Key {
	public bool Ksk;
	public Algorithm Alg;
	public DNSKEY Pub;
	public RSA_PrivateKey Pri;
	public ulong Created;

	public Key(bool _Ksk, Algorithm _Alg, RSA_PrivateKey _Pri) {
		Ksk = _Ksk;
		Alg = _Alg;
		Pri = _Pri;
		Pub = new DNSKEY(Alg, Pri, Ksk);
		Created = ZoneSigner.DnssecClock;
		}

	/// <summary>
	/// T1 &lt; T2 &lt; T3 are thresholds on Age: below T1 a key counts as young, up to T2 it may be
	/// chosen as active, and past T3 a ZSK is left out of the key file; for both kinds each step is
	/// 432000.
	/// </summary>
	public uint T1 { get { return Ksk ? 86400000u : 3456000u; } }
	public uint T2 { get { return Ksk ? 86832000u : 3888000u; } }
	public uint T3 { get { return Ksk ? 87264000u : 4320000u; } }

	public ulong Age { get { return ZoneSigner.DnssecClock - Created; } }
	}

class ZoneSigner {
	static List<ZoneSigner> L = new List<ZoneSigner>();
	public static ulong DnssecClock;

	Domain Zone;
	List<DnsRecord> Records;
	bool Loaded;
	int ReSign;

	public ZoneSigner(Domain _Zone, List<DnsRecord> _Records) {
		Zone = _Zone;
		Records = _Records;
		ReSign = Cache.Clock;
		L.Add(this);
		}

	string ToHex(vlong X) { return BA.Hex(X); }
	vlong FromHex(string prefix, string s) { return BA.HexDecode(prefix, s); }

	void SaveKeys(List<Key> Keys, string Filename) {
		StreamWriter SW = SafeFile.CreateText(Filename);
		bool Ok = false;
		try {
			foreach (Key K in Keys) {
				if (K.Age <= K.T3 || K.Ksk) {
					SW.WriteLine(DateConv.Format(K.Created));
					SW.WriteLine((int)K.Alg);
					SW.WriteLine("p=" + ToHex(K.Pri.p));
					SW.WriteLine("q=" + ToHex(K.Pri.q));
					SW.WriteLine("e=" + ToHex(K.Pri.e));
					}
				}
			Ok = true;
			}
		finally { SafeFile.Close(SW, Filename, Ok); }
		}

	Key[] LoadPrivateKeys(Domain Zone, bool KSK) {
		List<Key> L = new List<Key>();
		string Filename = "dns\\" + Zone + "." + (KSK ? "ksk" : "zsk") + ".txt";
		StreamReader SR = SafeFile.OpenText(Filename);
		if (SR == null) {
			Key K = new Key(KSK, Algorithm.RSASHA256, new RSA_PrivateKey(KSK ? 256 : 128));
			L.Add(K);
			SaveKeys(L, Filename);
			}
		else {
			try {
				for (;;) {
					string S = SR.ReadLine();
					// A blank line or the end of the file ends the key list.
					if (S == null || S == "") break;
					ulong T = DateConv.Parse(S);
					Algorithm Alg = (Algorithm)int.Parse(SR.ReadLine());
					vlong p = FromHex("p=", SR.ReadLine());
					vlong q = FromHex("q=", SR.ReadLine());
					vlong e = FromHex("e=", SR.ReadLine());
					Key K = new Key(KSK, Alg, new RSA_PrivateKey(p, q, e));
					K.Created = T;
					K.Alg = Alg;
					L.Add(K);
					}
				}
			finally { SR.Close(); }
			bool Young = false, Old = false;
			foreach (Key K in L) {
				if (K.Age < K.T1) Young = true;
				if (K.Age > K.T3) Old = true;
				}
			// With no key younger than T1, a fresh key of age zero is added, so GetActive always
			// finds a candidate. The file is rewritten when a key was added or one is past T3,
			// which prunes old ZSKs.
			if (!Young) {
				Key K = new Key(KSK, Algorithm.RSASHA256, new RSA_PrivateKey(KSK ? 192 : 128));
				L.Add(K);
				}
			if (!Young || Old)
				SaveKeys(L, Filename);
			}
		return L.ToArray();
		}

	Key GetActive(Key[] keys) {
		Key K = null;
		ulong Age = 0;
		foreach (Key k in keys) {
			// Picks the oldest eligible key, and a later key of equal age wins the tie. KSKs are
			// eligible at any age. A new ZSK is listed in DNSKEY but signs nothing until the older
			// one passes T2: for ZSK ages 3500000 and 50000 the first is chosen, and at 4000000
			// the second.
			if (k.Age <= k.T2 || k.Ksk)
				if (k.Age >= Age) { K = k; Age = k.Age; }
			}
		return K;
		}

	// One DS line for each KSK, so a rollover's old and new keys are both in the file.
	List<CDS> SaveDS(Domain Zone, Key[] ksks) {
		List<CDS> L = new List<CDS>();
		string Filename = "dns\\" + Zone + ".ds.txt";
		StreamWriter SW = SafeFile.CreateText(Filename);
		bool Ok = false;
		try {
			foreach (Key k in ksks) {
				CDS ds = new CDS(Zone, k.Pub);
				SW.WriteLine(Zone + ". DS " + ds.KeyTag + " " + (int)ds.Alg + " " + (int)ds.DT + " " + BA.Hex(ds.Digest));
				L.Add(ds);
				}
			Ok = true;
			}
		finally { SafeFile.Close(SW, Filename, Ok); }
		return L;
		}

	SimpleRRset Sign(Domain Zone, SimpleRRset S, Key k) {
		SimpleRRset Sigs = new SimpleRRset(S.Owner, QT.RRSIG);

		RRSIG Sig = new RRSIG(S);
		Sig.SignerName = Zone;
		Sig.Alg = k.Pub.Alg;
		Sig.KeyTag = k.Pub.KeyTag;

		byte[] data = Auth.NormData(Sig, S);
		byte[] hash = Hashing.Hash(data, k.Pub.Alg);
		Sig.Signature = k.Pri.Sign(hash, k.Pub.Alg);
		Sigs.Values.Add(Sig);

		return Sigs;
		}

	static SimpleRRset Singleton(Domain Owner, Single D) {
		SimpleRRset X = new SimpleRRset(Owner, D.GetT);
		X.Values.Add(D);
		return X;
		}

	int Sign() { // Returns time of next re-signing event.
		if (Loaded && Cache.GetClock() < ReSign) return ReSign;

		DnssecClock = Cache.GetDnssecClock();
		List<SimpleRRset> L = Loader.Group(Zone, Records);
		Key[] ksks = LoadPrivateKeys(Zone, true);
		Key[] zsks = LoadPrivateKeys(Zone, false);
		Key ksk = GetActive(ksks);
		Key zsk = GetActive(zsks);

		SimpleRRset DS = null;
		foreach (SimpleRRset RR in L)
			if (RR.T == QT.CDS) DS = RR;
		if (DS == null) {
			DS = new SimpleRRset(Zone, QT.CDS);
			L.Add(DS);
			}

		SimpleRRset KK = new SimpleRRset(Zone, QT.DNSKEY);
		L.Add(KK);
		KK.Values.Add(ksk.Pub);
		foreach (Key k in zsks)
			KK.Values.Add(k.Pub);
		DS.Values.AddRange(SaveDS(Zone, ksks));

		int TTL = DS.Values[0].TTL;
		foreach (Single s in DS.Values)
			s.TTL = TTL;

		foreach (SimpleRRset X in L)
			if (X.T == QT.SOA) {
				SOA S = (SOA)X.Values[0];
				S.SERIAL = (int)DnssecClock;
				break;
				}

		// salt may change each re-sign, and a whole new nsec chain has to be generated

		// you can have a new nsec chain without a new salt
		// but not a new salt without a new nsec, because you can't hash twice

		NSEC3PARAM N3 = null;
		foreach (SimpleRRset X in L)
			if (X.T == QT.NSEC3PARAM) {
				N3 = (NSEC3PARAM)X.Values[0];
				N3.Salt = Random.Bytes(N3.Salt.Length);
				Hashing.Hash(N3, Zone, Zone);
				break;
				}

		Set<Domain> Nsec = new Set<Domain>();
		Map<Domain, List<QT>> MAP = new Map<Domain, List<QT>>();
		foreach (SimpleRRset RR in L) {
			if (RR.Values[0].Category == DCAT.Glue) continue;
			Domain Owner = RR.Owner;
			Domain Hash = N3 == null ? Owner : Hashing.Hash(N3, Owner, Zone);
			List<QT> Bitmap = MAP[Hash];
			if (Bitmap == null) { Bitmap = new List<QT>(); MAP[Hash] = Bitmap; }
			Bitmap.Add(RR.T);
			// For NSEC3 this climbs from the owner toward the apex and includes each parent's hash
			// too. It stops once Include returns true or the zone is reached.
			for (;;) {
				if (Nsec.Include(Hash)) break;
				if (N3 == null) break;
				if (Owner == Zone) break;
				Owner = Owner.Parent;
				if (Owner == Zone) break;
				Hash = Hashing.Hash(N3, Owner, Zone);
				}
			}

		List<Domain> x = Loader.Sort(Nsec);
		for (int i = 0; i < x.Count; i++) {
			Domain Hash = x[i];
			// The modulo closes the chain: with three names the last links back to the first,
			// since (2+1) % 3 is 0.
			Domain Next = x[(i+1) % x.Count];
			List<QT> Bitmap = MAP[Hash];
			Single Nxt;
			if (N3 == null)
				Nxt = new NSEC(Next, Bitmap);
			else
				Nxt = new NSEC3(N3, Next, Bitmap);
			L.Add(Singleton(Hash, Nxt));
			}

		List<SimpleRRset> Extra = new List<SimpleRRset>();
		foreach (SimpleRRset RR in L) {
			DCAT Cat = RR.Values[0].Category;
			if (Cat == DCAT.Glue) continue;
			// Glue and data NS rrsets stay unsigned. DNSKEY and CDS are signed by the active KSK,
			// and everything else, including the NSEC or NSEC3 records just added, by the active
			// ZSK.
			if (Cat == DCAT.Data && RR.T == QT.NS) continue;
			bool KK1 = (RR.T == QT.DNSKEY || RR.T == QT.CDS);
			Extra.Add(Sign(Zone, RR, KK1 ? ksk : zsk));
			}
		// Signatures are appended after the loop because adding to L while enumerating it would
		// make the List enumerator throw.
		foreach (SimpleRRset RR in Extra)
			L.Add(RR);

		lock (Cache.Workers)
			Loader.LoadZone(Zone, L, ZoneSource.Signer);

		Loaded = true;
		// The next run is 5 * 3600 clock units away, less Random.Number(3600).
		ReSign = Cache.GetClock() + 5 * 3600 - Random.Number(3600);
		return ReSign;
		}

	public static void Run() {
		for (;;) {
			int Until = Cache.GetClock() + 5 * 3600;
			foreach (ZoneSigner S in L)
				try {
					int N = S.Sign();
					if (N < Until) Until = N;
					}
				catch (Exception) {
					}

			Thread.Sleep(Until - Cache.GetClock());
			}
		}
	}
