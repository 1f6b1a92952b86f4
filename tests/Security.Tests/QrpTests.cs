/*
 * Checks that the resolver R reaches ns.qrp.test over QRP, as set by the DS that Resolver writes
 * into R's anchors. Each test restarts R with a port and an algorithm. It captures traffic in the
 * second namespace while one dig runs, then counts packets by source with Packets. With NULL the
 * query name shows in the capture. With the NACL key it does not, a large answer spans several
 * packets, and port 53 can carry the exchange.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

// A resolver here; its root (10.53.1.2) delegates qrp.test, with glue, to ns.qrp.test (10.53.2.2),
// whose QRP data the resolver's anchors.txt gives.
public class QrpServers : IDisposable {
	internal readonly NetNs N1 = new NetNs(1), N2 = new NetNs(2);
	internal readonly Server U1, U2, R = new Server();

	public QrpServers() {
		U1 = new Server(N1.Inside, N1.Name).File("zones.txt", "test file\n")
			.File("test.zone", Server.Zone("test", " NS ns\nns A 10.53.1.2\nqrp NS ns.qrp\nns.qrp A 10.53.2.2\n")).Start();
		string Big = "";
		// 120 A records at big make an answer that arrives in several packets.
		for (int i = 1; i <= 120; i++) Big += "big A 10.4.0." + i + "\n";
		U2 = new Server(N2.Inside, N2.Name).File("zones.txt", "qrp.test file\n")
			.File("qrp.test.zone", Server.Zone("qrp.test", " NS ns\nns A 10.53.2.2\nwww A 10.3.3.3\n" + Big)).Start();
		// R is not started here; Resolver starts it with the anchors each test needs.
		R.File("zones.txt", "").File("roots.txt", N1.Inside + "\n");
	}

	// Restarts the resolver with the QRP DS of ns.qrp.test: algorithm NULL (205) or NACL (204).
	internal void Resolver(int Port, bool Nacl) {
		R.Stop();
		// For NACL, the second line of U2's qrp.key, trimmed, is appended to the DS data; for NULL
		// nothing is.
		string Key = Nacl ? U2.Read("qrp.key").Split('\n')[1].Trim() : "";
		R.File("anchors.txt", "qrp.test. DS " + Port + " " + (Nacl ? 204 : 205) + " 201 026E7300" + Key + "\n").Start();
	}

	public void Dispose() {
		R.Dispose(); U1.Dispose(); U2.Dispose();
		N1.Dispose(); N2.Dispose();
	}
}

[Collection("server")]
public class QrpTests : IClassFixture<QrpServers> {
	readonly QrpServers Q;
	public QrpTests(QrpServers _Q) { Q = _Q; }

	/// <summary>
	/// Counts capture lines in which From, followed by any dots and digits, is the source before
	/// the '&gt;'.
	/// </summary>
	static int Packets(string Capture, string From) { return Regex.Matches(Capture, Regex.Escape(From) + @"[.0-9]* > ").Count; }

	[Fact]
	public void AsksOverQrpWithNullAlgorithm() {
		Q.Resolver(40, false);
		string Answer = null;
		string C = Q.N2.Capture("port 40", () => Answer = Q.R.Dig("www.qrp.test +short"));
		// The answer through QRP equals what U2 gives when asked directly.
		Assert.Equal(Q.U2.Dig("www.qrp.test +norec +short"), Answer);
		Assert.Equal(2, Packets(C, "10.53.2.2.40"));   // Setup reply with the token, then the single reply.
		Assert.Contains("www", C);
	}

	[Fact]
	public void EncryptsWithNaclKey() {
		Q.Resolver(40, true);
		string Answer = null;
		string C = Q.N2.Capture("port 40", () => Answer = Q.R.Dig("www.qrp.test +short"));
		Assert.Equal("10.3.3.3\n", Answer);
		Assert.Equal(2, Packets(C, "10.53.2.2.40"));
		// With the NACL key neither the query name nor the zone name appears in clear.
		Assert.DoesNotContain("www", C);
		Assert.DoesNotContain("qrp", C);
	}

	[Fact]
	public void LargeAnswerComesInPages() {
		Q.Resolver(40, true);
		string Answer = null;
		string C = Q.N2.Capture("port 40", () => Answer = Q.R.Dig("big.qrp.test +tcp +short"));
		Assert.Equal(120, Answer.Trim().Split('\n').Length);
		// At least three packets from port 40 show the answer was split.
		Assert.True(Packets(C, "10.53.2.2.40") >= 3);
	}

	[Fact]
	public void TunnelsThroughPort53() {
		Q.Resolver(53, true);
		string Answer = null;
		string C = Q.N2.Capture("", () => Answer = Q.R.Dig("www.qrp.test +short"));
		Assert.Equal("10.3.3.3\n", Answer);
		// Nothing uses port 40. Two replies from port 53 show as zero questions, zero answers and
		// one additional record.
		Assert.Equal(0, Packets(C, "10.53.2.2.40"));
		Assert.Equal(2, Regex.Matches(C, @"10\.53\.2\.2\.53 > .*\[0q\] 0/0/1").Count);
	}

	[Fact]
	public void WrongTokenGetsFreshOneAndQueryGoesOn() {
		Q.Resolver(40, false);
		Assert.Equal("10.3.3.3\n", Q.R.Dig("www.qrp.test +short"));
		Q.U2.Stop();
		Q.U2.Start();   // A new server secret: the resolver's token is wrong now.
		string Answer = null;
		string C = Q.N2.Capture("port 40", () => Answer = Q.R.Dig("nx.qrp.test"));
		Assert.Contains("status: NXDOMAIN", Answer);
		// Two packets each way: the query with the stale token draws a reply with a fresh one, and
		// the resent query draws the NXDOMAIN.
		Assert.Equal(2, Packets(C, "10.53.2.1"));
		Assert.Equal(2, Packets(C, "10.53.2.2.40"));
	}
}
