/// <summary>
/// Wraps a given byte array for parsing, setting the record-data end without reading a length
/// prefix.
/// </summary>
sealed class DnsRxTemp : DnsRx
{
	public DnsRxTemp( byte[] data ) : base(0)
	{
		Buffer = data;
		N = Buffer.Length;
	} // DnsRxTemp

	public override void RRDataStart()
	{
		int N = Buffer.Length;
		RRDataEnd = Ix + N;
	} // RRDataStart

} // DnsRxTemp
