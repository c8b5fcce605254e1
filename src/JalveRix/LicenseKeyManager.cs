/*
 * Generates, normalizes and checks 16-character license keys for two flavors. Each character is
 * one of 32 symbols and carries a 4-bit data nibble plus a parity flag. The 16 nibbles form 64
 * bits: the upper half is a random value, and the lower half is a flavor-specific base raised to
 * that value modulo a fixed number. Validation parses the key back into 64 bits and recomputes
 * that power, first with its own base and then with the other, so a key for the other flavor is
 * reported apart from a plain invalid one.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace JalveRix
{
	public static class LicenseKeyManager
	{
		public enum KeyValidity
		{
			Valid,
			InvalidWrongFlavor,
			Invalid
		}

		public const int LICENSE_KEY_LENGTH = 16;
		static readonly RNGCryptoServiceProvider Random = new RNGCryptoServiceProvider();
		
		static readonly char[] KeyDigits = "E8FZTSL73Y2VJWC9P4AUR1QBH0N56DGK".ToCharArray();
		static readonly BigInteger KeyPropertyExpBase = new BigInteger(4052868817u);
		static readonly BigInteger KeyGoodsExpBase = new BigInteger(4127764507u);
		static readonly BigInteger KeyModulo = new BigInteger(4294967294L);

		static uint RandomUint()
		{
			var bytes = new byte[4];
			Random.GetBytes(bytes);
			uint value = 0;
			// Packs the bytes most significant first into the 32-bit value.
			foreach (var b in bytes)
			{
				value <<= 8;
				value |= b;
			}

			return value;
		}

		static bool RandomBool()
		{
			var bytes = new byte[1];
			Random.GetBytes(bytes);
			return (bytes[0] & 1) == 1;
		}

		static ulong? ParseKey(string key)
		{
			if (key == null) return null;
			var rawKey = FormatLicenseKey(key, false);
			if (rawKey.Length != LICENSE_KEY_LENGTH) return null;
			ulong data = 0;
			var parity = 0;
			for (var i = 0; i < LICENSE_KEY_LENGTH; i++)
			{
				// The symbol's index supplies 5 bits: the 0x0F part is the data nibble, placed
				// from the most significant end, and 0x10 only counts toward parity.
				var index = Array.IndexOf(KeyDigits, rawKey[i]);
				if (index < 0) return null;
				var nibble = (uint) index;
				if ((nibble & 0x10) != 0) parity += 1;
				data |= ((ulong) (nibble & 0x0F)) << ((LICENSE_KEY_LENGTH - 1 - i) * 4);
			}

			// Keys with an even number of 0x10-flagged symbols are rejected.
			if (parity % 2 != 1) return null;
			return data;
		}

		public static string GenerateSingleKey(Flavor flavor)
		{
			var value = RandomUint();
			var hash = BigInteger.ModPow((flavor == Flavor.Property ? KeyPropertyExpBase : KeyGoodsExpBase), new BigInteger(value), KeyModulo);
			// The modulus is below 2^32, so the power fits in the lower 32 bits beside the value.
			return CreateKey((((ulong) value) << 32) | (ulong) hash);
		}

		static string CreateKey(ulong data)
		{
			var output = new StringBuilder();
			var parity = 0;
			for (var i = 0; i < LICENSE_KEY_LENGTH; i++)
			{
				var nibble = ((uint) (data >> ((15 - i) * 4))) & 0x0F;

				var addParity = false;
				if (i + 1 == LICENSE_KEY_LENGTH)
				{
					// Last character. Add the parity to it if the actual parity is even
					addParity = parity % 2 == 0;
				}
				else
				{
					// The first 15 symbols are flagged at random; with the last-symbol rule the
					// total ends up odd. For example, 6 flags so far gives a seventh on the last
					// symbol, while 7 leaves it unflagged.
					addParity = RandomBool();
				}

				if (addParity)
				{
					nibble |= 0x10;
					parity += 1;
				}

				var result = KeyDigits[nibble];
				output.Append(result);
			}

			var readable = FormatLicenseKey(output.ToString(), true);
			return readable;
		}

		public static string FormatLicenseKey(string licenseKey, bool display)
		{
			var cursor = 0;
			var cursor2 = 0;
			return FormatLicenseKey(licenseKey, display, ref cursor, ref cursor2);
		}

		public static string FormatLicenseKey(string licenseKey, bool display, ref int cursorPosition, ref int cursorPosition2)
		{
			var result = new StringBuilder();
			var processed = 0;
			var groupsOutput = 0;
			var cursorLocation = cursorPosition;
			var cursorLocation2 = cursorPosition2;
			if (cursorLocation < 0) cursorLocation = 0;
			if (cursorLocation2 < 0) cursorLocation2 = 0;
			for (var i = 0; i < licenseKey.Length; i++)
			{
				if (i == cursorPosition) cursorLocation = result.Length;
				if (i == cursorPosition2) cursorLocation2 = result.Length;

				var c = licenseKey[i];
				char resultingChar;
				if (c >= 'a' && c <= 'z') resultingChar = (char) (c - 'a' + 'A');
				else if (c >= 'A' && c <= 'Z') resultingChar = c;
				else if (c >= '0' && c <= '9') resultingChar = c;
				else continue;

				if (resultingChar == 'O') resultingChar = '0';
				else if (resultingChar == 'I') resultingChar = '1';


				result.Append(resultingChar);
				processed += 1;

				if (display && processed % 4 == 0 && groupsOutput < 3)
				{
					result.Append('-');
					groupsOutput += 1;
				}
			}

			if (cursorPosition >= licenseKey.Length) cursorLocation = result.Length;
			if (cursorPosition2 >= licenseKey.Length) cursorLocation2 = result.Length;

			cursorPosition = cursorLocation;
			cursorPosition2 = cursorLocation2;

			return result.ToString();
		}

		public static bool CouldLicenseBeValid(string storeFormattedLicenseKey)
		{
			// Checks only the length, so a key in display form with its three dashes (19
			// characters) fails.
			return storeFormattedLicenseKey != null && storeFormattedLicenseKey.Length == LICENSE_KEY_LENGTH;
		}

		public static KeyValidity IsLicenseValid(string key, Flavor flavor)
		{
			if (key == null) return KeyValidity.Invalid;
			var data = ParseKey(key);
			if (data == null) return KeyValidity.Invalid;

			var value = (uint) ((data >> 32) & 0xFFFFFFFF);
			var hash = (uint) (data & 0xFFFFFFFF);
			var correctHashOwn = (uint) BigInteger.ModPow(flavor == Flavor.Property ? KeyPropertyExpBase : KeyGoodsExpBase, new BigInteger(value), KeyModulo);
			if (correctHashOwn == hash) return KeyValidity.Valid;
			var correctHashOther = (uint) BigInteger.ModPow(flavor != Flavor.Property ? KeyPropertyExpBase : KeyGoodsExpBase, new BigInteger(value), KeyModulo);
			if (correctHashOther == hash) return KeyValidity.InvalidWrongFlavor;
			return KeyValidity.Invalid;
		}
	}
}
