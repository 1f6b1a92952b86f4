/*
 * Tests online signing, the serving of zones signed by dnssec-signzone, and validation by a
 * resolver. C starts first and is polled until its DS file exists, because nsec.test embeds that
 * DS. U then loads its zones, including the BIND-signed good.test and a tampered bad.test built in
 * a temporary key directory. R starts last, with the DS sets of U and the signing tool as anchors.
 * Each wait polls every 200 ms and gives up quietly after its cap.
 */
using System;
using System.IO;
using System.Threading;

// An instance in a namespace (10.53.1.2) signs nsec.test and nsec3.test itself and serves good.test
// and bad.test as signed by dnssec-signzone (bad.test with one signature altered), and plain.test
// unsigned; a resolver here holds their DS as trust anchors. nsec.test delegates plain.nsec.test
// (unsigned, no DS) and sec.nsec.test (signed, with its DS) to a second instance (10.53.2.2).
public class SignedZones : IDisposable {
	internal readonly NetNs N1 = new NetNs(1), N2 = new NetNs(2);
	internal readonly Server U, C, R = new Server();
	internal readonly string Keys = Path.Combine(Path.GetTempPath(), "evkeys-" + Guid.NewGuid().ToString("N"));

	static string Zone(string Z, string Extra) { return Server.Zone(Z, " NS ns\nns A 10.53.1.2\nwww A 10.2.2.2\n" + Extra); }

	public SignedZones() {
		C = new Server(N2.Inside, N2.Name).File("zones.txt", "plain.nsec.test file\nsec.nsec.test sign\n")
			.File("plain.nsec.test.zone", Server.Zone("plain.nsec.test", " NS ns\nns A 10.53.2.2\nwww A 10.2.2.2\n"))
			.File("sec.nsec.test.zone", Server.Zone("sec.nsec.test", " NS ns\nns A 10.53.2.2\nwww A 10.2.2.2\n")).Start();
		// Up to 300 polls of 200 ms, about 60 seconds, for C's signing to write the DS file.
		for (int n = 0; n < 300 && !C.Has("sec.nsec.test.ds.txt"); n++) Thread.Sleep(200);
		U = new Server(N1.Inside, N1.Name).File("zones.txt", "nsec.test sign\nnsec3.test sign\ngood.test file\nbad.test file\nplain.test file\n")
			.File("nsec.test.zone", Zone("nsec.test", "plain NS ns.plain\nns.plain A 10.53.2.2\nsec NS ns.sec\nns.sec A 10.53.2.2\n" + C.Read("sec.nsec.test.ds.txt")))
			.File("nsec3.test.zone", Zone("nsec3.test", "@ NSEC3PARAM 1 0 5 AABBCCDD\n*.wild A 10.9.9.9\n"))
			.File("plain.test.zone", Zone("plain.test", ""));
		Directory.CreateDirectory(Keys);
		foreach (string Z in new[] { "good.test", "bad.test" }) {
			File.WriteAllText(Path.Combine(Keys, Z), Zone(Z, ""));
			// Each zone gets a ZSK and a KSK (1024-bit RSASHA256) and is signed with -S, which
			// takes up the keys in the directory, into <zone>.signed.
			Server.Sh("cd " + Keys + " && dnssec-keygen -q -a RSASHA256 -b 1024 -n ZONE " + Z + " && dnssec-keygen -q -a RSASHA256 -b 1024 -f KSK -n ZONE " + Z +
				" && dnssec-signzone -q -S -o " + Z + " -f " + Z + ".signed " + Z);
		}
		string Bad = File.ReadAllText(Path.Combine(Keys, "bad.test.signed"));
		int i = Bad.IndexOf("RRSIG\tA 8 3", Bad.IndexOf("www.bad.test"));
		i = Bad.IndexOf("bad.test.\n", i) + 10;
		while (Bad[i] == ' ' || Bad[i] == '\t') i++;
		Bad = Bad.Substring(0, i) + (Bad[i] == 'B' ? 'C' : 'B') + Bad.Substring(i + 1);
		U.File("good.test.zone", File.ReadAllText(Path.Combine(Keys, "good.test.signed"))).File("bad.test.zone", Bad).Start();
		// Waits for both online-signed DS files, then one more second before the resolver starts.
		for (int n = 0; n < 300 && !(U.Has("nsec.test.ds.txt") && U.Has("nsec3.test.ds.txt")); n++) Thread.Sleep(200);
		Thread.Sleep(1000);
		// The anchors are U's two DS files and the dsset files that dnssec-signzone wrote for
		// good.test and bad.test.
		R.File("zones.txt", "").File("roots.txt", N1.Inside + "\n").File("anchors.txt", U.Read("nsec.test.ds.txt") + U.Read("nsec3.test.ds.txt") +
			File.ReadAllText(Path.Combine(Keys, "dsset-good.test.")) + File.ReadAllText(Path.Combine(Keys, "dsset-bad.test."))).Start();
	}

	// delv, with a zone's DS file as its trust anchor.
	internal string Delv(string Zone, string Args) {
		// The DS line is read as owner, type, key tag, algorithm, digest type and digest; the
		// limit of seven keeps any rest in one piece.
		string[] W = U.Read(Zone + ".ds.txt").Split(new[] { ' ' }, 7);
		string Ta = Path.Combine(Keys, Zone + ".ta");
		// A delv trust-anchors clause built as static-ds from those fields, with the digest
		// quoted.
		File.WriteAllText(Ta, "trust-anchors { " + W[0] + " static-ds " + W[2] + " " + W[3] + " " + W[4] + " \"" + W[5].Trim() + "\"; };\n");
		// delv asks U directly, with +root naming the zone so validation starts from that anchor.
		return Server.Sh("delv @" + N1.Inside + " -a " + Ta + " +root=" + Zone + " " + Args + " 2>&1");
	}

	public void Dispose() {
		R.Dispose(); U.Dispose(); C.Dispose(); N1.Dispose(); N2.Dispose();
		// Deletes the key directory along with every key and signed file in it.
		Directory.Delete(Keys, true);
	}
}

[Collection("server")]
public class DnssecTests : IClassFixture<SignedZones> {
	readonly SignedZones Z;
	public DnssecTests(SignedZones _Z) { Z = _Z; }

	[Fact]
	public void SignsZonesOnlineWithNsecOrNsec3AndKeepsKeys() {
		// Online signing leaves a KSK, a ZSK and a DS file for each signed zone.
		foreach (string K in new[] { "ksk", "zsk", "ds" }) Assert.True(Z.U.Has("nsec.test." + K + ".txt"));
		string R = Z.U.Dig("www.nsec.test +dnssec +norec");
		Assert.Matches(@"www\.nsec\.test\.\s+300\s+IN\s+RRSIG\s+A 8 3 300", R);
		string Keys = Z.U.Dig("nsec.test DNSKEY +norec +short");
		Assert.Contains("257 3 8", Keys);
		Assert.Contains("256 3 8", Keys);
		// The apex CDS carries the key tag from the DS file, with algorithm 8 and digest type 2.
		Assert.Contains(Z.U.Read("nsec.test.ds.txt").Split(' ')[2] + " 8 2", Z.U.Dig("nsec.test CDS +norec +short"));
		Assert.Matches(@"IN\s+NSEC\s+", Z.U.Dig("nx.nsec.test +dnssec +norec"));
		// For NODATA, the NSEC owned by the name itself proves TXT absent.
		Assert.Matches(@"www\.nsec\.test\.\s+\d+\s+IN\s+NSEC\s+", Z.U.Dig("www.nsec.test TXT +dnssec +norec"));
		R = Z.U.Dig("nx.nsec3.test +dnssec +norec");
		Assert.Contains("status: NXDOMAIN", R);
		Assert.Matches(@"IN\s+NSEC3\s+1 0 5", R);
		Assert.Matches(@"IN\s+NSEC3\s+1 0 5", Z.U.Dig("www.nsec3.test TXT +dnssec +norec"));
		Assert.Contains("; fully validated", Z.Delv("nsec.test", "www.nsec.test"));
		Assert.Contains("; negative response, fully validated", Z.Delv("nsec.test", "nx.nsec.test"));
		Assert.Contains("; negative response, fully validated", Z.Delv("nsec3.test", "www.nsec3.test TXT"));
		string Ds = Z.U.Read("nsec.test.ds.txt");
		Z.U.Stop();
		Z.U.Start();
		// After the restart, waits until a DNSKEY with flags 257 is served again. Then the first
		// 40 characters of the first key and the whole DS file must match, so the keys were kept.
		for (int n = 0; n < 100 && !Z.U.Dig("nsec.test DNSKEY +norec +short").Contains("257"); n++) Thread.Sleep(200);
		Assert.Equal(Keys.Split('\n')[0].Substring(0, 40), Z.U.Dig("nsec.test DNSKEY +norec +short").Split('\n')[0].Substring(0, 40));
		Assert.Equal(Ds, Z.U.Read("nsec.test.ds.txt"));
		using (var N3 = new NetNs(3))   // Two KSKs, as in a rollover: the DS file holds both.
		using (var X = new Server(N3.Inside, N3.Name).File("zones.txt", "roll.test sign\n").File("roll.test.zone", Server.Zone("roll.test", " NS ns\n"))
			.File("roll.test.ksk.txt", Z.U.Read("nsec.test.ksk.txt") + Z.U.Read("nsec.test.zsk.txt")).File("roll.test.zsk.txt", Z.U.Read("nsec.test.zsk.txt")).Start()) {
			for (int n = 0; n < 100 && !X.Has("roll.test.ds.txt"); n++) Thread.Sleep(200);
			// The file ends with a newline, so the split has one more piece than there are lines.
			Assert.Equal(2, X.Read("roll.test.ds.txt").Split('\n').Length - 1);
		}
	}

	[Fact]
	public void ServesZoneFileSignedByAnotherSigner() {
		string R = Z.U.Dig("nx.good.test +dnssec +norec");
		Assert.Contains("status: NXDOMAIN", R);
		Assert.Matches(@"good\.test\.\s+\d+\s+IN\s+NSEC\s+", R);
		Assert.Contains("RRSIG\tNSEC", R);
		// Without +dnssec the NSEC proof is left out.
		Assert.DoesNotContain("NSEC", Z.U.Dig("nx.good.test +norec"));
		Assert.Contains("RRSIG\tA 8 3", Z.U.Dig("www.good.test +dnssec +norec"));
	}

	[Fact]
	public void ValidatesAgainstTrustAnchors() {
		// ad shows the resolver validated the answer or the denial against its anchors.
		Assert.Contains("flags: qr rd ra ad;", Z.R.Dig("www.good.test +dnssec"));
		Assert.Contains("flags: qr rd ra ad;", Z.R.Dig("nx.nsec3.test +dnssec"));
		string W = Z.R.Dig("x.wild.nsec3.test +dnssec");   // A wildcard answer, cached with its proof.
		Assert.Contains("flags: qr rd ra ad;", W);
		Assert.Matches(@"IN\s+NSEC3\s+1 0 5", W);
		// The altered signature makes validation fail. With +cd the resolver skips the check and
		// returns the data without ad.
		Assert.Contains("status: SERVFAIL", Z.R.Dig("www.bad.test +dnssec"));
		string R = Z.R.Dig("www.bad.test +dnssec +cd");
		Assert.Contains("flags: qr rd ra cd;", R);
		Assert.Contains("10.2.2.2", R);
		// plain.test has no anchor, so it resolves without ad.
		R = Z.R.Dig("www.plain.test +dnssec");
		Assert.Contains("flags: qr rd ra;", R);
		Assert.Contains("10.2.2.2", R);
	}

	[Fact]
	public void UnsignedChildUnderSignedParentIsInsecureOnItsReferralsProof() {
		string R = Z.R.Dig("www.plain.nsec.test +dnssec");   // Asked first: only the referral proves plain.nsec.test has no DS.
		Assert.Contains("flags: qr rd ra;", R);
		Assert.Contains("10.2.2.2", R);
		// sec.nsec.test's DS sits in the signed parent, so its chain validates.
		Assert.Contains("flags: qr rd ra ad;", Z.R.Dig("www.sec.nsec.test +dnssec"));
	}
}
