namespace EvneVik.Net;

public static class PosCodec
{
    /// <summary>
    /// x(10) y(10) dir(4) em 3 bytes.
    /// </summary>
    public static void Decode3(byte[] d, int o, out int x, out int y, out int dir)
    {
        // Inverse of PacketWriter.Pos. Bytes 25, 12, 128 give x=100, y=200, dir=0.
        x = (d[o] << 2) | (d[o + 1] >> 6);
        y = ((d[o + 1] & 0x3F) << 4) | (d[o + 2] >> 4);
        dir = d[o + 2] & 0x0F;
    }

    /// <summary>
    /// x0 y0 x1 y1 (10 bits cada) a partir dos primeiros 5 bytes: origem e destino de um movimento.
    /// </summary>
    public static void Decode6(byte[] d, int o, out int x0, out int y0, out int x1, out int y1)
    {
        // Reads five bytes, o to o+4. The low 4 bits of byte o+2 are the top of x1.
        x0 = (d[o] << 2) | (d[o + 1] >> 6);
        y0 = ((d[o + 1] & 0x3F) << 4) | (d[o + 2] >> 4);
        x1 = ((d[o + 2] & 0x0F) << 6) | (d[o + 3] >> 2);
        y1 = ((d[o + 3] & 0x03) << 8) | d[o + 4];
    }
}
