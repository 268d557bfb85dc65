using System.Buffers.Binary;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>Um personagem da conta, como o servidor de personagens o descreve (bloco de 175 bytes).</summary>
public sealed class CharInfo
{
    public uint CharId;
    public int Slot;
    /// <summary>Nome cru (bytes do servidor); para a tela, Enc.ToDisplay.</summary>
    public string Name = "";
    public long BaseExp, JobExp;
    public int Zeny, BaseLevel, JobLevel, Job, Sex, Speed, Option;
    /// <summary>Classe só no visual (ex.: disfarce); 0 = a própria classe.</summary>
    public int JobVisual;
    public int Hp, MaxHp, Sp, MaxSp;
    public int Str, Agi, Vit, Int, Dex, Luk;
    public int Hair, HairColor, ClothesColor, Body, Weapon, Shield, HeadTop, HeadMid, HeadBottom, Robe;
    public string MapName = "";
    /// <summary>Quando a exclusão marcada vale; null se o personagem não está marcado.</summary>
    public DateTime? ApagaEm;

    public bool MarcadoParaApagar => ApagaEm.HasValue;
    public bool PodeApagarAgora => ApagaEm <= DateTime.Now;

    /// <summary>Lê o bloco CHARACTER_INFO que começa em <paramref name="p"/>.</summary>
    public static CharInfo Parse(byte[] d, int p)
    {
        int I16(int o) => BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p + o));
        int I32(int o) => BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p + o));
        long I64(int o) => BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(p + o));
        byte B(int o) => d[p + o];
        int Vida(int o) => (int)Math.Clamp(I64(o), 0, int.MaxValue);
        int apaga = I32(158);
        return new CharInfo
        {
            CharId = (uint)I32(0), BaseExp = I64(4), Zeny = I32(12), JobExp = I64(16), JobLevel = I32(24), Option = I32(36),
            Hp = Vida(50), MaxHp = Vida(58), Sp = Vida(66), MaxSp = Vida(74),
            Speed = I16(82), Job = I16(84), Hair = I16(86), Body = I16(88), Weapon = I16(90), BaseLevel = I16(92),
            HeadBottom = I16(96), Shield = I16(98), HeadTop = I16(100), HeadMid = I16(102), HairColor = I16(104), ClothesColor = I16(106),
            Name = new BinReader(d, p + 108).FixedString(24),
            Str = B(132), Agi = B(133), Vit = B(134), Int = B(135), Dex = B(136), Luk = B(137), Slot = B(138),
            MapName = new BinReader(d, p + 142).FixedString(16), ApagaEm = apaga > 0 ? DateTime.Now.AddSeconds(apaga) : null,
            Robe = I32(162), Sex = B(174),
        };
    }
}

/// <summary>Um servidor de personagens da lista que o login manda.</summary>
public sealed class CharServerInfo
{
    public string Ip = "", Name = "";
    public int Port, Users, Type;
}
