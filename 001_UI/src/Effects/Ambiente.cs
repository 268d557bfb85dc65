/*
 * Plays one looping ambient sound chosen from the map name, plus a separate water loop that is
 * switched on and off by distance to water. EntrarNoMapa reduces the map name to an ambient name
 * and hands it to Tocar, which replaces the current place player. Criar builds each player on the
 * "Clima" bus, and Carregar loads and caches its WAV. Atualizar is polled with the frame delta,
 * acts at most once per second, stops both loops while GraphicsSettings.PassosSom is off and
 * re-enters the last map once it is back on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;

namespace EvneVik.Effects;

public partial class Ambiente : Node
{
    /// <summary>
    /// An empty string means no place ambient is active; clearing it makes the next Tocar rebuild
    /// the player and lets Atualizar call EntrarNoMapa again.
    /// </summary>
    private string _atual = "";
    private AudioStreamPlayer? _lugar, _agua;
    private string? _mapaAtual;
    private double _relogio;

    /// <summary>
    /// Linear gains that Criar converts to decibels, e.g. 0.50 gives about -6 dB; names missing
    /// here use 0.4.
    /// </summary>
    private static readonly Dictionary<string, float> _niveis = new()
    {
        ["vento"]    = 0.50f,
        ["cidade"]   = 0.35f,
        ["caverna"]  = 0.55f,
        ["agua"]     = 0.45f,
    };
    /// <summary>
    /// Static and shared by all instances; it also stores null for missing files, so the disk check
    /// and the warning happen once per name.
    /// </summary>
    private static readonly Dictionary<string, AudioStream?> _cache = new();

    /// <summary>
    /// Tested with Contains against the whole normalized name, so only exact names match, not
    /// prefixes.
    /// </summary>
    private static readonly HashSet<string> _prefixoCidade = new()
    {
        "prontera","geffen","payon","morocc","alberta","izlude","aldebaran","comodo",
        "yuno","amatsu","gonryun","umbala","niflheim","louyang","ayothaya","einbroch",
        "einbech","lighthalzen","hugel","rachel","veins","moscovia","brasilis","dewata",
        "malangdo","malaya","eclage","prt_castle","pprontera",
    };

    public void EntrarNoMapa(string mapa)
    {
        // Returns before _mapaAtual is updated, so the last map entered while sound was on is what
        // Atualizar re-enters later.
        if (!GraphicsSettings.PassosSom)
        {
            _lugar?.Stop(); _agua?.Stop();
            _atual = "";
            return;
        }
        _mapaAtual = mapa;
        // For example "Prontera.gat" becomes "prontera"; a null map becomes "" and falls through
        // to "vento".
        var nome = (mapa ?? "").Replace(".gat", "").Replace(".rsw", "").ToLowerInvariant();
        // Order matters: cave markers win over field markers, e.g. "gef_dun01" is "caverna",
        // "prt_fild08" is "vento", "prt_in" is "cidade".
        string ambiente =
            nome.Contains("_dun") || nome.Contains("_cave") || nome.StartsWith("que_") || nome.Contains("_c0") ? "caverna" :
            nome.Contains("_fild") || nome.Contains("_field") || nome.Contains("_moc_")                        ? "vento" :
            _prefixoCidade.Contains(nome) || nome.Contains("_in")                                              ? "cidade" :
                                                                                                                  "vento";
        Tocar(ambiente);
    }

    public void PertoDaAgua(bool perto)
    {
        // Does nothing when the requested state already matches whether the water loop is playing.
        if (perto == (_agua != null && _agua.Playing)) return;
        if (!perto) { _agua?.Stop(); return; }
        // Created once and reused; if the file is missing it stays null, and later calls only hit
        // the cached null.
        _agua ??= Criar("agua");
        if (_agua != null && !_agua.Playing) _agua.Play();
    }

    private void Tocar(string nome)
    {
        if (nome == _atual) return;
        _atual = nome;
        // The old player is queued for freeing at the end of the frame rather than stopped and
        // reused.
        _lugar?.QueueFree();
        // If the sound is missing _lugar stays null while _atual is already set, so the same
        // ambient is not retried.
        _lugar = Criar(nome);
        _lugar?.Play();
    }

    private AudioStreamPlayer? Criar(string nome)
    {
        AudioStream? stream = Carregar(nome);
        if (stream == null) return null;
        var p = new AudioStreamPlayer
        {
            Stream   = stream,
            Bus      = "Clima",
            VolumeDb = Mathf.LinearToDb(_niveis.GetValueOrDefault(nome, 0.4f)),
        };
        // The player is added as a child of this node, so it is freed along with it.
        AddChild(p);
        return p;
    }

    private static AudioStream? Carregar(string nome)
    {
        if (_cache.TryGetValue(nome, out var ja)) return ja;
        string caminho = ClientConfig.Fora($"assets/sons/mundo/{nome}.wav");
        AudioStream? stream = null;
        if (File.Exists(caminho))
        {
            var w = AudioStreamWav.LoadFromFile(caminho);
            if (w != null)
            {
                w.LoopMode  = AudioStreamWav.LoopModeEnum.Forward;
                w.LoopBegin = 0;
                // Loop end is half the byte length of the sample data, e.g. 88200 bytes gives
                // 44100.
                w.LoopEnd   = w.Data.Length / 2;
                stream = w;
            }
        }
        else Log.Warn($"Ambiente sem arquivo: {nome}.wav");
        // Caches the loaded stream or the null miss in the same assignment.
        return _cache[nome] = stream;
    }

    public void Atualizar(double delta, float? alturaChao, float? alturaAgua)
    {
        // Countdown timer; the rest of the method runs once each time it reaches zero, then it is
        // reset to one second.
        _relogio -= delta;
        if (_relogio > 0) return;
        _relogio = 1.0;

        if (!GraphicsSettings.PassosSom)
        {
            // Only acts while the place loop is still playing, so turning sound off stops
            // everything once.
            if (_lugar != null && _lugar.Playing) { _lugar.Stop(); _agua?.Stop(); _atual = ""; }
            return;
        }
        if (_atual == "" && _mapaAtual != null) EntrarNoMapa(_mapaAtual);
        // Near water when the floor is less than 3 units above the water, e.g. floor 10, water 8
        // gives 2; a missing height means not near.
        PertoDaAgua(alturaChao.HasValue && alturaAgua.HasValue && alturaChao.Value - alturaAgua.Value < 3f);
    }
}
