/*
 * Converts between seconds since 1970 and yyyyMMddHHmmss text.
 */
using System;

/// <summary>
/// Date conversion (ELDAVIO time log format)
/// </summary>
internal sealed class DateConv {
	public static ulong Parse(string s) {
		ulong r = ulong.Parse(s);
		// Only 14-digit input is read as a date, taken apart two digits at a time starting from
		// the seconds: "19700101000100" gives 60. Input of any other length is returned as a plain
		// number.
		if (s.Length == 14) {
			// convert to unix time format
			int secs = (int)(r % 100);
			r /= 100;
			int mins = (int)(r % 100);
			r /= 100;
			int hours = (int)(r % 100);
			r /= 100;
			int day = (int)(r % 100);
			r /= 100;
			int month = (int)(r % 100);
			r /= 100;
			int year = (int)r;

			DateTime dt = new DateTime(year, month, day, hours, mins, secs);
			DateTime epoch = new DateTime(1970, 1, 1);
			r = (ulong)((dt - epoch).Ticks / TimeSpan.TicksPerSecond);
		}
		return r;
	}

	public static string Format(ulong V) {
		DateTime dt = new DateTime(1970, 1, 1);

		return dt.AddTicks((long)V * TimeSpan.TicksPerSecond).ToString("yyyyMMddHHmmss");
	}
}
