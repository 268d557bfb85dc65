using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;

namespace EvneVik.Effects;

/// <summary>Sons do sistema (abrir e fechar armazém e afins): OGG em assets/sons/interface, sem posição no mundo.</summary>
public static class SystemSound
{
    private static readonly Dictionary<string, AudioStream> Carregados = new();

    /// <summary>Toca assets/sons/interface/<paramref name="nome"/>.ogg; sem o arquivo, fica em silêncio.</summary>
    public static void Tocar(string nome, float volume = 1f)
    {
        if (!GraphicsSettings.UiSounds || SoundManager.Volume <= 0f || Engine.GetMainLoop() is not SceneTree tree) return;
        // Missing files are cached as null, so the disk is checked once per name.
        if (!Carregados.TryGetValue(nome, out var som))
        {
            string caminho = ClientConfig.Fora($"assets/sons/interface/{nome}.ogg");
            Carregados[nome] = som = File.Exists(caminho) ? AudioStreamOggVorbis.LoadFromFile(caminho) : null;
        }
        if (som == null) return;
        // The volume is scaled by the master volume.
        var player = new AudioStreamPlayer { Stream = som, VolumeDb = Mathf.LinearToDb(volume * SoundManager.Volume), Bus = "Efeitos" };
        tree.Root.AddChild(player);
        player.Finished += player.QueueFree;
        player.Play();
    }
}
