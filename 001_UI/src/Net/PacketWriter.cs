using System;
using System.Buffers.Binary;
using EvneVik.Core;

namespace EvneVik.Net;

/// <summary>
/// Monta pacotes little-endian (como a rAthena espera).
/// </summary>
public sealed class PacketWriter
{
    private byte[] _buffer;
    private int _position;

    public int Length { get => _position; private set => _position = value; }

    public PacketWriter(ushort id, int capacity = 64)
    {
        // The floor of 4 keeps the 2-byte id and the 2-byte length field that ToArray may write at
        // offset 2 inside the buffer.
        _buffer = new byte[Math.Max(capacity, 4)];
        U16(id);
    }

    private void Ensure(int bytes)
    {
        if (Length + bytes > _buffer.Length)
        {
            // Doubles the buffer, or grows to exactly what is needed when one write is larger than
            // the doubling.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + bytes));
        }
    }

    public PacketWriter U8(int v)
    {
        Ensure(1);
        _buffer[Length++] = (byte)v;
        return this;
    }

    public PacketWriter U16(int v)
    {
        Ensure(2);
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(Length), (ushort)v);
        Length += 2;
        return this;
    }

    public PacketWriter U32(uint v)
    {
        Ensure(4);
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer.AsSpan(Length), v);
        Length += 4;
        return this;
    }

    public PacketWriter I32(int v) => U32((uint)v);

    public PacketWriter Bytes(ReadOnlySpan<byte> b)
    {
        Ensure(b.Length);
        b.CopyTo(_buffer.AsSpan(Length));
        Length += b.Length;
        return this;
    }

    /// <summary>
    /// Escreve uma string de tamanho fixo zerada. Strings que vêm da tela são convertidas em cp1252.
    /// </summary>
    public PacketWriter Fixed(string s, int size, bool display = true)
    {
        Ensure(size);
        var bytes = display ? Enc.FromDisplay(s ?? "") : Enc.Latin1.GetBytes(s ?? "");
        // At most size - 1 bytes are copied, so at least one zero byte always ends the field. For
        // example, 30 bytes into size 24 keeps 23. size must be at least 1.
        int n = Math.Min(bytes.Length, size - 1);
        bytes.AsSpan(0, n).CopyTo(_buffer.AsSpan(Length));
        _buffer.AsSpan(Length + n, size - n).Clear();
        Length += size;
        return this;
    }

    public PacketWriter Zero(int n)
    {
        Ensure(n);
        _buffer.AsSpan(Length, n).Clear();
        Length += n;
        return this;
    }

    /// <summary>
    /// Coordenadas no formato de 3 bytes do CZ_REQUEST_MOVE: x(10) y(10) dirção(4).
    /// </summary>
    public PacketWriter Pos(int x, int y, int dir = 0)
    {
        // Example: x=100, y=200, dir=0 packs to 25, 12, 128. Bits above 10 in x or y are dropped.
        U8(x >> 2);
        U8(((x << 6) | ((y >> 4) & 0x3F)) & 0xFF);
        U8(((y << 4) | (dir & 0x0F)) & 0xFF);
        return this;
    }

    /// <summary>
    /// Finaliza o pacote. Para os pacotes de tamanho variável, o campo de tamanho do cabeçalho
    /// (segundo u16) precisa incluir tudo.
    /// </summary>
    public byte[] ToArray(bool writeLength = false)
    {
        if (writeLength)
        {
            // Overwrites bytes 2-3 with the full length, id included, so callers must reserve them
            // before the payload.
            BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(2), (ushort)Length);
        }
        return _buffer.AsSpan(0, Length).ToArray();
    }
}
