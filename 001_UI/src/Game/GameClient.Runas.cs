using EvneVik.Net;

namespace EvneVik.Game;

public partial class GameClient
{
    /// <summary>A janela de runas fechou: avisa o servidor (0x0BE0 com 0; ao abrir, vai com 1).</summary>
    public void FecharRunas() => Map?.Send(new PacketWriter(0x0BE0, 3).U8(0), false);
}
