/*
 * Builds the native memory of an Objective-C global block: a 32-byte literal pointing at a 24-byte
 * descriptor, with fields at fixed offsets for 8-byte pointers, written little-endian.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace GalsaTra;

/// <summary>
/// Memory layout of an Objective-C global block literal and its descriptor.
/// </summary>
public static class ObjCBlockLayout
{
    /// <summary>
    /// Both flags are always written, marking the literal as global and telling the runtime the
    /// descriptor carries a type signature.
    /// </summary>
    public const int BLOCK_IS_GLOBAL = 1 << 28;
    public const int BLOCK_HAS_SIGNATURE = 1 << 30;

    public const int LiteralSize = 32;
    public const int OffIsa = 0;
    public const int OffFlags = 8;
    public const int OffReserved = 12;
    public const int OffInvoke = 16;
    public const int OffDescriptor = 24;

    public const int DescriptorSize = 24;
    public const int OffDescReserved = 0;
    public const int OffDescSize = 8;
    public const int OffDescSignature = 16;

    /// <summary>
    /// Void return, the block itself, then one object, matching AddDone's (block, error)
    /// parameters.
    /// </summary>
    public const string ErrorSignature = "v@?@";

    public static void Write(Span<byte> literal, Span<byte> descriptor, ulong isa, ulong invoke,
                             ulong descriptorAddress, ulong signatureAddress)
    {
        if (literal.Length < LiteralSize || descriptor.Length < DescriptorSize)
            throw new ArgumentException("buffers too small");

        // Both buffers are cleared first, so padding and reserved fields hold zero whatever the
        // memory held.
        literal.Slice(0, LiteralSize).Clear();
        descriptor.Slice(0, DescriptorSize).Clear();

        BinaryPrimitives.WriteUInt64LittleEndian(literal.Slice(OffIsa), isa);
        BinaryPrimitives.WriteInt32LittleEndian(literal.Slice(OffFlags), BLOCK_IS_GLOBAL | BLOCK_HAS_SIGNATURE);
        BinaryPrimitives.WriteInt32LittleEndian(literal.Slice(OffReserved), 0);
        BinaryPrimitives.WriteUInt64LittleEndian(literal.Slice(OffInvoke), invoke);
        BinaryPrimitives.WriteUInt64LittleEndian(literal.Slice(OffDescriptor), descriptorAddress);

        BinaryPrimitives.WriteUInt64LittleEndian(descriptor.Slice(OffDescReserved), 0UL);
        BinaryPrimitives.WriteUInt64LittleEndian(descriptor.Slice(OffDescSize), (ulong)LiteralSize);
        BinaryPrimitives.WriteUInt64LittleEndian(descriptor.Slice(OffDescSignature), signatureAddress);
    }

    /// <summary>
    /// BOOL is encoded as <c>B</c> on arm64 and as <c>c</c> elsewhere.
    /// </summary>
    public static string BoolErrorSignature(Architecture arch) =>
        arch == Architecture.Arm64 ? "v@?B@" : "v@?c@";
}
