/*
 * Orders domain names by first bringing both to the same depth, then finding the highest ancestors
 * that differ and comparing their labels with BA.Cf. Covers tests whether a name falls strictly
 * after Before and before After, and also accepts it when After does not follow Before, as at the
 * wrap-around end of a chain.
 */
using System.Collections.Generic;

sealed class DomainComparer : IComparer<Domain>
{
    private int Compare0(Domain a, Domain b)
    {
        if (a == b)
            return 0;

        // Both names are at equal depth here, so they reach a common parent together.
        while (a.Parent != b.Parent)
        {
            a = a.Parent;
            b = b.Parent;
        }

        return BA.Cf(a.L, b.L);
    }

    public int Compare(Domain a, Domain b)
    {
        // Returns ordering of a relative to b

        int na = a.Level;
        int nb = b.Level;

        int i = na - nb;
        if (i > 0)
        {
            while (i != 0)
            {
                a = a.Parent;
                i--;
            }
            i++;
        }
        else if (i < 0)
        {
            while (i != 0)
            {
                b = b.Parent;
                i++;
            }
            i--;
        }

        int ii = Compare0(a, b);
        return ii == 0 ? i : ii;
    }

    public bool Covers(Domain Before, Domain Name, Domain After)
    {
        return Compare(Before, Name) < 0 &&
            (Compare(Name, After) < 0 || Compare(Before, After) >= 0);
    }

    public static DomainComparer Instance = new DomainComparer();
}
