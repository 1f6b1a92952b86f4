/// <summary>
/// Finds probable primes among large vlong values by sieving a window of candidates with the primes
/// below 9000 and testing the survivors. The constructor builds that small-prime list once, and the
/// search methods all depend on it. A survivor passes when it clears Fermat checks with bases 2, 3,
/// 5 and 7 and then five Miller-Rabin rounds with random bases.
/// </summary>
class PrimeFactory
{
	int [] pl;  // prime list
	int np;

	static bool maybe_prime(vlong p )
	{
		return vlong.ModExp(2, p-1, p) == 1;
	}

	static bool fermat_is_probable_prime( vlong p )
	{
		int i;
		int trials = 4;
		int[] tp = { 2, 3, 5, 7 };

		for (i = 0; i < trials; i++) {
			if (vlong.ModExp(tp[i], p-1, p) != 1)
				return false;
		}
		return true;
	}

	static vlong random( vlong n )
	{
		// Draws a few bytes more than n needs before reducing modulo n.
		vlong r = Random.Bytes(n.Bits()/8 + 7);
		return r % n;
	}

	static bool miller_rabin_is_probable_prime( vlong n )
	{
		int trials = 5;  // guess;
		vlong po = n - 1;
		int pp = 0;
		while ((po % 2) == 0) {
			pp++;
			po = po / 2;
		}
		int i, j;
		for (i = 1; i <= trials; i++) {
			vlong a = 1 + random(n);
			vlong r = vlong.ModExp(a, po, n);
			if (r == 1 || r == n - 1)
				continue;
			// Squares up to pp-1 times looking for n-1; reaching 1 first, or never reaching n-1,
			// marks n composite.
			for (j = 1; j != pp; j++) {
				r = (r * r) % n;
				if (r == n - 1)
					break;
				if (r == 1) {
					return false;
				}
			}
			if (j == pp)
				return false;
		}
		return true;
	} // miller_rabin_is_probable_prime

	private static bool is_probable_prime( vlong n )
	{
		if (!fermat_is_probable_prime(n))
			return false;
		if (!miller_rabin_is_probable_prime(n))
			return false;
		return(true);
	}

	public PrimeFactory()
	{
		int M = 9000; // size of sieve

		np = 0; // number of small primes
		bool[] sb = new bool[M+1]; // sieve boolean
		int i;
		for (i = 0; i <= M; i++)
			sb[i] = true;
		for (i = 2; sb[i] != true; i++);  // advance to 2
		for (;;) {
			if (i == M)
				break;
			np++; // i is prime
			int j;
			for (j=i*2; j < M; j += i)
				sb[j] = false;
			for (++i; sb[i] != true; i++);
		}
		// now we know how many primes and can allocate space
		pl = new int[np];
		np = 0;
		for (i = 2; i < M; i++)
			if (sb[i]) {
				pl[np] = i;
				np++;
			}
	} // PrimeFactory

	public vlong find_prime( vlong start )
	{
		const int M = 2000; // sieve size
		bool[] sb = new bool[M];
		for (;;) {
			int i;
			for (i = 0; i < M; i++)
				sb[i] = true;
			for (i = 0; i < np; i++) {
				int p = pl[i];
				// j is the smallest offset with start + j divisible by p; for example, start 100
				// and p 7 give 100 % 7 = 2, so j = 5 and 105 is struck.
				int j = (int)(start % p);
				if (j != 0)
					j = p - j;
				while (j < M) {
					sb[j] = false;
					j += p;
				}
			}
			for (i = 0; i < M; i++) {
				if (sb[i]) {
					vlong t = start + i;
					if (is_probable_prime(t))
						return t;
				}
			}
			start += M;
		}
	} // find_prime

	vlong find_special( vlong start, vlong _base )
	{
		const int M = 40000;
		bool[] sb = new bool[M];
		bool[] sb2 = new bool[2*M];
		for (;;) {
			int i;
			for (i = 0; i < M; i++)
				sb[i] = true;
			for (i = 0; i < 2 * M; i++)
				sb2[i] = true;
			for (i = 0; i < np; i++) {
				int p = pl[i];
				int j = (int)(start % p);
				if (j != 0)
					j = p - j;
				while (j < M) {
					sb[j] = false;
					j += p;
				}
				// A second sieve covers 2*start+1 and above; candidate start + i maps to index 2i
				// because 2(start+i)+1 = (2*start+1) + 2i.
				j = (int)((start * 2 + 1) % p);
				if (j != 0)
					j = p - j;
				while (j < 2 * M) {
					sb2[j] = false;
					j += p;
				}
			}
			for (i = 0; i < M; i++) {
				if (sb[i]
				&& sb2[i * 2]
				&& maybe_prime(start)
				&& maybe_prime(start * 2 + 1)
				&& is_probable_prime(start)
				&& is_probable_prime(start * 2 + 1))
					return start;
				start += 1;
			}
		}
	} // find_special

	bool make_prime( vlong r, vlong k, vlong min_p )
	{
		k = 1;
		int i;
		for (i = 0; i < np; i++) {
			int p = pl[i];
			// Each small factor is divided out of r and multiplied into k; r exactly equal to a
			// small prime counts as prime, and r falling below min_p gives up.
			while (0 == (r % p)) {
				if (r == p)
					return true;
				r /= p;
				k *= p;
				if (r < min_p)
					return false;
			}
		}
		return is_probable_prime(r);
	} // make_prime

} // PrimeFactory
