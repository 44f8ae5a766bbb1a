/*
 * Tests the library classes directly against a Device whose log records the platform calls made.
 * The tests cover registry keys and values, the byte layout of the time and time zone records,
 * what TimeZoneEx and Sound pass to the device, reading the zone from TZ, and the Hash and UnHash
 * round trip of Registration.
 */
using System;
using EvveRix.TimeZone;
using Xunit;

namespace mTimeSync.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void RegistryKeepsStringsAndNumbersAndOpensOnlyExistingKeys()
        {
            Device device = new Device(false);
            EvveRix.Registry.Registry registry = device.Registry;
            // A new device has no program key, so OpenKey returns 0 until CreateKey makes the key;
            // the created handle is closed at once and the key is reopened.
            Assert.Equal(0u, registry.OpenKey("HKLM", Device.AppKey));
            registry.CloseKey(registry.CreateKey("HKLM", Device.AppKey));
            uint key = registry.OpenKey("HKLM", Device.AppKey);
            Assert.NotEqual(0u, key);
            registry.WriteString(key, "TimeServer1", "REG_SZ", "127.0.0.1");
            // A REG_DWORD value is passed as a string of UTF-16 chars, so the single char 1313
            // reads back as the number 1313.
            registry.WriteString(key, "TimeServerPort1", "REG_DWORD", Convert.ToString(Convert.ToChar(1313)));
            Assert.Equal("127.0.0.1", registry.ReadString(key, "TimeServer1"));
            Assert.Equal(1313, registry.ReadDWord(key, "TimeServerPort1"));
            // A four-byte DWORD, as an installer writes it: 100000 = 0x000186A0
            registry.WriteString(key, "SyncEvery", "REG_DWORD", "\u86A0\u0001");
            // The low 16 bits come first: 0x86A0 + 0x0001 × 65536 = 100000.
            Assert.Equal(100000, registry.ReadDWord(key, "SyncEvery"));
            // Missing values read back as an empty string or 0, without an error.
            Assert.Equal("", registry.ReadString(key, "Missing"));
            Assert.Equal(0, registry.ReadDWord(key, "Missing"));
            registry.CloseKey(key);
        }

        [Fact]
        public void RecordsHaveTheDeviceLayout()
        {
            byte[] st = SystemTime.FromDateTime(new DateTime(2026, 12, 15, 5, 2, 32, 250)).ToByteArray();
            // The record is sixteen bytes of little-endian words: the year 2026 = 0x07EA gives
            // 0xEA, 7, then come month 12, day of week 2, day 15, hour 5, minute 2, second 32 and
            // 250 ms.
            Assert.Equal(new byte[] { 0xEA, 7, 12, 0, 2, 0, 15, 0, 5, 0, 2, 0, 32, 0, 250, 0 }, st);

            TimeZoneInformation tzi = new TimeZoneInformation();
            tzi.Bias = -120;
            tzi.StandardName = "EET";
            tzi.DisplayName = "EEST";
            tzi.DaylightBias = -60;
            byte[] bytes = (byte[]) tzi;
            // The 172 bytes are laid out as follows: Bias (4 bytes), a 64-byte standard name at
            // offset 4, a 16-byte date and a 4-byte bias up to 88, a 64-byte name at 88 that holds
            // DisplayName, another date, and DaylightBias at 168.
            Assert.Equal(172, bytes.Length);
            Assert.Equal(-120, BitConverter.ToInt32(bytes, 0));
            Assert.Equal("EET\0", System.Text.Encoding.Unicode.GetString(bytes, 4, 8));
            Assert.Equal("EEST\0", System.Text.Encoding.Unicode.GetString(bytes, 88, 10));
            Assert.Equal(-60, BitConverter.ToInt32(bytes, 168));
        }

        [Fact]
        public void TimeZoneExAndSoundReachTheDevice()
        {
            Device device = new Device(false);
            TimeZoneEx.SetSystemTime(new DateTime(2026, 12, 15, 5, 2, 32));
            TimeZoneEx.SetLocalTime(new DateTime(2027, 1, 2, 3, 4, 5));
            TimeZoneInformation tzi = new TimeZoneInformation();
            tzi.Bias = -60;
            tzi.StandardName = "CET";
            tzi.DisplayName = "CEST";
            tzi.DaylightBias = -60;
            TimeZoneEx.SetTimeZoneInformation(tzi);
            new EvveRix.Sound.Sound("/x/sync_ok.wav").Play();
            // The last line shows Sound.Play passing 0x20001, which is the filename and async
            // flags together.
            Assert.Equal("SetSystemTime 2026-12-15 05:02:32\nSetLocalTime 2027-01-02 03:04:05\n"
                + "SetTimeZoneInformation -60 0 \"CET\" -60 \"CEST\"\nPlaySound /x/sync_ok.wav 0x20001\n", device.Log);
        }

        [Fact]
        public void GetTimeZoneInformationFillsTheRecord()
        {
            string tz = Environment.GetEnvironmentVariable("TZ");
            // In TZ, XYZ-2 means two hours ahead of UTC, so the bias (UTC minus local time, in
            // minutes) is -120; the finally block puts the old TZ back for other tests.
            Environment.SetEnvironmentVariable("TZ", "XYZ-2");
            try
            {
                new Device(false);
                TimeZoneInformation tzi = new TimeZoneInformation();
                TimeZoneEx.GetTimeZoneInformation(ref tzi);
                Assert.Equal(-120, tzi.Bias);
                Assert.Equal("XYZ", tzi.StandardName);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
            }
        }

        [Fact]
        public void RegistrationUnHashesWhatItHashed()
        {
            EvveRix.Registration.Registration registration = new EvveRix.Registration.Registration();
            Assert.Equal("12/15/2026", registration.UnHash(registration.Hash("12/15/2026")));
            Assert.Equal("", registration.UnHash("not a code"));
        }
    }
}
