/*
 * Answers DNS questions from local zones and the cache, builds DNSSEC-aware replies, and supplies
 * big-integer and Montgomery modular arithmetic. A request's Go runs Done, which loops Lookup.
 * Found data or a final error ends the loop, a CNAME or DNAME moves Name to the target and loops
 * again, and a missing non-authoritative answer hands the task to Cache.Recurse and returns. State
 * stays on the request, so a later Go resumes from it. FullRequest then adds referral, SOA,
 * NSEC/NSEC3 and glue records, validates through Auth and sends; InternalRequest keeps one record
 * and resumes its continuation.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.IO.Compression;

namespace EldaVio {

/// <summary>
/// Holds the resolution logic shared by every request kind: the current Name and Mask, the zone
/// state chosen by SetZone, and the counters that stop redirect and fetch loops.
/// </summary>
abstract class RequestBase: Task {
  public readonly Domain Question;
  public RC Rcode;
  /// <summary>
  /// These counters only grow; CheckAbort and Done compare them against fixed limits to end a
  /// request that keeps looping or failing.
  /// </summary>
  int LoopCount, FailCount, CnameCount;

  public bool Recurse;
  public Domain Zone;
  protected Domain OrigZone;
  public Domain Referral;
  public bool CurIsAuth;
  public bool AA;

  protected abstract void SaveAnswer(QT T, Domain U);

  protected RequestBase(QT _T, Domain _Question, bool _Recurse): base(_T, _Question) {
    // AA and OrigZone are fixed from the first SetZone call, so a later restart onto a CNAME
    // target in another zone changes neither the authoritative flag nor the zone Go takes apex NS
    // records from.
    Question=_Question; Recurse=_Recurse; SetZone(); AA=CurIsAuth; OrigZone=Zone;
    }

  /// <summary>
  /// DS records sit in the parent zone, so a DS question looks from the parent; at the root there
  /// is no parent and Zone and Mask are left as they were. For a recursive request a referral means
  /// the local zone only delegates, so Zone and Referral are dropped and the wider W category is
  /// searched.
  /// </summary>
  protected void SetZone() {
    Domain d=Name;
    if(T==QT.DS) { d=d.Parent; if(d==null) return; }
    Zone = d.GetZone(out Referral);
    if(Recurse) { 
      if(Referral!=null) { Zone=null; Referral=null; Mask=DCAT.W; } // This request is not authoritative.
      else if(Zone!=null) Mask=DCAT.ANYDATA; // No need to fetch glue.
      else Mask=DCAT.W;
      }
    else Mask=DCAT.ANYDATA;
    // True only when Name lies in a local zone with no delegation below it; Lookup uses this to
    // choose between a final negative answer and a recursive fetch.
    CurIsAuth = Zone!=null && Referral==null;
    }

  /// <summary>
  /// Default no-ops; FullRequest overrides both to place synthesized records and wildcard proofs.
  /// </summary>
  protected virtual void SaveAnswer(Domain Name, Single Data) {}
  protected virtual void SaveWildNsec(Domain nce) {}

  // Returns null if nothing to do.
  Domain Redirect(Domain Look) {
    // A DNAME at or above Look takes priority over a CNAME. It is saved under its own owner, then
    // a CNAME rewriting Name under the DNAME target is synthesized with the DNAME's live TTL and
    // saved too. Either way the returned target is where resolution continues.
    CNAME cn=null;
    Domain t=Look.GetDName(Mask);
    if(t!=null) {
      DNAME dn = (DNAME) t.Pick(QT.DNAME, Mask);
      cn = new CNAME(Name.Substitute(t, dn.D));
      cn.SetTTL(dn.LiveTTL);

      // SaveAnswer implementations read Name, so it is swapped for the DNAME owner and restored
      // before the synthesized CNAME, which stays owned by the question name.
      Domain old=Name; Name=t;
      SaveAnswer(QT.DNAME, t);
      Name=old;
      SaveAnswer(Name, cn);
      }
    else if(Look.Test(QT.CNAME, Mask) == RC.Ok) {
      RecordList L = Look.Fetch(QT.CNAME, Look.GetCategory(QT.CNAME, Mask));
      // Only the first CNAME record is followed.
      cn=(CNAME) L.L[0].D;
      SaveAnswer(QT.CNAME, Look);
      }
    else return null;

    return cn.D;
    }

  bool Restart(Domain Target) {
    // A CNAME or ANY question is answered by the CNAME itself, and a non-recursive request cannot
    // chase targets, so those stop here. Otherwise Name moves to the target and SetZone reselects
    // zone and mask for it.
    if(!Recurse || T==QT.CNAME || T==QT.ANY) return false;
    Name=Target;
    SetZone();
    return true;
    }

  // Result codes:
  //  0 Done. Call SaveAnswer, or fill out Rcode.
  //  1 Restart.
  //  2 Fetch from DNS.
  int Lookup() {
    RC Status=Name.Test(T, Mask);
    // Any status other than NotFound is final: Ok saves the records, anything else becomes Rcode.
    if(Status!=RC.NotFound) {
      if(Status==RC.Ok) SaveAnswer(T, Name);
      else Rcode=Status;
      return 0;
      }

    Domain r=Redirect(Name);
    if(r!=null) {
      if(!Restart(r)) return 0;
      return 1;
      }

    // Outside an authoritative zone the absence of data proves nothing, so the answer must be
    // fetched, which only recursive requests may do.
    if(!CurIsAuth) {
      if(!Recurse) { Rcode=RC.NoRecurse; return 0; }
      return 2;
      }

    // Inside an authoritative zone an existing name without the type is NoData; only a nonexistent
    // name goes on to the wildcard search.
    if(!Name.NxDomain) { Rcode=RC.NoData; return 0; }

    Domain ce=null;  // Closest encloser.
    Domain x=Name;
    // After the loop x is the nearest existing ancestor and ce the nonexistent name just below it:
    // for a.b.example where only example exists, ce is b.example and x is example.
    do { ce=x; x=x.Parent; } while(x.NxDomain);

    Domain wc=Domain.New(Label.Wildcard, x);
    // If the wildcard does not exist no need to create it.
    if(wc.NxDomain) { Rcode=RC.NameError; return 0; }

    // A wildcard match answers the question, and SaveWildNsec gets ce so a proof that no closer
    // name exists can go with the synthesized answer.
    Status=wc.Test(T, Mask);
    if(Status!=RC.NotFound) {
      SaveAnswer(T, wc);
      SaveWildNsec(ce);
      return 0;
      }

    // A CNAME or DNAME at the wildcard redirects just as one at Name would.
    r=Redirect(wc);
    if(r!=null) {
      SaveWildNsec(ce);
      if(!Restart(r)) return 0;
      return 1;
      }

    Rcode=RC.NoData;
    return 0;
    }

  protected bool CheckAbort(RC Status) {
    // A failing status counts against FailCount, so the eleventh failure aborts; each allowed
    // round also counts against LoopCount, which permits 40, and OkToContinue adds the time or
    // caller limit. On abort the status, or ServerFail if it was Ok, is stored as a negative entry
    // for Name and T and becomes Rcode.
    if(Status == RC.Ok || FailCount++ < 10) 
    if(LoopCount++ < 40 && OkToContinue()) return false;
    if(Status==RC.Ok) Status=RC.ServerFail;
    Name.SaveNx(T, Status, 0, null);
    Rcode = Status;
    return true;
    }

  // Returns true when the lookup has finished, false when waiting on a recursive fetch.
  protected bool Done(RC Status) {
    // Each restart counts against CnameCount: 21 restarts are allowed and the next one fails with
    // ServerFail. Status is the result of the previous fetch and only matters to CheckAbort.
    while(true) {
      int rv=Lookup();
      if(rv==0) return true;
      if(rv==1) {
        if(CnameCount++ > 20) { Rcode=RC.ServerFail; return true; } // Potential DoS mitigation.
        continue;
        }

      if(CheckAbort(Status)) return true;

      // Lookup keeps no position of its own; it reruns from the current Name and Zone on the next
      // pass.
      Cache.Recurse(T, Name, this);
      return false;
      }
    }
  }

/// <summary>
/// Runs a recursive lookup for another task and keeps one record in Answer. When finished it
/// resumes Cont with Ok whatever the outcome, so the caller has to inspect Answer or Rcode.
/// </summary>
sealed class InternalRequest: RequestBase {
  Task Cont;
  public Single Answer;

  public InternalRequest(QT _T, Domain _Question, Task _Cont)
        : base(_T, _Question, true) {
    // Mask is widened to every category after the base constructor ran SetZone. If the same
    // question with the same mask is already pending up the chain of continuations, the
    // constructor throws to break the cycle.
    Cont = _Cont; Mask = DCAT.ANY;
    if(Cont.Contains(T, Question, Mask)) throw new Recurse_Exception();
    }

  protected override void SaveAnswer(QT T, Domain U) {
    // A record is kept only while Rcode is Ok; CNAME results are redirections and are not stored
    // as the answer.
    if(Rcode==RC.Ok && T!=QT.CNAME) Answer = U.Pick(T);
    }

  public override void Go(RC Status) {
    if(!Done(Status)) return;
    Cont.Go(RC.Ok);
    Cont=null;
    }

  public override bool Contains(QT T, Domain Question, DCAT Mask) {
    // Checks this request, then walks outward through the continuations, which is how the
    // constructor finds cycles.
    return this.T==T && this.Question==Question && this.Mask==Mask || Cont.Contains(T, Question, Mask);
    }

  /// <summary>
  /// Loop and time limits come from the outermost caller.
  /// </summary>
  public override bool OkToContinue() { return Cont.OkToContinue(); }
  }

/// <summary>
/// Builds a reply in three sections and validates it before sending. Go is its state machine, and
/// Authenticating records that the sections are built and only validation remains.
/// </summary>
abstract class FullRequest: RequestBase {
  public FLAGBITS F;
  public OPT Opt;
  public readonly RecordList Answers;
  public readonly RecordList AuthSect;
  public readonly RecordList AdditionalSect;
  long StartTicks;
  public readonly uint DnssecClock=(uint)Cache.GetDnssecClock();

  public readonly Set<DnsRecord> DupCheck=new Set<DnsRecord>(); // Detect duplicates in AUTH section.
  bool Authenticating;

  public abstract void SendResponse();
  protected virtual bool ClientIsServer(Domain Zone) { return false; }
  public virtual void SetVersion(long X) {}

  public FullRequest(QT _T, Domain _Name, FLAGBITS _F)
      : base(_T, _Name, _F.RD) {
    F=_F;

    Answers=new RecordList(this, true);
    AuthSect=new RecordList(this, true);
    AdditionalSect=new RecordList(this, true);

    StartTicks = DateTime.Now.Ticks;
    }

  // Redact packet back to something that can be used in a response.
  void AddOpt() {
    // Only the DO bit and Ping options with at most 16 data bytes carry into the reply. If no such
    // option exists the OPT record is dropped altogether, even when DO was set.
    if(Opt!=null) {
      bool found=false;

      OPT no=new OPT();
      no.DO=Opt.DO;

      foreach(Option o in Opt.Options) {
        if(o.Code==OC.Ping && o.Data.Length<=16) { no.Options.Add(o); found=true; }
        }

      Opt = found ? no : null;
      }
    else Opt=null;
    }

  // p is null for NSEC, otherwise this is NSEC3.
  // x is the domain to look up.
  // When Cover is true, x is in the parent zone, so we need to locate a covering record.
  bool PutNsec(NSEC3PARAM p, Domain x, bool Cover) {
    // Adds an NSEC or NSEC3 record for x to AuthSect and reports whether it did. NSEC3 records are
    // checked to exist, but an NSEC is fetched unchecked, so with Cover false the NSEC path
    // returns true for any non-null x.
    if(x==null) return false; // No closest encloser.

    if(p!=null) x = Hashing.Hash(p, x, Zone); // Make x into a hash label that's in Zone.

    if(Cover) {
      ZoneInfo zi=Cache.Zone[Zone];
      if(zi.NsecDomains.Count == 0) return false;

      int k = zi.NsecDomains.BinarySearch(x, DomainComparer.Instance);
      // With sorted entries a, c, e: x = d gives ~k = 2 and picks c, while x before a gives k = 0,
      // which wraps to e.
      if(k<0) { k=~k; if(k==0) k=zi.NsecDomains.Count; k--; } // No exact match: take the preceding entry, wrapping around.

      x = zi.NsecDomains[k];
      }

    // The apex category applies when the proof record's owner is the zone apex itself.
    if(p!=null && x.Test(QT.NSEC3,  x==Zone ? DCAT.Apex : DCAT.Data)==RC.NotFound) return false;

    x.Fetch(AuthSect, p==null ? QT.NSEC : QT.NSEC3,  x==Zone ? DCAT.Apex : DCAT.Data);

    return true;
    }

  void DoReferralNsec(NSEC3PARAM p, Domain Name) { // Name is in child domain.
    // First tries a record matching Name. Failing that, which only NSEC3 or a null name allows, it
    // walks up to the nearest ancestor with a record, then covers the name just below it and the
    // wildcard under it.
    if(PutNsec(p, Name, false)) return;

    Domain ce = Name.Parent;  // Closest existing encloser is in Cache.Zone.
    Domain Child=Name;
    while(!PutNsec(p, ce, false)) { Child=ce; ce=ce.Parent; }
    PutNsec(p, Child, true);
    Domain wc=Domain.New(Label.Wildcard, ce);
    PutNsec(p, wc, true);
    }

  void DoWildcardandNsec() {
    // Proofs are added for referrals and for NameError and NoData answers; an Ok answer without a
    // referral gets none. NSEC3 is used when the apex has an NSEC3PARAM, otherwise NSEC.
    if(Zone==null) return;
    if(Referral==null && Rcode!=RC.NameError && Rcode!=RC.NoData) return;

    NSEC3PARAM p=(NSEC3PARAM) Zone.Pick(QT.NSEC3PARAM);
    if(Referral!=null) { DoReferralNsec(p, Referral); return; }

    // Cover mode takes the NSEC at or before Name in sort order, which is Name's own record when
    // it has one.
    if(Rcode==RC.NoData && p==null && Name.NoData) { PutNsec(p, Name, true); return; }

    // && binds tighter than ||, so this runs for every NameError, and for an NSEC zone where
    // Name.NoData holds but Rcode is not NoData.
    if(Rcode==RC.NameError || p==null && Name.NoData) {
      Domain ce=Name;  // Closest existing encloser is in Cache.Zone.
      Domain ne=null;
      // If Name itself exists, ne stays null and the PutNsec calls for it add nothing.
      while(ce.NxDomain) { ne=ce; ce=ce.Parent; }
      Domain wc=Domain.New(Label.Wildcard, ce);
      // Without a wildcard the proof is that ne and the wildcard under ce do not exist; NSEC3 also
      // needs the record matching ce.
      if(wc.NxDomain) {
        if(p!=null) PutNsec(p, ce, false);
        PutNsec(p, ne, true);
        PutNsec(p, wc, true);
        }
      else {
        // The wildcard exists, so its data for T is fetched with Name as owner; a change in the
        // Answers count tells whether anything matched.
        int n=Answers.L.Count;
        wc.Fetch(Answers, T, Name, DCAT.Data);
        if(Answers.L.Count!=n) { // Data found, so fix Rcode again.
          Rcode=RC.Ok;
          PutNsec(p, ne, true);
          }
        else {
          Rcode=RC.NoData;
          if(p!=null) PutNsec(p, ce, false);
          PutNsec(p, ne, true);
          PutNsec(p, wc, true);
          }
        }
      return;
      }

    // A DS question belongs to the parent side of a cut, so it gets the referral-style proof.
    if(Rcode==RC.NoData) {
      if(T==QT.DS) DoReferralNsec(p, Name);
      else PutNsec(p, Name, false);
      }
    }

  /// <summary>
  /// Adds address records only for NS targets whose names end with the NS owner name.
  /// </summary>
  void DoAdditional(RecordList L, QT T, DCAT Category) {
    foreach(DnsRecord r in L.L) {
      if(r.T == QT.NS) {
        DomainData B = (DomainData) r.D;
        if(B.D.EndsWith(r.Name)) B.D.Fetch(AdditionalSect, T, Category);
        }
      }
    }

  void DoAdditional(RecordList L, DCAT Category) { DoAdditional(L, QT.A, Category); DoAdditional(L, QT.AAAA, Category); }

  protected override void SaveAnswer(QT T, Domain U) {
    // Recursive data outside local zones lives in category W; inside a zone the apex and other
    // names are separate categories. With Rcode Ok records go to Answers, otherwise to AuthSect.
    DCAT DC = Zone==null ? DCAT.W : Name==Zone ? DCAT.Apex : DCAT.Data;
    U.Fetch(Rcode==RC.Ok ? Answers : AuthSect, T, Name, DC);

    // Proofs added here depend on Rcode at the moment of the call.
    if(Zone!=null) DoWildcardandNsec();
    }

  protected override void SaveWildNsec(Domain nce) { // This call happens in a non-wildcard zone.
    // Covers the name just below the nearest existing ancestor, showing that no match closer than
    // the wildcard existed.
    NSEC3PARAM p=(NSEC3PARAM) Zone.Pick(QT.NSEC3PARAM);
    PutNsec(p, nce, true);
    }

  /// <summary>
  /// Stores a synthesized record, such as the CNAME built from a DNAME, straight into Answers.
  /// </summary>
  protected override void SaveAnswer(Domain Name, Single Data) { Answers.Add(new DnsRecord(Name, Data.GetT, 1, Data, null)); }

  void DoAxfr() {
    // A transfer is given only at the zone apex and only to a client recognised as one of the
    // zone's servers. DO is forced on, and the SOA goes first and last around every other record
    // except SOA and SD-category ones.
    if(Zone==Name && ClientIsServer(Zone)) {
      F.DO=true;
      ZoneInfo zi=Cache.Zone[Zone];
      Zone.Fetch(Answers, QT.SOA, DCAT.Apex);
      foreach(DnsRecord r in zi.RecordList) if(r.T!=QT.SOA && r.D.Category!=DCAT.SD) Answers.Add(r);
      Zone.Fetch(Answers, QT.SOA, DCAT.Apex);
      return;
      }
    Rcode=RC.Refused;
    }

  void DoReferral() {
    // For address questions, glue held for Name itself goes to the additional section.
    if(T==QT.A || T==QT.AAAA) Name.Fetch(AdditionalSect, T, DCAT.Glue);
    
    Referral.Fetch(AuthSect, QT.NS, DCAT.Data);

    if(F.DO) {
      int k=AuthSect.L.Count;
      Referral.Fetch(AuthSect, QT.DS, DCAT.Data);
      // When no DS record was added, a proof of its absence is added instead.
      if(AuthSect.L.Count==k) DoWildcardandNsec(); // No DS? then do Nsec.
      }

    DoAdditional(AuthSect, DCAT.Glue);
    }

  /// <summary>
  /// Validates L from L.Validated onward, one RRset per run of records sharing name and type, so
  /// the records of a set must be adjacent. A non-Secure result returns without advancing, so a
  /// Pending set is rechecked on the next call while finished sets are not.
  /// </summary>
  public AS CheckSection(RecordList L, bool CheckInsecure) {
    Domain a=null;
    QT t=QT.Null; // Previous type
    while(L.Validated < L.Count) {
      DnsRecord r=L.L[L.Validated];
      if(r.Name!=a || r.T!=t) { // We are only interested in complete set per RFC 4035 5.3.3.
        a=r.Name; t=r.T;
        // continue does not advance Validated, but a and t now match this record, so the next pass
        // skips the check and moves past it.
        if(t==QT.CNAME && r.D.Category==DCAT.S) continue; // Skip wildcard CNAME. The wildcard authority is elsewhere.

        AS auth=Auth.CheckRRset(r.Name, r.T, L, this, CheckInsecure);
        if(auth!=AS.Secure) return auth;
        }

      L.Validated++;
      }

    return AS.Secure;
    }

  bool AuthenticationComplete() {
    // Nothing is validated for non-recursive requests, when the client set CD, or for RRSIG and
    // AXFR questions, and AD is cleared.
    if(!Recurse || F.CD || T==QT.RRSIG || T==QT.AXFR) { F.AD=false; return true; }
    if(Rcode!=RC.Ok && Rcode!=RC.NameError && Rcode!=RC.NoData) { F.AD=false; return true; }

    AS result=CheckSection(Answers, true);
    if(result==AS.Secure) result=CheckSection(AuthSect, true);

    if(result==AS.Secure) {
      if(Rcode==RC.NoData) result=Auth.NoData(Name, T, this);
      else if(Rcode==RC.NameError) result=Auth.NxDomain(Name, this);
      }

    // false tells Go not to send yet; each list keeps its Validated position for the next attempt.
    if(result==AS.Pending) return false;

    // A Secure result sets AD only if AD or DO was already set. A Bogus result empties every
    // section and becomes ServerFail; Insecure only clears AD.
    if(result==AS.Secure) F.AD = F.AD || F.DO;
    else {
      F.AD=false;
      if(result==AS.Bogus) { Rcode=RC.ServerFail; Reset(); }
      }

    return true;
    }

  void Reset() {
    Answers.Reset();
    AuthSect.Reset();
    AdditionalSect.Reset();
    }

  public override void Go(RC Status) {
    // When set, the sections are already built and this call continues validation; if CheckAbort
    // ends it, the partly built sections are cleared.
    if(Authenticating) {
      if(CheckAbort(Status)) Reset(); // Abort. Need to cancel anything that might still be kicking around.
      }
    else if(T==QT.AXFR) { DoAxfr(); Authenticating=true; }
    else if(T==QT.DS && Name==Domain.Root) { Authenticating=true; Rcode=RC.Refused; }
    else if(Referral!=null || Done(Status)) {
      // A non-recursive request below a delegation gets a referral unless Lookup already produced
      // answers.
      if(Referral!=null && Answers.L.Count==0) DoReferral();
      else {
        // Internal codes become wire codes: NoRecurse goes out as Refused and SendFail as
        // ServerFail.
        if(Rcode==RC.NoRecurse) Rcode=RC.Refused;
        else if(Rcode==RC.SendFail) Rcode=RC.ServerFail;
        else {
          if(Rcode == RC.NameError || Rcode == RC.NoData) {
            // With a negative Rcode, SaveAnswer puts records in AuthSect and adds proofs; an
            // authoritative zone also adds its SOA.
            SaveAnswer(T, Name);
            if(CurIsAuth) Zone.Fetch(AuthSect, QT.SOA, DCAT.Apex);
            }
          }

        // OrigZone is used because Zone may have moved to the zone of a CNAME target.
        if(AA && !Recurse &&  T!=QT.DNSKEY) { OrigZone.Fetch(AuthSect, QT.NS, DCAT.Apex); if(F.DO) OrigZone.Fetch(AuthSect, QT.CDS, DCAT.Apex); } // This is authoritative data.

        if(AA && !Recurse &&  T==QT.NS) DoAdditional(Answers, DCAT.Data); // Additional A records for NS.

        }

      // Once set, every later call skips building and only continues validation.
      Authenticating=true;
      } // Done(Status)

    if(Authenticating && AuthenticationComplete()) {
      AddOpt();

      // NoData is internal only and goes out as Ok.
      if(Rcode==RC.NoData) Rcode=RC.Ok; // For external use. Internal use will have seen NoData.

      F.Rcode=Rcode;
      F.AA=AA; F.QR=true; // Get ready to send out.
      try { SendResponse(); } catch(Exception) {} // Ignore send errors.
      }
    }

  public override bool Contains(QT T, Domain Question, DCAT Mask) { return this.T==T && this.Question==Question && this.Mask==Mask; }
  /// <summary>
  /// 3E7 ticks of 100 ns is three seconds since the request was created.
  /// </summary>
  public override bool OkToContinue() { return DateTime.Now.Ticks-StartTicks <= 3E7; }
  }

/// <summary>
/// A request from the network: Header H carries client details and sends the reply, and the
/// constructor starts processing at once with Go(Ok).
/// </summary>
sealed class ExternalRequest: FullRequest {
  public readonly Header H;
  public readonly System.Collections.BitArray Case;
  public readonly int UdpLimit;

  public override void SetVersion(long X) { if(H.Version<X) H.Version=X; }
  public override void SendResponse() { H.SendResponse(this); }

  protected override bool ClientIsServer(Domain Zone) {
    // The client counts as a server of Zone when its public key equals the key of an SD-category
    // QRP record at one of the apex NS names.
    byte[] key=H.GetPublicKey();
    if(key==null) return false;

    RecordList L=Zone.Fetch(QT.NS, DCAT.Apex);
    foreach(DnsRecord r in L.L) {
      NS ns=(NS) r.D;
      QRP q=(QRP) ns.D.Pick(QT.QRP, DCAT.SD);
      if(q!=null && BA.Equal(q.Key, key)) return true;
      }
    return false;
    }

  public ExternalRequest(DnsRecord Question, DnsRx Rx): base(Question.T, Question.Name, Rx.F) {
    Case=Question.Case;
    H=Rx.H;
    Opt=Rx.Opt;
    // Without an OPT record UdpLimit stays 0; a larger advertised size is capped at 1472.
    if(Opt!=null) { UdpLimit=Opt.UdpLimit; if(UdpLimit>1472) UdpLimit=1472; }

    Go(RC.Ok);
    }
  }

/// <summary>
/// Reports back by calling Caller.Go with the final Rcode; GetAnswer reads the first answer record,
/// so it needs at least one.
/// </summary>
sealed class InternalFullRequest: FullRequest {
  Task Caller;
  public override void SendResponse() { Caller.Go(Rcode); }
  public Single GetAnswer() { return Answers.L[0].D; }
  public InternalFullRequest(QT T, Domain Name, FLAGBITS F, Task Cont) : base(T, Name, F) { Caller=Cont; }
  }


// vlong is specialised for use by the library, not intended to be a general big integer class.
sealed class vlong {
  const int BPU=32;

  public static bool operator >(vlong a, vlong b) { return Compare(a, b) > 0; }
  public static bool operator <(vlong a, vlong b) { return Compare(a, b) < 0; }
  public static bool operator >=(vlong a, vlong b) { return Compare(a, b) >= 0; }
  public static bool operator <=(vlong a, vlong b) { return Compare(a, b) <= 0; }
  public static bool operator ==(vlong a, vlong b) { return Compare(a, b)==0; }
  public static bool operator !=(vlong a, vlong b) { return !(Compare(a, b) == 0); }

  /// <summary>
  /// Equal signs add magnitudes; otherwise the smaller magnitude is taken from the larger, which
  /// keeps its sign: 5 + (-7) copies -7 and subtracts 5, giving -2.
  /// </summary>
  public static vlong operator +(vlong a, vlong b) { 
    vlong result;
    if(a.Negative==b.Negative) { result=a.Copy(); result.Add(b); }
    else if(CompareAbs(a, b) > 0) { result=a.Copy(); result.Sub(b); }
    else { result=b.Copy(); result.Sub(a); }
    return result;
    }

  /// <summary>
  /// Mirrors addition: 3 - 5 copies 5, flips it to -5 and subtracts magnitude 3, giving -2. Equal
  /// magnitudes give zero, which Norm makes non-negative.
  /// </summary>
  public static vlong operator -(vlong a, vlong b) {
    vlong result;
    if(a.Negative!=b.Negative) { result=a.Copy(); result.Add(b); }
    else if(CompareAbs(a, b) > 0) { result=a.Copy(); result.Sub(b); }
    else { result=b.Copy(); result.Negative=!result.Negative; result.Sub(a); }
    return result;
    }

  public static vlong operator *(vlong a, vlong b) {
    vlong r=new vlong();  r.Multiply(a, b);
    return r;
    }

  /// <summary>
  /// Division works on magnitudes; % returns the remainder left in a copy of a, and / returns the
  /// quotient.
  /// </summary>
  public static vlong operator %(vlong a, vlong b) {
    vlong q=new vlong();
    vlong result=a.Copy(); result.Divide(b, q);
    return result;
    }

  public static vlong operator /(vlong a, vlong b) {
    vlong q=new vlong();
    vlong x=a.Copy(); x.Divide(b, q);
    return q;
    }

  public static implicit operator vlong(int v) {
    vlong b=new vlong();
    b.Reserve(1);
    if(v<0) { b.Negative=true; v=-v; }
    b.Value[0]=(uint)v;
    b.Used=1;
    return b.Norm();
    }

  /// <summary>
  /// Bytes are big-endian and fill words from the last byte up: {1,2,3,4,5} gives
  /// Value[0]=0x02030405 and Value[1]=1.
  /// </summary>
  public static implicit operator vlong(byte[] b) {
    int n=b.Length;
    vlong result=new vlong();
    result.Reserve((n*8+31)/32);
    int k=0;
    uint x=0;
    int shift=0;
    for(int i=n-1; i>=0; i--) {
      x|= (uint)b[i] << shift;
      shift+=8;
      if(shift==32) { result.Value[k++]=x; x=0; shift=0; }
      }
    if(shift>0) result.Value[k++]=x;
    return result.Norm();
    }

  public static implicit operator int(vlong X) {
    // Only the lowest word is used, with the sign applied.
    if(X.Used==0) return 0;
    uint a = X.Value[0];
    if(!X.Negative) return (int) a;
    return -(int) a;
    }

  public static implicit operator byte[](vlong X) {
    int n=X.Used*4;
    uint h=X.Value[X.Used-1];
    // Leading zero bytes of the top word are dropped: a top word of 0x01 with Used 2 gives 5
    // bytes.
    while(h>>24==0) { h<<=8; n--; }
    byte[] b=new byte[n];
    int i=n;
    for(int k=0; k<X.Used; k++) {
      uint v=X.Value[k];
      for(int j=0; j<4; j++) {
        if(i==0) break;
        b[--i]=(byte)v;
        v>>=8;
        }
      }
    return b;
    }

  /// <summary>
  /// Magnitude in little-endian 32-bit words, with Value[0] least significant and only the first
  /// Used words counting. Norm keeps the top counted word non-zero and zero non-negative, which
  /// CompareAbs and Bits rely on.
  /// </summary>
  uint[] Value;
  int Used;
  bool Negative;

  static Montgomery CM; // Cached montgomery representation.

  /// <summary>
  /// Reserve sets Used to N; Alloc restores Used so only the capacity grows and later writes do not
  /// reallocate.
  /// </summary>
  public void Alloc(int N) { // Small optimisation, don't clear elements.
    int u=Used;
    Reserve(N);
    Used=u;
    }

  void Clear() {
    if(Value!=null) Array.Clear(Value, 0, Used);
    Used=0;
    }

  /// <summary>
  /// Schoolbook product: each 32x32-bit partial product is added at word ai+bi with its high half
  /// one word up, and Acc carries upward. this is cleared first, so it must not be a or b.
  /// </summary>
  public void Multiply(vlong a, vlong b) {
    Clear();
    Negative = a.Negative != b.Negative;
    Reserve(a.Used+b.Used+1);
    for(int ai=0; ai<a.Used; ai++) {
      uint x=a.Value[ai];
      int n=b.Used;
      for(int bi=0; bi<n; bi++) {
        ulong y=(ulong)x*(ulong)b.Value[bi];
        uint lo=(uint)y, hi=(uint)(y>>32);
        Acc(ai+bi, lo, false);
        if(hi!=0) Acc(ai+bi+1, hi, false);
        }
      }
    Norm();
    }

  public void Divide(vlong b, vlong quotient) { // Remainder left in this.
    // Binary long division on magnitudes. b is shifted up to just below this's bit length and
    // halved back one bit per step, so it is restored on return. Because the start is one bit low
    // a position can be subtracted twice, and AddBit carries: for 13 by 3, s=1 and b=6, 13-6-6
    // leaves 1 and quotient 2+2=4; then b=3 does not fit and s reaches 0.
    quotient.Clear();

    // Start at the highest bit position where b can fit instead of checking every bit.
    int s = Bits()-b.Bits()-1;

    if(s>0) b.Shl(s);
    else s=0;

    for(;;) {
      if(CompareAbs(b, this) <= 0) {
        Sub(b);
        quotient.AddBit(s);
        continue;
        }
      if(s==0) return;
      b.Shr(1);
      s--;
      }
    }

  public void Subtract(vlong X) { // X>=0
    // Signed subtraction in place: differing signs add magnitudes, equal signs subtract the
    // smaller magnitude from the larger and flip the sign when X is larger. ModInv needs it for
    // coefficients that change sign.
    if(X.Negative==Negative) {
      if(CompareAbs(this, X) >= 0) { Sub(X); return; }
      Negative=!Negative;
      RSub(X);
      return;
      }
    Add(X);
    }

  public static vlong Power(vlong x, int N) {
    // Plain repeated multiplication; N of zero or less returns 1.
    vlong c=1;
    for(;N-->0; ) c*=x;
    return c;
    }

  public static int Compare(vlong a, vlong b) {
    if(a.Negative==b.Negative) {
      int c=CompareAbs(a, b);
      return (!a.Negative) ? c : -c; // Negative case, reverse sign.
      }
    return b.Negative ? 1 : -1;
    }

  public int Bits() {
    // Returns the highest set bit position plus one, found by a binary search over the top word
    // with a shrinking mask: a single word 5 gives 3, zero gives 0.
    if(Used==0) return 0;
    int result=(Used-1)*32+1;
    uint high=Value[Used-1];
    int shift=16;
    uint mask=0xFFFF0000;
    uint decr=0x10000;

    for(;;) {
      if((mask & high)!=0) {
        result+=shift;
        shift>>=1;
        if(shift==0) break;

        decr <<= shift;
        mask = ((mask+decr) & mask) << shift;
        }
      else {
        shift>>=1;
        if(shift==0) break;

        mask >>= shift;
        mask = (mask+decr) & mask;
        decr >>= shift;
        }
      }

    return result;
    }

  public bool TestBit(int i) {
    uint a=Value[i/32];
    uint b=1U<<(i%32);
    return (a&b)!=0;
    }

  public void AddBit(int i) {
    int a=i/32;
    uint b=1U<<(i%32);
    Reserve(a+1);
    Acc(a, b, false);
    }

  // Euclid's gcd algorithm: gcd(a, 0)=a, gcd(a, b)=gcd(b, a-b).
  // However for efficiency we can use the generalisation gcd(a, b)=gcd(b, a%b).
  public static vlong Gcd(vlong x, vlong y) {
    for(;;) {
      if(y==0) return x;
      x%=y;
      if(x==0) return y;
      y%=x;
      }
    }

  // Extended Euclid's algorithm: given a/m, find x/y such that (a*x)+(m*y)=gcd(a,m).
  // With a prime, gcd(a, p) = 1 = ax+py => ax = -py+1 => ax = 1(mod p) => x is modular inverse.
  public static vlong ModInv(vlong a, vlong m) {
    // Only the coefficient of a is tracked, rotating through y and prev_y. For a=3, m=7: 7=2*3+1
    // gives prev_y -2, then 3=3*1+0 ends the loop with -2, which becomes 5, and 3*5 is 1 mod 7.
    // The result is an inverse only when gcd(a, m) is 1.
    vlong y=1, prev_y=0;

    vlong gi=m.Copy(), g_last=a.Copy();

    // Presizes the working values to the modulus so the loop does not regrow them.
    prev_y.Alloc(m.Used); y.Alloc(m.Used);
    vlong q=0, tmp=0; tmp.Alloc(m.Used);

    while(g_last!=0) {
      gi.Divide(g_last, q);
      vlong h=gi; gi=g_last; g_last=h;

      tmp.Multiply(q, y);
      prev_y.Subtract(tmp);

      h=y; y=prev_y; prev_y=h;

      }

    // A negative coefficient is brought into 0..m-1 by adding m once.
    if(prev_y<0) prev_y+=m;

    return prev_y;
    }

  // a**e % m. m must be odd. ModExp maintains its own cache when m is unchanged between calls.
  public static vlong ModExp(vlong a, vlong e, vlong m) {
    // Only one context is cached in the static CM; a different modulus replaces it, so alternating
    // moduli rebuild it on each call.
    Montgomery mc=CM;
    if(mc==null || mc.m!=m) { mc=new Montgomery(m); CM=mc; }
    return mc.Exp(a, e);
    }

  void Reserve(int N) {
    // Grows storage to exactly N words when needed, copying the used words, and sets Used to N; a
    // smaller N changes nothing.
    if(N<=Used) return;

    int m=Value==null ? 0 : Value.Length;
    if(m<N) {
      uint[] B=new uint[N];
      if(Value!=null) Array.Copy(Value, B, Used);
      Value=B;
      }

    Used=N;
    }

  public vlong Copy() {
    vlong r=new vlong();
    r.Negative=Negative;
    r.Reserve(Used);
    if(Used>0) Array.Copy(Value, r.Value, Used);
    return r;
    }

  public void Add(vlong X) {
    // Adds magnitudes regardless of sign; a carry past the top is kept because Acc may extend.
    Reserve(X.Used);
    for(int i=0; i<X.Used; i++) Acc(i, X.Value[i], false);
    Norm();
    }

  public void Sub(vlong X) {  // This is always Xpos-Ypos (because of the way subtract is used above).
    // Needs |this| >= |X|. When a word underflows, the borrow decrements higher words until one
    // was non-zero: [0, 1] minus [1] gives [0xFFFFFFFF].
    int n=X.Used;
    for(int i=0; i<n; i++) {
      uint a=Value[i];
      uint b=X.Value[i];
      Value[i]=a-b;
      if(a<b) {
        int j=i;
        uint v;
        do v=Value[++j]--; while(v==0);
        }
      }
    Norm();
    }

  // Y-X where (X>Y). Always used in the context of stuff above.
  public void RSub(vlong X) {  
    // Replaces this with X minus this on magnitudes after widening this to X's length; borrow is 1
    // whenever the word result wrapped.
    Reserve(X.Used);
    uint borrow=0;
    int n=X.Used;
    for(int i=0; i<n; i++) {
      uint xv=X.Value[i];
      uint yv=Value[i];
      Value[i]=xv-(yv+borrow);
      if(xv==0) borrow=(borrow==0 && yv==0) ? 0U : 1U;
      else {
        xv-=borrow;
        borrow=(yv>xv) ? 1U : 0U;
        }
      }
    Norm();
    }

  public void Shr(int x) {
    // Shifts by whole words through ds and by x bits, pulling the low bits of the next word into
    // the top of each; words past Used read as zero through Get.
    int ds = x/32; x%=32;

    for(int j=0; j<Used; j++) {
      uint u=Get(j+ds);
      if(x!=0) { u>>=x; u+= Get(j+ds+1) << 32-x; }
      Value[j]=u;
      }
    Norm();
    }

  public void Shl(int x) {
    // Works from the top word down, so higher words are cleared as sources before lower words OR
    // their bits into them. One extra word is reserved for the bits shifted out of the top.
    int ds=x/32; x%=32;

    if(x==0) WShl(ds);
    else {
      int j=Used;
      Reserve(Used+ds+1);
      while(j>0) {
        j--;
        uint u=Value[j];
        Value[j]=0;
        Value[j+ds]|=u<<x;
        Value[j+ds+1]|=u>>32-x;
        }
      }
    Norm();
    }

  // Bitwise result = this << (32*delta).
  public void WShl(int delta) {
    // Moves words up by delta from the top down and zeroes the vacated low words.
    if(delta==0) return;
    int j=Used;
    Reserve(j + delta);
    while(j>0) {
      j--;
      Value[j+delta]=Value[j];
      Value[j]=0;
      }
    }

  public void MulMod2(vlong a, vlong b, int keep) { // this = (a*b) % 2**keep
    // Only words below (keep+31)/32 are computed, carries past them are dropped through NoExtend,
    // and the top word is then masked: keep 40 gives two words, the second cut to its low 8 bits.
    Clear();
    Reserve((keep+31)/32);

    for(int iPos=0; iPos<a.Used; iPos++) {
      uint aVal=a.Value[iPos];
      for(int jPos=0, nPos=b.Used; jPos<nPos; jPos++) {
        int o=iPos+jPos;
        if(o>=Used) break;
        ulong z=(ulong)aVal * (ulong)b.Value[jPos];
        uint lo=(uint)z, hi=(uint)(z>>32);

        uint old=Value[o], a1=old+lo;
        Value[o]=a1; if(a1<lo) Inc(o, true);

        o++;
        if(o>=Used) break;

        old=Value[o]; a1=old+hi;
        Value[o]=a1; if(a1<hi) Inc(o, true);
        }
      }

    keep%=32;
    if(keep!=0) Value[Used-1] &= (1U<<keep)-1;
    Norm();
    }

  vlong Norm() {
    while(Used>0 && Value[Used-1]==0) Used--;
    if(Used==0) Negative=false;
    return this;
    }

  uint Get(int i) { return i<Used ? Value[i] : 0; }

  /// <summary>
  /// Propagates a carry above word k; with NoExtend the carry is lost at Used, otherwise storage
  /// grows by one word.
  /// </summary>
  void Inc(int k, bool NoExtend) {
    uint c;
    do {
      k++;
      if(k>=Used) {
        if(NoExtend) return;
        Reserve(k+1);
        }
      c=Value[k]+1; Value[k]=c;
      } while(c==0);
    }

  void Acc(int k, uint V, bool NoExtend) {
    // Adds V to word k, ignoring a k beyond Used, and carries on overflow.
    if(k>=Used) return;
    uint n=Value[k]+V;
    Value[k]=n;
    if(n<V) Inc(k, NoExtend);
    }

  static int CompareAbs(vlong a, vlong b) {
    // Relies on normalised values, so more used words means a larger magnitude.
    if(a.Used > b.Used) return 1;
    if(a.Used < b.Used) return -1;
    int k=a.Used;
    while(k>0) {
      k--;
      if(a.Value[k] > b.Value[k]) return 1;
      if(a.Value[k] < b.Value[k]) return -1;
      }
    return 0;
    }
  }

// Montgomery arithmetic allows ModExp to be faster.
class Montgomery {  // m must be odd.
  /// <summary>
  /// Holds precomputed values for one odd modulus m. N is m's bit length and R = 2**N, so R - m
  /// equals R mod m, the Montgomery form of 1.
  /// </summary>
  public readonly vlong m;
  readonly vlong n1; // -1/m % 2**N
  readonly vlong R;  // 2**N
  readonly vlong R1; // 1/R % m
  readonly vlong T; // scratchpad to avoid repeated allocation
  readonly vlong k; // ditto.
  readonly int N;

  public Montgomery(vlong M) {
    m=M; 
    N=M.Bits();
    R=1; R.Shl(N);
    // R - m is congruent to R mod m, so R1 is the inverse of R mod m; n1 is minus the inverse of m
    // mod R, the constant the reduction needs.
    R1=vlong.ModInv(R-m, m);
    n1=R-vlong.ModInv(m, R);
    T=new vlong();
    k=new vlong();
    }

  /// <summary>
  /// x*R%m moves x into Montgomery form, MExp works there, and multiplying by R1 mod m converts the
  /// result back.
  /// </summary>
  public vlong Exp(vlong x, vlong e) { return MExp(x*R%m, e)*R1%m; }

  void Mul(vlong x, vlong y) {
    // T = x*y mod R**2, then k = T*n1 mod R makes T + k*m divisible by R, and shifting by N
    // divides by it; one subtraction brings the result below m. T is formed before x is
    // overwritten, so x and y may be the same object, but T and k are shared scratch, so calls on
    // one instance must not overlap.
    T.MulMod2(x, y, N*2);
    k.MulMod2(T, n1, N); // k=(T*n1)%R
    x.MulMod2(k, m, N*2); // x=(k*m)%RR
    x.Add(T);
    x.Shr(N);
    if(x>=m) x.Sub(m);
    }

  vlong MExp(vlong t, vlong e) { // All arguments are modulo m and positive.
    // Right-to-left square and multiply from r = R - m, the form of 1. For e = 5 (binary 101), r
    // takes t, t is squared twice and r takes t**4, giving t**5; t is not squared after the last
    // bit.
    vlong r = R-m;
    int bits=e.Bits();
    int i=0;
    for(;;) {
      if(e.TestBit(i)) Mul(r, t);
      i++; if(i==bits) break;
      Mul(t, t);
      }

    return r;
    }
  }

/// <summary>
/// Pending makes AuthenticationComplete return false so the reply waits; Bogus turns the reply into
/// ServerFail.
/// </summary>
enum AS { Insecure, Secure, Bogus, Pending }
enum Algorithm: int {
  RSAMD5=1, DH=2, DSASHA1=3, ECC=4, RSASHA1=5, DSANSEC3SHA1=6, NSEC3RSASHA1=7, RSASHA256=8, RSASHA512=10,
  NACL=204, NULL=205
  }
/// <summary>
/// Category bits for stored data; the combined names are sums of distinct bits and so equal their
/// bitwise OR, for example ANY is 0x3F.
/// </summary>
[Flags]
enum DCAT: byte {
  Null=0, PW=0x1, W=0x02, Glue=0x04, Data=0x08, Apex=0x10, Anchor=0x20,
  S=0x40, SD=0x80, ANY=W+Glue+Data+Apex+Anchor+PW, ANYQRP=0xFF, ANYWIRE=PW+W+S, ANYDATA=Data+Apex,
  Answer=Apex+Data, Authority=Data+Glue, Additional=PW+W+S, Admin=Anchor, Internal=W, Any=0xFF
  }
enum DigestType: int { SHA1=1, SHA256=2, QRP=201 }
enum Nsec3Hash: int { SHA1=1 }
enum OC: int {
  Ping=5, Cookie=10, QRPT=200
  }
enum OPCODE: int { QUERY=0 }
}
