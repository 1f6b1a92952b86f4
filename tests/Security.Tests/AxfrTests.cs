/*
 * Tests zone transfer from a primary to a secondary over QRP on port 40. Secondary starts each
 * server once to create its key pair. The primary's zone then gets an apex CDS holding the
 * secondary's qrp.key data, and the secondary's anchors get a DS holding the primary's. The tests
 * wait by polling dig, because the secondary loads and refreshes in the background.
 */
using System;
using System.Threading;

// A primary in a namespace (10.53.1.2) holds sec.test, whose apex CDS gives ns2.sec.test the
// secondary's QRP key; the secondary here learns the primary's key from its anchors.txt.
public class Secondary : IDisposable {
	internal readonly NetNs N1 = new NetNs(1);
	internal readonly Server P, S = new Server();

	/// <summary>
	/// The zone is rewritten while the primary is stopped and then served on restart. The SOA's
	/// refresh and retry of 5 make the secondary check again soon.
	/// </summary>
	internal void Primary(int Serial, string Extra) {
		P.Stop();
		// The second line of the secondary's qrp.key, trimmed, ends the CDS data.
		P.File("sec.test.zone", "$ORIGIN sec.test.\n$TTL 300\n@ SOA ns hostmaster " + Serial + " 5 5 86400 120\n NS ns\n NS ns2\n" +
			" CDS 40 204 201 036E733200" + S.Read("qrp.key").Split('\n')[1].Trim() + "\nns A 10.53.1.2\nns2 A 10.53.1.1\nwww A 10.5.5.5\n" + Extra).Start();
	}

	public Secondary() {
		P = new Server(N1.Inside, N1.Name).File("zones.txt", "sec.test file\n");
		S.File("zones.txt", "").Start();   // The first starts make the key pairs.
		S.Stop();
		P.Start();
		Primary(1, "");
		S.File("zones.txt", "sec.test axfr\n").File("roots.txt", N1.Inside + "\n")
			.File("anchors.txt", "sec.test. DS 40 204 201 026E7300" + P.Read("qrp.key").Split('\n')[1].Trim() + "\n");
	}

	public void Dispose() {
		S.Dispose(); P.Dispose(); N1.Dispose();
	}
}

[Collection("server")]
public class AxfrTests : IClassFixture<Secondary> {
	readonly Secondary X;
	public AxfrTests(Secondary _X) { X = _X; }

	void WaitFor(string Name, string Text) {
		// Polls up to 150 times at 200 ms, about 30 seconds, and returns quietly on timeout,
		// leaving the assertions after it to fail.
		for (int i = 0; i < 150 && !X.S.Dig(Name + " +norec +short").Contains(Text); i++) Thread.Sleep(200);
	}

	[Fact]
	public void SecondaryTransfersOverEncryptedQrpAndAnswersWithAa() {
		X.S.Stop();
		// Port 40 is captured in the primary's namespace while the secondary starts and transfers.
		string C = X.N1.Capture("port 40", () => { X.S.Start(); WaitFor("www.sec.test", "10.5.5.5"); });
		Assert.True(X.S.Has("sec.test.axfr"));
		// The saved copy holds the SOA (type 6) in generic form.
		Assert.Contains("sec.test. 300 TYPE6 \\# ", X.S.Read("sec.test.axfr"));
		string R = X.S.Dig("www.sec.test +norec");
		Assert.Contains("flags: qr aa", R);
		Assert.Contains("10.5.5.5", R);
		// The transfer left from port 40, yet neither names nor the SOA text appear in the
		// capture.
		Assert.Contains("10.53.1.2.40 > ", C);
		Assert.DoesNotContain("www", C);
		Assert.DoesNotContain("hostmaster", C);
	}

	[Fact]
	public void AnswersFromItsCopyWhenPrimaryIsDown() {
		WaitFor("www.sec.test", "10.5.5.5");
		// With the primary down, a restarted secondary still answers with aa from its saved copy.
		X.P.Stop();
		try {
			X.S.Stop();
			X.S.Start();
			string R = X.S.Dig("www.sec.test +norec");
			Assert.Contains("flags: qr aa", R);
			Assert.Contains("10.5.5.5", R);
		}
		finally { X.P.Start(); }
	}

	[Fact]
	public void HigherSerialReachesSecondaryAtRefresh() {
		WaitFor("www.sec.test", "10.5.5.5");
		try {
			// finally puts serial 1 back so the other tests see the first zone.
			X.Primary(2, "www2 A 10.6.6.6\n");
			WaitFor("www2.sec.test", "10.6.6.6");
			Assert.Contains("hostmaster.sec.test. 2 5 5", X.S.Dig("sec.test SOA +norec +short"));
			Assert.Contains("10.6.6.6", X.S.Dig("www2.sec.test +norec +short"));
		}
		finally { X.Primary(1, ""); }
	}

	[Fact]
	public void PrimaryRefusesAxfrToClientWithoutKey() {
		// dig holds no QRP key, so its plain TCP AXFR is refused.
		Assert.Contains("Transfer failed", X.P.Dig("AXFR sec.test +tcp"));
	}
}
