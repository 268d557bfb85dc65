/*
 * Tracks the player's running stamina in shared static state. Receber loads the authoritative
 * values from a server packet and sets Ativo. Between packets, Prever drains or refills Atual
 * locally. PedirCorrida sends run on/off requests but only after the first packet has arrived.
 * Mudou fires after a received sync and after a changed request, and Reiniciar returns everything
 * to the inactive state.
 */
using System;
using Godot;
using EvneVik.Net;

namespace EvneVik.Game;

/// <summary>
/// Quanto tempo o personagem aguenta correndo.
/// </summary>
public static class Folego
{
    public static float Atual;
    public static float Bloqueado;
    public static float Exaustao;
    public static bool  Correndo;
    public static bool  Forcada;
    public static bool  Cansado;
    public static bool  Travado;
    public static int   Nivel;
    public static bool  Ativo;
    private static bool _querCorrer;

    /// <summary>
    /// Prever changes Atual without raising this event, so listeners must poll to show the
    /// predicted value.
    /// </summary>
    public static Action Mudou;

    /// <summary>
    /// This is a percentage of Maximo: with Maximo 100, Critico holds at Atual 20 or below.
    /// </summary>
    public const int LimiarCritico = 20;
    const float RecMovimento = 12f;
    const float RecParado    = 1.5f;
    /// <summary>
    /// Seconds spent not running since the last run; refill waits on this value.
    /// </summary>
    static float _repouso;

    /// <summary>
    /// Indexed by Nivel clamped to 0..5, this gives the seconds a full bar lasts while running. For
    /// example, Nivel 3 gives 10 s, which is a drain of 10 per second when Maximo is 100.
    /// </summary>
    static readonly int[] Gasto = { 6, 6, 8, 10, 13, 16 };
    /// <summary>
    /// Refill bonus in percent by level: at Nivel 5, the 12 per second base becomes 12 × 125 / 100
    /// = 15.
    /// </summary>
    static readonly int[] Bonus = { 0, 0, 5, 10, 15, 25 };

    public static bool QuerCorrer
    {
        get => _querCorrer;
        private set => _querCorrer = value;
    }
    /// <summary>Maximo descontado do bloqueado.</summary>
    public static int Disponivel => Math.Max(1, Maximo - (int)Bloqueado);
    public static int Maximo = 100;

    public static float Fracao => Maximo > 0 ? Mathf.Clamp(Atual / Maximo, 0f, 1f) : 0f;
    public static bool  Critico => Atual <= Maximo * LimiarCritico / 100f;
    public static bool  NaoPodeCorrer => Cansado || Travado || Atual <= 0f;

    public static void Reiniciar()
    {
        Ativo = false; Atual = 0f; Maximo = 100; Bloqueado = 0f; Exaustao = 0f;
        Travado = Cansado = Forcada = Correndo = _querCorrer = false;
        Nivel = 0; _repouso = 0f;
    }

    /// <summary>Pede ligar ou desligar a corrida (0x0CF1) e avisa a mudança na hora.</summary>
    public static void PedirCorrida(bool quer)
    {
        // Before the first sync the request is dropped and the wish to run is cleared.
        if (!Ativo) { _querCorrer = false; return; }
        // A repeated request sends nothing and does not notify.
        if (_querCorrer == quer) return;
        _querCorrer = quer;
        var conn = GameClient.Instance?.Map;
        conn?.Send(new PacketWriter(0x0CF1, 3).U8((byte)(quer ? 1 : 0)), false);
        Mudou?.Invoke();
    }

    /// <summary>Lê o estado do fôlego vindo do servidor.</summary>
    public static void Receber(byte[] p)
    {
        // Short packets are ignored. Four 16-bit values sit at offsets 2 to 9, four flags at 10 to
        // 13, and the level at 14.
        if (p.Length < 16) return;
        Atual      = BitConverter.ToInt16(p, 2);
        // The floor of 1 keeps Fracao and the drain rate from dividing by zero.
        Maximo     = Math.Max(1, (int)BitConverter.ToInt16(p, 4));
        Bloqueado  = BitConverter.ToInt16(p, 6);
        Exaustao   = BitConverter.ToInt16(p, 8);
        Correndo   = p[10] != 0;
        Forcada    = p[11] != 0;
        Cansado    = p[12] != 0;
        Travado    = p[13] != 0;
        Nivel      = p[14];
        Ativo      = true;
        if (Correndo) _repouso = 0f;
        Mudou?.Invoke();
    }

    // Previsão entre syncs.
    public static void Prever(float delta)
    {
        if (!Ativo) return;
        int n = Mathf.Clamp(Nivel, 0, 5);
        if (Correndo)
        {
            _repouso = 0f;
            float perdaPorSeg = (float)Maximo / Math.Max(1, Gasto[n]);
            Atual = Math.Max(0f, Atual - perdaPorSeg * delta);
        }
        else
        {
            _repouso += delta;
            // Refill starts only after 1.5 s without running and stops at Disponivel, so blocked
            // stamina is never restored.
            if (_repouso >= 1.5f && Atual < Disponivel)
            {
                float taxa = RecMovimento * (100 + Bonus[n]) / 100f;
                Atual = Math.Min(Disponivel, Atual + taxa * delta);
            }
        }
    }
}
