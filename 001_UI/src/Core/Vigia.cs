using System.Diagnostics;
using System.Threading;

namespace EvneVik.Core;

/// <summary>Vigia do quadro: uma thread de fundo confere se o jogo continua dando sinal (começo e
/// fim de cada quadro); parado por Limite segundos ou mais fora da janela minimizada, grava no
/// relatório de falhas onde travou (última seção medida, mapa e estado da janela), uma vez por travada.</summary>
public static class Vigia
{
    public const double Limite = 5;
    private static readonly Stopwatch Relogio = Stopwatch.StartNew();
    private static long _ultimoSinal;
    private static volatile string _secao = "", _mapa = "", _estado = "";
    private static Thread? _thread;

    public static void Iniciar()
    {
        if (_thread != null) return;
        Interlocked.Exchange(ref _ultimoSinal, Relogio.ElapsedMilliseconds);
        _thread = new Thread(Vigiar) { IsBackground = true, Name = "Vigia" };
        _thread.Start();
    }

    public static void ComecoDoQuadro(string estadoDaJanela, string? mapa)
    {
        _estado = estadoDaJanela;
        _mapa = mapa ?? "";
        _secao = "quadro";
        Interlocked.Exchange(ref _ultimoSinal, Relogio.ElapsedMilliseconds);
    }

    /// <summary>Seção em que o quadro está (vem do Prof.End).</summary>
    public static void Secao(string nome) => _secao = nome;

    public static void FimDoQuadro()
    {
        _secao = "desenho";
        Interlocked.Exchange(ref _ultimoSinal, Relogio.ElapsedMilliseconds);
    }

    private static void Vigiar()
    {
        bool relatado = false;
        while (true)
        {
            Thread.Sleep(1000);
            double parado = (Relogio.ElapsedMilliseconds - Interlocked.Read(ref _ultimoSinal)) / 1000.0;
            if (parado < Limite) { relatado = false; continue; }
            if (relatado || _estado == "minimizada") continue;
            relatado = true;
            CrashReport.Write("Jogo travado", $"{parado:0} s sem quadro; secao: {_secao}; mapa: {_mapa}; janela: {_estado}");
        }
    }
}
