/*
 * Reads little-endian values in sequence from a byte array, with each call advancing the public
 * Pos by the bytes it consumed. Callers use Remaining or Eof to check what is left; reading past
 * the end throws from the array or span access.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using Godot;
namespace EvneVik.Core;

/// <summary>Leitor binário little-endian de um buffer (cursor implícito). Usado para parsear pacotes do RO.</summary>
public sealed class BinReader
{
    public readonly byte[] Data;
    public int Pos;
    public BinReader(byte[] data, int pos = 0) { Data = data; Pos = pos; }
    public int Length => Data.Length;
    public int Remaining => Data.Length - Pos;
    public bool Eof => Pos >= Data.Length;

    public byte U8() => Data[Pos++];
    /// <summary>
    /// The span runs from Pos to the end, and only its first bytes are decoded; for example, bytes
    /// 34 12 give 0x1234.
    /// </summary>
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(Pos)); Pos += 2; return v; }
    public short I16() { var v = BinaryPrimitives.ReadInt16LittleEndian(Data.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(Pos)); Pos += 4; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(Pos)); Pos += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(Data.AsSpan(Pos)); Pos += 8; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(Data.AsSpan(Pos)); Pos += 8; return v; }
    public float F32() { var v = BinaryPrimitives.ReadSingleLittleEndian(Data.AsSpan(Pos)); Pos += 4; return v; }
    public double F64() { var v = BinaryPrimitives.ReadDoubleLittleEndian(Data.AsSpan(Pos)); Pos += 8; return v; }

    /// <summary>3 floats (x, altura, z) — convenção comum do formato RSW/RSM.</summary>
    public Vector3 Vec3() => new Vector3(F32(), F32(), F32());

    /// <summary>String fixa de len bytes (padding \0 cortado). Charset do servidor = ISO-8859-1/CP1252.</summary>
    public string FixedString(int len)
    {
        var span = Data.AsSpan(Pos, len);
        // Pos moves past the whole field even when the text ends early.
        Pos += len;
        // The text is cut at the first zero byte; for example, with len 8, "abc" followed by five
        // zero bytes gives "abc".
        int n = span.IndexOf((byte)0);
        if (n < 0) n = len;
        return Enc.Latin1.GetString(span[..n]);
    }
    /// <summary>
    /// The length comes from a 4-byte prefix read just before the text.
    /// </summary>
    public string LenString() => FixedString(I32());
    /// <summary>
    /// Copies the n bytes into a new array, so the result does not share storage with Data.
    /// </summary>
    public byte[] Bytes(int n) { var b = Data.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    /// <summary>
    /// Skip does not check bounds, so Pos can pass Length, after which Eof is true.
    /// </summary>
    public void Skip(int n) => Pos += n;
}
