/*
 * Wraps the Windows CE registry functions from coredll.dll behind root names and value-type names
 * given as strings. Callers open or create a key to get a handle, read or write values through it,
 * then close it. Only WriteString passes on the API status. Elsewhere a failed open shows only as
 * a handle of 0, which callers test.
 */
namespace EvveRix.Registry
{
  using System;
  using System.Runtime.InteropServices;

	public class Registry
	{
    /// <summary>
    /// Predefined root handles, passed as hKey to the imported functions.
    /// </summary>
    public const uint HKEY_CLASSES_ROOT = 0x80000000;
    public const uint HKEY_CURRENT_USER = 0x80000001;
    public const uint HKEY_LOCAL_MACHINE = 0x80000002;
    public const uint HKEY_USERS = 0x80000003;

    // Value Types
    public const uint REG_SZ = 1;
    public const uint REG_EXPAND_SZ = 2;
    public const uint REG_BINARY = 3;
    public const uint REG_DWORD = 4;
    public const uint REG_MULTI_SZ = 7;

    [DllImport("coredll.dll")]
    public static extern int RegOpenKeyEx(uint hKey, string lpSubKey, uint ulOptions, uint samDesired, ref uint phkResult);
    [DllImport("coredll.dll")]
    public static extern int RegCreateKeyEx(uint hKey, string lpSubKey, int Reserved, string lpClass, int dwOptions, int samDesired, int lpSecurityAttributes, ref uint phkResult, int lpdwDisposition);

    [DllImport("coredll.dll")]
    public static extern int RegCloseKey(uint hKey);

    /// <summary>
    /// lpData is a char array, so string data arrives as UTF-16 characters. lpcbData is a size in
    /// bytes and is updated to the size returned.
    /// </summary>
    [DllImport("coredll.dll")]
    public static extern int RegQueryValueEx(uint hKey, string lpValueName, int lpReserved, ref uint lpType, char[] lpData, ref int lpcbData);

    [DllImport("coredll.dll")]
    public static extern int RegSetValueEx(uint hKey, string lpValueName, int Reserved, uint dwType, string lpData, int cbData);

		public Registry()
		{
		}

    public uint OpenKey(string stKey, string stSubKey)
    {
      // Opens key from registry
      uint lngRoot = 0;

      // Root names other than HKCR, HKCU, HKLM and HKU leave the root at 0.
      switch (stKey)
      {
        case "HKCR" :
          lngRoot = Registry.HKEY_CLASSES_ROOT;
          break;

        case "HKCU" :
          lngRoot = Registry.HKEY_CURRENT_USER;
          break;

        case "HKLM" :
          lngRoot = Registry.HKEY_LOCAL_MACHINE;
          break;

        case "HKU" :
          lngRoot = Registry.HKEY_USERS;
          break;
      }

      uint phkResult = 0;

      // ulOptions and samDesired are both 0. The status is discarded, so a phkResult left at 0 is
      // the only sign of failure.
      Registry.RegOpenKeyEx(lngRoot,stSubKey,0,0,ref phkResult);

      return phkResult;
    }

    public uint CreateKey(string stKey, string stSubKey)
    {
      // Creates key within the registry
      uint lngRoot = 0;

      switch (stKey)
      {
        case "HKCR" :
          lngRoot = Registry.HKEY_CLASSES_ROOT;
          break;

        case "HKCU" :
          lngRoot = Registry.HKEY_CURRENT_USER;
          break;

        case "HKLM" :
          lngRoot = Registry.HKEY_LOCAL_MACHINE;
          break;

        case "HKU" :
          lngRoot = Registry.HKEY_USERS;
          break;
      }

      uint phkResult = 0;

      // Passes 0 for the disposition and security attributes, so whether the key was created or
      // already existed is not reported.
      Registry.RegCreateKeyEx(lngRoot,stSubKey,0,null,0,0,0,ref phkResult,0);
      return phkResult;
    }

    public void CloseKey(uint hKey)
    {
      Registry.RegCloseKey(hKey);
    }

    public string ReadString(uint hKey, string stValue)
    {
      // Reads string value from registry
      int inLenB = 256;
      uint lngType = Registry.REG_SZ;

      // 256 chars is 512 bytes, but inLenB tells the API only 256 bytes are available, so at most
      // 128 characters are read.
      char[] chrData = new char[inLenB];

      Registry.RegQueryValueEx(hKey, stValue,0,ref lngType,chrData,ref inLenB);

      // Convert back to a string!
      string stResult = "";

      // Copy bytes to result
      int i = 0;

      // Copies characters up to the first NUL. An empty or missing value leaves chrData[0] as 0,
      // so the result is an empty string.
      do
      {
        // if character
        if (chrData[i] != 0)
        {
          stResult = stResult + chrData[i].ToString();
          i = i + 1;
        }

      } while (chrData[i] != 0);

      return stResult;
    }

    public int WriteString(uint hKey, string stValueName, string stType, string stValue)
    {
      // Writes string value to registry, parameter passed with "REG_TYPE" string
      uint lngType = 0;

      // Unknown type names leave the type at 0.
      switch (stType)
      {
        case "REG_SZ":
          lngType = Registry.REG_SZ;
          break;

        case "REG_EXPAND_SZ":
          lngType = Registry.REG_EXPAND_SZ;
          break;

        case "REG_BINARY":
          lngType = Registry.REG_BINARY;
          break;

        case "REG_DWORD":
          lngType = Registry.REG_DWORD;
          break;

        case "REG_MULTI_SZ":
          lngType = Registry.REG_MULTI_SZ;
          break;
      }

      // Sends the string's UTF-16 bytes, two per character, with no terminating NUL. For
      // REG_DWORD, callers pass a one-character string, so the two bytes written are that
      // character's code.
      int lngResult = Registry.RegSetValueEx(hKey, stValueName, 0, lngType, stValue, 2*stValue.Length);

      return lngResult;
    }

    public int ReadDWord(uint hKey, string stValue)
    {
      int inLenB = 4;
      uint lngType = Registry.REG_DWORD;

      // The array has room for four chars, but only 4 bytes (two chars) are requested.
      char[] chrData = new char[inLenB];

      Registry.RegQueryValueEx(hKey, stValue,0,ref lngType,chrData,ref inLenB);

      // Rebuilds a 32-bit value from two UTF-16 units: the first is the low 16 bits and the second
      // the high 16 bits. A missing value leaves both as 0 and returns 0.
      int lngResult = Convert.ToInt32(chrData[0]) | Convert.ToInt32(chrData[1]) << 16;
      return lngResult;
    }
	}
}
