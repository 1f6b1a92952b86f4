/*
 * Loads zone and trust-anchor records into the domain tree and writes zone records to disk. The
 * list overload of LoadZone runs Group, which gathers records into RRsets and drops or categorises
 * each by its place relative to delegations. The RRset overload then replaces any earlier load in
 * Cache.Zone and saves each set through Save.
 */
using System;
using System.Collections.Generic;

class Loader
{
  public static void Save (Domain Owner, QT T, List<Single> Values, List<DnsRecord> Records)
  {
    // DnsRecords are added only when a list is given, and DS and CDS sets also go to
    // QRP.MakeFromDS.
    Owner.Save (T, (Data)Values);
    if (Records != null)
      foreach (Single B in Values)
        Records.Add (new DnsRecord (Owner, B));
    if (T == QT.DS || T == QT.CDS)
      foreach (Single B in Values)
        QRP.MakeFromDS (Owner, (DS)B, Records);
  } // Save

  public static List<Domain> Sort (Set<Domain> Domains)
  {
    var Result = new List<Domain> (Domains.Count);
    foreach (Domain N in Domains)
      Result.Add (N);
    Result.Sort (DomainComparer.Instance);
    return Result;
  } // Sort

  public static List<SimpleRRset> Group (Domain Zone, List<DnsRecord> RecordList)
  {
    var NsDomains = new Set<Domain> ();
    var Glue = new Set<Domain> ();
    var Sets = new Set<SimpleRRset> ();
    foreach (DnsRecord R in RecordList)
    {
      bool Bad = false;
      Domain N = R.Name;
      QT T = R.T;
      Single V = R.D;
      if (!N.EndsWith (Zone))
        Bad = true;           // Ignore if not subdomain of Zone.
      else if (T == QT.NS && N != Zone)
      {
        N = NsDomains[N];     // Record zone names
        NS V2 = (NS)V;
        Domain D = V2.D;
        // Targets of NS sets below the apex are collected so that A or AAAA sets at those names
        // can count as glue.
        D = Glue[D];
      }
      if (Bad) continue;
      SimpleRRset R2 = new SimpleRRset (N, T);
      // Indexing yields the set held for this owner and type, so one RRset's values build up in a
      // single object.
      R2 = Sets[R2];
      R2.Values.Add (V);
    }
    var Result = new List<SimpleRRset> ();
    foreach (var R in Sets)
    {
      var N = R.Owner;
      var V = R.Values;
      QT T = R.T;

      DCAT Cat = N == Zone ? DCAT.Apex : DCAT.Data;
      Domain N2 = N;
      bool Bad = false;
      // Walks up toward the apex, and the first delegation met decides. Example: with NS at d.z
      // naming ns.d.z, an A set at ns.d.z becomes glue and a TXT set there is dropped.
      for (;;)
      {
        if (N2 == Zone)
        { // In zone, check it's OK for this to survive
          // A DS set that reaches the apex is dropped, even one owned by the apex.
          if (T != QT.DS) break;
          Bad = true;
          break;
        }
        if (N2 == null) // Possible node doesn't have a parent?
        {
          Bad = true;
          break;
        }
        if (NsDomains.Look (N2) != null)
        { // Used as a zone
          // At the cut itself NS, DS, NSEC and RRSIG sets stay as Data; otherwise only A or AAAA
          // sets at an NS target survive, as glue.
          if ((T == QT.NS || T == QT.DS || T == QT.NSEC || T == QT.RRSIG) && N2 == N)
            break;
          if ((T == QT.A || T == QT.AAAA) && Glue.Look (N) != null)
            Cat = DCAT.Glue;
          else
            Bad = true;
          break;
        }
        N2 = N2.Parent;
      }
      if (Bad) continue;
      // Each set has one category, and LoadZone reads only the first value.
      foreach (Single V2 in V)
        V2.Category = Cat;
      Result.Add (R);
    }
    return Result;
  } // Group

  static void Mark (Domain Name, Domain Zone, bool X)
  {
    for (;;)
    {
      // Sets HasChildren on each ancestor up to and including Zone, so Name must be at or under
      // Zone.
      if (Name == Zone) break;
      Name = Name.Parent;
      Name.HasChildren = X;
    }
  } // Mark

  public static void LoadZone (Domain Zone, List<SimpleRRset> RRsets, ZoneSource Source)
  {
    var Z = Cache.Zone[Zone];
    if (Z == null)
    {
      Z = new ZoneInfo ();
      Cache.Zone[Zone] = Z;
    }
    else
      foreach (DnsRecord DR in Z.RecordList)
      {
        if (DR.T != QT.RRSIG)
          DR.Name.Remove (DR.T, DR.D.Category);
        if (DR.D.Category != DCAT.Glue)
          Mark (DR.Name, Zone, false);
      }
    var Ns = new Set<Domain> ();
    var L = new List<DnsRecord> ();
    foreach (SimpleRRset S in RRsets)
    {
      List<Single> V = S.Values;
      QT T = S.T;
      Domain N = S.Owner;
      if (T == QT.NSEC || T == QT.NSEC3) Ns.Include (N);
      // Any RRSIG set upgrades an unsigned source to signed.
      if (T == QT.RRSIG && Source == ZoneSource.UnsignedFile)
        Source = ZoneSource.SignedFile;
      Save (N, T, V, L);
      if (V[0].Category != DCAT.Glue)
        Mark (N, Zone, true);
    }
    Z.Source = Source;
    Z.RecordList = L;
    Z.NsecDomains = Sort (Ns);
  } // LoadZone

  public static void LoadZone (Domain Zone, List<DnsRecord> RecordList,
    ZoneSource Source)
  {
    var RRsets = Group (Zone, RecordList);
    LoadZone (Zone, RRsets, Source);
  } // LoadZone

  public static void LoadAnchors (List<DnsRecord> RecordList)
  {
    var Sets = new Set<SimpleRRset> ();
    foreach (DnsRecord R in RecordList)
    {
      var S = new SimpleRRset (R.Name, R.T);
      S = Sets[S];
      R.D.Category = DCAT.Anchor;
      S.Values.Add (R.D);
    }
    foreach (SimpleRRset S in Sets)
      Save (S.Owner, S.T, S.Values, null);
  } // LoadAnchors

  public static string SlaveFilename (Domain Zone)
  {
    return Zone + ".axfr";
  } // SlaveFilename

  public static void SaveToFile (Domain Zone, List<DnsRecord> RecordList)
  {
    string FN = "dns\\" + SlaveFilename (Zone);
    var OK = false;
    var Writer = SafeFile.CreateText (FN);
    try
    {
      foreach (DnsRecord R in RecordList)
      {
        // Each line holds the owner, the TTL, TYPE plus the type number, the \# marker, the data
        // length and the data in hex.
        Writer.Write (R.Name);
        Writer.Write (". ");
        Writer.Write (R.D.TTL);
        Writer.Write (" TYPE");
        Writer.Write ((int)R.T);
        Writer.Write (" \\# ");
        byte[] B = R.D.ToWire (false);
        Writer.Write (B.Length);
        Writer.Write (" ");
        Writer.Write (BA.Hex (B));
        Writer.WriteLine ();
      }
      OK = true;
    } // try (output file)
    finally { SafeFile.Close (Writer, FN, OK); }
  } // SaveToFile
} // Loader
