/*
 * Represents interned domain names as chains of label byte arrays linked to their parents, with
 * the root having no parent. New is the only factory: it probes the Lookup set, keyed by parent
 * identity and label bytes, so each name exists once and can be compared by reference. Each node
 * holds its cached data in D, which Save may wrap in an Alt chain; Test, Pick, Fetch and Remove
 * forward to that data using Cache.Clock. Helpers walk the parent chain to find enclosing zones
 * and DNAME ancestors, and to rebuild names after substitution.
 */
using System;
using System.Collections.Generic;
using System.Text;

sealed class Domain
{
    /// <summary>
    /// Root has an empty label and no parent.
    /// </summary>
    public static Domain Root = new Domain(new byte[0], null);
    public Domain Parent;

    public byte[] L;
    Data D;
    public bool HasChildren;

    /// <summary>
    /// X is a spare probe instance; it is kept for reuse whenever the probe matched an existing
    /// name.
    /// </summary>
    static Domain X;

    public static Domain New(byte[] L, Domain Parent)
    {
        // This is where all Domain instances are created

        if (L.Length <= 4)
            L = Label.Normalise(L); // Share all the common labels

        if (X == null)
            X = new Domain();

        X.L = L;
        X.Parent = Parent;

        // Per the check below, the indexer returns the stored equal name, which is X itself when
        // the name was new.
        Domain D = Lookup[X];
        if (D == X) // This is the new domain
            X = null;
        else
        {
            // Clearing the probe drops its references so it can be reused.
            X.L = null; // Not new
            X.Parent = null;
        }

        return D;
    }

    public static Domain New(string L, Domain Parent)
    {
        // Lowercasing before conversion makes lookups case-insensitive for ASCII names.
        L = L.ToLower();
        return New(Encoding.ASCII.GetBytes(L), Parent);
    }

    public bool NxDomain
    {
        // Empty nonterminals return false, as they have children
        get { return !HasChildren && Test(QT.ANY, DCAT.Answer | DCAT.Authority) != RC.Ok; }
    }

    public bool NoData { get { return D == null; } }
    public bool IsRoot { get { return Parent == null; } }
    public bool IsTld { get { return Parent != null && Parent.Parent == null; } }

    public byte Level { get { return (byte)(IsRoot ? 0 : 1 + Parent.Level); } }

    public int Length
    {
        get
        {
            // Character length (including lengths and periods)

            return L.Length +
                (Parent == null || Parent.IsRoot ? 0 : 1 + Parent.Length);
        }
    }

    public int IoLength
    {
        // Length on the wire or as written in a domain name
        get { return IsRoot ? 1 : 2 + Length; }
    }

    /// <summary>
    /// Counts ASCII letters in every label up to, but not including, the root.
    /// </summary>
    public int Alpha
    {
        get
        {
            int n = GetAlpha(L);
            n += Parent == null || Parent.IsRoot ? 0 : Parent.Alpha;
            return n;
        }
    }

    public byte[] ToWire()
    {
        DnsTx T = new DnsTx(this);
        return T.TrimBuffer();
    }

    /// <summary>
    /// True for this name itself and for any ancestor, including root.
    /// </summary>
    public bool EndsWith(Domain s)
    {
        Domain t = this;
        do
        {
            if (s == t)
                return true;
            t = t.Parent;
        }
        while (t != null);

        return false;
    }

    public void Save(QT T, Data ND)
    {
        // Save data against this domain
        D = D == null ? ND : new Alt(ND, D);
    }

    public void Remove(QT T, DCAT Category)
    {
        // Remove the category from any pertinent data

        if (D != null)
            D = D.Remove(T, Category);
    }

    /// <summary>
    /// The category is removed first so the new data does not sit beside stale data of that
    /// category.
    /// </summary>
    public void Replace(QT T, DCAT Category, Data ND)
    {
        Remove(T, Category);
        Save(T, ND);
    }

    public void Reset()
    {
        D = null;
    }

    public RC Test(QT T)
    {
        return Test(T, DCAT.ANY);
    }

    public RC Test(QT T, DCAT Mask)
    {
        if (D != null)
            return D.Test(T, Cache.Clock, Mask);

        return RC.NotFound;
    }

    public bool Check(QT T, DCAT Mask)
    {
        return Test(QT.CNAME, Mask) != RC.NotFound || Test(T, Mask) != RC.NotFound;
    }

    /// <summary>
    /// Climbing toward root, returns the first node with an answer-category SOA; an SOA wins over
    /// an NS at the same node. Each NS found on the way overwrites Referral, so it ends as the
    /// highest delegation below that zone.
    /// </summary>
    public Domain GetZone(out Domain Referral)
    {
        // Look for best zone enclosing this

        Domain t = this;
        Referral = null;
        while (t != null)
        {
            if (t.Test(QT.SOA, DCAT.Answer) == RC.Ok)
                return t;

            if (t.Test(QT.NS, DCAT.Authority) == RC.Ok)
                Referral = t;

            t = t.Parent;
        }

        // With no zone found, no referral is reported either.
        Referral = null;
        return null;
    }

    /// <summary>
    /// The search starts at the parent, and root never counts as a DNAME owner.
    /// </summary>
    public Domain GetDName(DCAT Mask)
    {
        // Return any ancestor having matching DNAME,
        // exclusive of this node

        Domain t = this;
        if (t.IsRoot)
            return null;

        do
        {
            t = t.Parent;
            if (t.IsRoot)
                return null;
        }
        while (t.Test(QT.DNAME, Mask) != RC.Ok);

        return t;
    }

    public Domain Substitute(Domain At, Domain Target)
    {
        // Construct post-substitution name

        if (this == At)
            return Target;

        return New(this.L, Parent.Substitute(At, Target));
    }

    public Single Pick(QT T, DCAT Category)
    {
        if (D == null)
            return null;

        // The requested mask is narrowed to the best category actually present before picking.
        Category = D.GetBest(T, Category);
        return D.Pick(T, Category);
    }

    /// <summary>
    /// Returns -1 when there is no data or nothing is picked.
    /// </summary>
    public int CheckTTL(QT T, DCAT Category)
    {
        // Returns the TTL of the selected record

        if (D == null)
            return -1;

        Single S = D.Pick(T, Category);
        return S == null ? -1 : S.LiveTTL;
    }

    public Single Pick(QT T)
    {
        return Pick(T, DCAT.ANY);
    }

    /// <summary>
    /// D must be non-null here and in BestCategory and Fetch(QT); they dereference it directly.
    /// </summary>
    public DCAT GetCategory(QT T, DCAT Mask)
    {
        return D.GetBest(T, Mask);
    }

    public DCAT BestCategory(QT T)
    {
        return D.GetBest(T, DCAT.ANY);
    }

    public RecordList Fetch(QT T, DCAT Category)
    {
        RecordList L = new RecordList(null, false);
        Fetch(L, T, this, Category);
        return L;
    }

    public RecordList Fetch(QT T)
    {
        DCAT Category = D.GetBest(T, DCAT.ANY);
        return Fetch(T, Category);
    }

    public RecordList Fetch(QT T, out RecordList Sigs)
    {
        // Returns requested type and its sigs

        RecordList L = new RecordList(null, false);
        Sigs = new RecordList(null, false);
        if (D != null)
        {
            DCAT Category = D.GetBest(T, DCAT.ANY);
            this.Fetch(L, T, this, Category);
            this.FetchSignature(Sigs, T, Category, this);
        }
        return L;
    }

    public void Fetch(RecordList L, QT T, Domain Name, DCAT Category)
    {
        if (D != null)
        {
            D.Fetch(L, T, Name, Category);
            // Signatures go into the same list only when the list asks for them, and not for RRSIG
            // or ANY queries.
            if (L.SaveSigs && T != QT.RRSIG && T != QT.ANY)
                FetchSignature(L, T, Category, Name);
        }
    }

    public void Fetch(RecordList L, QT T, DCAT Category)
    {
        Fetch(L, T, this, Category);
    }

    public void FetchSignature(RecordList L, QT T, DCAT Category, Domain Name)
    {
        if (D != null)
            D.FetchSignature(L, T, Name, Category);
    }

    /// <summary>
    /// The clock is moved back 172800, so data expired within that span still counts. On a match,
    /// Alt gets the ExistsData result and the fixed estimate 30 is returned.
    /// </summary>
    public int GetCachedEntropy(QT T, Single S, ref int Alt)
    {
        // Check if name exists in the cache and return
        // corresponding entropy estimate if so.

        // We assume that recent data is what we would
        // match, if not, then CNAME or WILD or some such
        // so we don't waste effort checking

        if (D != null)
        {
            int Ttl = D.ExistsData(S, Cache.Clock - 172800);
            if (Ttl != 0)
            {
                Alt = Ttl;
                return 30;
            }
        }

        Alt = 0;
        return 0;
    }

    public int EstimateCachedEntropy(QT T, DCAT Mask)
    {
        // Sees if some not-expired type T exists which matches
        // the masked categories

        if (D != null && D.Test(T, Cache.Clock - 172800, Mask) == RC.Ok)
            return 30;

        return 0;
    }


    public void SaveNx(QT T, RC Rcode, int NegTTL, List<CacheKey> NSecs)
    {
        NX NewNx = new NX(T, Rcode, NegTTL, NSecs, this);

        // An existing negative entry is updated in place when possible; otherwise a new NX is
        // saved beside the other data.
        if (D == null || !D.UpdateNx(NewNx, NegTTL))
            // No old one to update, or failed to update old
            Save(T, NewNx);
    }


    /// <summary>
    /// Returns true when the node has no data left after expired entries are dropped.
    /// </summary>
    public bool CheckExpiry()
    {
        // Return whether domain is still in use after check

        if (D != null)
            D = D.CheckExpiry();

        return D == null;
    }

    Domain() { }

    Domain(byte[] _L, Domain p)
    {
        L = _L;
        Parent = p;
    }

    static int GetAlpha(byte[] L)
    {
        int n = 0;

        foreach (byte c in L)
            if (c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z')
                ++n;

        return n;
    }

    public override string ToString()
    {
        if (IsRoot)
            return "<root>";

        return ToString0();
    }

    private string ToString0()
    {
        String S = Encoding.ASCII.GetString(L);

        if (Parent != null && !Parent.IsRoot)
            S += '.' + Parent.ToString0();

        return S;
    }

    private sealed class Comparer : IEqualityComparer<Domain>
    {
        public bool Equals(Domain x, Domain y)
        {
            // Parents are compared by reference, which works because parents are interned too.
            if (x.Parent != y.Parent)
                return false;

            byte[] L1 = x.L;
            byte[] L2 = y.L;
            // Labels shared through Label.Normalise make this reference check a fast path.
            if (L1 == L2)   // Same array object 
                return true;

            int n1 = L1.Length;
            if (L2.Length != n1)
                return false;

            for (int i = 0; i < n1; i++)
                if (L1[i] != L2[i])
                    return false;

            return true;
        }


        /// <summary>
        /// Starts from the parent's default reference hash. Example: label "ab" gives
        /// (h*101+97)*101+98, wrapping on overflow.
        /// </summary>
        public int GetHashCode(Domain x)
        {
            int h = x.Parent == null ? 0 : x.Parent.GetHashCode();

            foreach (byte b in x.L)
                h = h * 101 + b;

            return h;
        }
    }

    public static BigSet<Domain> Lookup = new BigSet<Domain>(new Domain.Comparer());
}
