/*
 * Declares an abstract reader of DNS record fields. Subclasses supply the reads for integers,
 * times, names, addresses, encoded byte strings, types, bitmaps, algorithms and digests, plus the
 * calls that bracket one record's data and report the read position.
 */
using System;

abstract class DnsDataInput
{
  public abstract void RRDataStart ();
  public abstract bool RRDataMore ();
  public abstract void RRDataCheck ();

  public abstract byte Read8 ();
  public abstract ushort Read16 ();
  public abstract Int32 Read32 ();
  public abstract UInt64 Read64 ();
  public abstract uint ReadTime ();

  public abstract Domain ReadName ();
  public abstract byte[] ReadBytes ();
  public abstract byte[] ReadBytes (int N);
  public abstract uint ReadIpAddress ();
  public abstract byte[] ReadAAAA (out long Scope);
  public abstract byte[] ReadString ();
  public abstract byte[] ReadBase64 ();
  public abstract byte[] ReadBase32DC ();

  public abstract QT ReadType ();
  public abstract byte[] ReadTypeBitMap ();
  public abstract byte[] ReadHex ();
  public abstract byte[] ReadSalt ();

  public abstract byte[] ReadExtHex ();
  public abstract byte[] ReadTestData ();

  public abstract Algorithm ReadAlgorithm ();
  /// <summary>
  /// The digest type comes back through the out parameter alongside the digest bytes.
  /// </summary>
  public abstract byte[] ReadDigest (Algorithm Alg, out DigestType DT);

  public abstract int Pos ();
} // DnsDataInput
