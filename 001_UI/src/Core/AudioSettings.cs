/*
 * Holds the master, effects, weather and music volumes as linear values plus a mute flag, all in
 * shared static state. Load and Save only copy these fields to and from the "audio" section of a
 * ConfigFile. Apply is what pushes them to the AudioServer, so it must run after Load or after any
 * change.
 */
using Godot;
namespace EvneVik.Core;

/// <summary>Volumes dos alto-falantes do jogo (0..1). Barramentos Godot (default_bus_layout.tres): Musica, Clima, Efeitos.</summary>
public static class AudioSettings
{
    public const string EffectsBus = "Efeitos";
    public const string WeatherBus = "Clima";
    public const string MusicBus = "Musica";
    public static float Master = 0.5f, Effects = 0.6f, Weather = 0.4f, Music = 0.5f;
    public static bool Muted;

    /// <summary>Devolve o índice do barramento; cria na hora se o layout antigo do projeto não tiver.</summary>
    private static int Bus(string name)
    {
        // A missing bus is appended at the end, renamed, and routed into Master, so later lookups
        // by name find it.
        int i = AudioServer.GetBusIndex(name);
        if (i >= 0) return i;
        AudioServer.AddBus();
        i = AudioServer.BusCount - 1;
        AudioServer.SetBusName(i, name);
        AudioServer.SetBusSend(i, "Master");
        return i;
    }
    /// <summary>
    /// At 0.001 or below the result is clamped to -80 dB, because LinearToDb(0) would give negative
    /// infinity; for example, 0.5 becomes about -6 dB.
    /// </summary>
    private static float Db(float lin) => lin <= 0.001f ? -80f : Mathf.LinearToDb(lin);

    public static void Apply()
    {
        // Bus 0 is the Master bus, and mute is set only there.
        AudioServer.SetBusVolumeDb(0, Db(Master));
        AudioServer.SetBusMute(0, Muted);
        AudioServer.SetBusVolumeDb(Bus(EffectsBus), Db(Effects));
        AudioServer.SetBusVolumeDb(Bus(WeatherBus), Db(Weather));
        AudioServer.SetBusVolumeDb(Bus(MusicBus), Db(Music));
    }

    public static void Load(ConfigFile cfg)
    {
        // Each value is read back as a double and narrowed to float; when the key is absent, the
        // field's current value is the fallback.
        Master = (float)(double)cfg.GetValue("audio", "master", Master);
        Effects = (float)(double)cfg.GetValue("audio", "effects", Effects);
        Weather = (float)(double)cfg.GetValue("audio", "weather", Weather);
        Music = (float)(double)cfg.GetValue("audio", "music", Music);
        Muted = (bool)cfg.GetValue("audio", "muted", Muted);
    }
    public static void Save(ConfigFile cfg)
    {
        cfg.SetValue("audio", "master", Master);
        cfg.SetValue("audio", "effects", Effects);
        cfg.SetValue("audio", "weather", Weather);
        cfg.SetValue("audio", "music", Music);
        cfg.SetValue("audio", "muted", Muted);
    }
}
