using EvneVik.Core;

namespace EvneVik.Net;

/// <summary>Um pacote recebido: o id e os bytes inteiros (o id nos dois primeiros), como os handlers os indexam.</summary>
public readonly struct Packet
{
    public readonly ushort Id;
    public readonly byte[] Data;

    /// <summary>
    /// Data keeps the 2 id bytes at its start, so every offset counts from the packet start.
    /// </summary>
    public Packet(ushort id, byte[] data) { Id = id; Data = data; }

    /// <summary>Leitor sobre os bytes do pacote, a partir de <paramref name="pos"/>.</summary>
    public BinReader Reader(int pos = 0) => new(Data, pos);

    /// <summary>Texto fixo de <paramref name="tamanho"/> bytes no offset <paramref name="pos"/> (cortado no fim do pacote).</summary>
    public string ReadStr(int tamanho, int pos) => new BinReader(Data, pos).FixedString(Math.Clamp(Data.Length - pos, 0, tamanho));
}
