/*
 * Validates DNSSEC signatures and denial proofs for DNS records. CheckRRset is the main entry: it
 * finds a trust anchor above the name, then checks each RRSIG through CheckSignature.
 * CheckSignature first validates the signer's DNSKEY set against its DS set, which can trigger
 * Cache.Recurse and a Pending result when data is missing, then verifies the RSA signature over
 * the bytes built by NormData. When no signature decides, CheckInsecure walks the DS chain down
 * from the anchor to prove the name lies in an unsigned zone. NoData and NxDomain check NSEC or
 * NSEC3 proofs in the request's authority section.
 */
using System;
using System.Collections.Generic;

namespace EldaVio
{
  class Auth
  {
    /// <summary>
    /// Only RSA algorithms are handled; a signature or DS using any other algorithm yields
    /// Insecure, not Bogus.
    /// </summary>
    static bool Supported(Algorithm Alg)
    {
      switch (Alg)
      {
        case Algorithm.RSASHA1:
        case Algorithm.NSEC3RSASHA1:
        case Algorithm.RSASHA256:
        case Algorithm.RSASHA512:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Builds the bytes an RRSIG signs: the RRSIG fields, then each record as owner, type, class,
    /// TTL, 2-byte length and rdata, in sorted order. Length is summed first so one array is
    /// filled. With a 20-byte record prefix and rdata of 10 and 12 bytes, the total is the RRSIG
    /// part plus 32 plus 34.
    /// </summary>
    public static byte[] NormData(RRSIG Sig, SimpleRRset S)
    {
      int Length = 0;
      byte[] RRSIG_Part = Sig.SigToWire();
      Length += RRSIG_Part.Length;
      // The record prefix is the owner name plus 8 bytes for type, class and TTL, using the
      // signature's original TTL rather than the cached one.
      DnsTx Tx = new DnsTx(S.Owner.IoLength+8);
      Tx.PutNameU(S.Owner);
      Tx.Put16((int)(Sig.TypeCovered)); Tx.Put16(1); //Class IN
      Tx.Put32(Sig.OriginalTTL);
      byte[] RR_Part = Tx.Buffer;
      List<byte[]> DataL = new List<byte[]>();
      foreach (Single TheR in S.Values)
      {
        byte[] Wire = TheR.ToWire(true);
        DataL.Add(Wire);
        Length += RR_Part.Length+2+Wire.Length;
      }
      DataL.Sort(ByteComparer.Instance);
      byte[] Wiredata = new byte[Length];
      int Ix = 0;
      Buffer.BlockCopy(RRSIG_Part,0,Wiredata,Ix,RRSIG_Part.Length);
      Ix += RRSIG_Part.Length;
      foreach (byte[] Data in DataL)
      {
        Buffer.BlockCopy(RR_Part,0,Wiredata,Ix,RR_Part.Length);
        Ix += RR_Part.Length;
        int DL = Data.Length;
        Wiredata[Ix++] = (byte)(DL>>8); Wiredata[Ix++] = (byte)(DL&255);
        Buffer.BlockCopy(Data,0,Wiredata,Ix,Data.Length);
        Ix += Data.Length;
      }
      return Wiredata;
    }

    /// <summary>
    /// The DS digest covers the zone name followed by the DNSKEY data, hashed with the DS record's
    /// digest type.
    /// </summary>
    public static byte[] Hash(Domain Zone, DNSKEY k, DigestType dt)
    {
      DnsTx Tx = new DnsTx(Zone.IoLength+4+k.PublicKey.Length);
      Tx.PutNameU(Zone);
      k.Write(Tx);
      return Hashing.Hash(Tx.Buffer,dt);
    }

    static bool Verify(Domain Zone, DNSKEY k, DS ds)
    {
      byte[] Result = Hash(Zone,k,ds.DT);
      return BA.Equal(Result,ds.Digest);
    }

    /// <summary>
    /// Rejects a signature whose owner is outside the signer's zone, a DS signed by the zone at its
    /// own name (DS belongs to the parent), or a signer outside the anchor, and requires apex-only
    /// types to be signed by their own zone.
    /// </summary>
    public static bool ValidSig(Domain Name, RRSIG Sig, Domain Anchor)
    {
      QT Type = Sig.TypeCovered;
      Domain Zone = Sig.SignerName;
      if (!Name.EndsWith(Zone)) return false;
      if (Type==QT.DS&&Zone==Name) return false;
      if (!Zone.EndsWith(Anchor)) return false;
      if (Type==QT.SOA||Type==QT.NS||Type==QT.DNSKEY||Type==QT.NSEC3PARAM)
        if (Zone!=Name) return false;
      return true;
    }

    static AS Validate(Domain Name, RRSIG Sig, RecordList Section, RecordList Keys, FullRequest E)
    {
      if (!Supported(Sig.Alg)) return AS.Insecure;
      // Times use 32-bit serial arithmetic: a difference of 2^31 or more means the signature has
      // expired or is not yet valid.
      if (Sig.SignatureExpiration-E.DnssecClock>=0x80000000) return AS.Insecure;
      if (E.DnssecClock-Sig.SignatureInception>=0x80000000) return AS.Insecure;

      Domain QNAME = Name;
      // More labels in the name than the RRSIG Labels field means a wildcard expansion: a Level of
      // 4 with Labels 2 strips two labels and validates against "*." plus what remains.
      int Labels = Name.Level-Sig.Labels;
      if (Labels<0) return AS.Insecure;
      if (Labels>0)
      {
        if (Sig.TypeCovered==QT.DNSKEY) return AS.Insecure;
        Domain ce=null;
        while (Labels>0)
        {
          // ce ends as the last name stripped, the next closer name that the wildcard stands in
          // for.
          ce = QNAME;
          QNAME = QNAME.Parent;
          Labels--;
        }
        QNAME = Domain.New(Label.Wildcard,QNAME);
        // Unless the owner is the wildcard itself, an NSEC or NSEC3 must prove that the next
        // closer name does not exist.
        if (Name!=QNAME)
        {
          NSECX Next1 = NsecCheckCover(ce,E.AuthSect);
          if (Next1==null) return AS.Insecure;
        }
      }
      // The set is named by QNAME, the wildcard owner when expanded, but filled with records whose
      // literal owner is Name.
      SimpleRRset RRset = new SimpleRRset(QNAME,Sig.TypeCovered);
      foreach (DnsRecord TheR in Section.L)
        if (TheR.Name==Name && TheR.T==Sig.TypeCovered)
          RRset.Values.Add(TheR.D);
      byte[] Wiredata = NormData(Sig,RRset);
      byte[] HashValue = Hashing.Hash(Wiredata,Sig.Alg);
      Sig.Status = AS.Insecure;
      foreach (DnsRecord TheK in Keys.L)
      {
        DNSKEY k = (DNSKEY)TheK.D;
        // A key must match tag and algorithm and have protocol 3 and the zone-key flag 256; for a
        // DNSKEY set it must also be DS-validated, so the set is anchored from the parent.
        if (k.KeyTag==Sig.KeyTag&&k.Alg==Sig.Alg&&k.Protocol==3&&(k.Flags&256)!=0)
          if (Sig.TypeCovered!=QT.DNSKEY || k.DsValidated)
          {
            bool R = RSA.VerifyHash(Sig.Signature,k.PublicKey,HashValue,Sig.Alg);
            if (R)
            {
              // The first key that verifies decides. If only failures occur the status stays
              // Bogus; if no key qualifies it stays Insecure. The status is stored on Sig so
              // ValidCached can reuse it.
              Sig.Status = AS.Secure;
              return AS.Secure;
            }
            else Sig.Status = AS.Bogus;
          }
      }
      return Sig.Status;
    }

    /// <summary>
    /// Reuses a status stored earlier on an RRSIG covering T; Insecure here means nothing has been
    /// decided yet.
    /// </summary>
    static AS ValidCached(Domain Name, QT T, RecordList Sigs)
    {
      foreach (DnsRecord TheSig in Sigs.L)
        if (TheSig.Name==Name && TheSig.T==QT.RRSIG)
        {
          RRSIG Sig = (RRSIG)TheSig.D;
          if (Sig.TypeCovered==T) if (Sig.Status!=AS.Insecure) return Sig.Status;
        }
      return AS.Insecure;
    }

    /// <summary>
    /// NotFound starts a recursive lookup and reports Pending, so the result is retried once the
    /// data arrives.
    /// </summary>
    static AS Load(Domain Name, QT T, FullRequest E)
    {
      RC Rc = Name.Test(T);
      switch (Rc)
      {
        case RC.NotFound:
          Cache.Recurse(T,Name,E);
          return AS.Pending;
        case RC.Ok:
          return AS.Secure;
        case RC.NoData:
          return AS.Insecure;
        default:
          return AS.Bogus;
      }
    }

    static AS ValidateDS(Domain Zone, FullRequest E, Domain Anchor)
    {
      AS Result = AS.Secure;
      // The anchor's DS comes from administration, so the anchor zone needs no DS validation.
      if (Zone!=Anchor)
      {
        Result = Load(Zone,QT.DS,E);
        if (Result==AS.Secure)
          Result = CheckRRset(Zone,QT.DS,null,E,true);
      }
      return Result;
    }

    static AS ValidateKeys(Domain Zone, Domain Anchor, FullRequest E, out RecordList Keys)
    {
      Keys=null;
      AS Result;
      RecordList Sigs=null;
      // A cached DNSKEY set whose signature status is already decided is returned without
      // verifying again.
      if (Zone.Test(QT.DNSKEY)==RC.Ok)
      {
        Keys = Zone.Fetch(QT.DNSKEY,out Sigs);
        Result = ValidCached(Zone,QT.DNSKEY,Sigs);
        if (Result!=AS.Insecure) return Result;
      }
      Result = ValidateDS(Zone,E,Anchor);
      if (Result==AS.Secure)
        Result = Load(Zone,QT.DNSKEY,E);
      if (Result==AS.Secure)
      {
        if (Keys==null) Keys=Zone.Fetch(QT.DNSKEY,out Sigs);
        RecordList KeyDS=Zone.Fetch(QT.DS);
        foreach (DnsRecord TheK in Keys.L)
        {
          DNSKEY k = (DNSKEY)TheK.D;
          // Among the DS records for this key, picks the higher of the SHA1 and SHA256 digest
          // types present; a key with neither stays unvalidated.
          DigestType ChosenDig=0;
          foreach (DnsRecord TheDS in KeyDS.L)
          {
            DS ds = (DS)TheDS.D;
            if (ds.KeyTag==k.KeyTag&&ds.Alg==k.Alg)
            {
              DigestType Dig=ds.DT;
              if (Dig==DigestType.SHA1||Dig==DigestType.SHA256)
                if (Dig>ChosenDig) ChosenDig=Dig;
            }
          }
          if (ChosenDig!=0)
            foreach (DnsRecord TheDS in KeyDS.L)
            {
              DS ds = (DS)TheDS.D;
              // One DS record with a matching digest is enough to mark the key DsValidated.
              if (ds.KeyTag==k.KeyTag&&ds.Alg==k.Alg&&ds.DT==ChosenDig)
                if (Verify(Zone,k,ds)) { k.DsValidated=true; break; }
            }
        }
          // The DNSKEY set must then be signed by one of its own DS-validated keys, so the key
          // list serves as both the records and the keys.
          Result = AS.Insecure;
          foreach (DnsRecord TheSig in Sigs.L)
          {
            RRSIG Sig = (RRSIG)TheSig.D;
            if (ValidSig(Zone,Sig,Anchor))
              Result = Validate(Zone,Sig,Keys,Keys,E);
            if (Result!=AS.Insecure) return Result;
          }
      }
      return Result;
    }

    static AS CheckSignature(Domain Name, RRSIG Sig, RecordList Section, Domain Anchor, FullRequest E)
    {
      if (!ValidSig(Name,Sig,Anchor)) return AS.Bogus;
      Domain Zone = Sig.SignerName;
      RecordList Keys;
      AS KeyResult = ValidateKeys(Zone,Anchor,E,out Keys);
      if (KeyResult==AS.Secure)
        return Validate(Name,Sig,Section,Keys,E);
      else
        return KeyResult;
    }

    /// <summary>
    /// Walks up from Name. A DS entered by administration makes that name the anchor. A zone loaded
    /// from an unsigned file gives Insecure with no anchor. A locally signed zone gives Secure with
    /// no anchor. Passing the root gives Insecure.
    /// </summary>
    static AS FindTrustAnchor(Domain Name, out Domain Anchor)
    {
      Anchor = Name;
      while (true)
      {
        RC Rc = Anchor.Test(QT.DS,DCAT.Admin);
        if (Rc==RC.Ok) return AS.Secure;
        ZoneInfo Zi=Cache.Zone[Anchor];
        if (Zi!=null&&Zi.Source==ZoneSource.UnsignedFile) { Anchor=null; return AS.Insecure; }
        if (Zi!=null&&Zi.Source==ZoneSource.Signer) { Anchor=null; return AS.Secure; }
        Anchor = Anchor.Parent;
        if (Anchor==null) return AS.Insecure;
      }
    }

    /// <summary>
    /// The DS set counts as Secure only if a record pairs a SHA1 or SHA256 digest with a supported
    /// algorithm; otherwise the child zone is treated as insecure.
    /// </summary>
    static AS CheckDSAlgorithm(Domain Name, FullRequest E)
    {
      RecordList KeyDS=Name.Fetch(QT.DS);
      foreach (DnsRecord TheDS in KeyDS.L)
      {
        DS ds = (DS)TheDS.D;
        if (ds.DT==DigestType.SHA1 || ds.DT==DigestType.SHA256)
          if (Supported(ds.Alg))
            return AS.Secure;
      }
      return AS.Insecure;
    }

    /// <summary>
    /// Checks a proof that Name has no DS. A bad proof (0) is Bogus, and a proof that does not
    /// itself validate is also Bogus. Result 1 (a delegation without DS, or opt-out) makes the
    /// child Insecure; result 2 (not a delegation) keeps it Secure.
    /// </summary>
    static AS CheckDelegation(Domain Name, FullRequest E)
    {
      RecordList AuthSect=new RecordList(null,true);
      Name.Fetch(AuthSect,QT.DS,DCAT.Internal);
      int NoData1Val = NoData1(Name,QT.DS,AuthSect);
      if (NoData1Val==0) return AS.Bogus;
      AS SectionResult = E.CheckSection(AuthSect,false);
      if (SectionResult==AS.Insecure) return AS.Bogus;
      if (SectionResult==AS.Secure && NoData1Val==1) SectionResult=AS.Insecure;
      return SectionResult;
    }

    /// <summary>
    /// Recurses up to the anchor, then checks the DS at each level on the way down while the chain
    /// stays Secure; the first other result is passed down unchanged.
    /// </summary>
    static AS GetDomainSecurity(Domain Name, Domain Anchor, FullRequest E)
    {
      if (Name==Anchor) return CheckDSAlgorithm(Name,E);
      AS A = GetDomainSecurity(Name.Parent,Anchor,E);
      if (A==AS.Secure)
      {
        RC Rc=Name.Test(QT.DS,DCAT.Internal);
        switch (Rc)
        {
          case RC.NotFound :
            Cache.Recurse(QT.DS,Name,E);
            A=AS.Pending;
            break;
          case RC.Ok:
            A=CheckRRset(Name,QT.DS,null,E,false);
            if (A==AS.Secure)
              A=CheckDSAlgorithm(Name,E);
            break;
          case RC.NoData:
            A=CheckDelegation(Name,E);
            break;
          default:
            A=AS.Bogus;
            break;
        }
      }
      return A;
    }

    static AS CheckInsecure(Domain Name, Domain Anchor, FullRequest E)
    { //Called to get proof of Insecurity
      // If the chain is still Secure at Name, the records should have been signed, so the missing
      // signature makes them Bogus.
      AS Aresult = GetDomainSecurity(Name,Anchor,E);
      if (Aresult==AS.Secure) Aresult=AS.Bogus;
      return Aresult;
    }

    public static AS CheckRRset(Domain Name, QT T, RecordList Section, FullRequest E, bool ProveInsecurity)
    {
      // RRSIG sets are not validated themselves.
      if (T==QT.RRSIG) return AS.Secure;
      // A DS at the query name belongs to the parent zone, so the anchor is searched from the
      // parent.
      Domain Holder=E.T==QT.DS&&Name==E.Name?Name.Parent:Name;
      Domain Anchor;
      AS Aresult = FindTrustAnchor(Holder,out Anchor);
      // With no anchor, FindTrustAnchor's answer is final.
      if (Anchor==null) return Aresult; //secure or insecure
      if (Section==null)
      {
        // With no section given, the records and their signatures come from the cache.
        Section=new RecordList(null,true);
        Name.Fetch(Section,T,DCAT.Internal);
      }
      Aresult=ValidCached(Name,T,Section);
      if (Aresult!=AS.Insecure) return Aresult;

      Aresult=AS.Insecure;
      foreach (DnsRecord TheRecord in Section.L)
        if (TheRecord.Name==Name&&TheRecord.T==QT.RRSIG)
        {
          // The first RRSIG that yields anything other than Insecure decides.
          Aresult = CheckSignature(TheRecord.Name,(RRSIG)TheRecord.D,Section,Anchor,E);
          if (Aresult!=AS.Insecure) break;
        }
      if (Aresult==AS.Insecure)
        if (ProveInsecurity) Aresult = CheckInsecure(Name,Anchor,E);
      return Aresult;
    }

    /// <summary>
    /// A DNAME, or NS without SOA, marks a delegation point, whose NSEC record cannot prove
    /// anything below it.
    /// </summary>
    static bool IsDelegation(NSECX N)
    {
      if (N.Test(QT.DNAME)) return true;
      if (N.Test(QT.NS) && !N.Test(QT.SOA)) return true;
      return false;
    }

    /// <summary>
    /// An NSEC matches when its owner equals Name; an NSEC3 matches when its owner is the hash of
    /// Name.
    /// </summary>
    static NSECX NsecCheckMatch(Domain Name, RecordList AuthSect)
    {
      NSECX Nm = null;
      foreach (DnsRecord TheAuth in AuthSect.L)
        if (TheAuth.T==QT.NSEC)
        {
          if (TheAuth.Name!=Name) continue;
          Nm = (NSEC)TheAuth.D;
          break;
        }
        else if (TheAuth.T==QT.NSEC3)
        {
          NSEC3 Nm3=(NSEC3)TheAuth.D;
          if (Hashing.Match(Nm3,Name,TheAuth.Name)) { Nm=Nm3; break; }
        }
      return Nm;
    }

    /// <summary>
    /// Finds a record whose range covers Name. A record owned by the parent counts only if the
    /// parent is not a delegation. Other ranges are skipped when they also cover the parent while
    /// neither end is below it, since that would deny the parent too.
    /// </summary>
    static NSECX NsecCheckCover(Domain Name, RecordList AuthSect)
    {
      Domain Parent = Name.Parent;
      foreach (DnsRecord TheAuth in AuthSect.L)
        if (TheAuth.T==QT.NSEC)
        {
          NSEC Nc = (NSEC)TheAuth.D;
          if (!DomainComparer.Instance.Covers(TheAuth.Name,Name,Nc.NextName)) continue;
          if (TheAuth.Name==Parent)
          {
            if (IsDelegation(Nc)) continue;
            return Nc;
          }
          if (!TheAuth.Name.EndsWith(Parent)&&!Nc.NextName.EndsWith(Parent)&&DomainComparer.Instance.Covers(TheAuth.Name,Parent,Nc.NextName)) continue;
          return Nc;
        }
        else if (TheAuth.T==QT.NSEC3) //TheAuth.Name is a Hashfield
        {
          NSEC3 N3 = (NSEC3)TheAuth.D;
          // The NSEC3 owner's first label is the base32 hash; Name is covered when its hash lies
          // between the owner hash and the next hash.
          byte[] CalcOwner = Hashing.Hash(N3,Name);
          byte[] NameOwner = Hashing.FromBase32(N3,TheAuth.Name.L);
          byte[] NextOwner = N3.Hash;
          if (BA.Covers(NameOwner,CalcOwner,NextOwner))
          {
            byte[] CalcParent = Hashing.Hash(N3,Parent);
            if (BA.Equal(CalcParent,NameOwner))
            {
              if (IsDelegation(N3)) continue;
              return N3;
            }
            // In hash space, the range is accepted unless it also covers the parent's hash.
            if (!BA.Covers(NameOwner,CalcParent,NextOwner)) return N3;
          }
        }
      return null;
    }

    /// <summary>
    /// Finds the deepest common ancestor of N1 and N2 by matching levels and then climbing
    /// together, and keeps it only if it is deeper than ce. For a.b.example and c.example the
    /// result is example.
    /// </summary>
    static Domain BetterEncloser(Domain N1, Domain N2, Domain ce)
    {
      int L1=N1.Level, L2=N2.Level;
      for (;L1>L2;L1--) N1=N1.Parent;
      for (;L2>L1;L2--) N2=N2.Parent;
      while (N1!=N2)
      {
        N1=N1.Parent;
        N2=N2.Parent;
        L1--;
      }
      if (ce==null || L1>ce.Level) ce=N1;
      return ce;
    }

    static void FindClosestEncloser1(Domain QNAME, RecordList AuthSect, out Domain ce)
    {
      ce=null;
      foreach (DnsRecord TheAuth in AuthSect.L)
        if (TheAuth.T==QT.NSEC)
        {
          NSEC Nc = (NSEC)TheAuth.D;
          ce = BetterEncloser(QNAME,TheAuth.Name,ce);
          ce = BetterEncloser(QNAME,Nc.NextName,ce);
        }
      if (ce!=null)
      {
        Domain Qe=QNAME;
        // Qe becomes the next closer name, the child of ce on the path to QNAME, and it must be
        // covered.
        if (Qe!=ce) while (Qe.Parent!=ce) Qe=Qe.Parent;
        NSECX N2 = NsecCheckCover(Qe,AuthSect);
        if (N2==null) ce=null;
      }
    }

    /// <summary>
    /// Climbs from QNAME to the first name with a matching NSEC3. A match at QNAME itself, or at a
    /// delegation, fails. The name just below the match (Next) must be covered.
    /// </summary>
    static NSEC3 FindClosestEncloser3(Domain QNAME, RecordList AuthSect, out Domain ce)
    {
      ce = QNAME;
      Domain Next=null;
      do
      {
        NSECX Nm=NsecCheckMatch(ce,AuthSect);
        if (Nm!=null) //match
        {
          if (Next!=null && !IsDelegation(Nm))
            break;
          else
          { ce=null; return null; }
        }
        else
        { Next=ce; ce=ce.Parent; }
      } while (ce!=null);
      if (ce==null) return null;
      NSEC3 N1=(NSEC3)NsecCheckCover(Next,AuthSect);
      if (N1==null) ce=null;
      return N1;
    }

    static NSEC3 FindClosestEncloser(Domain QNAME, RecordList AuthSect, out Domain ce)
    {
      NSEC3 N1=null;
      ce=null;
      FindClosestEncloser1(QNAME,AuthSect,out ce);
      // NSEC3 is tried only when the NSEC records yield no closest encloser.
      if (ce==null) N1=FindClosestEncloser3(QNAME,AuthSect,out ce);
      return N1;
    }

    /// <summary>
    /// Returns 0 when the bitmap proves no absence (type or CNAME present, a delegation for a
    /// non-DS query, a zone apex for DS), 1 for no data or a delegation without DS, and 2 for a DS
    /// query at a name that is neither delegation nor apex.
    /// </summary>
    static int CheckBitmap(NSECX Nx, QT T)
    {
      if (!Nx.Test(T) && !Nx.Test(QT.CNAME))
      {
        if (T!=QT.DS)
        {
          if (!Nx.Test(QT.NS) || Nx.Test(QT.SOA))
            return 1; //No Data
          else
            return 0; //Delegation
        }
        else
        {
          if (!Nx.Test(QT.SOA))
          {
            if (!Nx.Test(QT.NS))
              return 2;
            else
              return 1; //Delegation without DS
          }
          else return 0; //Zone Apex
        }
      }
      else
        return 0; //No NoData
    }

    static int NoData1(Domain QNAME, QT T, RecordList AuthSect)
    {
      {
        NSECX Nm=NsecCheckMatch(QNAME,AuthSect);
        if (Nm!=null) //match
        {
          return CheckBitmap(Nm,T);
        }
      }
      NSEC3 N3;
      {
        Domain Ce;
        N3=FindClosestEncloser(QNAME,AuthSect,out Ce);
        if (Ce==null) return 0;

        // For a DS query with an NSEC3 proof, the opt-out flag bit decides: 1 lets an unsigned
        // delegation stand, 0 is a bad proof.
        if (T==QT.DS && N3!=null) return N3.Flags&1; //DS wants to qualify with Opt-out

        if (Ce==QNAME) //match because ce==Matched Name
        {
          if (T!=QT.DS) return 1;
          else return 2;
        }
        else //Synthesize Domain
        {
          // Otherwise the answer could come from the wildcard under the closest encloser, so its
          // own record must match and show no type T.
          Domain Wt = Domain.New(Label.Wildcard,Ce);
          NSECX Nm = NsecCheckMatch(Wt,AuthSect);
          if (Nm==null)
            return 0; //bad
          else  
            return CheckBitmap(Nm,T);
        }
      }
    }

    public static AS NoData(Domain Name, QT T, FullRequest E)
    { //we're at Name, it exists
      Domain Anchor;
      AS Aresult = FindTrustAnchor(Name,out Anchor);
      // A failed proof under an anchor is accepted only if the zone is proven insecure.
      if (Anchor!=null && NoData1(Name,T,E.AuthSect)==0) Aresult=CheckInsecure(Name,Anchor,E);
      return Aresult;
    }

    /// <summary>
    /// NXDOMAIN needs a closest encloser whose next closer name is covered, plus a record covering
    /// the wildcard at that encloser.
    /// </summary>
    static bool NxDomain1(Domain QNAME, RecordList AuthSect)
    {
      Domain Ce;
      FindClosestEncloser(QNAME,AuthSect,out Ce);
      if (Ce==null) return false;	

      Domain Wt = Domain.New(Label.Wildcard,Ce);
      NSECX Nx=NsecCheckCover(Wt,AuthSect);
      return Nx!=null;
    }

    public static AS NxDomain(Domain Name, FullRequest E)
    { //we're at Name but it doesn't exist
      Domain Anchor;
      AS Aresult=FindTrustAnchor(Name,out Anchor);
      if (Anchor!=null && !NxDomain1(Name,E.AuthSect)) Aresult=CheckInsecure(Name,Anchor,E);
      return Aresult;
    }
  }
}
