using System;
using System.Text;

namespace EvveRix.TimeZone
{
/// <summary>
/// The device's TIME_ZONE_INFORMATION record, kept in the layout coredll reads and writes:
/// Bias, StandardName[32], StandardDate, StandardBias, DaylightName[32], DaylightDate,
/// DaylightBias (172 bytes).
/// </summary>
public class TimeZoneInformation
{
	private const int BiasOffset = 0;
	private const int StandardNameOffset = 4;
	private const int DaylightNameOffset = 88;
	private const int DaylightBiasOffset = 168;
	private const int NameLength = 32;

	private byte[] data = new byte[172];

	/// <summary>
	/// The record's own storage, so that the device's answer lands in this record.
	/// </summary>
	public static explicit operator byte[](TimeZoneInformation tzi)
	{
		return tzi.data;
	}

	/// <summary>Minutes between UTC and local time (UTC = local + Bias)</summary>
	public int Bias
	{
		get { return BitConverter.ToInt32(data, BiasOffset); }
		set { BitConverter.GetBytes(value).CopyTo(data, BiasOffset); }
	}

	public int DaylightBias
	{
		get { return BitConverter.ToInt32(data, DaylightBiasOffset); }
		set { BitConverter.GetBytes(value).CopyTo(data, DaylightBiasOffset); }
	}

	public string StandardName
	{
		get { return GetName(StandardNameOffset); }
		set { SetName(StandardNameOffset, value); }
	}

	/// <summary>
	/// The name shown for the zone: the record's second name, DaylightName.
	/// </summary>
	public string DisplayName
	{
		get { return GetName(DaylightNameOffset); }
		set { SetName(DaylightNameOffset, value); }
	}

	private string GetName(int offset)
	{
		string name = Encoding.Unicode.GetString(data, offset, NameLength * 2);
		int end = name.IndexOf('\0');
		return end < 0 ? name : name.Substring(0, end);
	}

	private void SetName(int offset, string name)
	{
		Array.Clear(data, offset, NameLength * 2);
		if (name.Length > NameLength - 1) {
			name = name.Substring(0, NameLength - 1);
		}
		Encoding.Unicode.GetBytes(name, 0, name.Length, data, offset);
	}
}

}
