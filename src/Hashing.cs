using System;
using System.Text;
using System.Net;
using System.Security.Cryptography;

class Hashing {

    /// <summary>
    /// These hash objects are shared by all threads, so every use locks the instance.
    /// </summary>
    static SHA256Managed SHA256 = new SHA256Managed();
    static SHA512Managed SHA512 = new SHA512Managed();

    static SHA1Managed SHA1 = new SHA1Managed();
    static byte[] ServerTokenSecret = Random.Bytes (16);

    /// <summary>
    /// A 4-byte token from a random per-process secret and the client address. It changes on every
    /// restart and is the same for every port a client uses.
    /// </summary>
    public static byte[] GetServerToken (EndPoint Client) {
        var CipIP = (IPEndPoint)Client;
        var CIPB = BA.Concat (ServerTokenSecret, CipIP.Address.GetAddressBytes());
        byte[] token;

        lock(SHA1)
            token = BA.Extract (SHA1.ComputeHash (CIPB), 0, 4);

        return token;
    }

    /// <summary>
    /// Create the hash of a block of data suitable for signing.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="Alg">Signing algorithm - determines choice of hash.</param>
    public static byte[] Hash (byte[] data, Algorithm Alg) {
        System.Security.Cryptography.HashAlgorithm Hf = null;
        switch (Alg) {
        case Algorithm.RSASHA512: Hf = SHA512; break;
        case Algorithm.RSASHA256: Hf = SHA256; break;
        default: // RSA-SHA1 and NSEC3-RSA-SHA1 are SHA1 by definition.
            Hf = SHA1; break;
        }
        lock (Hf) 
            return Hf.ComputeHash (data);
    }

    /// <summary>
    /// Compute the digest of some data.
    /// </summary>
    /// <param name="data">The data over which the digest is taken.</param>
    /// <param name="dt">The type of digest to produce.</param>
    /// <returns></returns>
    public static byte[] Hash (byte[] data, DigestType dt) {
        System.Security.Cryptography.HashAlgorithm Hf = null;
        switch (dt) {
        case DigestType.SHA1: Hf = SHA1; break;
        case DigestType.SHA256: Hf = SHA256; break;
        default:
            return null; // Unknown digest type.
        }
        lock (Hf)
            return Hf.ComputeHash (data);
    }

    // Compute the hash of a Domain Name per the params in the P3 record.
    public static byte[] Hash (NSEC3PARAM p, Domain Name) {
        byte[] Ba = Name.ToWire();

        var Hf = SHA1;

        // Runs Iterations + 1 rounds. The first hashes the wire name plus salt, each later round
        // hashes the previous digest plus salt.
        for (int loop = p.Iterations + 1; loop > 0; loop--) {
            var concat = BA.Concat (Ba, p.Salt);
            lock (Hf) 
                Ba = Hf.ComputeHash (concat);
        }
        return Ba;
    }

    // Produce a text form of the binary string after having converted it
    // using extended hex.
    public static string ToExtHexStr (byte[] b) {
        b = ToExtHex (b);
        return System.Text.Encoding.ASCII.GetString (b);
    }

    // Convert a byte array to extended hex format.

    // There is no error detection for bad input because this is a
    // a lossless transform - there is no input that will yield a net
    // failure.
    public static byte[] ToExtHex (byte[] b) {
        // output length is length of b increased by 8/5 and rounded
        // up to the nearest byte.
        int L = b.Length;
        // Every 5 input bytes give 8 digits. Example: 20 bytes give 32 digits with no padding; 1
        // byte gives 2 digits and 6 '='.
        int L2 = (((L*8) + 39) / 40) * 8;

        byte[] output = new byte [L2];
        int ix2 = 0;

        int extra = 0;
        int save = 0;
        for (int ix = 0; ix < L; ix++) {
            // Only the low bits of save are read, so letting it overflow does not change the
            // output.
            save = (save << 8) + b[ix];
            extra += 8;
            // 5 bits at a time gets serialized.
            while (extra >= 5) {
                int v = ((save >> (extra - 5)) & 31);
                output [ix2++] = (byte)((v < 10) ? '0' + v : 'a' + v - 10);
                extra -= 5;
            }
        }
        // The last bits left over are serialized padded with zeros on the right.
        if (extra > 0) {
            // Example: 1 byte leaves 3 bits, which are shifted left by 2 to fill the last digit.
            int v = ((save << (5 - extra)) & 31);
            output [ix2++] = (byte)((v < 10) ? '0' + v : 'a' + v - 10);
        }
        // Pad end of string with =.
        while (ix2 < L2) output[ix2++] = (byte)'=';
        return output;
    }

    // If the argument is an NSEC3-hash element in text form, convert
    // it to binary. If something's wrong, return null as an error
    // indication.
    public static byte[] FromBase32 (NSEC3PARAM p, byte[] a) {
        int D = 20; // SHA1 hash length.

        byte[] output = new byte [D];
        int ix = 0;
        int ox = 0;

        int extra = 0;
        int save = 0;
        // Decodes exactly 20 bytes from the first 32 digits and ignores anything after them. Upper
        // and lower case digits are both accepted.
        while (true) {
            while (extra < 8) {
                if (ix == a.Length) return null; // Too short.
                var c = a[ix++];
                if (c >= '0' && c <= '9') c -= (byte)'0';
                else if (c >= 'a' && c <= 'v') c = (byte)(c - 'a' + 10);
                else if (c >= 'A' && c <= 'V') c = (byte)(c - 'A' + 10);
                else return null; // Bad digit.
                save = (save << 5) + c;
                extra += 5;
            }
            output[ox++] = (byte)((save >> (extra - 8)) & 255);
            if (ox == D) break;
            extra -= 8;
        }
        return output;
    }

    /// <summary>
    /// Hash a unhashed domain name and make it into a Domain name in the named zone.
    /// </summary>
    /// <param name="p">The NSEC3PARAM record in use regarding this zone.</param>
    /// <param name="Name">The unhashed domain name.</param>
    /// <param name="Zone">The zone this is being hashed with respect to.</param>
    public static Domain Hash (NSEC3PARAM p, Domain Name, Domain Zone) {
        var hashed = Hash (p, Name);
        // The hashed name becomes a single label directly under Zone.
        return Domain.New (ToExtHex(hashed), Zone);
    }

    /// <summary>
    /// Do Domain names "match" -- UnhashedName will have already been hashed.
    /// </summary>
    /// <param name="p">The NSEC3PARAM in effect for the names in question.</param>
    /// <param name="UnhashedName">An unhashed Name in the form being sought.</param>
    /// <param name="HashedName">A presumed equal value which has already been hashed.</param>
    public static bool Match (NSEC3PARAM p, Domain UnhashedName, Domain HashedName) {
        var hashed = Hash (p, UnhashedName);
        var un = FromBase32 (p, HashedName.L);
        return BA.Equal (hashed, un);
    }
}
