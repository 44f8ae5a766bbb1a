using System;
using System.Runtime.InteropServices;

namespace EvveRix.TimeZone
{
/// <summary>
/// Time zone state returned by GetTimeZoneInformation
/// </summary>

public enum TimeZoneState 
{
    /// <summary>TIME_ZONE_ID_UNKNOWN</summary>
	Unknown =0,
    /// <summary>TIME_ZONE_ID_STANDARD</summary>
	StandardTime=1,
    /// <summary>TIME_ZONE_ID_DAYLIGHT</summary>
	DaylightTime=2 
}

/// <summary>
/// This class exposes the Win32 TimeZone functions to .NET with the more useful
/// setter equivalents that are missing in the Compact Framework. 
/// </summary>

public class TimeZoneEx
{
	/// <summary>
	/// These coredll entry points take raw byte buffers. Callers cast their structures to byte[]
	/// before the call.
	/// </summary>
	[DllImport("coredll", EntryPoint="GetTimeZoneInformation", SetLastError=true)]
	internal static extern TimeZoneState GetTimeZoneInformationCE(byte[] tzice);

	[DllImport("coredll", EntryPoint="SetTimeZoneInformation", SetLastError=true)]
	internal static extern bool SetTimeZoneInformationCE(byte[] tzice);

	[DllImport("coredll", EntryPoint="SetLocalTime", SetLastError=true)]
	internal static extern bool SetLocalTime(byte[] st);

	[DllImport("coredll", EntryPoint="SetSystemTime", SetLastError=true)]
	internal static extern bool SetSystemTime(byte[] st);

	/// <summary>
	/// Depends on an explicit conversion from TimeZoneInformation to byte[]. The native result is
	/// ignored.
	/// </summary>
	public static void SetTimeZoneInformation(TimeZoneInformation tzi)
	{
		SetTimeZoneInformationCE((byte[]) tzi);
	}

	public static TimeZoneState GetTimeZoneInformation(ref TimeZoneInformation tzi)
	{
		TimeZoneState state = GetTimeZoneInformationCE((byte[]) tzi);

		return state;
	}


	/// <summary>
	/// SetLocalTime treats dt as local time, while SetSystemTime treats it as UTC. Both ignore the
	/// native result.
	/// </summary>
	public static void SetLocalTime(DateTime dt)
	{
		SystemTime st = SystemTime.FromDateTime(dt);
		SetLocalTime(st.ToByteArray());

	}

	public static void SetSystemTime(DateTime dt)
	{
		SystemTime st = SystemTime.FromDateTime(dt);
		SetSystemTime(st.ToByteArray());
	}

}

}
