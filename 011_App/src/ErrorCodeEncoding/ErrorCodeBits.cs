/*
 * Packs an integer code into a tagged 32-bit value and tests such values. Bit 31 holds a one-bit
 * kind, the bits from 16 up hold the low 16 bits of Signature, and the low bits hold the code.
 * HasSignature recognises a packed value by comparing bits 16–28 with the low 13 bits of
 * Signature, and IsSignedKindZero and IsSignedKindOne add the kind test. The PackedCode properties
 * are kind-one codes built this way, while PackedCodeNone is plain zero and carries no signature.
 */
namespace ErrorCodeEncoding;

public static class ErrorCodeBits
{
    /// <summary>
    /// The code is not masked, so it must fit in 16 bits. A negative or larger code spills into the
    /// signature and kind bits, and HasSignature may then fail.
    /// </summary>
    private static int MakeTag(in int kind, in int signature, in int code)
        => ((kind << 31) | (signature << 16) | code);

    private static int KindZero
        => 0;

    private static int KindOne
        => 1;

    /// <summary>
    /// On a negative tag the arithmetic shift gives -1, and the &amp; 1 reduces it to 1.
    /// </summary>
    private static int GetKind(in int tag)
        => ((tag >> 31) & 1);

    private static int GetSignatureBits(in int tag)
        => ((tag >> 16) & 0x1FFF);

    private static bool IsKindZero(in int tag)
        => (GetKind(tag) == KindZero);

    private static bool IsKindOne(in int tag)
        => (GetKind(tag) == KindOne);

    public static int Signature
        => 0x53445032;

    public static bool HasSignature(in int tag)
        => (GetSignatureBits(tag) == (Signature & 0x1FFF));

    public static int PackWithSignature(in int code, in int kind)
        => MakeTag(kind, Signature, code);

    public static int PackKindZero(in int code)
        => PackWithSignature(code, KindZero);

    public static int PackKindOne(in int code)
        => PackWithSignature(code, KindOne);

    public static bool IsSignedKindZero(in int tag)
        => (HasSignature(tag) && IsKindZero(tag));

    public static bool IsSignedKindOne(in int tag)
        => (HasSignature(tag) && IsKindOne(tag));

    public static int PackedCodeNone
        => 0;

    public static int PackedCode1
        => PackKindOne(1);

    public static int PackedCode2
        => PackKindOne(2);

    public static int PackedCode3
        => PackKindOne(3);

    public static int PackedCode4
        => PackKindOne(4);

    public static int PackedCode5
        => PackKindOne(5);

    public static int PackedCode6
        => PackKindOne(6);

    public static int PackedCode7
        => PackKindOne(7);

    public static int PackedCode8
        => PackKindOne(8);

    public static int PackedCode10
        => PackKindOne(10);

    public static int PackedCode11
        => PackKindOne(11);

    public static int PackedCode12
        => PackKindOne(12);

    public static int PackedCode13
        => PackKindOne(13);

    public static int PackedCode14
        => PackKindOne(14);

    public static int PackedCode15
        => PackKindOne(15);

    public static int PackedCode16
        => PackKindOne(16);

    public static int PackedCode17
        => PackKindOne(17);

    public static int PackedCode18
        => PackKindOne(18);

    public static int PackedCode19
        => PackKindOne(19);
}
