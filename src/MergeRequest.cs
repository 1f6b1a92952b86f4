using System;
using System.Collections.Generic;

/** <summary> Class representing a query. </summary> */

internal sealed class MergeRequest: Task, IEquatable<MergeRequest> {
	/// <summary>
	/// Class that queries one nameserver for a question, sends copies in parallel, and cross-checks
	/// the replies until enough entropy agrees. Identical questions queue behind one worker and
	/// share its outcome.
	/// </summary>
	public NameServer NS;
	Task Cont;            // Allows us to build stacks of requests
	MergeRequest Next;    // ... and queues

	byte Outstanding;          // Sent and no reply back or timeout
	public byte RecvCount;            // Total valid packet received
	byte Continue;         // Number of queries to send in parallel (increases while there is no sign of the query being bogus)
	byte TimeoutCount;

	public bool Finished;

	// Query parameters

	public bool Edns;           // Use EDNS
	public bool UseCase;        // Use case-sensitivity

	bool Working;        // This MergeRequest registered in the Cache.Workers array

	public long TimeoutEnd;   // When the query will have failed outright

	// Results
	SimpleQuery CurQuery;

	public AxfrList AxfrResult;
	public Response CurrentResponse;
	public Response Result;
	public Response PartialResult; // Response with fewest Unchecked answers
	public RC Rcode;

	private int ZeroBits;
	private int Processed;
	private readonly long StartVersion;

	CI_Set RcodeCheck;
	Set<RR> RRs;
	Set<RRset> RRsets;
	Set<Domain> GlueNames;

	private bool HasWildcard;
	private bool HasNsec;

	public MergeRequest(NameServer _NS, QT _T, Domain _Name, Task _Cont)
		: base(_T, _Name) {
		StartVersion = Cache.Version;
		NS = _NS;
		Cont = _Cont;
		Mask = _Cont.Mask;
		Edns = true;
		UseCase = true;
		InitConverge();
		Go(RC.Ok);
	}

	//  - - - merge identical queries

	#region Equality testing
	public bool Equals(MergeRequest x) {
		// Names are compared by reference, so merging relies on Domain instances being shared for
		// equal names.
		return T == x.T && (object)Name == (object)x.Name;
	}

	public override int GetHashCode() {
		return (int)T + Name.GetHashCode();
	}
	#endregion

	public TP Protocol {
		get {
			TP tp = NS.Protocol;

			// AXFR cannot run over UDP, so the nameserver is switched to TCP permanently, and
			// later questions to it use TCP too.
			if (T == QT.AXFR && tp == TP.UDP) {
				tp = TP.TCP;
				NS.Protocol = TP.TCP;
			}

			// Record timeout time
			// 1 sec if UDP, 2.9 if TCP
			TimeoutEnd = DateTime.Now.Ticks + (tp == TP.TCP ? 29000000L : 10000000L);

			return tp;
		}
	}

	/// <summary> Wait on merging query </summary>
	public bool Wait() {
		// The Workers lookup returns the already registered request with the same type and name,
		// or this one if none exists.
		MergeRequest W = Cache.Workers[this];

		if (W == this) { // No matching query, so work on it oneself
			Working = true;
			return false;
		}

		// Requests join the worker's chain right behind it, so Finish reaches every one of them
		// through Next.
		Next = W.Next; // Link this query in
		W.Next = this; // to queue
		return true;
	}

	/* Terminate MergeRequest.
	 *
	 * Cont may still hold references to this request, right up to the
	 * top level query, so we disable the references.
	 */
	public void Finish(RC Rcode) {
		if (Finished) return;

		Finished = true;

		if (Working) {
			Working = false;
			Cache.Workers.Remove(this);
		}

		RRs = null;
		RRsets = null;
		RcodeCheck = null;
		CurrentResponse = null;
		Result = null;
		NS = null;
		Name = null;

		// Pass on to all merged queries
		MergeRequest after;
		// Next is read before Cont.Go runs, because a continuation may start new work while the
		// chain is being cleared.
		for (MergeRequest tmp = this; tmp != null; tmp = after) {
			after = tmp.Next;
			tmp.Next = null;
			tmp.Cont.Go(Rcode);
			tmp.Cont = null;
		}
	}

	public override void Go(RC Status) {
		int Send = 0;               // Number of queries to send

		if (Finished) return;

		// On a UDP timeout with case randomisation still on, the first step is to drop it and
		// start again before counting any timeout.
		if (Status == RC.Timeout && Protocol == TP.UDP && UseCase) {
			Fallback();
		} else if (Status == RC.Timeout) {
			if (Protocol == TP.QRP && CurQuery.ProgressOk())
				return;

			Outstanding--;
			TimeoutCount++;
			// The request fails after 4 timeouts with no reply, or after 8 or more timeouts once
			// timeouts outnumber replies.
			if (TimeoutCount >= 4 && RecvCount == 0 || TimeoutCount > RecvCount && TimeoutCount >= 8) {
				Finish(RC.ServerFail);
				return;
			}
			Send = 1;
		} else if (Status != RC.Ok) {
			Finish(Status);
			return;
		}

		byte[] IP = NS.Resolve(this); // Addresses of nameserver

		// A null address means the nameserver's address is still being looked up. Its lookup calls
		// Go again later.
		if (IP == null) return;

		if (Name.Check(T, Mask)) {
			Finish(RC.Ok);
			return;
		}

		// If another request is already working on the same question, this one waits in its queue
		// and sends nothing.
		if (!Working && Wait()) return;

		if (Outstanding == 0) { //DNS level parallel resend
			if (Protocol != TP.UDP) {
				Send = 1;
			} else if (Continue == 0) {
				// The first UDP burst is sized to cover the missing entropy. For example, with
				// RequiredBits 60, an estimate of 0, Alpha 8 and EDNS on, Send is 1 + 59/24 = 3.
				Send = 1 + (Cache.RequiredBits - Name.EstimateCachedEntropy(T, Mask) - 1) / (16 + (Edns ? Name.Alpha : 0));
				Continue = 1;
			} else {
				Send = Continue;
				// Later bursts grow by one each round and are capped at 4 copies.
				if (Send > 4) Send = 4;
				Continue++;
			}
		}

		while (Send-- > 0) {
			Outstanding++;
			try {
				new SimpleQuery(this);  // Sends query
			} catch (Exception) {
				Finish(RC.SendFail);
				return;
			}
		}
	}

	public void ProcessResult(DnsRx Rx, SimpleQuery Sq) {
		int Entropy;

		if (Finished) return;

		Rx.Parse2();

		// Over TCP or the QRP transport, each reply is credited a fixed 200 bits, which is treated
		// as enough on its own.
		Entropy = Protocol == TP.UDP ? Sq.CalcUdpEntropy(Rx, this) : 200;

		// AXFR responses are handled differently ...
		if (T == QT.AXFR) {
			if (AxfrResult == null) AxfrResult = new AxfrList();
			// AXFR skips cross-checking. The request finishes once the list reports the transfer
			// complete.
			if (AxfrResult.Add(Rx))
				Finish(RC.Ok);
			return;
		}

		Outstanding--;
		RecvCount++;

		if (Converge(Rx, Entropy)) {
			// A truncated reply over TCP cannot be retried, so it is treated as a server failure.
			if (Rcode == RC.Truncated && Protocol == TP.TCP)
				Rcode = RC.ServerFail;

			if (Rcode == RC.Truncated) {
				TcpRetry();
				Go(RC.Ok);          // So that named will progress to TCP
				return;
			}

			// A failure rcode over UDP first makes the request retry with EDNS or case
			// randomisation turned off, and it only fails once both are already off.
			if (Protocol == TP.UDP && (Edns || UseCase) &&
					(Rcode == RC.FormatError || Rcode == RC.ServerFail ||
					 Rcode == RC.NotImplemented || Rcode == RC.BadPacket)) {
				Fallback();
				Go(RC.Ok);
				return;
			}

			if (Rcode == RC.Refused) Rcode = RC.ServerFail;
			if (Rcode == RC.BadPacket) Rcode = RC.ServerFail;

			Finish(Rcode);
			return;
		}
		Go(RC.Ok);
	}


	/// <summary>
	/// Retry clears all counters and gathered evidence, because answers collected under the old
	/// settings would not be comparable.
	/// </summary>
	private void Retry() {
		Outstanding = 0;
		RecvCount = 0;
		Continue = 0;
		TimeoutCount = 0;
		InitConverge();
	}

	private void Fallback() {
		// EDNS is dropped only when the last rcode suggests the server rejects it. A plain timeout
		// only turns off case randomisation.
		if (Edns && (Rcode == RC.FormatError || Rcode == RC.ServerFail ||
				Rcode == RC.NotImplemented || Rcode == RC.BadPacket)) {
			UseCase = Edns = false;
		} else {
			UseCase = false;
		}
		Retry();
	}

	private void TcpRetry() {
		NS.Protocol = TP.TCP;
		Retry();
	}

	public override bool Contains(QT T, Domain Question, DCAT Mask) {
		return Cont.Contains(T, Question, Mask);
	}

	public override bool OkToContinue() {
		return Cont.OkToContinue();
	}

	public void Send(SimpleQuery Sq) {
		Asker Asker = null;

		switch (Protocol) {
		case TP.UDP:
			Asker = UDP_Asker.Instance;
			break;

		case TP.TCP:
			Asker = TCP_Asker.Instance;
			break;

		case TP.QRP:
			Asker = QRP_Asker.Instance;
			break;
		}

		CurQuery = Sq;

		Asker.Ask(Sq, NS);
	}

	// Called if packet hasn't arrived after a while
	public void Timeout() {
		if (Finished) return;

		try {
			Go(RC.Timeout);
			// The next timeout is set 0.5 s ahead (5,000,000 ticks). This overrides the deadline
			// that Protocol set during Go.
			TimeoutEnd = DateTime.Now.Ticks + 5000000L;
		} catch (Exception) {  } // Okay not to be able to deliver
	}

	/* - - - - - - Convergence - - - - - - */

	void InitConverge() {
		CurrentResponse = null;
		Result = null;
		PartialResult = null;
		Rcode = RC.Ok;

		ZeroBits = 0;
		Processed = 0;

		RcodeCheck = new CI_Set();
		RRs = new Set<RR>();
		RRsets = new Set<RRset>();
	}

	// Add response data to store, checking for same RR
	int Process(Domain Owner, QT T, Single D, byte Section, bool AA, int Entropy) {
		QT ST = T;
		RRset RS;
		LocalRRset Lrrset;
		RR Rr;
		int State = 0;
		int guess;
		int target = 0;

		// Records outside the nameserver's own zone are ignored, which keeps the server from
		// supplying data for names it does not serve.
		if (!Owner.EndsWith(NS.BW)) return PA.Discard;

		if (T == QT.RRSIG) ST = ((RRSIG)D).TypeCovered;

		// NS records for the zone itself that appear outside the answer section are skipped,
		// because they are the delegation that led here.
		if (Section != 0 && ST == QT.NS && Owner == NS.BW) return PA.Discard;

		if (Section == 0) {
			// Answer
			D.Category = DCAT.W;
		} else if (AA && Section == 1 && ST != QT.NS || ST == QT.DS) {
			// Authoritative data in authority section must be authoritative
			// DS records are handled similarly.
			D.Category = DCAT.W;
		} else if (ST == QT.A || ST == QT.AAAA) {
			// Glue only from authority section NS lists
			if (GlueNames.Look(Owner) == null) return PA.Discard;
		} else if (ST == QT.NS || ST == QT.NSEC || ST == QT.NSEC3) {
			// Handle other records later
		} else {
			return PA.Discard;
		}

		// An RRset is optional unless it answers the question directly, through a CNAME, or is an
		// NS or DS record at an ancestor of the name.
		bool Optional = (T != this.T && T != QT.CNAME || Owner != Name) &&
			   (T != QT.NS || !Name.EndsWith(Owner)) &&
			   (T != QT.DS || !Name.EndsWith(Owner)) &&
			   T != QT.RRSIG && T != QT.NSEC && T != QT.NSEC3;

		RS = RRset.New(T, Owner, Section, Optional, RRsets);

		RS.Init(ZeroBits);  // Initialised to "not checked"

		Rr = RR.New(RS, D, RRs);

		// A DupCheck of 0 means the RR is new to this request, so any confidence already held in
		// the cache is credited to it once.
		if (Rr.DupCheck == 0) {
			guess = Owner.GetCachedEntropy(T, D, ref target);

			if (guess > 0) {
				RS.Check.AddConfidence(target, guess, null, null, Optional);
				Rr.AddConfidence(guess, null, null, Optional);
			}
		}

		// Processed is the sequence number of the current packet, so an RR repeated inside one
		// packet counts only once.
		if (Rr.DupCheck != Processed) {     // not yet seen in this packet
			Rr.DupCheck = Processed;

			Lrrset = LocalRRset.New(RS, CurrentResponse);

			Lrrset.Add(Rr);

			Rr.AddConfidence(Entropy, CurrentResponse, Lrrset, Optional);

			if (Section == 0) State |= PA.Answer;

			if (T == QT.NS) { // Referral response
				if (D.Category == DCAT.PW || Owner.IsRoot) {
					if (!AA) CurrentResponse.ReferTo = Owner;

					Domain GName = ((NS)D).D;

					// Only nameserver names inside the referred zone are accepted as glue, which
					// also governs the A and AAAA records processed later.
					if (GName.EndsWith(Owner))
						GlueNames.Include(GName);
				}
			}
		}
		return State;
	}

	// Whether a CNAME owner lies strictly below one of the DNAME owners
	private static bool GeneratedBy(Domain CNameOwner, List<Domain> DnameOwners) {
		foreach (Domain Owner in DnameOwners)
			if (CNameOwner != Owner && CNameOwner.EndsWith(Owner))
				return true;

		return false;
	}

	// Add response data to store
	int Process(byte Section, DnsRx Rx, int Entropy) {
		int State = 0;

		// determine which CNAME owners are generated from DNAMEs
		List<DnsRecord> AnswerList = Rx.Section[Section];
		List<Domain> DnameOwners = null;
		// DNAME owners are gathered first, so that CNAMEs synthesised from them can be skipped and
		// not checked on their own.
		foreach (DnsRecord z in AnswerList)
			if (z.T == QT.DNAME) {
				if (DnameOwners == null) DnameOwners = new List<Domain>();
				DnameOwners.Add(z.Name);
			}


		foreach (DnsRecord z in AnswerList)
			if (z.T != QT.CNAME ||
				(DnameOwners == null ||		// no DNAMEs
				!GeneratedBy(z.Name, DnameOwners)))  // or not generated by any
				State |= Process(z.Name, z.T, z.D, Section, Rx.F.AA, Entropy);

		return State;
	}

	public void SetPartial(Response RE)	{
		if (PartialResult == null || PartialResult.Unchecked > RE.Unchecked)
			PartialResult = RE;
	}

	public bool Converge(DnsRx rx, int Entropy) {
		int Action;

		bool AnswerFound;
		FLAGBITS F;

		Processed++;
		CurrentResponse = new Response(this);

		F = rx.F;

		RC Rc = F.Rcode;

		// A truncated reply is not parsed. It only records the Truncated rcode, which causes a
		// retry over TCP.
		if (F.TC) // Req. size > 512
			Rc = RC.Truncated;
		else {
			GlueNames = new Set<Domain>();
			Action = 0;
			// Sections must be processed in order 0, 1, 2, because the NS records in section 1
			// fill GlueNames, which the additional section then relies on.
			for (byte Section = 0; Section <= 2; Section++)   // Answer, Authority, Additional
				Action |= Process(Section, rx, Entropy);
			AnswerFound = (Action & PA.Answer) != 0;

			if (AnswerFound) CurrentResponse.ReferTo = null;

			if (Rc == RC.Ok) {
				// A reply with no answer is NoData if authoritative, acceptable if it refers
				// elsewhere, and otherwise a server failure.
				if (F.AA && !AnswerFound) Rc = RC.NoData;
				else if (!AnswerFound && CurrentResponse.ReferTo == null)
					Rc = RC.ServerFail;
			}
		}

		CurrentResponse.Rcode = Rc;

		if (Rc != RC.Ok)
			RcodeCheck.AddConfidence((int)Rc, Entropy, CurrentResponse, null, false);

		RRset RS;

		foreach (LocalRRset Lrrset in CurrentResponse) {
			RS = Lrrset.S;

			RS.Marked = Processed;
			RS.Check.AddConfidence(Lrrset.Count,
								   Entropy, CurrentResponse, Lrrset, RS.Optional);
		}

		// An RRset that this reply leaves out counts as evidence for a count of 0, so inconsistent
		// servers never converge.
		foreach (RRset R in RRsets)
			if (R.Marked != Processed)  // not found in any answer
				R.Check.AddConfidence(0, Entropy, CurrentResponse, null, R.Optional);

		if (CurrentResponse.Unchecked == 0)
			Result = CurrentResponse;

		if (CurrentResponse.Unchecked == CurrentResponse.UncheckedOptional)
			SetPartial(CurrentResponse);

		// After more than 10 replies, with none still outstanding, the result falls back to the
		// response with the fewest unchecked RRsets.
		if (Result == null && Processed > 10 && Outstanding == 0)
			Result = PartialResult;

		if (Result != null) {
			SaveResult();
			return true;
		}

		// Entropy from replies that did not converge builds up, so RRsets first seen later begin
		// from this many "not checked" bits.
		ZeroBits += Entropy;

		return false;
	}

	void SaveResult() {
		Cache.SetClock();

		Rcode = Result.Rcode;

		StructuredResult SR = new StructuredResult();

		foreach (LocalRRset lrr in Result) {
			// Only fully confirmed RRsets are cached. Unchecked ones from a partial result are
			// dropped.
			if (lrr.Unchecked != 0)
				continue;

			RRset RS = lrr.S;

			foreach (RR rr in lrr)
				SR.Add(RS.Name, RS.T, rr.D);
		}

		SR.SaveToCache(this);
	}

	class PA {
		public const int Discard = 1;   // Answer Disallowed
		public const int Answer = 2;   // Answer allowed
	}
}
