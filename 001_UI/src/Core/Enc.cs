using System;
using System.Text;

namespace EvneVik.Core;

public static class Enc
{
    /// Strings EUC-KR carregadas byte-por-byte (estilo Latin‑1). Ko("원정대")
    /// devolve esse mesmo conjunto de bytes pra poder ser comparado contra o
    /// valor que o jogo manda no pacote.
    public static readonly Encoding Latin1;

    public static readonly Encoding Cp949;

    static Enc()
    {
        Latin1 = Encoding.Latin1;
        // On .NET the code pages 949 and 1252 exist only after this provider is registered, so it
        // must come before GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp949 = Encoding.GetEncoding(949);
        Display = Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// Each CP949 byte becomes one char from 0 to 255, so a two-byte Korean syllable turns into two
    /// chars.
    /// </summary>
    public static string Ko(string korean) => Latin1.GetString(Cp949.GetBytes(korean));

    /// Reinterpreta os bytes crus (um byte por char) como Windows-1252 para exibição.
    public static string ToDisplay(string raw) => Display.GetString(Latin1.GetBytes(raw));

    /// Caminho inverso de ToDisplay: devolve os bytes Windows-1252 do texto exibido.
    public static byte[] FromDisplay(string text) => Display.GetBytes(text);

    /// String de path de um .lua lido do .grf (cruceta besta de encoding).
    public static string ToDiskPath(string raw) => Cp949.GetString(Latin1.GetBytes(raw));

    /// Codificação usada para exibir os textos (Windows-1252).
    public static Encoding Display;
}
