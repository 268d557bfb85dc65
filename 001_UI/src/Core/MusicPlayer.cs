/*
 * Plays background music on two AudioStreamPlayers that crossfade on each track change. PlayMap
 * maps a map name to a file through a table loaded once, and Play finds the mp3 in a BGM folder
 * and hands it to StartTrack. _Process drives the fade and, after a track played without repeat
 * ends, brings back the last map's music. The static calls work through Instance, which is set in
 * _Ready, and play nothing before it exists.
 */
using Godot;
using EvneVik.Data;

namespace EvneVik.Core;

// trilhas na pasta BGM do client (musicas_mapas.txt = mp3nametable do client, musicas_extras.txt)
public partial class MusicPlayer : Node
{
    public static MusicPlayer Instance { get; private set; }

    private const double Fade = 1.5;

    private AudioStreamPlayer _a, _b;
    private string _current;
    private double _fade = -1; // -1 parado, >=0 progresso de transicao A->B
    private bool _umaVez;      // a trilha atual toca uma vez e, pronta, a do mapa volta

    public override void _Ready()
    {
        Instance = this;
        // Always keeps fades and the one-shot return going while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _a = new AudioStreamPlayer { Bus = "Musica" };
        _b = new AudioStreamPlayer { Bus = "Musica" };
        AddChild(_a); AddChild(_b);
    }

    private static System.Collections.Generic.Dictionary<string, string> _maps;

    // mp3nametable: linhas "mapa.rsw#musica.mp3"
    private static void LoadTable()
    {
        // _maps is assigned before reading, so with both tables missing it stays empty for good
        // and every map falls back to 01.
        if (_maps != null) return;
        _maps = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // a tabela do client (pack) mais musicas que o pack nao tem (musicas_extras)
        var table = ClientData.ReadTable("musicas_mapas.txt", @"data\mp3nametable.txt");
        var extras = ClientData.ReadTable("musicas_extras.txt", null);
        if (table == null && extras == null) return;
        // Extras come after the client table, so a map listed in both takes the extra entry.
        string txt = (table != null ? Enc.Latin1.GetString(table) : "") + "\n"
            + (extras != null ? Enc.Latin1.GetString(extras) : "");
        foreach (var raw in txt.Split('\n'))
        {
            // Trim also drops the \r of CRLF lines. The key loses .rsw and matches
            // case-insensitively.
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//")) continue;
            var parts = line.Split('#');
            if (parts.Length < 2) continue;
            string map = parts[0].Trim().Replace(".rsw", "", System.StringComparison.OrdinalIgnoreCase);
            _maps[map] = parts[1].Trim();
        }
        Log.Info($"BGM: {_maps.Count} mapas no mp3nametable");
    }

    private static string _tocouPorUltimo;

    public static void PlayMap(string map)
    {
        LoadTable();
        map = (map ?? "").Replace(".gat", "").Replace(".rsw", "");
        _tocouPorUltimo = map;
        // mapa de instancia: tira o prefixo de 3 digitos (0011@tower -> 1@tower)
        int at = map.LastIndexOf('@');
        // For "0011@tower", at = 4, so Remove(0, 3) leaves "1@tower".
        if (at >= 4) map = map.Remove(at - 4, 3);
        Play(_maps.TryGetValue(map, out var f) ? f : "01");
    }

    // volta a tocar a trilha do ultimo mapa
    public static void VoltarAoMapa()
    {
        if (_tocouPorUltimo != null) PlayMap(_tocouPorUltimo);
    }

    // file: caminho ou nome da trilha ("room_2\Christmas_Town.mp3"), so o nome do arquivo conta
    public static void Play(string file, bool repetir = true)
    {
        if (Instance == null || string.IsNullOrWhiteSpace(file)) return;
        // Cleared first, so any call, even one that returns early, cancels a pending return to the
        // map music.
        Instance._umaVez = false;
        var parts = file.Replace('/', '\\').Replace("\\\\", "\\").Split('\\');
        string name = System.IO.Path.GetFileName(parts[parts.Length - 1]);
        if (!name.EndsWith(".mp3", System.StringComparison.OrdinalIgnoreCase)) name += ".mp3";
        string found = System.IO.Path.Combine(ClientConfig.ClientPath, "BGM", name);
        if (!System.IO.File.Exists(found))
            found = System.IO.Path.Combine(ClientConfig.ResolveFolder("client"), "BGM", name);
        // The current file keeps playing rather than restarting.
        if (string.Equals(found, Instance._current, System.StringComparison.OrdinalIgnoreCase)) return;
        if (!System.IO.File.Exists(found))
        {
            Log.Warn("BGM nao encontrada: " + found);
            return;
        }
        try
        {
            var s = new AudioStreamMP3 { Data = System.IO.File.ReadAllBytes(found), Loop = repetir };
            Instance.StartTrack(s);
            Instance._current = found;
            Instance._umaVez = !repetir;
        }
        catch (System.Exception e) { Log.Warn("Falha ao tocar " + found + ": " + e.Message); }
    }

    public static void Stop()
    {
        if (Instance == null) return;
        Instance._current = null;
        Instance.StartTrack(null);
    }

    // crossfade simples: a nova entra no outro player e os dois cruzam
    private void StartTrack(AudioStream s)
    {
        (_a, _b) = (_b, _a);
        // After the swap, _b holds the outgoing track. A null stream just stops _a, so the old
        // track fades to silence.
        _a.Stream = s;
        _a.VolumeDb = -40f;
        if (s != null) _a.Play(); else _a.Stop();
        _fade = 0;
    }

    public override void _Process(double delta)
    {
        if (_fade < 0)
        {
            // Only checked while no fade runs.
            if (_umaVez && !_a.Playing)
            {
                _umaVez = false;
                VoltarAoMapa();
            }
            return;
        }
        _fade += delta;
        // t climbs from 0 to 1 over Fade seconds. At t = 0.5 both players sit near -6 dB, and the
        // 0.0001 floor keeps LinearToDb finite at about -80 dB.
        float t = (float)System.Math.Clamp(_fade / Fade, 0.0, 1.0);
        if (_a.Playing) _a.VolumeDb = Mathf.LinearToDb(Mathf.Max(0.0001f, t));
        if (_b.Playing) _b.VolumeDb = Mathf.LinearToDb(Mathf.Max(0.0001f, 1f - t));
        if (t >= 1)
        {
            _b.Stop();
            _fade = -1;
        }
    }
}
