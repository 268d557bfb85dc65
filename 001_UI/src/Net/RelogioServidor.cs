using Godot;
using System.Collections.Generic;

namespace EvneVik.Net;

/// <summary>
/// Estima a hora do servidor a partir da que ele manda nos pacotes (em
/// milissegundos, estourando um u32 a cada ~49,7 dias) e mede o RTT entre
/// um envio e o pacote recebido em seguida.
/// </summary>
public static class RelogioServidor
{
    // Relógio local no instante que corresponde ao zero da hora do servidor.
    private static double _origem;
    private static int _amostragensForaDoLimite;
    public static bool Sincronizado { get; private set; }

    /// <summary>RTT médio das últimas amostras, em milissegundos.</summary>
    public static double PingMs { get; private set; }

    public static int Amostras { get; private set; }

    /// <summary>Relógio local da estimativa, em milissegundos.</summary>
    public static double Local => Time.GetTicksUsec() / 1000.0;

    /// <summary>Hora do servidor estimada, sem o estouro de 32 bits.</summary>
    public static double Agora => Local - _origem - Folga;

    /// <summary>Marca que um pacote saiu, para o próximo pacote recebido fechar o RTT.</summary>
    public static void Enviou() => _ultimoEnvio = Local;

    public static void Recebeu(uint horaServidor)
    {
        // -1 means no send is pending. It is reset after use, so only the first packet after a
        // send yields an RTT.
        if (_ultimoEnvio >= 0)
        {
            double rtt = Local - _ultimoEnvio;
            _ultimoEnvio = -1;
            // Negative samples and samples of 5 s or more are dropped and do not affect PingMs.
            if (rtt >= 0 && rtt < 5000)
            {
                _rttRecentes.Enqueue(rtt);
                // Keeps the last 4 samples, and PingMs is their plain mean.
                while (_rttRecentes.Count > AmostrasDeRtt)
                {
                    _rttRecentes.Dequeue();
                }
                double soma = 0;
                foreach (double r in _rttRecentes)
                {
                    soma += r;
                }
                PingMs = soma / _rttRecentes.Count;
            }
        }

        Amostras++;

        if (!Sincronizado)
        {
            // While unsynchronized, Encaixar returns the raw counter, so the first sample anchors
            // the clock without wrap correction.
            Ancorar(Encaixar(horaServidor));
            return;
        }

        Corrigir(horaServidor);
    }

    /// <summary>
    /// Corrige a estimativa com a hora recebida e devolve essa hora
    /// reencaixada fora do estouro de 32 bits.
    /// </summary>
    public static double InicioDoAndar(uint horaServidor)
    {
        // Corrects first, so the value is unwrapped against the updated origin.
        Corrigir(horaServidor);
        return Encaixar(horaServidor);
    }

    private static void Ancorar(double servidor)
    {
        _origem = Local - servidor;
        _amostragensForaDoLimite = 0;
        Sincronizado = true;
    }

    /// <summary>
    /// Acompanha o envelope inferior das amostras: uma hora à frente da
    /// estimativa reancora na hora; quatro amostras seguidas atrás dela por
    /// mais de uma folga atrasam a estimativa em uma folga.
    /// </summary>
    private static void Corrigir(uint horaServidor)
    {
        double servidor = Encaixar(horaServidor);
        if (!Sincronizado)
        {
            Ancorar(servidor);
            return;
        }

        double decorrido = Local - _origem;
        // A server time ahead of the estimate moves the estimate forward at once.
        if (decorrido < servidor)
        {
            _origem = Local - servidor;
            _amostragensForaDoLimite = 0;
        }
        else if (decorrido <= servidor + FolgaReal)
        {
            _amostragensForaDoLimite = 0;
        }
        else
        {
            _amostragensForaDoLimite++;
            // Only four consecutive samples more than 144 ms behind pull the estimate back, and
            // then by 144 ms.
            if (_amostragensForaDoLimite >= 4)
            {
                _origem += FolgaReal;
                _amostragensForaDoLimite = 0;
            }
        }
    }

    /// <summary>
    /// Reencaixa o dado dentro da janela do envelope: o contador estoura a
    /// cada 2^32 (49,7 dias de servidor no ar).
    /// </summary>
    private static double Encaixar(uint dado)
    {
        double servidor = dado;
        if (!Sincronizado)
        {
            return servidor;
        }
        double decorrido = Local - _origem;
        while (servidor < decorrido - Periodo / 2) servidor += Periodo;
        while (servidor > decorrido + Periodo / 2) servidor -= Periodo;
        return servidor;
    }

    /// <summary>
    /// Agora reports 72 ms behind the tracked envelope, half of FolgaReal.
    /// </summary>
    private const double Folga = 72;

    private static readonly Queue<double> _rttRecentes = new();
    private static double _ultimoEnvio = -1;

    private const int AmostrasDeRtt = 4;
    private const double Periodo = 4294967296;              // 2^32
    private const double FolgaReal = 144;
}
