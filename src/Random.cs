/*
 * Draws bytes from one shared cryptographic generator and turns them into 16- and 64-bit numbers,
 * a bounded int, or a BitStream that hands out random bits one at a time.
 */
using System;

// Generate random numbers with a crypto random number source.
// Not necessary to isolate this to an object, but done anyway
// in case change idea on crypto source.
sealed class Random {
    static System.Security.Cryptography.RNGCryptoServiceProvider Gen
    = new System.Security.Cryptography.RNGCryptoServiceProvider();
    
    public static byte[] Bytes (int N) {
        byte[] Ba = new byte [N];
        Gen.GetBytes (Ba);
        return Ba;
    }

    public static ushort Number16() {
        byte[] Ba = Bytes(2);
        // Big-endian: bytes {0x12, 0x34} give 0x1234.
        ushort x = (ushort)((Ba[0]<<8) + Ba[1]);
        return x;
    }

    public static ulong Number64() {
        byte[] Ba = Bytes(8);
        ulong x = 0;
        for (int ix=0; ix<8; ix++)
        x = (x<<8)+Ba[ix];
        return x;
    }

    public static int Number (int M) {
        // An M of zero returns 0 instead of dividing by zero; for a positive M the result is 0 to
        // M - 1.
        return M==0 ? 0 : (int)(Number16()  % M);
    }

    public static BitStream Bits (int N) {
        // 1 + N / 8 bytes always cover N bits. Bit ix comes from byte ix / 8 at bit ix % 8, lowest
        // bit first.
        int nbytes = 1 + N / 8;
        var Ba = Bytes (nbytes);
        var BA = new System.Collections.BitArray (N);
        for (int ix=0; ix<N; ix++)
            BA[ix] = (((Ba[ix/8] & (1<<(ix%8)))) != 0);
        return new BitStream (BA);
    }    
}

sealed class BitStream {
    System.Collections.BitArray A;
    int ix;
    public bool BitsEqual (System.Collections.BitArray B) {
        int N = A.Length;
        if (B.Length != N)
            return false;
        // The loop variable hides the field ix, so comparing does not move the read position.
        for (int ix = 0; ix < N; ix++)
            if (A[ix] != B[ix]) return false;
        return true;
    }
    /// <summary>
    /// Returns bits in order and advances; reading past the array's length throws from the BitArray
    /// indexer.
    /// </summary>
    public bool GetBit () { return A[ix++]; }
    public BitStream (System.Collections.BitArray _A)
    { A = _A; }
}
