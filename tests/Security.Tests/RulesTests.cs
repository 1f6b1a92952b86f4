/*
 * Unit tests, in process, of the rules under the server: Set lookup and replacement, master file
 * parsing, TTL and category handling in Single, negative entries and zone finding, reply agreement
 * counts, RSA signing and verifying, and big-number subtraction. They set Cache.Clock directly,
 * and the expiry test puts it back to zero.
 */
using System;
using System.Collections.Generic;
using System.IO;

// The rules the jobs rest on, in process.
public class RulesTests {
	static List<DnsRecord> Read(string Text, string Origin) {
		return new MasterFile(new StringReader(Text), Cache.ToDomain(Origin)).ReadAll();
	}

	/// <summary>
	/// The data of the first record in Text, read with rules.test as the origin.
	/// </summary>
	static Single One(string Text) { return Read(Text, "rules.test")[0].D; }

	[Fact]
	public void SetEnumerationSurvivesRemoveAndIncludeReplaces() {
		var S = new Set<string>();
		foreach (string X in new[] { "a", "b", "c" }) S.Include(X);
		// Each element is removed inside the loop over S, after which the count is zero.
		foreach (string X in S) S.Remove(X);
		Assert.Equal(0, S.Count);
		// Two equal but separate strings: S[A] adds A, S[B] returns the stored A, and Include(B)
		// puts B in A's place and returns true.
		string A = new string('x', 1), B = new string('x', 1);
		Assert.Same(A, S[A]);
		Assert.Same(A, S[B]);
		Assert.True(S.Include(B));
		Assert.Same(B, S.Look(A));
		// Include of a value not yet stored returns false.
		Assert.False(S.Include("y"));
	}

	[Fact]
	public void MasterFileSyntax() {
		// $TTL 60 gives the SOA its TTL, and the NS with a blank owner shares @. www has its own
		// TTL of 30, and after $ORIGIN, x falls under sub. The generic TYPE1 form yields A data of
		// 10.0.0.2.
		var L = Read("$TTL 60\n@ IN SOA ns host ( 7 1 2 3 4 ) ; comment\n  NS ns.other.test.\nwww 30 IN A 10.0.0.1\n" +
			"$ORIGIN sub.rules.test.\nx TYPE1 \\# 4 0A000002\n", "rules.test");
		Assert.Equal(4, L.Count);
		SOA S = (SOA)L[0].D;
		Assert.Equal("ns.rules.test", S.D.ToString());
		Assert.Equal(7, S.SERIAL);
		Assert.Equal(60, S.TTL);
		Assert.Equal(L[0].Name, L[1].Name);
		Assert.Equal("ns.other.test", ((NS)L[1].D).D.ToString());
		Assert.Equal(30, L[2].D.TTL);
		Assert.Equal("x.sub.rules.test", L[3].Name.ToString());
		Assert.Equal(new byte[] { 10, 0, 0, 2 }, ((A)L[3].D).Bytes);
		var E = Assert.Throws<Exception>(() => Read("www A 10.0.0.1\nbad A 10.0.0\n", "rules.test"));
		Assert.Contains("line 2", E.Message);
	}

	[Fact]
	public void WireDataExpiresAndLocalDataDoesNot() {
		Cache.Clock = 1000;
		// Both records start at clock 1000 with TTL 100. W keeps its stored expiry of 1100, so at
		// 1040 LiveTTL is 60 and at 1101 it has expired. L reports its full 100 and stays valid at
		// any clock.
		Single W = One("w A 10.0.0.1"), L = One("l A 10.0.0.1");
		W.Category = DCAT.W;
		W.SetTTL(100);
		L.Category = DCAT.Data;
		L.SetTTL(100);
		Cache.Clock = 1040;
		Assert.Equal(60, W.LiveTTL);
		Assert.Equal(100, L.LiveTTL);
		Assert.Equal(RC.Ok, W.Test(QT.A, Cache.Clock, DCAT.W));
		Assert.Equal(RC.NotFound, W.Test(QT.A, 1101, DCAT.W));
		Assert.Equal(RC.Ok, L.Test(QT.A, int.MaxValue / 2, DCAT.Data));
		Assert.Same(W, W.CheckExpiry());
		// W is dropped only once the clock passes 1100 + 172800.
		Cache.Clock = 1101 + 172800;
		Assert.Null(W.CheckExpiry());
		Assert.Same(L, L.CheckExpiry());
		Cache.Clock = 0;
	}

	[Fact]
	public void CachedSoaMakesNoZoneAndNegativeEntriesCoverTheirTypes() {
		Domain Z = Cache.ToDomain("cached.rules.test"), N = Cache.ToDomain("www.cached.rules.test");
		// A SOA saved as wire data (W) does not make cached.rules.test a zone, so GetZone from www
		// finds none.
		Single S = One("@ SOA ns host 1 2 3 4 5");
		S.Category = DCAT.W;
		Z.Save(QT.SOA, S);
		Domain Ref;
		Assert.Null(N.GetZone(out Ref));
		// NoData for AAAA covers only AAAA. NameError covers A as well under W, but is not found
		// under the ANYDATA mask.
		N.SaveNx(QT.AAAA, RC.NoData, 300, null);
		Assert.Equal(RC.NoData, N.Test(QT.AAAA, DCAT.W));
		Assert.Equal(RC.NotFound, N.Test(QT.A, DCAT.W));
		N.SaveNx(QT.AAAA, RC.NameError, 300, null);
		Assert.Equal(RC.NameError, N.Test(QT.AAAA, DCAT.W));
		Assert.Equal(RC.NameError, N.Test(QT.A, DCAT.W));
		Assert.Equal(RC.NotFound, N.Test(QT.A, DCAT.ANYDATA));
		S = One("@ SOA ns host 1 2 3 4 5");
		// Saved as Apex, the same SOA makes Z the zone of N.
		S.Category = DCAT.Apex;
		Z.Save(QT.SOA, S);
		Assert.Same(Z, N.GetZone(out Ref));
	}

	[Fact]
	public void RepliesConvergeOnlyWhenEnoughEntropyAgrees() {
		var A = new Response(null);
		var B = new Response(null);
		var Count = new CI_Set();
		Count.AddConfidence(2, 30, A, null, false);
		Count.AddConfidence(3, 30, B, null, true);
		Assert.Equal(1, A.Unchecked);
		Assert.Equal(1, B.Unchecked);
		Assert.Equal(1, B.UncheckedOptional);
		var C = new Response(null);
		// A third response added with the same first argument as A, 2, clears the Unchecked counts
		// of A and C. B, added with 3, keeps its count.
		Count.AddConfidence(2, 30, C, null, false);
		Assert.Equal(0, A.Unchecked);
		Assert.Equal(0, C.Unchecked);
		Assert.Equal(1, B.Unchecked);
	}

	[Fact]
	public void RsaSignatureKeepsLeadingZeroBytes() {
		var K = new RSA_PrivateKey(128);
		for (int i = 0; i < 3000; i++) {   // About one result in 100 to 250 begins with a zero byte.
			byte[] H = Random.Bytes(32), S = K.Sign(H, Algorithm.RSASHA256);
			Assert.Equal(128, S.Length);
			// A signature whose first byte is zero still has its full 128 bytes and verifies.
			if (S[0] == 0) { Assert.True(RSA.VerifyHash(S, K.PublicKey(), H, Algorithm.RSASHA256)); return; }
		}
		Assert.Fail("no signature began with a zero byte");
	}

	[Fact]
	public void RsaVerifyWantsTheWholePaddingAndSubtractNormalises() {
		var K = new RSA_PrivateKey(128);
		// A one-byte signature is rejected.
		Assert.False(RSA.VerifyHash(new byte[] { 1 }, K.PublicKey(), Random.Bytes(32), Algorithm.RSASHA256));
		vlong A = new byte[] { 1, 0, 0, 0, 1 };
		A.Subtract(new byte[] { 1, 0, 0, 0, 5 });   // The high words cancel.
		// The result must equal -4 exactly, so no stray high words may remain after subtraction.
		Assert.True(A == -4);
	}
}
