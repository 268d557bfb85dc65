/*
 * Holds the protocol's packet sizes and builds outgoing requests. The receive loop asks Tamanho
 * for each id it reads: a fixed length, -1 when the real length is the u16 at offset 2, or 0 for
 * an id not in the table. Enviar writes a request in one of two ways. MailSend is written field by
 * field by hand. Every other request follows the field list stored under its name in Pedidos.
 */
using System.Collections;
using System.Globalization;
using EvneVik.Core;

namespace EvneVik.Net;

/// <summary>
/// Os pacotes do protocolo que o cliente conhece: o tamanho de cada um que os servidores mandam
/// (fixo, ou -1 para os variáveis, cujo tamanho é o u16 do offset 2), e os pedidos que o cliente
/// monta pelo nome (<see cref="Enviar"/>).
/// </summary>
public static class PacketCatalog
{
    // "id:tamanho" (id em hexadecimal): os ids que os handlers registram, com os tamanhos do protocolo.
    private const string Tabela =
        "006A:23 006B:-1 006C:3 006E:3 006F:2 0070:3 0073:11 0074:3 007F:6 0080:7 0081:3 0086:16 0087:12 0088:10 " +
        "008D:-1 008E:-1 0091:22 0095:30 009A:-1 009C:9 009D:19 00A1:6 00AF:6 00B0:8 00B1:8 00B3:3 00B4:-1 00B5:6 " +
        "00B6:6 00B7:-1 00BC:6 00BD:44 00BE:5 00C0:7 00C2:6 00C4:6 00C7:-1 00CA:3 00CB:3 00CD:3 00D1:4 00D2:4 00D4:-1 " +
        "00D6:3 00D7:-1 00D8:6 00DA:3 00DB:-1 00DC:28 00DD:29 00DF:-1 00E1:30 00EA:5 00EC:3 00EE:2 00F0:3 00F1:2 " +
        "00F2:6 00F6:8 00F8:2 00FA:3 0105:31 0107:10 0109:-1 010A:6 010B:6 010C:6 010E:11 010F:-1 0110:14 0111:39 " +
        "0115:35 0117:18 011E:3 0120:6 0121:14 0125:8 012B:2 012C:3 012D:4 0131:86 0132:6 0135:7 0139:16 013A:4 013B:4 " +
        "013C:4 0141:14 0142:6 0144:23 0147:39 0148:8 014C:-1 014E:6 0152:-1 0156:-1 015A:66 015E:6 0160:-1 0162:-1 " +
        "0163:-1 0166:-1 0167:3 0169:3 016A:30 016C:43 016D:14 016F:182 0171:30 0173:3 0174:-1 0177:-1 0179:5 017B:-1 " +
        "017D:7 017F:-1 0181:3 0184:10 0185:34 0187:6 0188:8 0189:4 018B:4 018C:29 018D:-1 018F:8 0191:27 0192:24 " +
        "0194:30 0195:102 0196:9 0199:4 019B:10 019E:2 01A0:3 01A2:37 01A3:7 01A4:11 01A6:-1 01AA:10 01AD:-1 01B0:11 " +
        "01B1:7 01B3:67 01B9:6 01C3:-1 01C8:15 01C9:97 01CD:30 01D0:8 01D3:35 01D4:6 01D6:4 01D7:15 01DE:33 01E0:30 " +
        "01E1:8 01EB:10 01F2:20 01F3:10 01F4:32 01F5:9 01F6:34 01FE:5 01FF:10 0201:-1 0205:26 0206:35 0207:34 0209:36 " +
        "020A:10 020D:-1 020E:32 0210:22 0214:42 0216:6 0221:-1 0223:10 0229:15 022F:7 0230:12 0235:-1 0239:11 0253:3 " +
        "025A:-1 0283:6 0287:-1 0289:12 028A:18 0291:4 0293:70 0294:10 0298:10 0299:8 029B:80 029D:-1 02A2:8 02B2:-1 " +
        "02B4:6 02B7:7 02BB:8 02C1:-1 02C2:-1 02C5:30 02C6:30 02C9:3 02CB:65 02CC:4 02CD:71 02CE:10 02D3:4 02D9:10 " +
        "02DA:3 02DC:-1 02DD:32 02DE:6 02DF:36 02EB:13 02F0:10 02F2:2 02F7:47 043D:8 0440:10 0441:4 0442:-1 0446:14 " +
        "07D8:8 07E1:15 07E2:8 07E3:6 07E6:8 07FA:8 07FB:25 07FC:10 07FD:-1 080E:14 0810:3 0812:8 0813:-1 0814:86 " +
        "0816:6 0818:-1 081A:4 081C:10 081D:22 081E:8 0824:8 0828:14 082A:10 082C:10 082D:-1 0836:-1 0837:3 0839:66 " +
        "083A:5 083D:6 083E:26 0840:-1 0849:16 08B9:12 08C8:34 08CA:-1 08CF:10 08D2:10 08D6:6 08D8:27 08D9:30 08DB:27 " +
        "08DF:50 08E2:27 08FE:-1 0908:5 096D:-1 096F:7 0972:-1 0973:7 0977:14 097B:-1 097D:288 097E:12 097F:-1 0983:29 " +
        "0984:28 0988:6 0989:2 098A:-1 098E:-1 0999:11 099A:9 099B:8 09A0:6 09A6:12 09A8:16 09AA:16 09B7:4 09B9:4 " +
        "09CA:-1 09CB:17 09CD:8 09D1:14 09DE:-1 09DF:7 09E4:2 09E5:18 09E6:24 09E7:3 09ED:3 09F2:12 09F4:12 09F6:11 " +
        "09F8:-1 09F9:143 09FA:-1 09FC:6 09FD:-1 09FE:-1 09FF:-1 0A07:9 0A0E:14 0A12:27 0A15:12 0A17:6 0A18:14 0A1A:25 " +
        "0A1C:-1 0A1E:3 0A20:23 0A22:7 0A23:-1 0A24:66 0A26:7 0A27:8 0A28:3 0A30:106 0A3B:-1 0A41:18 0A47:3 0A4E:6 " +
        "0A50:4 0A51:34 0A58:8 0A59:-1 0A5B:7 0A5D:6 0A6F:-1 0A82:46 0A83:46 0A98:10 0A9A:10 0A9B:-1 0A9D:4 0AA0:2 " +
        "0AA2:-1 0AA5:-1 0AB2:7 0AB4:6 0AB7:4 0ABD:10 0ABE:-1 0AC2:-1 0AC4:-1 0AC5:156 0AC7:156 0ACB:12 0ACC:18 " +
        "0ADA:32 0ADD:24 0ADE:6 0ADF:58 0AE2:7 0AE4:89 0AE5:-1 0AE7:38 0AF0:10 0AF6:88 0AF7:32 0AFA:58 0AFB:-1 0AFD:-1 " +
        "0AFE:-1 0AFF:-1 0B08:-1 0B09:-1 0B0A:-1 0B0B:4 0B0C:155 0B0D:10 0B15:7 0B17:3 0B18:4 0B1A:29 0B1B:2 0B1D:2 " +
        "0B20:271 0B27:-1 0B2D:11 0B2E:4 0B37:-1 0B39:-1 0B3D:-1 0B3F:64 0B40:-1 0B41:70 0B42:62 0B43:48 0B44:58 " +
        "0B45:58 0B47:14 0B4E:-1 0B5A:-1 0B5D:10 0B5E:33 0B63:-1 0B65:-1 0B68:12 0B69:18 0B6B:14 0B6C:12 0B6E:14 " +
        "0B6F:177 0B72:-1 0B73:8 0B77:-1 0B78:-1 0B79:-1 0B7A:-1 0B7B:118 0B7C:-1 0B7D:-1 0B8C:-1 0B8D:-1 0B8F:6 " +
        "0B92:5 0B9A:11 0B9F:10 0BA1:3 0BA2:10 0BA3:10 0BA4:85 0BA5:12 0BAE:3 0BB5:10 0BCC:-1 0BCD:-1 0BCF:9 0BD1:13 0BD3:13 0BD5:9 0BD7:9 0BD9:51 " +
        "0BDF:3 0BEA:10 0BEB:7 0BED:9 0BEE:5 0BF2:13 0BF6:-1 0C90:16 0CF2:11 0CFB:-1";

    /// <summary>
    /// Each space-separated token is exactly four hex digits, a colon, then a signed decimal
    /// length, so "006B:-1" becomes 0x006B → -1. A repeated id makes ToDictionary throw while the
    /// type initializes.
    /// </summary>
    private static readonly Dictionary<ushort, short> Tamanhos = Tabela.Split(' ').ToDictionary(
        t => ushort.Parse(t[..4], NumberStyles.HexNumber), t => short.Parse(t[5..], CultureInfo.InvariantCulture));

    /// <summary>Tamanho do pacote: o fixo, -1 se variável, 0 se o id é desconhecido.</summary>
    public static int Tamanho(ushort id) => Tamanhos.TryGetValue(id, out short n) ? n : 0;

    // Pedidos por nome: id e campos (nome:tipo; b=u8, w=u16, l=u32, q=i64, sN=texto de N bytes, e=lista (índice, quantidade)).
    private static readonly Dictionary<string, (ushort Id, string Campos)> Pedidos = new()
    {
        ["MailboxOpen"] = (0x0AC0, "mailId:q _:s16"),
        ["MailRefresh"] = (0x0AC1, "mailId:q _:s16"),
        ["MailRecipientCheck"] = (0x0A13, "recipient:s24"),
        ["MailAttach"] = (0x0A04, "invIndex:w amount:w"),
        ["MoveToStore"] = (0x0364, "invIndex:w amount:l"),
        ["MoveFromStore"] = (0x0365, "storeIndex:w amount:l"),
        ["MoveFromStoreToCart"] = (0x0128, "storeIndex:w amount:l"),
        ["MoveStoreToCart"] = (0x0129, "invIndex:w amount:l"),
        ["MoveToCart"] = (0x0126, "invIndex:w amount:l"),
        ["MoveFromCart"] = (0x0127, "cartIndex:w amount:l"),
        ["BuyVending"] = (0x0801, "_:w shopId:l uniqueId:l entries:e"),
    };

    /// <summary>
    /// Monta e envia o pedido <paramref name="nome"/> com os campos dados em pares nome, valor
    /// (campo ausente vai zerado). MailSend leva receiver, charId, title, msg e zenyAmount.
    /// </summary>
    public static void Enviar(NetClient cli, string nome, params object[] campos)
    {
        // A null client returns before any checks, so even an unknown request name is silently
        // ignored.
        if (cli == null) return;
        var valores = new Dictionary<string, object>();
        // The arguments are read as name, value pairs: ("amount", 3, "invIndex", 7) gives two
        // entries. A trailing odd element is dropped. A repeated name keeps its last value. A name
        // that isn't a string throws InvalidCastException.
        for (int i = 0; i + 1 < campos.Length; i += 2) valores[(string)campos[i]] = campos[i + 1];
        // A missing or null field reads as 0. Otherwise the value goes through Convert.ToInt64
        // with the invariant culture, so the string "12" also yields 12.
        long N(string c) => valores.TryGetValue(c, out var v) && v != null ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;
        // Text fields default to the empty string, whether the field is missing or null.
        string S(string c) => valores.TryGetValue(c, out var v) ? v?.ToString() ?? "" : "";
        if (nome == "MailSend")
        {
            // Both title and body are converted to bytes up front, because their byte lengths are
            // written in the header before the texts themselves.
            byte[] titulo = Enc.FromDisplay(S("title")), corpo = Enc.FromDisplay(S("msg"));
            long zeny = N("zenyAmount");
            // U16(0) reserves the length slot; Send with true fills in the total size. Zeny is
            // split into a low and a high u32: 5,000,000,000 gives 705032704 then 1. Each text
            // length counts its terminating zero byte.
            cli.Send(new PacketWriter(0x09EC, 70 + titulo.Length + corpo.Length).U16(0)
                .Fixed(S("receiver"), 24).Fixed(Game.Session.Current?.Name ?? "", 24, false)
                .U32((uint)zeny).U32((uint)(zeny >> 32)).U8(titulo.Length + 1).U16(corpo.Length + 1).U32((uint)N("charId"))
                .Bytes(titulo).U8(0).Bytes(corpo).U8(0), true);
            return;
        }
        // MailSend was handled above. Any other name missing from Pedidos throws
        // ArgumentException.
        if (!Pedidos.TryGetValue(nome, out var p)) throw new ArgumentException("pedido desconhecido: " + nome, nameof(nome));
        var w = new PacketWriter(p.Id);
        // Becomes true only when a u16 field is named "_"; that slot then carries the total size.
        // Of the current entries, only BuyVending has one.
        bool variavel = false;
        foreach (string campo in p.Campos.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // "invIndex:w" splits into the name "invIndex" and the type "w". The type's first
            // letter picks the encoding.
            string c = campo[..campo.IndexOf(':')], tipo = campo[(c.Length + 1)..];
            // Text and list fields are never passed through N, since Convert.ToInt64 would fail on
            // a string or a list.
            long v = tipo[0] is 's' or 'e' ? 0 : N(c);
            switch (tipo[0])
            {
                case 'b': w.U8((int)v); break;
                // For any other u16 field, variavel stays unchanged.
                case 'w': w.U16((int)v); variavel |= c == "_"; break;
                case 'l': w.U32((uint)v); break;
                // A 64-bit field is written low 32 bits first, then high, with the same layout as
                // the zeny in MailSend.
                case 'q': w.U32((uint)v).U32((uint)(v >> 32)); break;
                // The width follows the letter: s24 writes a 24-byte text field, and s16 a 16-byte
                // one.
                case 's': w.Fixed(S(c), int.Parse(tipo[1..], CultureInfo.InvariantCulture)); break;
                case 'e':
                    // The value must be a sequence of (int, int) tuples given as (index,
                    // quantity). Each one is written as quantity then index, two u16 each. A
                    // missing or non-enumerable value writes nothing. Elements of any other type
                    // throw InvalidCastException during the Cast.
                    if (valores.TryGetValue(c, out var lista) && lista is IEnumerable itens)
                        foreach (var (indice, quantidade) in itens.Cast<(int, int)>()) w.U16(quantidade).U16(indice);
                    break;
            }
        }
        // variavel is passed as writeLength, so only packets with a "_" u16 get their total length
        // written at offset 2.
        cli.Send(w, variavel);
    }
}
