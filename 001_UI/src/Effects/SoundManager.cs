using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Godot;
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.Effects;

/// <summary>
/// Som 3D: WAV do GRF em AudioStreamWav, emissor posicional em AudioStreamPlayer3D
/// filho do nó (viaja com ele e some quando o nó sai).
/// </summary>
public static class SoundManager
{
    public static bool SoOTing;
    // UnitSize (em metros) onde o volume começa a cair, e alcance padrão
    private const float UnitSizeMetros = 8f, AlcanceMaximo = 50f;
    /// <summary>
    /// Past this many emitters, a new sound is dropped, not queued.
    /// </summary>
    private const int Maximo = 32;                  // emissores 3D tocando ao mesmo tempo
    private static int Ativos;
    /// <summary>
    /// Missing files are cached as null, so the archive is read only once per path.
    /// </summary>
    private static readonly Dictionary<string, AudioStreamWav?> Cache = new();
    public static float Volume = 1f;                // 0 mudo
    /// <summary>O som de botão padrão do GRF.</summary>
    public static readonly string ButtonSound = Enc.Ko("버튼소리");

    // ---- sons de UI da sua escolha (ui.json) ------------------------------------------
    // OGG sem loop. Fica o que se escolhe; enquanto não tem escolha, o de sempre.
    private static readonly Dictionary<string, AudioStream?> Ogg = new();
    private static AudioStreamPlayer? Preview;
    private static ulong NaoAte;

    /// <summary>Um WAV posicional, filho de <paramref name="parent"/> em <paramref name="roPos"/>.</summary>
    public static void PlayAt(string file, Vector3 roPos, Node3D parent) => PlayAt(file, roPos, parent, 1f, AlcanceMaximo);

    public static void PlayAt(string file, Vector3 roPos, Node3D parent, float volume, float maxDistance)
    {
        if (string.IsNullOrEmpty(file) || parent is null || Volume <= 0f || SoOTing) return;
        // The limit counts emitters still playing; over 32 the sound is skipped.
        if (Ativos >= Maximo) return;
        var wav = CarregarWav($"data\\wav\\{file.Replace('/', '\\')}.wav");
        if (EffectManager.Depurar)
        {
            var cam = parent.GetViewport()?.GetCamera3D();
            string dist = cam is not null ? cam.GlobalPosition.DistanceTo(parent.ToGlobal(roPos)).ToString("0") : "?";
            Log.Info($"[som] {Enc.ToDisplay(file)}: {(wav is null ? "NAO ACHOU" : "tocou")}, camera a {dist}");
        }
        if (wav is null) return;
        var player = new AudioStreamPlayer3D
        {
            Stream = wav,
            UnitSize = UnitSizeMetros,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            MaxDistance = maxDistance,
            VolumeDb = Mathf.LinearToDb(Volume * Mathf.Max(volume, 0.01f)),
            Bus = "Efeitos",
            Position = roPos
        };
        parent.AddChild(player);
        Ativos++;
        // A slot is released on Finished, or on leaving the tree while still playing, and the
        // counter never goes below zero.
        player.Finished += () => { Ativos--; player.QueueFree(); };
        // o nó saiu antes do som acabar: libera a vaga
        player.TreeExiting += () => { if (player.Playing) Ativos = Math.Max(0, Ativos - 1); };
        player.Play();
    }

    /// <summary>O som tocado ali mesmo, sem emissor posicional.</summary>
    public static AudioStreamPlayer? TocarSom(string file, float volume = 0.8f)
    {
        // The returned player is not freed when it ends; the caller owns it.
        if (Volume <= 0f || Engine.GetMainLoop() is not SceneTree tree) return null;
        var wav = CarregarWav($"data\\wav\\{file.Replace('/', '\\')}.wav");
        if (wav is null) return null;
        var player = new AudioStreamPlayer { Stream = wav, VolumeDb = Mathf.LinearToDb(volume * Volume), Bus = "Efeitos" };
        tree.Root.AddChild(player);
        player.Play();
        return player;
    }

    /// <summary>Um WAV GLOBAL — sem mundo, sem emissor, sem limite de emissores. É do clique.</summary>
    public static void PlayUi(string file, float volume = 0.7f)
    {
        // um clique pode gerar vários eventos seguidos: ignora os que chegam a menos de
        // 60ms do último
        if (!GraphicsSettings.UiSounds || Volume <= 0f || Engine.GetMainLoop() is not SceneTree tree) return;
        ulong agora = Time.GetTicksMsec();
        if (agora - NaoAte < 60) return;
        NaoAte = agora;

        var wav = CarregarWav($"data\\wav\\{file.Replace('/', '\\')}.wav");
        if (wav is null) return;
        var player = new AudioStreamPlayer { Stream = wav, VolumeDb = Mathf.LinearToDb(volume), Bus = "Efeitos" };
        tree.Root.AddChild(player);
        player.Finished += player.QueueFree;
        player.Play();
    }

    /// <summary>O som de sucesso ou falha do refino.</summary>
    public static void PlayResultado(bool certo)
        => PlayUi(certo ? "effect/refine/bs_refine_success" : "effect/refine/bs_refine_failed", 0.85f);

    /// <summary>O som de botão: o escolhido pelo jogador (OGG) ou, sem escolha, o padrão do GRF.
    /// Em <paramref name="preview"/> o anterior é cortado e não há intervalo mínimo.</summary>
    public static void PlayButton(bool primary = false, bool preview = false)
    {
        string escolhido = primary ? GraphicsSettings.UiConfirmSound : GraphicsSettings.UiClickSound;
        if (string.IsNullOrEmpty(escolhido))          // nada escolhido: o de sempre
        {
            // A preview clears the throttle so the default click plays at once.
            if (preview) NaoAte = 0;
            PlayUi(ButtonSound, 0.5f);
            return;
        }
        if (!GraphicsSettings.UiSounds || Volume <= 0f || Engine.GetMainLoop() is not SceneTree tree) return;
        ulong agora = Time.GetTicksMsec();
        if (!preview && agora - NaoAte < 60) return;
        NaoAte = agora;

        // A missing OGG is cached as null and then falls back to the GRF button sound.
        if (!Ogg.TryGetValue(escolhido, out var stream))
        {
            string path = ClientConfig.Fora($"assets/sons/interface/{escolhido}.ogg");
            stream = File.Exists(path) ? AudioStreamOggVorbis.LoadFromFile(path) : null;
            Ogg[escolhido] = stream;
        }
        if (stream is null) { PlayUi(ButtonSound, 0.5f); return; }

        // Only the last preview is tracked, so starting one cuts the one before.
        if (preview && GodotObject.IsInstanceValid(Preview))   // longo demais: corta o anterior
        {
            Preview!.Stop();
            Preview.QueueFree();
        }
        var player = new AudioStreamPlayer { Stream = stream, VolumeDb = Mathf.LinearToDb(0.55f), Bus = "Efeitos" };
        tree.Root.AddChild(player);
        player.Finished += player.QueueFree;
        player.Play();
        Preview = player;
    }

    private static AudioStreamWav? CarregarWav(string normalized)
    {
        // Paths are normalized before lookup, so different spellings share one cache entry.
        string key = GrfArchive.NormalizePath(normalized);
        if (Cache.TryGetValue(key, out var w)) return w;
        byte[]? data = Vfs.Read(key);
        return Cache[key] = data is not null ? DecodificarWav(data) : null;
    }

    private static AudioStreamWav? DecodificarWav(byte[] data)
    {
        try
        {
            // Anything shorter than a 44-byte header or not starting with RIFF is rejected.
            if (data.Length < 44 || data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F') return null;
            // Chunks start after the 12-byte RIFF header; values stay at these defaults if no fmt
            // chunk appears.
            int offset = 12;
            int channels = 1, rate = 22050, bits = 16, format = 1;
            byte[]? pcm = null;
            while (offset + 8 <= data.Length)
            {
                string chunk = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                if (size < 0) break;
                int body = offset + 8;
                if (chunk == "fmt ")
                {
                    format = BitConverter.ToInt16(data, body);
                    channels = BitConverter.ToInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    // Bits per sample sits 14 bytes into the fmt chunk.
                    bits = BitConverter.ToInt16(data, body + 14);
                }
                else if (chunk == "data")
                {
                    // The data chunk is cut to the bytes actually present.
                    size = Math.Min(size, data.Length - body);
                    pcm = new byte[size];
                    System.Buffer.BlockCopy(data, body, pcm, 0, size);
                }
                // Chunks are padded to even length: a 7-byte chunk advances 8 + 7 + 1 = 16 bytes.
                offset = body + size + (size & 1);
            }
            // Only PCM (format 1) is accepted.
            if (pcm is null || format != 1) return null;
            // WAV 8-bit é unsigned; o formato do Godot é signed
            if (bits == 8)
                for (int i = 0; i < pcm.Length; i++) pcm[i] = (byte)(pcm[i] - 128);
            return new AudioStreamWav { Data = pcm, Format = bits == 8 ? AudioStreamWav.FormatEnum.Format8Bits : AudioStreamWav.FormatEnum.Format16Bits, MixRate = rate, Stereo = channels == 2 };
        }
        catch (System.Exception e) { Log.Warn("WAV invalido: " + e.Message); return null; }
    }
}
