/*
 * Keeps the character's guild state in static fields and rebuilds it from server packets. The
 * Parse methods read fixed byte offsets from each packet into these fields and then call Notify,
 * which raises Changed so listeners can redraw. Outgoing requests go through Action delegates that
 * callers assign; this class invokes RequestEmblem and PedirCastelo itself. Emblems follow a round
 * trip: EnsureEmblem asks for one at most once every 10 s per guild, ParseEmblem decompresses the
 * reply into a cached texture, and MakeEmblem builds the compressed 24x24 BMP used for upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Godot;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>
/// One guild member, stored in Guild.Members under its Cid. IsMe compares Aid, not Cid, with the
/// session account.
/// </summary>
public sealed class GuildMember
{
    public uint Aid, Cid;
    public string Name = "";
    public int Job, Level, Position, Sex;
    public bool Online;
    public long Exp;
    public bool IsMe => Aid == Session.AccountId;
}

/// <summary>Estado da guilda do personagem.</summary>
public static class Guild
{
    public static uint Id, MasterCid;
    public static string Name = "", MasterName = "", NoticeTitle = "", NoticeText = "";
    public static bool IsMaster;
    public static int Mode, Level, Online, MaxMembers, AvgLevel, EmblemVersion;
    public static long Exp, MaxExp;

    /// <summary>
    /// Keyed by character id (Cid), so ParseStatus and RemoveMember look members up by Cid. A
    /// second record with the same Cid overwrites the first.
    /// </summary>
    public static readonly Dictionary<uint, GuildMember> Members = new();
    public static readonly Dictionary<int, string> Positions = new();
    /// <summary>
    /// Texture cache for any guild by guild id, not only the character's own guild. Clear leaves it
    /// intact, and EnsureEmblem sends no request for an id that is already here.
    /// </summary>
    public static readonly Dictionary<uint, Texture2D> Emblems = new();
    public static Texture2D Emblem;

    /// <summary>Skills de guilda: (id, lv, nome, pronto).</summary>
    public static readonly List<(int, int, string, bool)> Skills = new();
    public static int SkillPoints;
    public static event System.Action Changed;
    /// <summary>
    /// Every change to the guild state ends in this call, so subscribers to Changed see each
    /// update.
    /// </summary>
    private static void Notify() => SafeEvents.Invoke(Changed);

    /// <summary>Pontos ou skills mudaram: a aba precisa refazer o menu.</summary>
    public static void SkillsMudaram() => Notify();

    /// <summary>Castelos que podem ser dominados.</summary>
    public static readonly List<int> Castelos = new();
    /// <summary>
    /// Castle id, read as one byte, mapped to the two 32-bit values that ParseInfoCastelo reads at
    /// offsets 3 and 7.
    /// </summary>
    public static readonly Dictionary<int, (int, int)> InfoCastelo = new();

    /// <summary>Nome e região de um castelo. O servidor manda só a lista de ids.</summary>
    public static (string Nome, string Regiao) NomeCastelo(int id)
    {
        string[] nomes =
        {
            "Kriemhild", "Swanhild", "Fadhgridh", "Skoegul", "Gondul",
            "Neuschwanstein", "Hohenschwangau", "Nuernberg", "Wuerzburg", "Rothenburg",
            "Repherion", "Eeyolbriggar", "Yesnelph", "Bergel", "Mersetzdeitz",
            "Bright Arbor", "Scarlet Palace", "Holy Shadow", "Sacred Altar", "Bamboo Grove Hill",
            "Mardol", "Cyr", "Horn", "Gefn", "Bandis", "Himinn", "Andlangr", "Viblainn",
            "Hljod", "Skidbladnir"
        };
        string[] regioes = { "Prontera", "Al De Baran", "Geffen", "Payon", "Arunafeltz", "Schwarzwald" };
        // Ids run from 1 to 30, one per name. Anything outside that range gets a generated label
        // and an empty region.
        if (id < 1 || id > nomes.Length) return ("Castelo " + id, "");
        // Each run of five ids shares a region. For example, id 7 gives index 6, "Hohenschwangau",
        // and region (7-1)/5 = 1, "Al De Baran".
        return (nomes[id - 1], regioes[(id - 1) / 5]);
    }

    /// <summary>Pede o emblema de uma guilda pelo id, no maximo uma vez a cada 10s por guilda.</summary>
    public static void EnsureEmblem(uint gid)
    {
        // Gid 0 means no guild. Once an emblem has arrived, the cache hit stops any further
        // request for that guild.
        if (gid == 0 || Emblems.ContainsKey(gid)) return;
        ulong agora = Godot.Time.GetTicksMsec();
        // Throttle: a request at 1000 ms blocks another at 8000 ms (7000 < 10000), but one at
        // 11500 ms goes out. The timestamp is updated before sending, so the window counts from
        // the last request made.
        if (ultimoEmblema.TryGetValue(gid, out ulong quando) && agora - quando < 10000) return;
        ultimoEmblema[gid] = agora;
        RequestEmblem?.Invoke(gid);
    }
    // gid -> ms do ultimo pedido.
    private static readonly Dictionary<uint, ulong> ultimoEmblema = new();

    public static bool InGuild => Id != 0;
    /// <summary>
    /// The permission bits come from ParseGdid. Bit 0x01 allows inviting and bit 0x10 allows
    /// expelling; the master has both whatever Mode holds.
    /// </summary>
    public static bool CanInvite => IsMaster || (Mode & 0x01) != 0;
    public static bool CanExpel => IsMaster || (Mode & 0x10) != 0;

    public static System.Action RequestInfo;
    public static System.Action PedirSkills;
    public static System.Action<int> SubirSkill;
    public static System.Action<string> Create, InviteByName, Chat;
    public static System.Action<uint> InviteByAid;
    public static System.Action<string> Leave;
    public static System.Action<GuildMember, string> Expel;
    public static System.Action<string, string> SetNotice;
    public static System.Action<byte[]> UploadEmblem;
    public static System.Action<uint> RequestEmblem;
    /// <summary>Propor aliança ou declarar inimiga a guilda do personagem clicado.</summary>
    public static System.Action<uint> Alliance, Opposition;
    public static System.Action<int> PedirCastelo, IrAoCastelo;
    public static System.Action<int, string> RenamePosition;
    public static System.Action<GuildMember, int> SetMemberPosition;

    // Emblema em BMP de 24 bits, 24x24, linhas de baixo pra cima, comprimido com zlib.
    // Pixel transparente vira magenta (FF00FF).
    public static byte[] MakeEmblem(Image src)
    {
        // Works on a copy so that Convert and Resize leave the caller's image unchanged.
        Image img = (Image)src.Duplicate();
        img.Convert(Image.Format.Rgba8);
        img.Resize(24, 24, Image.Interpolation.Lanczos);

        int w = 24, h = 24;
        // BMP rows are padded to a multiple of 4 bytes. Here 24*3 = 72 already is one, so each row
        // is 72 bytes and the file is 54 + 72*24 = 1782 bytes.
        int row = (w * 3 + 3) & ~3;

        // The 54-byte header is the 14-byte file header plus the 40-byte info header. Compression
        // at offset 30 stays 0, meaning uncompressed RGB.
        byte[] dados = new byte[54 + row * h];
        dados[0] = (byte)'B';
        dados[1] = (byte)'M';
        // Header fields, little-endian: total size, pixel offset, info header size, width, height,
        // 1 plane, 24 bits per pixel and the pixel data size.
        PutInt(2, dados.Length);
        PutInt(10, 54);
        PutInt(14, 40);
        PutInt(18, w);
        PutInt(22, h);
        PutShort(26, 1);
        PutShort(28, 24);
        PutInt(34, row * h);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // A positive BMP height means rows are stored bottom-up, so output row 0 takes the
                // image's last row.
                Color c = img.GetPixel(x, h - 1 - y);
                int o = 54 + y * row + x * 3;
                // Pixels with alpha below half become pure magenta, which Descomprimir turns back
                // into transparency when the emblem is loaded.
                if (c.A < 0.5f)
                {
                    dados[o] = 0xff;
                    dados[o + 1] = 0x00;
                    dados[o + 2] = 0xff;
                }
                else
                {
                    // BMP stores each pixel as blue, green, red.
                    dados[o] = (byte)(c.B * 255);
                    dados[o + 1] = (byte)(c.G * 255);
                    dados[o + 2] = (byte)(c.R * 255);
                }
            }
        }

        using MemoryStream ms = new();
        // The inner using disposes the ZLibStream before ToArray, so the compressed data is fully
        // flushed. leaveOpen keeps ms readable after that.
        using (ZLibStream z = new(ms, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(dados, 0, dados.Length);
        return ms.ToArray();

        void PutInt(int at, int v) { dados[at] = (byte)v; dados[at + 1] = (byte)(v >> 8); dados[at + 2] = (byte)(v >> 16); dados[at + 3] = (byte)(v >> 24); }
        void PutShort(int at, int v) { dados[at] = (byte)v; dados[at + 1] = (byte)(v >> 8); }
    }

    /// <summary>
    /// Reads a fixed-length text field at the given offset and converts it with Enc.ToDisplay.
    /// Every guild name field goes through this path.
    /// </summary>
    private static string LerTexto(byte[] d, int at, int len) =>
        Enc.ToDisplay(new BinReader(d, at).FixedString(len));

    /// <summary>
    /// Online members first, then lower Position values, then higher Level, then name
    /// alphabetically.
    /// </summary>
    public static IEnumerable<GuildMember> Ordered =>
        Members.Values.OrderByDescending(m => m.Online).ThenBy(m => m.Position).ThenByDescending(m => m.Level).ThenBy(m => m.Name);

    /// <summary>
    /// Resets identity, notice, members, positions and castle lists. The cross-guild Emblems cache
    /// and the request timestamps are kept.
    /// </summary>
    public static void Clear()
    {
        Id = 0;
        Name = NoticeText = NoticeTitle = MasterName = "";
        IsMaster = false;
        Members.Clear(); Positions.Clear(); Emblem = null;
        Castelos.Clear(); InfoCastelo.Clear();
        Notify();
    }

    public static void ParseCastelos(byte[] d)
    {
        Castelos.Clear();
        // Every byte after the 4-byte header is a castle id. Each id then triggers a PedirCastelo
        // request so InfoCastelo can fill in.
        for (int i = 4; i < d.Length; i++) Castelos.Add(d[i]);
        foreach (int id in Castelos) PedirCastelo?.Invoke(id);
        Notify();
    }
    public static void ParseInfoCastelo(byte[] d)
    {
        // Replaces any previous entry for that castle.
        InfoCastelo[d[2]] = (BitConverter.ToInt32(d, 3), BitConverter.ToInt32(d, 7));
        Notify();
    }

    // Guilda do personagem: id, versao do emblema, permissoes e se ele e o mestre.
    public static void ParseGdid(byte[] d)
    {
        uint gid = BitConverter.ToUInt32(d, 2);
        // A guild id that differs from the current one drops the old guild's members and emblem.
        // The same id keeps them.
        if (gid != Id)
        {
            Members.Clear();
            Emblem = null;
        }
        Id = gid;
        EmblemVersion = BitConverter.ToInt32(d, 6);
        Mode = BitConverter.ToInt32(d, 10);
        IsMaster = d[14] != 0;
        Name = LerTexto(d, 19, 24);
        MasterCid = BitConverter.ToUInt32(d, 43);
        Notify();
    }

    public static void ParseInfo(byte[] d)
    {
        Id = BitConverter.ToUInt32(d, 2);
        Level = BitConverter.ToInt32(d, 6);
        Online = BitConverter.ToInt32(d, 10);
        MaxMembers = BitConverter.ToInt32(d, 14);
        AvgLevel = BitConverter.ToInt32(d, 18);
        // The unsigned 32-bit value widened to long stays positive even above int.MaxValue.
        Exp = BitConverter.ToUInt32(d, 22);
        MaxExp = BitConverter.ToUInt32(d, 26);
        EmblemVersion = BitConverter.ToInt32(d, 42);
        Name = LerTexto(d, 46, 24);
        MasterCid = BitConverter.ToUInt32(d, 90);
        MasterName = LerTexto(d, 94, 24);
        Notify();
    }

    // Lista de membros: 58 bytes cada, nome de 24 no fim.
    public static void ParseMembers(byte[] d)
    {
        Members.Clear();
        // Records start at offset 4, 58 bytes each, and a trailing partial record is ignored. For
        // example, a 120-byte packet holds records at 4 and 62, because 62 + 58 = 120.
        for (int i = 4; i + 58 <= d.Length; i += 58)
        {
            GuildMember m = new()
            {
                Aid = BitConverter.ToUInt32(d, i),
                Cid = BitConverter.ToUInt32(d, i + 4),
                Sex = BitConverter.ToInt16(d, i + 12),
                Job = BitConverter.ToInt16(d, i + 14),
                Level = BitConverter.ToInt16(d, i + 16),
                Exp = BitConverter.ToUInt32(d, i + 18),
                Online = BitConverter.ToInt32(d, i + 22) != 0,
                Position = BitConverter.ToInt32(d, i + 26),
                Name = LerTexto(d, i + 34, 24),
            };
            Members[m.Cid] = m;
        }
        Notify();
    }

    // Informacao da guilda no formato do campo: nome do mestre com 16 e o cid dele so quando vem.
    public static void ParseInfoDoCampo(byte[] d)
    {
        Id = BitConverter.ToUInt32(d, 2);
        Level = BitConverter.ToInt32(d, 6);
        Online = BitConverter.ToInt32(d, 10);
        MaxMembers = BitConverter.ToInt32(d, 14);
        EmblemVersion = BitConverter.ToInt32(d, 42);
        Name = LerTexto(d, 46, 24);
        MasterName = LerTexto(d, 70, 16);
        // A packet shorter than 94 bytes carries no master id, so MasterCid becomes 0.
        MasterCid = d.Length >= 94 ? BitConverter.ToUInt32(d, 90) : 0;
        Notify();
    }

    // Membros no formato do campo: 34 bytes cada, sem nome. O nome vem de quem chama.
    public static void ParseMembersDoCampo(byte[] d, Func<uint, uint, string> nome)
    {
        Members.Clear();
        for (int i = 4; i + 34 <= d.Length; i += 34)
        {
            GuildMember m = new()
            {
                Aid = BitConverter.ToUInt32(d, i),
                Cid = BitConverter.ToUInt32(d, i + 4),
                Sex = BitConverter.ToInt16(d, i + 12),
                Job = BitConverter.ToInt16(d, i + 14),
                Level = BitConverter.ToInt16(d, i + 16),
                Exp = BitConverter.ToUInt32(d, i + 18),
                Online = BitConverter.ToInt32(d, i + 22) != 0,
                Position = BitConverter.ToInt32(d, i + 26),
            };
            // The name comes from the callback given aid and cid. A null callback or a null result
            // leaves the name empty.
            m.Name = nome?.Invoke(m.Aid, m.Cid) ?? "";
            Members[m.Cid] = m;
        }
        Notify();
    }

    /// <summary>
    /// Position id mapped to the two 32-bit values read at +4 and +12 of each entry. It is not
    /// cleared by Clear.
    /// </summary>
    public static readonly Dictionary<int, (int Pos, int Exp)> PositionInfo = new();

    // Informacao dos cargos: 16 bytes por item.
    public static void ParsePositionInfo(byte[] d)
    {
        // The declared length at offset 2 and the real array length both bound the loop. For
        // example, with tam 36, entries start at 4 and 20. ParsePositionInfo does not call Notify.
        int tam = BitConverter.ToUInt16(d, 2);
        for (int i = 4; i + 16 <= Math.Min(tam, d.Length); i += 16)
            PositionInfo[BitConverter.ToInt32(d, i)] = (BitConverter.ToInt32(d, i + 4), BitConverter.ToInt32(d, i + 12));
    }

    // Cargos alterados: 40 bytes por item, nome de 24 no fim.
    public static void ParsePositionChanged(byte[] d)
    {
        int tam = BitConverter.ToUInt16(d, 2);
        for (int i = 4; i + 40 <= Math.Min(tam, d.Length); i += 40)
        {
            int pos = BitConverter.ToInt32(d, i);
            PositionInfo[pos] = (BitConverter.ToInt32(d, i + 4), BitConverter.ToInt32(d, i + 12));
            // The name field starts 16 bytes into each 40-byte entry, right after the values
            // stored in PositionInfo.
            Positions[pos] = Enc.ToDisplay(new BinReader(d, i + 16).FixedString(24));
        }
        Notify();
    }

    // Nomes dos cargos: 28 bytes cada, o id do cargo e o nome.
    public static void ParsePositions(byte[] d)
    {
        int tam = BitConverter.ToUInt16(d, 2);
        for (int i = 4; i + 28 <= Math.Min(tam, d.Length); i += 28)
        {
            int p = BitConverter.ToInt32(d, i);
            Positions[p] = Enc.ToDisplay(new BinReader(d, i + 4).FixedString(24));
        }
        Notify();
    }

    // Aviso da guilda: titulo com 60, texto com 120.
    public static void ParseNotice(byte[] d)
    {
        // The title occupies offsets 2 to 61 and the text starts right after it, at 62.
        NoticeTitle = Enc.ToDisplay(new BinReader(d, 2).FixedString(60));
        NoticeText = Enc.ToDisplay(new BinReader(d, 62).FixedString(120));
        Notify();
    }

    // Mudanca de online de um membro.
    public static GuildMember ParseStatus(byte[] d)
    {
        uint cid = BitConverter.ToUInt32(d, 6);
        // A Cid not in Members returns null without raising Changed.
        if (!Members.TryGetValue(cid, out GuildMember m)) return null;
        m.Online = BitConverter.ToInt32(d, 10) != 0;
        Notify();
        return m;
    }
    public static string RemoveMember(uint cid)
    {
        // Returns the removed member's name, or null with no event if the Cid was unknown.
        if (!Members.Remove(cid, out GuildMember m)) return null;
        Notify();
        return m.Name;
    }

    /// <summary>
    /// A missing or empty name falls back to "Lider" for position 0; otherwise it uses a 1-based
    /// label, so position 2 shows "Cargo 3".
    /// </summary>
    public static string PositionName(int pos) =>
        Positions.TryGetValue(pos, out string n) && n.Length > 0 ? n : (pos == 0 ? "Lider" : $"Cargo {pos + 1}");

    public static void ParseEmblem(byte[] d)
    {
        uint gid = BitConverter.ToUInt32(d, 4);
        int len = BitConverter.ToUInt16(d, 2);
        // The compressed data follows a 12-byte header and is bounded by the declared length and
        // the array size. For example, len 112 gives 100 bytes. Max(0, …) turns a too-short packet
        // into an empty array, which Descomprimir rejects.
        byte[] comprimido = new byte[Math.Max(0, Math.Min(len, d.Length) - 12)];
        Array.Copy(d, 12, comprimido, 0, comprimido.Length);

        Texture2D tex = Descomprimir(comprimido);
        // Undecodable data is dropped without caching, so EnsureEmblem can ask again once its 10 s
        // window has passed.
        if (tex == null) return;

        Emblems[gid] = tex;
        // Any guild's emblem is cached; only the character's own guild also sets Emblem.
        if (gid == Id) Emblem = tex;
        Notify();
    }

    // O emblema chega como zlib mais BMP. O magenta vira transparente.
    static Texture2D Descomprimir(byte[] data)
    {
        // Any decompression or decoding exception is logged and turned into null.
        try
        {
            using MemoryStream c = new(data);
            using ZLibStream z = new(c, CompressionMode.Decompress);
            using MemoryStream o = new();
            z.CopyTo(o);
            byte[] bmp = o.ToArray();

            Image img = new();
            if (img.LoadBmpFromBuffer(bmp) != Error.Ok) return null;
            img.Convert(Image.Format.Rgba8);

            for (int y = 0; y < img.GetHeight(); y++)
                for (int x = 0; x < img.GetWidth(); x++)
                {
                    Color px = img.GetPixel(x, y);
                    // Uses near-magenta thresholds rather than an exact match, so slightly shifted
                    // colors still become transparent.
                    if (px.R8 > 250 && px.G8 < 5 && px.B8 > 250)
                        img.SetPixel(x, y, new Color(0, 0, 0, 0));
                }

            return ImageTexture.CreateFromImage(img);
        }
        catch (System.Exception e)
        {
            Log.Warn("Emblema invalido: " + e.Message);
            return null;
        }
    }
}
