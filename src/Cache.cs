using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

/// <summary>
/// The server's shared state and its start: local zones, trust anchors, root hints and the QRP
/// key are loaded from the data folder, then the listeners, the zone signer and housekeeping
/// start. All cache work runs under lock (Workers).
/// </summary>
static class Cache {
	public static int Clock;              // Seconds since start.
	public static long Version;
	public static volatile bool Stopping;
	public static QT Any_Address = QT.ANY_ADDRESS;
	public static int RequiredBits = 50;
	public static Sampler BadID = new Sampler(0);
	public static readonly Set<MergeRequest> Workers = new Set<MergeRequest>();
	public static readonly Map<Domain, ZoneInfo> Zone = new Map<Domain, ZoneInfo>();
	static NameServer Root;

	static readonly long StartTicks = DateTime.UtcNow.Ticks;
	static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	public static int GetClock() { return (int)((DateTime.UtcNow.Ticks - StartTicks) / TimeSpan.TicksPerSecond); }
	public static void SetClock() { Clock = GetClock(); }
	public static ulong GetDnssecClock() { return (ulong)((DateTime.UtcNow - Epoch).Ticks / TimeSpan.TicksPerSecond); }
	public static void Tidyup() { SetClock(); }

	public static Domain ToDomain(string S) {
		Domain D = Domain.Root;
		string[] Labels = S.Split('.');
		for (int i = Labels.Length - 1; i >= 0; i--)
			if (Labels[i] != "") D = Domain.New(Labels[i], D);
		return D;
	}

	public static void Start() {
		SetClock();
		lock (Workers) {
			LoadZones();
			string FN = Path.Combine("dns", "anchors.txt");
			if (File.Exists(FN)) Loader.LoadAnchors(MasterFile.Load(FN, Domain.Root));
			FN = Path.Combine("dns", "roots.txt");
			var IPs = new List<byte[]>();
			if (File.Exists(FN))
				foreach (string Line in File.ReadAllLines(FN))
					if (Line.Trim() != "") IPs.Add(IPAddress.Parse(Line.Trim()).GetAddressBytes());
			if (IPs.Count > 0) Root = new RootNameServer(IPs.ToArray());
			Crypt.LoadKey();
		}
		Listener.Start();
		Background(ZoneSigner.Run);
		Background(Housekeeping);
	}

	static void Background(ThreadStart F) {
		Thread T = new Thread(F);
		T.IsBackground = true;
		T.Start();
	}

	// dns/zones.txt: one zone a line, "<name> <kind>" with kind file, sign or axfr.
	static void LoadZones() {
		string FN = Path.Combine("dns", "zones.txt");
		if (!File.Exists(FN)) return;
		foreach (string Line in File.ReadAllLines(FN)) {
			string[] W = Line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (W.Length < 2 || W[0].StartsWith("#")) continue;
			Domain Z = ToDomain(W[0].ToLower());
			string Master = Path.Combine("dns", Z + ".zone");
			try {
				if (W[1] == "file")
					Loader.LoadZone(Z, MasterFile.Load(Master, Z), ZoneSource.UnsignedFile);
				else if (W[1] == "sign")
					new ZoneSigner(Z, MasterFile.Load(Master, Z));
				else if (W[1] == "axfr") {
					string Copy = Path.Combine("dns", Loader.SlaveFilename(Z));
					if (File.Exists(Copy)) Loader.LoadZone(Z, MasterFile.Load(Copy, Z), ZoneSource.AXFR);
					new Axfr(Z);
				}
			}
			catch (Exception E) { Console.Error.WriteLine(Master + ": " + E.Message); }
		}
	}

	public static void Stop() {
		Stopping = true;
		Listener.Stop();
	}

	// Answers one message from a listener; Rx holds the message after the transport's header.
	public static void Respond(DnsRx Rx) {
		lock (Workers) {
			SetClock();
			Rx.Parse1();
			if (!Rx.H.HasPayload) { Rx.H.SendResponse(null); return; }
			Rx.Parse2();
			if (Rx.F.QR) return;
			if (Rx.Opt != null)
				foreach (Option O in Rx.Opt.Options)
					if (O.Code == OC.QRPT) {
						// A QRP packet tunnelled in port 53.
						DnsRx T = new DnsRx(0);
						T.Buffer = O.Data;
						T.N = O.Data.Length;
						T.H = new QrptHeader(Rx.H);
						Respond(T);
						return;
					}
			Rx.F.RA = true;
			foreach (DnsRecord Q in Rx.Questions) new ExternalRequest(Q, Rx);
		}
	}

	/// <summary>
	/// Asks the closest servers known for Name (its parent's for DS): a delegation in the cache or
	/// a local zone, else the roots.
	/// </summary>
	public static void Recurse(QT T, Domain Name, Task Cont) {
		NameServer NS = Root;
		for (Domain d = T == QT.DS && !Name.IsRoot ? Name.Parent : Name; d != null; d = d.Parent) {
			NS S = (NS)d.Pick(QT.NS, DCAT.PW | DCAT.W | DCAT.Data);
			// A server named inside its own zone can only be reached through its glue.
			if (S == null || S.D.EndsWith(d) && S.D.Test(QT.ANY_ADDRESS, DCAT.Any) != RC.Ok) continue;
			NS = new NameServer(d, S.D, S.TTL);
			break;
		}
		try {
			if (NS == null) throw new Recurse_Exception();
			new MergeRequest(NS, T, Name, Cont);
		}
		catch (Recurse_Exception) {
			// The request fails once the caller has returned, so it is not re-entered.
			ThreadPool.QueueUserWorkItem(X => { lock (Workers) Cont.Go(RC.ServerFail); });
		}
	}

	static void Housekeeping() {
		int LastExpiry = 0;
		while (!Stopping) {
			Thread.Sleep(100);
			long Now = DateTime.Now.Ticks;
			lock (Workers) {
				SetClock();
				foreach (MergeRequest M in Workers)
					if (Now > M.TimeoutEnd) M.Timeout();
			}
			Axfr.Run();
			Listener.CheckTimeout(Now);
			lock (Workers) {
				UDP_Asker.Instance.CleanUp();
				TCP_Asker.Instance.CleanUp();
				QRP_Asker.Instance.CleanUp();
				if (Clock - LastExpiry >= 60) {
					LastExpiry = Clock;
					foreach (Domain D in Domain.Lookup) D.CheckExpiry();
				}
			}
		}
	}
}
