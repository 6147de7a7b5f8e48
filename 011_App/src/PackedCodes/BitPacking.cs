/*
 * Packs a value, a one-bit sign flag and a fixed marker into one 32-bit int, and tests codes for
 * that marker and flag. Bit 31 holds the flag (0 positive, 1 negative), bits 16 and up hold the
 * marker, and the low 16 bits hold the value. Public helpers build fixed codes for positive 1 and
 * 2 and for negative 1 to 9.
 */
using System.Runtime.InteropServices;

namespace PackedCodes
{
	public static class BitPacking
	{
		private static int Pack([In] int flag, [In] int marker, [In] int value)
		{
			// Example: PackPositive(1) gives 826 << 16 | 1 = 54132737; a negative flag sets bit
			// 31, so negative codes are negative ints.
			return flag << 31 | marker << 16 | value;
		}

		private static int PositiveFlag()
		{
			return 0;
		}

		private static int NegativeFlag()
		{
			return 1;
		}

		private static int GetFlag([In] int code)
		{
			// The right shift of an int copies the sign bit, so the & 1 is needed to get exactly 0
			// or 1.
			return code >> 31 & 1;
		}

		private static int GetMarker([In] int code)
		{
			// Reads a 13-bit field (mask 8191) at bits 16 to 28, so the flag in bit 31 does not
			// affect the marker test.
			return code >> 16 & 8191;
		}

		private static bool HasPositiveFlag([In] int code)
		{
			return BitPacking.GetFlag(code) == BitPacking.PositiveFlag();
		}

		private static bool HasNegativeFlag([In] int code)
		{
			return BitPacking.GetFlag(code) == BitPacking.NegativeFlag();
		}

		public static int MarkerValue()
		{
			return 826;
		}

		public static bool HasMarker([In] int code)
		{
			return BitPacking.GetMarker(code) == BitPacking.MarkerValue();
		}

		public static int PackWithMarker([In] int value, [In] int flag)
		{
			return BitPacking.Pack(flag, BitPacking.MarkerValue(), value);
		}

		public static int PackPositive([In] int value)
		{
			return BitPacking.PackWithMarker(value, BitPacking.PositiveFlag());
		}

		public static int PackNegative([In] int value)
		{
			return BitPacking.PackWithMarker(value, BitPacking.NegativeFlag());
		}

		public static bool IsMarkedPositive([In] int code)
		{
			return BitPacking.HasMarker(code) && BitPacking.HasPositiveFlag(code);
		}

		public static bool IsMarkedNegative([In] int code)
		{
			return BitPacking.HasMarker(code) && BitPacking.HasNegativeFlag(code);
		}

		public static int DefaultCode()
		{
			// Zero has marker 0, so it is neither marked positive nor marked negative.
			return 0;
		}

		public static int PackedPositiveOne()
		{
			return BitPacking.PackPositive(1);
		}

		public static int PackedPositiveTwo()
		{
			return BitPacking.PackPositive(2);
		}

		public static int PackedNegativeOne()
		{
			return BitPacking.PackNegative(1);
		}

		public static int PackedNegativeTwo()
		{
			return BitPacking.PackNegative(2);
		}

		public static int PackedNegativeThree()
		{
			return BitPacking.PackNegative(3);
		}

		public static int PackedNegativeFour()
		{
			return BitPacking.PackNegative(4);
		}

		public static int PackedNegativeFive()
		{
			return BitPacking.PackNegative(5);
		}

		public static int PackedNegativeSix()
		{
			return BitPacking.PackNegative(6);
		}

		public static int PackedNegativeSeven()
		{
			return BitPacking.PackNegative(7);
		}

		public static int PackedNegativeEight()
		{
			return BitPacking.PackNegative(8);
		}

		public static int PackedNegativeNine()
		{
			return BitPacking.PackNegative(9);
		}
	}
}
