/// <summary>
/// Class to do RSA signature type operations, and contains prefixes
/// for PKCS1 v1.5 as well as a routine to verify a hash of data.
/// </summary>

class RSA {
    // Prefix for specified algorithm hash type.

    // Zero separator followed by the ASN.1 DigestInfo prefix.

    static byte[] PrefixSHA1 =
        { 0, 48, 33, 48, 9, 6, 5, 43, 14, 3, 2, 26, 5, 0, 4, 20 };

    static byte[] PrefixSHA256 =
        { 0, 48, 49, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 05, 00, 4, 32 };

    static byte[] PrefixSHA512 =
        { 0, 48, 81, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 3, 05, 00, 4, 64 };

    /// <summary>
    /// Returns null for any other algorithm.
    /// </summary>
    public static byte[] GetPrefix (Algorithm Alg) {
        switch (Alg) {
        case Algorithm.RSASHA1: case Algorithm.NSEC3RSASHA1: return PrefixSHA1;
        case Algorithm.RSASHA256: return PrefixSHA256;
        case Algorithm.RSASHA512: return PrefixSHA512;
        default:
            return null;
        }
    }

    /// <summary>
    /// Verify the signature of a hash of data as regards the specified public key.
    /// </summary>
    /// <param name="Signature">The encrypted hash.</param>
    /// <param name="PublicKey">A vector with 8-bit exponent, N-bit modulus, so keylen = bytes in N + 1.</param>
    /// <param name="Hash">The unencrypted hash of the data.</param>
    /// <param name="Alg">The hash algorithm type to be employed.</param>
    public static bool VerifyHash (byte[] Signature, byte[] PublicKey,
                                     byte[] Hash, Algorithm Alg) {
        var prefix = GetPrefix (Alg);

        // PublicKey is in these parts:
        // 1 or 3 bytes - exponent length N
        // variable - exponent, n bytes
        // variable - modulus, m bytes

        int elenoffset = 1;
        // Key layout: one exponent-length byte, or a zero followed by a 2-byte big-endian length.
        // Example: 3, 1, 0, 1, ... gives elen 3 and the modulus at offset 4.
        int elen = PublicKey [0];
        if (elen == 0) {
            elenoffset = 3;
            elen = (PublicKey [1] << 8) + PublicKey [2];
        }
        int moffset = elenoffset + elen;

        int nlen = PublicKey.Length - moffset;

        // Moduli outside 64 to 512 bytes (512 to 4096 bits) are rejected, as are exponents longer
        // than the modulus.
        if (elen > nlen || nlen < 64 || nlen > 512)
            return false;

        vlong e = BA.Extract (PublicKey, elenoffset, elen);
        vlong N = BA.Extract (PublicKey, moffset, nlen);

        byte[] Deciphered = vlong.ModExp (Signature, e, N);

        // This is really inefficient and silly LOL.
        int len = Deciphered.Length;
        int hlen = Hash.Length;
        int hashpos = len - hlen;
        int prefixpos = hashpos - prefix.Length;

        // PKCS #1 fills the modulus: 0, 1, the 255 padding, then prefix and hash (see Pad).
        if (len != (N.Bits() + 7) / 8 - 1 || Deciphered[0] != 1) return false;
        for (int ix = 1; ix < prefixpos; ix++)
            if (Deciphered[ix] != 255) return false;
        for (int ix = prefixpos; ix < hashpos; ix++)
            if (Deciphered[ix] != prefix [ix - prefixpos])
                return false;
        for (int ix = 0; ix < hlen; ix++)
            if (Deciphered[hashpos + ix] != Hash[ix])
                return false;
            
        return true;
    }
}

class RSA_PrivateKey {
    static PrimeFactory pf;

    public vlong p, q, e;
    vlong n, d, u, dp, dq;
    Montgomery pM, qM;

    vlong Rand (int N) {
        var Ba = Random.Bytes(N);
        // The first byte is forced to binary 10xxxxxx, so each half is a full N/2 bytes long.
        Ba[0] &= 63;
        Ba[0] |= 128;
        return Ba;
    }

    void Setup () {
        n = p * q;
        d = vlong.ModInv (e, (p - 1)*(q - 1));
        u = vlong.ModInv (p, q);

        dp = d % (p - 1);
        dq = d % (q - 1);
        pM = new Montgomery (p);
        qM = new Montgomery (q);
    }

    public byte[] Sign (byte[] hash, Algorithm Alg) {
        vlong m1, m2, m;

        vlong x = Pad (hash, Alg);

        // Use CRT with Garner algorithm

        m1 = pM.Exp (x % p, dp);
        m2 = qM.Exp (x % q, dq);

        // Adding q keeps m2 - m1 non-negative before the reduction mod q.
        if (m2 < m1)
            m2 = m2 + q;
        m = m1 + p * ((m2 - m1)*u % q);
        // The signature is as long as the modulus, leading zero bytes included (PKCS #1 I2OSP).
        byte[] S = m;
        int k = (n.Bits() + 7) / 8;
        return S.Length < k ? BA.Concat(new byte[k - S.Length], S) : S;
    }

    // Produce a private key with the requested modulus size.
    public RSA_PrivateKey (int N)
    {
        if (pf == null) pf = new PrimeFactory();

        p = pf.find_prime (Rand(N / 2));
        q = pf.find_prime (Rand(N / 2));
        // Keeping p below q suits the Garner step in Sign, where u is the inverse of p mod q.
        if (p > q) { var tmp = p; p = q; q = tmp; }
        // e stays odd and grows until it is coprime to p-1 and q-1, so the ModInv in Setup exists.
        e = 50001;
        while (vlong.Gcd (p-1, e) != 1 || vlong.Gcd (q-1, e) != 1) e += 2;
        Setup();
    }

    // Produce one from first principles -- used for testing.
    public RSA_PrivateKey (vlong _p, vlong _q, vlong _e) {
        p = _p; q = _q; e = _e;
        if (p > q) { var tmp = p; p = q; q = tmp; }
        Setup();
    }

    public byte[] PublicKey () {
        // The exponent length is written as one byte, so the 3-byte length form is never produced.
        byte[] EB = e; // Exponent as BA.
        byte[] NB = n; // Modulus as BA.
        byte[] PK = new byte [1+EB.Length+NB.Length];
        int NPos = 1 + EB.Length;
        PK[0] = (byte)(EB.Length);

        for (int ix = 0; ix < EB.Length; ix++)
            PK[1+ix] = EB[ix];

        for (int ix = 0; ix < NB.Length; ix++)
            PK[NPos+ix] = NB[ix];

        return PK;
    }

    // Compute the padded form of the encrypted hash per requested
    // algorithm as part of the PKCS #1 v1.5 encryption stuff.
    //
    // Returned hash is just long enough for the key so remainder is
    // all used as padding.

    public byte[] Pad (byte[] hash, Algorithm Alg) {
        byte[] prefix = RSA.GetPrefix(Alg);

        // One byte shorter than the modulus because the leading zero is implied. Example: a
        // 2048-bit modulus and SHA-256 give 255 bytes: 1, 202 bytes of 0xff, the 20-byte prefix
        // and the 32-byte hash.
        int total_len = (n.Bits() + 7) / 8 - 1;
        hash = BA.Concat (prefix, hash);
        int L = hash.Length;
        byte[] N = new byte[total_len];
        N [0] = 1;
        for (int ix = 1; ix < total_len - L; ix++)
            N [ix] = 0xff;
        for (int ix = 0; ix < L; ix++)
            N [total_len - L + ix] = hash[ix];
        return N;
    }
}
