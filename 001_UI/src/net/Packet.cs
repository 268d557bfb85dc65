using EvneVik.Core;

namespace EvneVik.Net;

/// <summary>Um pacote recebido: o id e os bytes inteiros (o id nos dois primeiros), como os handlers os indexam.</summary>
public readonly struct Packet
{
    public readonly ushort Id;
    public readonly byte[] Data;

    public Packet(ushort id, byte[] data) { Id = id; Data = data; }

    /// <summary>Leitor sobre os bytes do pacote, a partir de <paramref name="pos"/>.</summary>
    public BinReader Reader(int pos = 0) => new(Data, pos);
}
