namespace EvneVik.Game;

/// <summary>O estado da conta desde o login: servidores, personagens e o personagem em jogo.</summary>
public static class Session
{
    public static string Username, WebToken;
    public static uint AccountId, LoginId1, LoginId2;
    public static int Sex;
    public static readonly List<CharServerInfo> CharServers = new();
    public static CharServerInfo CharServer;
    /// <summary>Personagens da conta por vaga.</summary>
    public static readonly Dictionary<int, CharInfo> Characters = new();
    public static int MaxSlots = 9;
    /// <summary>O personagem em jogo.</summary>
    public static CharInfo Current;
    public static string MapName, MapIp;
    public static int MapPort, StartX, StartY, StartDir;
    /// <summary>Extras da seleção (0x0CFB) por personagem: conta, vip, x, y e mapa.</summary>
    public static readonly Dictionary<uint, (uint, int, int, int, string)> ExtrasDaSelecao = new();
}
