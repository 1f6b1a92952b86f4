// Query and record types: the IANA type codes, and private values that never go on the wire as
// such (Null, ANY_ADDRESS, asked as A, and QRP, which holds the transport data of a nameserver).
enum QT: int {
  Null=0, A=1, NS=2, CNAME=5, SOA=6, AAAA=28, DNAME=39, OPT=41, DS=43, RRSIG=46, NSEC=47,
  DNSKEY=48, NSEC3=50, NSEC3PARAM=51, CDS=59, AXFR=252, ANY=255,
  QRP=65280, ANY_ADDRESS=65281
  }

// Transport used to reach a nameserver; 0 means not chosen yet.
enum TP { UDP=1, TCP, QRP }

// How a local zone came to be loaded.
enum ZoneSource { UnsignedFile, SignedFile, Signer, AXFR }

// QRP message kinds.
enum QRM: ushort { Setup=1, Single=2, Multi=3, Encrypt=4 }

// QRP status byte of a setup reply: under 10 the client sends its query again.
enum QRS: byte { Ok=0, ServerToken=1, Cookie=2 }
