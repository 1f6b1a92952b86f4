/*
 * Records where a zone was loaded from, the names in its NSEC chain, and its records.
 */
using System.Collections.Generic;

class ZoneInfo
{
    public ZoneSource Source;

    public List<Domain> NsecDomains;
    public List<DnsRecord> RecordList;
}
