using System;

namespace EvveRix.TimeZone
{
/// <summary>
/// The device's SYSTEMTIME: eight 16-bit fields, year, month, day of week, day, hour, minute,
/// second and milliseconds.
/// </summary>
public class SystemTime
{
	private ushort[] fields = new ushort[8];

	public static SystemTime FromDateTime(DateTime dt)
	{
		SystemTime st = new SystemTime();
		st.fields = new ushort[] {
			(ushort) dt.Year, (ushort) dt.Month, (ushort) dt.DayOfWeek, (ushort) dt.Day,
			(ushort) dt.Hour, (ushort) dt.Minute, (ushort) dt.Second, (ushort) dt.Millisecond };
		return st;
	}

	public byte[] ToByteArray()
	{
		byte[] bytes = new byte[16];
		for (int i = 0; i < fields.Length; i++) {
			BitConverter.GetBytes(fields[i]).CopyTo(bytes, i * 2);
		}
		return bytes;
	}
}

}
