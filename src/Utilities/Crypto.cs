using System;
using System.Text;

namespace Utilities
{
	/// <summary>
	/// RC4 over strings in code page 1252: each char stands for one byte, so the output is as
	/// long as the input and every byte value survives the trip back to bytes. Encrypt and
	/// Decrypt are the same operation.
	/// </summary>
	public class Crypto
	{
		public static string Encrypt(string key, string data, bool ispwdHex)
		{
			Encoding cp1252 = Encoding.GetEncoding(1252);
			byte[] keyBytes;
			if (ispwdHex)
			{
				// Key given as hex pairs, for example "0aff" for the two bytes 0A FF.
				keyBytes = new byte[key.Length / 2];
				for (int i = 0; i < keyBytes.Length; i++)
				{
					keyBytes[i] = Convert.ToByte(key.Substring(i * 2, 2), 16);
				}
			}
			else
			{
				keyBytes = cp1252.GetBytes(key);
			}

			byte[] bytes = cp1252.GetBytes(data);
			if (keyBytes.Length == 0)
			{
				return cp1252.GetString(bytes);
			}

			// Key scheduling.
			byte[] s = new byte[256];
			for (int i = 0; i < 256; i++)
			{
				s[i] = (byte)i;
			}
			int j = 0;
			byte t;
			for (int i = 0; i < 256; i++)
			{
				j = (j + s[i] + keyBytes[i % keyBytes.Length]) & 0xFF;
				t = s[i];
				s[i] = s[j];
				s[j] = t;
			}

			// Keystream, XORed over the data.
			int a = 0;
			j = 0;
			for (int n = 0; n < bytes.Length; n++)
			{
				a = (a + 1) & 0xFF;
				j = (j + s[a]) & 0xFF;
				t = s[a];
				s[a] = s[j];
				s[j] = t;
				bytes[n] ^= s[(s[a] + s[j]) & 0xFF];
			}
			return cp1252.GetString(bytes);
		}

		public static string Decrypt(string key, string data, bool ispwdHex)
		{
			return Encrypt(key, data, ispwdHex);
		}
	}
}
