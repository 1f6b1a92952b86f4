/*
 * Collects answer-section records from successive transfer messages until a second SOA closes the
 * transfer. Add returns true at that point, and the closing SOA is not added.
 */
using System.Collections.Generic;

class AxfrList
{
    public bool Finished;

    bool First = true;
    public List<DnsRecord> Records = new List<DnsRecord>();

    public bool Add(DnsRx Rx)
    {
        foreach (DnsRecord r in Rx.Section[0])
        {
            if (!First && r.T == QT.SOA)
            {
                Finished = true;
                return true; // That's enough for now
            }

            First = false;
            Records.Add(r);
        }
        return false;
    }
}
