/*
 * Runs end-to-end checks of the server as the authoritative source for example.com. It drives the
 * server with dig over UDP and TCP, and with raw sockets. ZoneServer starts one shared Server with
 * the zone plus sixty A records at big, and the tests in AuthoritativeTests query that instance.
 * Under xUnit, sharing the "server" collection with the other fixtures keeps these tests from
 * running at the same time as theirs. The first test stops the shared server to run its own and
 * restarts it in finally, so later tests find it up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class ZoneServer : IDisposable {
	internal readonly Server S = new Server();

	public const string Zone = @"$ORIGIN example.com.
$TTL 3600
@        IN SOA ns1 hostmaster ( 2026121401 3600 600 86400 300 )
         IN NS  ns1
ns1      IN A   192.0.2.1
www      IN A   192.0.2.10
         IN AAAA 2001:db8::10
         RRSIG A 8 3 3600 20300101000000 20260101000000 1234 example.com. AAAA
alias    IN CNAME www
*.wild   IN A   192.0.2.20
dn       IN DNAME target.example.com.
sub      IN NS  ns.sub
ns.sub   IN A   192.0.2.40
";

	public ZoneServer() {
		string Big = "";
		// Sixty A records with TTL 60 at one name make an answer bigger than a plain 512-byte UDP
		// reply, which the truncation test relies on.
		for (int i = 1; i <= 60; i++) Big += "big 60 IN A 10.0.0." + i + "\n";
		S.File("zones.txt", "# local zones\nexample.com file\n").File("example.com.zone", Zone + Big).Start();
	}

	public void Dispose() { S.Dispose(); }
}

[Collection("server")]
public class AuthoritativeTests : IClassFixture<ZoneServer> {
	readonly Server S;
	public AuthoritativeTests(ZoneServer Z) { S = Z.S; }

	[Fact]
	public void StartAnswersOnUdpAndTcpAndStopsOnKill() {
		using (var X = new Server()) {
			// The shared server is stopped before X starts, so the answers checked below come from
			// X; finally restarts it even when an assertion fails.
			S.Stop();
			try {
				X.File("zones.txt", "example.com file\n").File("example.com.zone", ZoneServer.Zone).Start();
				Assert.Contains("192.0.2.10", X.Dig("www.example.com +short"));
				Assert.Contains("192.0.2.10", X.Dig("www.example.com +tcp +short"));
				X.Stop();
				// After Stop, dig with one one-second try gets no reply at all, so its output has
				// no status line.
				Assert.DoesNotContain("status:", X.Dig("www.example.com +time=1 +tries=1"));
			}
			finally { S.Start(); }
		}
	}

	[Fact]
	public void AnswersFromTheZoneOverUdp() {
		string R = S.Dig("www.example.com +norec");
		// With +norec the aa flag shows the answer came from a local zone.
		Assert.Contains("flags: qr aa", R);
		Assert.Matches(@"www\.example\.com\.\s+3600\s+IN\s+A\s+192\.0\.2\.10", R);
		Assert.Contains("2001:db8::10", S.Dig("www.example.com AAAA +short"));
		R = S.Dig("example.com NS +norec");
		// The NS answer carries ns1's address as glue in the additional section.
		Assert.Matches(@"ADDITIONAL SECTION:\s+ns1\.example\.com\.\s+3600\s+IN\s+A\s+192\.0\.2\.1", R);
		Assert.Contains("2026121401 3600 600 86400 300", S.Dig("example.com SOA +short"));
		// The CNAME is followed inside the zone, so +short prints the target name and then its
		// address.
		Assert.Equal("www.example.com.\n192.0.2.10\n", S.Dig("alias.example.com +short"));
		Assert.Contains("x.wild.example.com.\t3600\tIN\tA\t192.0.2.20", S.Dig("x.wild.example.com"));
		// The DNAME answer holds the DNAME itself and a CNAME made by swapping dn.example.com for
		// target.example.com, so x.dn becomes x.target.
		R = S.Dig("x.dn.example.com +norec +noall +answer");
		Assert.Contains("dn.example.com.\t\t3600\tIN\tDNAME\ttarget.example.com.", R);
		Assert.Contains("x.dn.example.com.\t3600\tIN\tCNAME\tx.target.example.com.", R);
		R = S.Dig("www.example.com ANY +short");
		Assert.Contains("192.0.2.10", R);
		Assert.Contains("2001:db8::10", R);
		R = S.Dig("nope.example.com");
		Assert.Contains("status: NXDOMAIN", R);
		Assert.Matches(@"AUTHORITY SECTION:\s+example\.com\.\s+3600\s+IN\s+SOA", R);
		// The name exists but has no TXT: NOERROR, an empty answer and the SOA in authority.
		R = S.Dig("www.example.com TXT");
		Assert.Contains("status: NOERROR", R);
		Assert.Contains("ANSWER: 0", R);
		Assert.Matches(@"AUTHORITY SECTION:\s+example\.com\.\s+3600\s+IN\s+SOA", R);
		R = S.Dig("host.sub.example.com +norec");
		// sub is delegated, so the reply is a referral without aa, with the NS in authority and
		// glue for ns.sub in additional.
		Assert.Contains("flags: qr ra;", R);
		Assert.Matches(@"AUTHORITY SECTION:\s+sub\.example\.com\.\s+3600\s+IN\s+NS\s+ns\.sub\.example\.com\.", R);
		Assert.Matches(@"ADDITIONAL SECTION:\s+ns\.sub\.example\.com\.\s+3600\s+IN\s+A\s+192\.0\.2\.40", R);
	}

	[Fact]
	public void AnswersOverTcpTwoQueriesOnOneConnection() {
		string R = S.Dig("+tcp +keepopen www.example.com alias.example.com");
		// Splitting on the status text gives one more piece than there are matches, hence the
		// minus one.
		Assert.Equal(2, R.Split(new[] { "status: NOERROR" }, StringSplitOptions.None).Length - 1);
		Assert.Contains("alias.example.com.\t3600\tIN\tCNAME\twww.example.com.", R);
	}

	[Fact]
	public void TcpTakesTheLengthInTwoReadsAndStopsReadingAClosedPeer() {
		// A hand-built query with ID 0x1234 and a question count of one, followed by its question.
		var Q = new List<byte> { 0x12, 0x34, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 3, 119, 119, 119, 7 };
		Q.AddRange(Encoding.ASCII.GetBytes("example\u0003com\0\0\u0001\0\u0001"));
		// TCP frames each message with a two-byte big-endian length; the high byte is 0 because
		// the query is short.
		Q.InsertRange(0, new byte[] { 0, (byte)Q.Count });
		byte[] B = Q.ToArray(), R = new byte[512];
		using (var C = new TcpClient("127.0.0.1", 53)) {
			C.ReceiveTimeout = 3000;
			// Only the first length byte is sent, then after a pause the rest, so the server must
			// put the length together from two reads.
			C.Client.Send(B, 1, SocketFlags.None);
			Thread.Sleep(300);
			C.Client.Send(B, 1, B.Length - 1, SocketFlags.None);
			Assert.True(C.Client.Receive(R) > 14);
			// After the two length bytes, the reply's ID is 0x1234 and its first flags byte 0x84
			// sets QR and AA.
			Assert.Equal(new byte[] { 0x12, 0x34, 0x84 }, new[] { R[2], R[3], R[4] });
		}
		using (var C = new TcpClient("127.0.0.1", 53)) {
			// Seven bytes (the length and part of the header) are sent and then the sending side
			// is shut, so the server sees end of stream in mid-message.
			C.Client.Send(B, 7, SocketFlags.None);
			C.Client.Shutdown(SocketShutdown.Send);
			Thread.Sleep(500);
			long Ticks = Cpu();
			Thread.Sleep(1000);
			Assert.True(Cpu() - Ticks < 50);   // 100 ticks a second: a server that reads the closed peer again and again uses them all.
		}
	}

	// The server's user and system time, from /proc.
	long Cpu() {
		// S.Lock names a file holding the server's process ID. Splitting stat after the ')' that
		// ends the command name leaves a leading empty field, so indexes 12 and 13 are utime and
		// stime.
		string[] F = File.ReadAllText("/proc/" + File.ReadAllText(S.Lock).Trim() + "/stat").Split(')')[1].Split(' ');
		return long.Parse(F[12]) + long.Parse(F[13]);
	}

	[Fact]
	public void EdnsOptTruncationAndDnssecRecordsOnlyWithDo() {
		// An EDNS option with code 5 is echoed back in the reply's OPT record.
		Assert.Contains("OPT=5: 01 02", S.Dig("www.example.com +ednsopt=5:0102"));
		// Without EDNS the sixty records pass 512 bytes and the reply sets tc; +ignore stops dig
		// from retrying over TCP.
		string R = S.Dig("big.example.com +noedns +ignore");
		Assert.Contains("flags: qr aa tc rd ra", R);
		// With a 1232-byte EDNS buffer the same answer fits untruncated.
		Assert.DoesNotContain("tc", S.Dig("big.example.com +bufsize=1232 +ignore").Split('\n')[5]);
		Assert.DoesNotContain("RRSIG", S.Dig("www.example.com"));
		// RRSIG records come back only when the query sets the DO bit with +dnssec.
		Assert.Contains("RRSIG", S.Dig("www.example.com +dnssec"));
	}

	[Fact]
	public void RefusesNonRecursiveQueryOutsideLocalZones() {
		Assert.Contains("status: REFUSED", S.Dig("www.example.org +norec"));
	}

	[Fact]
	public void InstallerRunsMyProjectInstaller() {
		// Runs Mono's installutil on the built Security.exe in the test output directory; 2>&1
		// folds error output into the text that is checked.
		string Out = Server.Sh("cd " + AppDomain.CurrentDomain.BaseDirectory + " && mono /usr/lib/mono/4.5/installutil.exe Security.exe 2>&1");
		Assert.Contains("OnAfterInstall", Out);
	}
}
