/*
 * Runs the built program as a service in its own temp folder, on this machine's network or inside
 * a network namespace, and queries it with dig. A test writes zone files with File, then calls
 * Start, which polls until the server answers. Dispose stops the process using the pid in the lock
 * file and deletes the folder. NetNs builds the namespace and can capture the UDP traffic on its
 * link. Every shell step goes through Sh, which returns only standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs this program under mono-service on a data folder of its own, in this machine's network or
// in a namespace the test run made, and asks it with dig.
sealed class Server : IDisposable {
	/// <summary>
	/// Each instance gets a unique folder, so tests share no zone files or lock file.
	/// </summary>
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "evtest-" + Guid.NewGuid().ToString("N"));
	public readonly string Address;
	readonly string NetNs;
	static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Security.exe");

	public Server(string _Address = "127.0.0.1", string _NetNs = null) {
		Address = _Address; NetNs = _NetNs;
		Directory.CreateDirectory(Path.Combine(Dir, "dns"));
	}

	public Server File(string Name, string Text) {
		System.IO.File.WriteAllText(Path.Combine(Dir, "dns", Name), Text);
		return this;
	}

	// A master file with the SOA that most tests use.
	public static string Zone(string Origin, string Body) {
		return "$ORIGIN " + Origin + ".\n$TTL 300\n@ SOA ns hostmaster 1 3600 600 86400 120\n" + Body;
	}

	public string Read(string Name) { return System.IO.File.ReadAllText(Path.Combine(Dir, "dns", Name)); }
	public bool Has(string Name) { return System.IO.File.Exists(Path.Combine(Dir, "dns", Name)); }

	internal string Lock { get { return Path.Combine(Dir, "security.lock"); } }

	public Server Start() {
		string Cmd = (NetNs == null ? "" : "ip netns exec " + NetNs + " ") +
			"env MONO_IOMAP=all mono-service -l:" + Lock + " -d:" + Dir + " " + Exe;
		Sh("cd " + Dir + " && " + Cmd);
		// Makes up to 100 tries, each a 1 s dig plus a 200 ms sleep; any reply with a status line
		// counts as started, even an error rcode.
		for (int i = 0; i < 100; i++) {
			if (Dig(". SOA +norec +time=1 +tries=1").Contains("status:")) return this;
			Thread.Sleep(200);
		}
		throw new Exception("server did not start in " + Dir);
	}

	public void Stop() {
		// Without a lock file there is nothing to stop, so Dispose also works when Start never
		// ran.
		if (!System.IO.File.Exists(Lock)) return;
		string Pid = System.IO.File.ReadAllText(Lock).Trim();
		// Sends TERM, then checks with kill -0 up to 50 times at 0.1 s, about five seconds, until
		// the process is gone.
		Sh("kill " + Pid + "; for i in $(seq 50); do kill -0 " + Pid + " 2>/dev/null || break; sleep 0.1; done");
		System.IO.File.Delete(Lock);
	}

	public void Dispose() {
		Stop();
		try { Directory.Delete(Dir, true); } catch (Exception) { }
	}

	public string Dig(string Args) { return Sh("dig @" + Address + " " + Args); }

	public static string Sh(string Line) {
		// The line is wrapped in double quotes for bash -c, so its own double quotes are
		// backslash-escaped; stderr is not redirected.
		var P = new ProcessStartInfo("/bin/bash", "-c \"" + Line.Replace("\"", "\\\"") + "\"");
		P.RedirectStandardOutput = true;
		P.UseShellExecute = false;
		using (Process X = Process.Start(P)) {
			string Out = X.StandardOutput.ReadToEnd();
			X.WaitForExit();
			return Out;
		}
	}
}

// A network namespace of the test run, joined to this machine by a veth pair: 10.53.N.1 here,
// 10.53.N.2 inside.
sealed class NetNs : IDisposable {
	public readonly string Name;
	public readonly string Inside;

	public NetNs(int N) {
		Name = "evns" + N;
		Inside = "10.53." + N + ".2";
		// Clears any link or namespace left by an aborted run, so ip netns add does not fail.
		Dispose();
		Server.Sh("ip netns add " + Name + " && ip link add v" + Name + " type veth peer name p" + Name +
			" && ip link set p" + Name + " netns " + Name + " && ip addr add 10.53." + N + ".1/24 dev v" + Name +
			" && ip link set v" + Name + " up && ip netns exec " + Name + " ip addr add " + Inside + "/24 dev p" + Name +
			" && ip netns exec " + Name + " ip link set p" + Name + " up && ip netns exec " + Name + " ip link set lo up");
	}

	// What passes the link while Ask runs, as tcpdump prints it.
	public string Capture(string Filter, Action Ask) {
		string F = Path.GetTempFileName();
		Server.Sh("(tcpdump -lni v" + Name + " -X udp " + Filter + " > " + F + " 2>/dev/null &)");
		// tcpdump runs detached. This pause lets it start listening before Ask runs, and the later
		// 300 ms lets the last packets reach the file.
		Thread.Sleep(1000);
		Ask();
		Thread.Sleep(300);
		Server.Sh("pkill -f 'tcpdump -lni v" + Name + "'; sleep 0.3");
		string Out = System.IO.File.ReadAllText(F);
		System.IO.File.Delete(F);
		return Out;
	}

	public void Dispose() { Server.Sh("ip link del v" + Name + " 2>/dev/null; ip netns del " + Name + " 2>/dev/null"); }
}
