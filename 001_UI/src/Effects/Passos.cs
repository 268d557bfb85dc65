using System;
using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.World;

namespace EvneVik.Effects;

/// <summary>
/// Som do passo. Cada passo sorteia uma amostra de chao ou de agua e varia
/// levemente o pitch. So toca para personagens tipo jogador, ate Alcance
/// celulas do jogador local.
/// </summary>
public static class Passos
{
    private const int QtdChao = 10;
    private const int QtdAgua = 6;

    private static readonly AudioStream[] Chao;
    private static readonly AudioStream[] Agua;
    private static readonly Random Sorte;

    private static bool Carregado;
    private const float MargemAgua = 0.1f;

    static Passos()
    {
        Chao = new AudioStream[QtdChao];
        Agua = new AudioStream[QtdAgua];
        Sorte = new Random();
    }

    public static Entity Jogador;
    public const float Alcance = 14f;

    private static void Carregar()
    {
        // Loads only once, even if files are missing; a missing sample leaves a null slot and that
        // step is silent.
        if (Carregado)
            return;
        Carregado = true;

        for (int i = 0; i < QtdChao; i++)
        {
            string k = ClientConfig.Fora($"assets/sons/mundo/passo{i:00}.ogg");
            if (File.Exists(k))
                Chao[i] = AudioStreamOggVorbis.LoadFromFile(k);
        }

        for (int i = 0; i < QtdAgua; i++)
        {
            string k = ClientConfig.Fora($"assets/sons/mundo/passo_agua{i:00}.wav");
            if (File.Exists(k))
                Agua[i] = AudioStreamWav.LoadFromFile(k);
        }

        int c = 0;
        foreach (AudioStream l in Agua)
            if (l is null)
                c++;
        if (c > 0)
            Log.Warn($"Passos de agua: {c} de {QtdAgua} nao carregaram");
    }

    public static void Tocar(Entity quem, MapView mapa)
    {
        if (quem is null || mapa is null || !GraphicsSettings.PassosSom)
            return;
        Carregar();
        // So jogador-like: monstro e NPC nao tocam passo.
        if (!quem.IsPlayerLike)
            return;
        Entity jogadorLocal = Jogador;
        // Distancia em celulas ate o jogador local.
        float d = jogadorLocal is null ? 0 : Mathf.Abs(jogadorLocal.CellX - quem.CellX) + Mathf.Abs(jogadorLocal.CellY - quem.CellY);
        if (jogadorLocal is not null && d > Alcance)
            return;

        Vector3 e = mapa.RoPosition(quem.CellX, quem.CellY);
        // Counts as water when the cell's Y exceeds the negated water level by more than
        // MargemAgua (0.1).
        bool f = mapa.WaterY is float g && e.Y > -g + MargemAgua;
        if (Log.Diag && quem == jogadorLocal)
            Log.Info($"[passo] {(f ? "agua" : "chao")} celula={quem.CellX},{quem.CellY} chao={e.Y:0.00} agua={(mapa.WaterY is float w ? (-w).ToString("0.00") : "-")}");

        AudioStream de = f ? Agua[Sorte.Next(QtdAgua)] : Chao[Sorte.Next(QtdChao)];
        if (de is null)
            return;

        // O jogador local soa mais alto que os outros; na agua, um pouco mais baixo.
        AudioStreamPlayer3D som = new()
        {
            Stream = de,
            UnitSize = 12f,
            MaxDistance = 40f,
            PitchScale = (float) (0.92 + Sorte.NextDouble() * 0.16),
            VolumeDb = Mathf.LinearToDb((quem == jogadorLocal ? 0.32f : 0.22f) * (f ? 0.85f : 1f)),
            Bus = "Efeitos",
            Position = e,
        };
        mapa.Root.AddChild(som);
        // Each player frees itself when the sample ends.
        som.Finished += som.QueueFree;
        som.Play();
    }
}
