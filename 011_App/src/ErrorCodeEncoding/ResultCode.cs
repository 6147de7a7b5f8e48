/*
 * Packs a sign flag, a fixed signature and a small value into one int, and reads them back so a
 * code can be recognised and its sign tested. Compose and its ZeroBit/OneBit variants build codes
 * through Pack. IsSignedZero and IsSignedOne test the sign only after HasSignature has matched the
 * signature field. The numbered helpers are fixed codes built the same way.
 */
#pragma warning disable
using System.Runtime.InteropServices;

namespace ErrorCodeEncoding;

public static class ResultCode
{
	/// <summary>
	/// The sign goes to bit 31, the signature's low bits go to bit 16 and up (its higher bits are
	/// shifted out), and value is ORed into the low bits.
	/// </summary>
	private static int Pack([In] int sign, [In] int signature, [In] int value)
	{
		return sign << 31 | (signature << 16) | value;
	}

	/// <summary>
	/// The mask is needed because &gt;&gt; on a negative int fills with ones: Compose(3, 1) has bit
	/// 31 set, so code &gt;&gt; 31 is -1 and &amp; 1 yields 1.
	/// </summary>
	private static int GetSignBit([In] int code)
	{
		return code >> 31 & 1;
	}

	/// <summary>
	/// Reads only the 13 bits 16 to 28, so bits 29 and 30 play no part in HasSignature.
	/// </summary>
	private static int GetSignatureBits([In] int code)
	{
		return code >> 16 & 0x1FFF;
	}

	private static bool IsSignBitZero([In] int code)
	{
		return GetSignBit(code) == ZeroBit();
	}

	private static bool IsSignBitOne([In] int code)
	{
		return GetSignBit(code) == OneBit();
	}

	public static int Signature()
	{
		return 1396985906;
	}

	public static bool HasSignature([In] int code)
	{
		return GetSignatureBits(code) == (Signature() & 0x1FFF);
	}

	public static int Compose([In] int value, [In] int sign)
	{
		return Pack(sign, Signature(), value);
	}

	public static int ComposeZero([In] int value)
	{
		return Compose(value, ZeroBit());
	}

	public static int ComposeValue([In] int value)
	{
		return Compose(value, OneBit());
	}

	/// <summary>
	/// Any code without the signature gives false, whatever its sign bit.
	/// </summary>
	public static bool IsSignedZero([In] int code)
	{
		if (HasSignature(code))
		{
			return IsSignBitZero(code);
		}
		return false;
	}

	public static bool IsSignedOne([In] int code)
	{
		if (HasSignature(code))
		{
			return IsSignBitOne(code);
		}
		return false;
	}

	private static int ZeroBit()
	{
		return 0;
	}

	private static int OneBit()
	{
		return 1;
	}

	/// <summary>
	/// Plain 0, built without Pack, unlike the numbered helpers.
	/// </summary>
	public static int None()
	{
		return 0;
	}

	/// <summary>
	/// ComposeValue sets the sign bit, so this and the helpers below return negative ints.
	/// </summary>
	public static int One()
	{
		return ComposeValue(1);
	}

	public static int Two()
	{
		return ComposeValue(2);
	}

	public static int Three()
	{
		return ComposeValue(3);
	}

	public static int Four()
	{
		return ComposeValue(4);
	}

	public static int Five()
	{
		return ComposeValue(5);
	}

	public static int Six()
	{
		return ComposeValue(6);
	}

	public static int Seven()
	{
		return ComposeValue(7);
	}

	public static int Eight()
	{
		return ComposeValue(8);
	}

	public static int Ten()
	{
		return ComposeValue(10);
	}

	public static int Eleven()
	{
		return ComposeValue(11);
	}

	public static int Twelve()
	{
		return ComposeValue(12);
	}

	public static int Thirteen()
	{
		return ComposeValue(13);
	}

	public static int Fourteen()
	{
		return ComposeValue(14);
	}

	public static int Fifteen()
	{
		return ComposeValue(15);
	}

	public static int Sixteen()
	{
		return ComposeValue(16);
	}

	public static int Seventeen()
	{
		return ComposeValue(17);
	}

	public static int Eighteen()
	{
		return ComposeValue(18);
	}

	public static int Nineteen()
	{
		return ComposeValue(19);
	}
}
