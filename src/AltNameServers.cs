/// <summary>
/// Holds one cached set of name servers for a domain as an array of target names, built from NS
/// records that share the first record's category and version and take the shortest TTL among them.
/// AbsTTL decides expiry: answer or additional data keeps a stored absolute time, while other
/// categories recompute it as TTL ahead of the current clock. GetBest, Test, Fetch and Pick answer
/// only NS queries (or ANY, except Pick) whose category matches, and only while not expired. Pick
/// hands out servers through a shuffled permutation, so each server is returned once before any
/// repeats.
/// </summary>
class AltNameServers : Data
{
    int TTL;
    int StoredAbsTTL; // Twos complement, can be negative
    DCAT Category;
    long Version;
    Domain[] Servers;
    int RoundRobin;
    int[] Perm;

    /// <summary>
    /// Values must be non-empty and every element must be an NS, or the indexing or the cast
    /// throws.
    /// </summary>
    public AltNameServers(Single[] Values)
    {
        Single R = Values[0];
        TTL = R.TTL;
        StoredAbsTTL = R.AbsTTL;
        Category = R.Category;  // Take from the first record
        Version = R.Version;    // And also version

        int Length = Values.Length;
        Servers = new Domain[Length];
        for (int i = 0; i < Length; i++)
        {
            NS S = (NS)Values[i];
            Servers[i] = S.D;
            if (S.TTL < TTL) // and shortest TTL
            {
                TTL = S.TTL;
                // This goes through the AbsTTL setter, which only stores into StoredAbsTTL.
                // Example: TTLs 300, 120, 600 leave TTL 120 and that record's absolute time.
                AbsTTL = S.AbsTTL;
            }
        }
    }

    public int AbsTTL
    {
        get
        {
            // True when the category has either the Additional or the Answer bit.
            if ((Category & (DCAT.Additional | DCAT.Answer)) != 0)
            // Use pre-stored TTL
                return StoredAbsTTL;

            return TTL + Cache.Clock;
        }
        set
        {
            // Save absolute lifetime
            StoredAbsTTL = value;
        }
    }


    public override DCAT GetBest(QT T, DCAT Mask)
    {
        if (T == QT.NS || T == QT.ANY)
        {
            // A time equal to the clock still counts as live.
            if (AbsTTL >= Cache.Clock) // Not expired
                if ((Mask & Category) != 0)
                    return Category;
        }
        return DCAT.Null;
    }

    public override RC Test(QT T, int Clock, DCAT Mask)
    {
        if (T == QT.NS || T == QT.ANY)
            if (AbsTTL >= Clock && (Mask & Category) != 0)
                return RC.Ok;

        return RC.NotFound;
    }

    /// <summary>
    /// Returns the server count as a nonzero marker when the NS target is in the list, else 0.
    /// </summary>
    public override int ExistsData(Single D, int Clock)
    {
        // Pick out an NS data value from the list, or say no

        if (AbsTTL >= Clock && D is NS)
        {
            Domain NsName = ((NS)D).D;
            // Domains are interned by Domain.New, so reference comparison matches equal names.
            foreach (Domain d in Servers)
                if (d == NsName)
                    return Servers.Length;
        }
        return 0;
    }

    public override void Fetch(RecordList L, QT T, Domain Name, DCAT _Category)
    {
        if (T == QT.NS || T == QT.ANY)
        {
            // The category must match exactly here, unlike the mask tests in the other members.
            if (AbsTTL >= Cache.Clock && _Category == Category)
            {
                // Emit each of the NS records
                foreach (Domain d in Servers)
                {
                    NS N = new NS(d);
                    N.TTL = TTL;
                    N.AbsTTL = AbsTTL;
                    N.Category = Category;
                    N.Version = Version;
                    L.Add(new DnsRecord(Name, QT.NS, 1, N));
                }
            }
        }
    }

    public override Data CheckExpiry()
    {
        // The entry is kept for 172800 beyond its absolute time, and only then dropped by
        // returning null.
        if (AbsTTL + 172800 < Cache.Clock)
            return null;

        return this;
    }

    public override Data Remove(QT T, DCAT _Category)
    {
        // Only an NS removal of exactly this category drops the set; null tells the caller to
        // discard it.
        if (T != QT.NS || Category != _Category)
            return this;

        // Remove this alt
        return null;
    }

    public override Single Pick(QT T, DCAT Mask)
    {
        Single Result = null;

        if (T == QT.NS)
            if ((Mask & Category) != 0)
                if (AbsTTL >= Cache.Clock) // Not expired
            {
                // Find the next server in RoundRobin order
                if ((RoundRobin == 0) || (RoundRobin == Servers.Length))
                {
                    RoundRobin = 0;
                    Shuffle();
                }

                Result = new NS(Servers[Perm[RoundRobin++]]);
                Result.TTL = this.TTL;
                Result.AbsTTL = this.AbsTTL;
                Result.Category = this.Category;
                Result.Version = this.Version;
            }

        return Result;
    }

    // Choose randomly but ensure no repeats until the set is complete

    void Shuffle()
    {
        // Perm is allocated once and keeps the server count as its length.
        int c = Servers.Length;
        if (Perm == null)
            Perm = new int[c];

        for (int i = 0; i < c; i++)
            Perm[i] = i;

        Perm[0] = 0;    // Ensures use of entry 0 at RoundRobin 0
        // Each later index i is swapped with a position j chosen by Random.Number(i), so Perm
        // stays a permutation of 0..c-1.
        for (int i = 1; i < c; i++)
        {
            int j = Random.Number(i);
            int h = Perm[j];
            Perm[j] = i;
            Perm[i] = h;
        }
    }
}
