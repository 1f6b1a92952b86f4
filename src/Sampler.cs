/// <summary> Track how many insertions are being done </summary>


internal struct Sampler {
	/// <summary>
	/// Struct that tracks the insert rate over the last N clock ticks in a ring buffer and sets
	/// Cache.RequiredBits from it.
	/// </summary>
	const int N = 10;   // observation window length

	int[] A;   // Circular buffer of counts of inserts
	int Ix;
	int OldClock;  // When last entry was made

	public int Rate; // Of inserts

	public Sampler(int Dummy) {
		A = new int[N];
		Ix = 0;

		OldClock = 0;
		Rate = 0;
	}

	// Account for insertions at the current moment in time
	public void Add() {
		int delta = Cache.Clock - OldClock;

		// A gap longer than the window clears every slot, and it never loops more than N times.
		if (delta > N) delta = N;

		while (delta-- > 0) {
			Rate -= A[Ix];

			if (++Ix == N) Ix = 0;

			A[Ix] = 0;
		}

		OldClock = Cache.Clock;

		// add a new one
		A[Ix]++;
		Rate++;

		// Set RequiredBits based on new Rate
		int Req = 50 + 2 * Log2(Rate);

		Cache.RequiredBits = Req;
	}

	// Number of bits in N
	private static int Log2(int N) {
		int bits = 0;

		while (N > 0) {
			bits++;
			N /= 2;
		}
		return bits;
	}
}
