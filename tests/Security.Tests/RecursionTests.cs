/*
 * Tests the resolver R against upstream instances: plain recursion, serving from cache once
 * upstream stops, following a CNAME across zones, finding a glueless nameserver's address, and
 * failing fast when the root is unreachable. Each fixture is shared by all of its tests, so any
 * test that stops U1 restarts it in finally.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

// A resolver on this machine whose root is an instance in a namespace (10.53.1.2) serving test
// and test2; deleg.test is delegated, without glue, to a second instance (10.53.2.2).
public class Upstreams : IDisposable {
	internal readonly NetNs N1 = new NetNs(1), N2 = new NetNs(2);
	internal readonly Server U1, U2, R = new Server();

	public Upstreams() {
		// ns.far has its address only in test2, so test gives deleg.test no glue and the resolver
		// must look the nameserver up by itself.
		U1 = new Server(N1.Inside, N1.Name).File("zones.txt", "test file\ntest2 file\n")
			.File("test.zone", Server.Zone("test", "  NS ns\nns A 10.53.1.2\n" +
				"www A 10.53.1.100\nnodata A 10.53.1.101\nalias CNAME www.test2.\ndeleg NS ns.far.test2.\n"))
			.File("test2.zone", Server.Zone("test2", "  NS ns.test.\nwww A 10.53.1.200\nns.far A 10.53.2.2\n")).Start();
		U2 = new Server(N2.Inside, N2.Name).File("zones.txt", "deleg.test file\n")
			.File("deleg.test.zone", Server.Zone("deleg.test", "  NS ns.far.test2.\nwww A 10.53.2.100\n")).Start();
		R.File("zones.txt", "").File("roots.txt", N1.Inside + "\n").Start();
	}

	public void Dispose() {
		R.Dispose(); U1.Dispose(); U2.Dispose();
		N1.Dispose(); N2.Dispose();
	}
}

[Collection("server")]
public class RecursionTests : IClassFixture<Upstreams> {
	readonly Upstreams U;
	public RecursionTests(Upstreams _U) { U = _U; }

	/// <summary>
	/// Reads the TTL that follows the owner name in dig output; if the owner is absent the group is
	/// empty and int.Parse throws.
	/// </summary>
	static int TTL(string Dig, string Owner) { return int.Parse(Regex.Match(Dig, Regex.Escape(Owner) + @"\s+(\d+)\s+IN").Groups[1].Value); }

	[Fact]
	public void ResolvesFromUpstreamWithRaAndWithoutAa() {
		string R = U.R.Dig("www.test +rec");
		Assert.Contains("flags: qr rd ra;", R);
		Assert.Matches(@"www\.test\.\s+\d+\s+IN\s+A\s+10\.53\.1\.100", R);
	}

	[Fact]
	public void AnswersFromCacheAfterUpstreamStops() {
		// Fills the cache with an answer, a name error and a NODATA, each with the SOA in
		// authority.
		string A = U.R.Dig("www.test"), NX = U.R.Dig("nx.test"), ND = U.R.Dig("nodata.test AAAA");
		Assert.Contains("status: NXDOMAIN", NX);
		Assert.Matches(@"AUTHORITY SECTION:\s+test\.\s+\d+\s+IN\s+SOA", NX);
		Assert.Contains("status: NOERROR", ND);
		Assert.Contains("ANSWER: 0", ND);
		Assert.Matches(@"AUTHORITY SECTION:\s+test\.\s+\d+\s+IN\s+SOA", ND);
		// Waits over two seconds so the cached TTL has clearly dropped before upstream stops.
		Thread.Sleep(2100);
		U.U1.Stop();
		try {
			string B = U.R.Dig("www.test");
			Assert.Contains("10.53.1.100", B);
			// Served from cache, the TTL counts down from when the answer was stored.
			Assert.True(TTL(B, "www.test.") < TTL(A, "www.test."));
			Assert.Contains("status: NXDOMAIN", U.R.Dig("nx.test"));
			ND = U.R.Dig("nodata.test AAAA");
			Assert.Contains("ANSWER: 0", ND);
			Assert.Contains("status: NOERROR", ND);
		}
		finally { U.U1.Start(); }
	}

	[Fact]
	public void FollowsCnameIntoAnotherZone() {
		// The CNAME in test points into test2, and both names are resolved.
		Assert.Equal("www.test2.\n10.53.1.200\n", U.R.Dig("alias.test +short"));
	}

	[Fact]
	public void LooksUpGluelessNameserverFirst() {
		// ns.far.test2 is resolved through test2 before deleg.test can be asked.
		Assert.Equal("10.53.2.100\n", U.R.Dig("www.deleg.test +short"));
	}

	[Fact]
	public void ServfailWithoutReachableRootAndKeepsAnswering() {
		U.U1.Stop();
		try {
			var T = DateTime.Now;
			// With the root down, SERVFAIL must come back inside dig's own five-second timeout,
			// and the next query is answered too.
			Assert.Contains("status: SERVFAIL", U.R.Dig("never.asked.test +time=5 +tries=1"));
			Assert.True((DateTime.Now - T).TotalSeconds < 5);
			Assert.Contains("status: SERVFAIL", U.R.Dig("other.never.test +time=5 +tries=1"));
		}
		finally { U.U1.Start(); }
	}
}
