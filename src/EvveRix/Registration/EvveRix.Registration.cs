/*
 * Turns a string into a 20-character code of digits and capital letters, and turns such a code
 * back into text. Hash reads the last 15 characters right to left, padding shorter input with
 * spaces. It chains each character with the previous step's value into two decimal digits, then
 * packs the 30 digits as ten base-36 pairs. UnHash reads those pairs back, undoes the multiply by
 * 7 with a multiply by 43, and rebuilds the characters in reverse order.
 */
using System;

namespace EvveRix.Registration
{
	public class Registration
	{
		public Registration()
		{
		}

    public string Hash(string stHash)
    {
      // Hash code

      // Pad the string to 15 chars with spaces
      stHash = stHash.PadRight(15, ' ');

      string stResult = "";
      string stTemp = "";

      char   chTemp = '\0';
      int inTemp = 0;
      int inTotalNo = 0;

      for (int i = 1; i <= 15; i++)
      {
        // With i = 1 this takes the last character, so characters are consumed right to left.
        // PadRight never truncates, so input longer than 15 characters contributes only its last
        // 15.
        chTemp = Convert.ToChar(stHash.Substring(stHash.Length - i,1));

        byte[] bteTemp = System.Text.Encoding.ASCII.GetBytes(new Char[] {chTemp});
        // Adds the position and the last digit of the previous step's value to the character code
        // minus 32. The first step adds 0. Example: a padding space (32) at i = 1 gives 32 + 1 -
        // 32 + 0 = 1.
        inTemp = Convert.ToInt16(bteTemp[0]) + i - 32 + (inTotalNo - Convert.ToInt16(inTotalNo/10)*10);

        inTotalNo = inTemp;

        // Keeps the last two digits of seven times the value, so 1 becomes 7, written as "07". At
        // i = 2 another space gives 32 + 2 - 32 + 1 = 3, then 21. Fifteen steps give exactly 30
        // digits.
        inTemp = inTemp * 7 - Convert.ToInt16(inTemp * 7 / 100) * 100;
        stTemp = inTemp.ToString();
        stTemp = stTemp.PadLeft(2,'0');

        stResult = stResult + stTemp;
      }

      // Hash it twice
      string stResult2 = "";
      string stTemp2 = "";

      int inTemp1 = 0;
      int inTemp2 = 0;
      string stTemp3 = "";
      string stTemp4 = "";

      for (int i = 0; i <= 9; i++)
      {
        // Each 3-digit group (0 to 999) becomes two base-36 digits: high = value / 36 and low =
        // value mod 36. For example, "072" gives 2 and 0, written "20".
        stTemp2 = stResult.Substring(i*3,3);
        inTemp1 = Convert.ToInt16(stTemp2)/36;
        inTemp2 = Convert.ToInt16(stTemp2) - inTemp1 *36;

        if (inTemp1 > 9)
        {
          byte[] bteTemp;
          char[] chWork0;

          System.Text.Encoding enc = System.Text.Encoding.ASCII;
          // Values 10 to 35 map to 'A' to 'Z' by adding 55 to reach ASCII 65 onward. The largest
          // possible high digit, 999 / 36 = 27, becomes 'R'.
          bteTemp = new byte[1]{Convert.ToByte(inTemp1 + 55)};
          chWork0 = enc.GetChars(bteTemp);
          stTemp3 = chWork0[0].ToString();

        }
        else
        {
          stTemp3 = inTemp1.ToString();
        }

        if (inTemp2 > 9)
        {
          byte[] bteTemp;
          char[] chWork0;

          System.Text.Encoding enc = System.Text.Encoding.ASCII;
          bteTemp = new byte[1]{Convert.ToByte(inTemp2 + 55)};
          chWork0 = enc.GetChars(bteTemp);

          stTemp4 = chWork0[0].ToString();
        }
        else
        {
          stTemp4 = inTemp2.ToString();
        }

        stResult2 = stResult2 + stTemp3 + stTemp4;
      }
      return stResult2;
    }

    public string UnHash(string stUnhash)
    {
      // Unhash!

      string stResult = "";
      try
      {
        char chTemp = '\0';
        char chTemp2 = '\0';
        int inTemp1 = 0;
        int inTemp2 = 0;

        string stDigits = "";
        string stTemp = "";

        for (int i = 0; i <= 9; i++)
        {
          // Reads two characters per group. Input shorter than 20 characters throws, and the catch
          // then returns an empty string.
          chTemp = stUnhash[i*2];
          chTemp2 = stUnhash[i*2+1];

          byte[] bteTemp = System.Text.Encoding.ASCII.GetBytes(new Char[] {chTemp});
          // Codes from 65 up are letters worth their code minus 55; lower codes are digits worth
          // their code minus 48. The first character of the pair is weighted by 36.
          if (Convert.ToInt16(bteTemp[0]) >= 65)
          {
            inTemp1 = (Convert.ToInt16(bteTemp[0]) - 55) * 36;
          }
          else
          {
            inTemp1 = (Convert.ToInt16(bteTemp[0]) - 48) * 36;
          }

          byte[] bteTemp2 = System.Text.Encoding.ASCII.GetBytes(new Char[] {chTemp2});
          if (Convert.ToInt16(bteTemp2[0]) >= 65)
          {
            inTemp2 = (Convert.ToInt16(bteTemp2[0]) - 55);
          }
          else
          {
            inTemp2 = Convert.ToInt16(bteTemp2[0]) - 48;
          }

          stTemp = Convert.ToString(inTemp1 + inTemp2);
          // Padding to three digits restores leading zeros, so the 30 digits line up as 15 pairs
          // again.
          stTemp = stTemp.PadLeft(3,'0');

          stDigits = stDigits + stTemp;
        }

        string stTemp2 = "";
        int inTemp3 = 0;
        int inTemp4 = 0;
        int inTemp5 = 0;

        int inTotalNo = 0;

        stResult = "";

        for (int i = 1; i <= 15; i++)
        {
          stTemp2 = stDigits.Substring((i-1)*2,2);
          inTemp3 = Convert.ToInt16(stTemp2);
          // Multiplying by 43 undoes the multiply by 7, because 7 * 43 = 301, which is 1 mod 100.
          // For example, "07" gives 301 mod 100 = 1.
          inTemp4 = inTemp3 * 43 - Convert.ToInt16(inTemp3 * 43 / 100) * 100;
          // Reverses the chaining step: 1 - 1 + 32 - 0 = 32, a space. inTotalNo holds the
          // recovered two-digit value, whose last digit matches the one Hash used.
          inTemp5 = inTemp4 - i + 32 - (inTotalNo - Convert.ToInt16(inTotalNo/10)*10);

          char[] chWork4;

          System.Text.Encoding enc = System.Text.Encoding.ASCII;
          byte[] bteTemp = new byte[1]{Convert.ToByte(inTemp5)};
          chWork4 = enc.GetChars(bteTemp);

          // Prepending puts the characters back in left-to-right order, since Hash read them from
          // the end.
          stResult = chWork4[0].ToString() + stResult;

          inTotalNo = inTemp4;

        }

        // Trimming drops the padding spaces, and also any leading spaces the original text held.
        stResult = stResult.Trim(" ".ToCharArray());
      }
      catch
      {
        stResult = "";
      }

      return stResult;
    }

	}
}
