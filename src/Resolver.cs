using System;
using System.Collections.Generic;

class SimpleQuery {
	public MergeRequest Mr;
	public QT T;
	public Domain Name;
	public bool Edns;
	public int EdnsResponseBufferSize;
	public BitStream Case;		  // Case randomization entropy = Name.Alpha (avg)
	public byte[] ExtID;
	public bool GotResponse;
	public long StartTicks;
	public AssemblyBuffer AB;
	TP Protocol;

	public bool ProgressOk() {
		if (AB != null) {
			AB.RequestMore(this);
			return AB.ProgressOk();
			}
		return false;
		}

	public SimpleQuery(MergeRequest _Mr) {
		StartTicks = DateTime.Now.Ticks;
		Mr = _Mr;
		T = Mr.T;
		Name = Mr.Name;
		Edns = Mr.Edns;
		Protocol = Mr.Protocol;
		if (T == QT.ANY_ADDRESS) T = QT.A; // ANY_ADDRESS not for cache.
		if (Mr.UseCase && Mr.Protocol == TP.UDP) {
			Case = Random.Bits((byte)Name.Alpha);
			}
		// Case-randomizing requests advertise a 1400 byte EDNS buffer, others 512.
		EdnsResponseBufferSize = Mr.UseCase ? 1400 : 512;
		Mr.Send(this);
		}

	public void ProcessResponse(RC ErrorCode, DnsRx Rx) {
		// Only the first response counts; later ones are tallied as bad IDs.
		if (GotResponse) { // Ignore responses from other queries.
			Cache.BadID.Add();
			return;
			}
		if (Mr.Finished) return;
		if (Protocol != Mr.NS.Protocol) return;
		if (Edns != Mr.Edns) return;
		GotResponse = true;
		if (ErrorCode == RC.Ok) // Ok with zero length content.
			Mr.ProcessResult(Rx, this);
		else Mr.Go(ErrorCode);
		Mr = null;
		Name = null;
		Case = null;
		}

	public int CalcUdpEntropy(DnsRx Rx, MergeRequest Mr) {
		int Entropy = 16; // TxID per send.
		if (Rx.Questions.Count == 0 || // FormErr or BadVersion responses.
			Mr.T != Rx.Questions[0].T ||
			Name != Rx.Questions[0].Name)
			Entropy = 16; // Ignore other responses (Include foreign question).
		else if (Case != null && Case.BitsEqual(Rx.Questions[0].Case))
			Entropy += Name.Alpha; // Case randomization - stronger than use length.

		// It is on purpose that we give entropy points for matching case only.
		if (Rx.Opt != null && ExtID != null)
			foreach (Option Opt in Rx.Opt.Options)
				if (Opt.Code == OC.Ping || Opt.Code == OC.Cookie) {
					// Only the first Ping or Cookie option is checked; a mismatch adds nothing.
					if (!BA.Equal(ExtID, Opt.Data)) break;
					Entropy += ExtID.Length * 8;
					break;
					}

		// Questions are cleared, so this must run once and after any other use of Rx.Questions.
		Rx.Questions.Clear();
		return Entropy;
		}
	}

sealed class ComplexRRset : IEquatable<ComplexRRset> {
	public Domain Owner;
	public QT T;
	public int TTL = -1;	// For all rrsets in signed zones, this correspond to min-ttl.
	public DCAT Category;
	public int MaxTTL;
	public List<Single> Values;
	public List<Single> Sigs;

	public bool Equals(ComplexRRset x) { return x.Owner == Owner && x.T == T; }
	public override int GetHashCode() { return Owner.GetHashCode() + (int)T; }

	public void SetTTL() {
		if (MaxTTL == TTL) return;
		if (Values == null) return;
		foreach (Single S in Values) S.SetTTL(TTL);
		if (Sigs != null)
			foreach (Single S in Sigs) S.SetTTL(TTL);
		}

	public void Save() {
		if (Values == null) return;
		if (Owner.CheckTTL(T, Category) >= TTL) return;
		Owner.Remove(T, Category);
		Loader.Save(Owner, T, Values, null);
		if (Sigs != null) Owner.Save(QT.RRSIG, Sigs);
		}

	public void SaveWildMatch(int NegTTL, List<CacheKey> Negs) {
		WILDMATCH W = new WILDMATCH();
		W.T = T;
		W.Category = DCAT.W;
		W.NSec = Negs[0];
		W.Values = Values;
		W.SetTTL(TTL < NegTTL ? TTL : NegTTL);
		Owner.Replace(T, DCAT.W, W);
		if (Sigs != null) Loader.Save(Owner, QT.RRSIG, Sigs, null);
		}
	}

sealed class StructuredResult {
	Set<ComplexRRset> CS = new Set<ComplexRRset>();
	uint DnssecClock = (uint)Cache.GetDnssecClock();
	/// <summary>
	/// A static spare probe is reused across calls; when the set keeps it as a new entry, a fresh
	/// probe is built next time.
	/// </summary>
	static ComplexRRset X;

	bool WildSig;

	public void Add(Domain Owner, QT T, Single D) {
		QT T1 = T;
		int TTL = D.TTL;
		if (T == QT.RRSIG) { RRSIG S0 = (RRSIG)D; T1 = S0.TypeCovered; }

		if (X == null) X = new ComplexRRset();
		X.Owner = Owner;
		X.T = T1;
		ComplexRRset S = CS[X];
		if (S != X) X.Owner = null;
		else {
			X = null;
			if (T == QT.NS && D.Category == DCAT.W) {
				// We need to check non-wildcard case insensitive in the "zone" cut to see if ZoneCut is wild.
				// If we don't, a data answered non-wild NS in a wild ZoneCut will be saved with a long TTL.
				Single P = Owner.Pick(QT.NS, DCAT.Data);
				if (P != null) {
					int LTTL = P.LiveTTL;
					if (LTTL < TTL) TTL = LTTL;
					}
				}
			}

		if (T == QT.RRSIG) {
			RRSIG Sig = (RRSIG)D;
			// Fewer RRSIG labels than the owner's level means a wildcard expanded the answer.
			if (Sig.Labels < Owner.Level) WildSig = true; // We are only interested to know if any of the returned rrsets in i.e a NXDOMAIN response is a wild answer.
			if (S.Sigs == null) S.Sigs = new List<Single>();
			S.Sigs.Add(Sig);
			// Unsigned difference: an expired signature wraps to at least 0x80000000 and gets 300
			// seconds.
			uint Val = Sig.SignatureExpiration - DnssecClock;
			int SigTTL = Val < 0x80000000 ? (int)Val : 300; // Expired signatures have TTL 300 to allow fail-over.
			if (SigTTL < 300) SigTTL = 300;
			if (SigTTL > TTL) SigTTL = TTL;
			if (SigTTL > Sig.OriginalTTL) SigTTL = Sig.OriginalTTL;
			// The rrset TTL is capped by the remaining signature life, floored at 300 and capped
			// by OriginalTTL.
			if (SigTTL < TTL) TTL = SigTTL; // Lower TTL if there is a RRSIG with lower TTL.
			}
		else {
			if (S.Values == null) S.Values = new List<Single>();
			S.Values.Add(D);
			}

		if (S.MaxTTL < D.TTL) S.MaxTTL = D.TTL;
		if (S.TTL < 0 || S.TTL > TTL) S.TTL = TTL; // Lower existing TTL after expiry.
		S.Category = D.Category;
		}

	public void SaveToCache(MergeRequest MR) {
		RC Rcode = MR.Rcode;
		Domain ReferTo = MR.Result.ReferTo;
		List<CacheKey> Negs = null;
		bool Signed = false;
		int NegTTL = 0;
		foreach (ComplexRRset RR in CS) {
			RR.SetTTL();
			}
		// Negative proofs are gathered only for NODATA, NXDOMAIN, wildcard or referral answers;
		// NegTTL is the lowest TTL among them.
		if (Rcode == RC.NoData || Rcode == RC.NameError || WildSig || ReferTo != null) {
			foreach (ComplexRRset RR in CS) {
				if (RR.T == QT.NSEC || RR.T == QT.NSEC3 || RR.T == QT.SOA) {
					if (RR.Values != null) {
						if (RR.T != QT.SOA) Signed = true;
						if (Negs == null) {
							Negs = new List<CacheKey>();
							NegTTL = RR.TTL; // SOA.MIN is already impacted by remote min ttl in Loader.Save.
							}
						else if (RR.TTL < NegTTL) NegTTL = RR.TTL;
						foreach (Single Nsec in RR.Values) Negs.Add(new CacheKey(RR.Owner, Nsec));
						}
					}
				}
			}
		bool WildSingleton = false;
		foreach (ComplexRRset RR in CS) {
			// A wildcard answer to the question itself is cached as a wildcard match tied to the
			// proofs, not as plain data.
			if (WildSig && RR.Owner == MR.Name) {
				if (RR.T == MR.T || RR.T == QT.CNAME || MR.T == QT.ANY) {
					if (Negs != null) {
						WildSingleton = true; // Exactly one rrset modeled after question.
						RR.SaveWildMatch(NegTTL, Negs);
						continue; // Cannot save as NXDOMAIN due to wildcard answers.
						}
					}
				}
			RR.Save();
			}
		if (!WildSingleton && Negs != null) {
			if (Rcode == RC.NoData || Rcode == RC.NameError) {
				MR.Name.SaveNx(MR.T, Rcode, NegTTL, Negs); // Separate msecs cached for (A and AAAA) vs (A+AAAA) in multi-stack.
				// Once the negative answer is cached the rcode becomes Ok.
				MR.Rcode = RC.Ok; // Resolver.
				}
			else if (ReferTo != null) {
				// An unsigned referral stores no DS denial.
				if (Signed)
					ReferTo.SaveNx(QT.DS, RC.NoData, NegTTL, Negs);
				}
			}
		}
	}
