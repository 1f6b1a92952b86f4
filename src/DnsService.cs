using System.ServiceProcess;

// Windows service hosting the DNS server.
class DnsService : ServiceBase {
    public DnsService()
    { ServiceName = "DNS Server"; }

    /// <summary>
    /// All server start-up and shutdown is handled by the cache.
    /// </summary>
    protected override void OnStart (string [] args)
    { Cache.Start(); }

    protected override void OnStop()
    { Cache.Stop(); }
}

// Main service.
class DnsServerMain {
    public static void Main()
    { ServiceBase.Run (new DnsService()); }
}
