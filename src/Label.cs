/// <summary>
/// Interns short label byte arrays in a shared set, so equal labels share one array and Domain's
/// comparer can match them by reference. Normalise returns the stored copy if there is one.
/// Otherwise it adds the label only while the set is small enough for that length: labels over 3
/// bytes stop being added at 100 entries, over 2 at 200, over 1 at 400, and single bytes are always
/// added.
/// </summary>
internal sealed class Label
{
    public static readonly Set<byte[]> Lookup =
        new Set<byte[]>(ByteComparer.Instance);

    public static readonly byte[] Wildcard = Normalise(new byte[] { (byte)'*' });

    public static byte[] Normalise(byte[] x)
    {
        byte[] v = Lookup.Look(x);
        if (v != null)
            return v;

        if (x.Length > 3 && Lookup.Count >= 100)
            return x;

        if (x.Length > 2 && Lookup.Count >= 200)
            return x;

        if (x.Length > 1 && Lookup.Count >= 400)
            return x;

        return Lookup[x];
    }
}
