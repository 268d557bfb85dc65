/*
 * Maps the emote numbers of the packet to Emote records. The first query from any public method
 * loads the official table from the Godot resource file. It then merges the custom entries from
 * the emotes folder of the system directory on top, filling two static dictionaries, one by number
 * and one by command. Loading happens once, and nothing resets the dictionaries, so later edits to
 * either file are not seen. Images load on demand and are cached by name, and DoQuadro returns the
 * clickable list sorted by Ordem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using EvneVik.Core;
using FileAccess = Godot.FileAccess;

namespace EvneVik.Data;

/// <summary>Os emotes do cliente oficial: o que cada ident do pacote significa, lido de
/// data/emotes_ro.json, com os emotes nossos mesclados por cima.</summary>
public static class EmotesRo
{
    public sealed class Emote
    {
        public int Tipo;
        public int Quadro;            // emotions.tga, o índice do frame
        public int Ordem;             // emotion.lub: a ordem na janela
        public string Imagem;         // emotions/<Imagem>.png
        public string Nome;
        public string[] Comandos = Array.Empty<string>();
    }

    static Dictionary<int, Emote> emotes;
    static Dictionary<string, Emote> porComando;

    static void Garantir()
    {
        // A non-null dictionary marks the load as done, even when it failed or came back empty.
        if (emotes != null) return;
        emotes = new();
        porComando = new(StringComparer.OrdinalIgnoreCase);
        // When the official file is missing the method returns before merging, so the custom
        // emotes are not loaded either.
        if (!FileAccess.FileExists("res://data/emotes_ro.json"))
        { Log.Warn("emotes_ro.json nao encontrado"); return; }
        try
        {
            using var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://data/emotes_ro.json"));
            foreach (var prop in doc.RootElement.GetProperty("emotes").EnumerateObject())
            {
                if (!int.TryParse(prop.Name, out var tipo)) continue;
                // A missing "quadro", "ordem" or "comandos" property throws inside the try, which
                // ends the loop and keeps only the entries read before it.
                var e = new Emote
                {
                    Tipo = tipo,
                    Quadro = prop.Value.GetProperty("quadro").GetInt32(),
                    Ordem = prop.Value.GetProperty("ordem").GetInt32(),
                };
                var cmds = new List<string>();
                foreach (var c in prop.Value.GetProperty("comandos").EnumerateArray()) cmds.Add(c.GetString());
                e.Comandos = cmds.ToArray();
                emotes[tipo] = e;
                // TryAdd keeps the first emote seen for each command, so a later duplicate, custom
                // ones included, never takes it over.
                foreach (var c in cmds) porComando.TryAdd(c, e);
            }
        }
        catch (Exception e) { Log.Warn("emotes_ro.json: " + e.Message); }
        MesclarEmotesNossos();
    }

    /// <summary>emotes/emotes.json: os emotes nossos, com imagem. Sobrepoem a tabela oficial e entram
    /// na listagem depois dela.</summary>
    static void MesclarEmotesNossos()
    {
        var caminho = Path.Combine(ClientConfig.SystemDir, "emotes", "emotes.json");
        if (!File.Exists(caminho)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(caminho));
            // Custom entries get Ordem from 1000 upward in file order, placing them after any
            // official entry whose Ordem is below that.
            var prox = 1000;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (!int.TryParse(prop.Name, out var tipo)) continue;
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                // Ordem is taken before the image check, so a skipped entry still uses a number.
                // With three entries where the second lacks "imagem", the first gets 1000 and the
                // third 1002. Quadro -1 means no frame in the sheet.
                var e = new Emote { Tipo = tipo, Quadro = -1, Ordem = prox++ };
                if (prop.Value.TryGetProperty("imagem", out var im)) e.Imagem = im.GetString();
                if (prop.Value.TryGetProperty("nome", out var n)) e.Nome = n.GetString();
                var cmds = new List<string>();
                if (prop.Value.TryGetProperty("comandos", out var cs))
                    foreach (var c in cs.EnumerateArray()) cmds.Add(c.GetString());
                e.Comandos = cmds.ToArray();
                if (e.Imagem == null) continue;
                // A matching number replaces the official record, but the commands the official
                // record already registered still point to it.
                emotes[tipo] = e;
                foreach (var c in cmds) porComando.TryAdd(c, e);
            }
        }
        catch (Exception e) { Log.Warn("emotes nossos: " + e.Message); }
    }

    public static Emote De(int tipo)
    { Garantir(); return emotes.TryGetValue(tipo, out var e) ? e : null; }

    /// <summary>A imagem do emote, carregada de emotes/ e guardada por nome.</summary>
    static readonly Dictionary<string, Texture2D> cache = new();

    public static Texture2D Textura(Emote e)
    {
        if (e == null || e.Imagem == null) return null;
        if (cache.TryGetValue(e.Imagem, out var pronta)) return pronta;
        Texture2D t = null;
        var caminho = Path.Combine(ClientConfig.SystemDir, "emotes", e.Imagem);
        if (File.Exists(caminho))
        {
            var img = Image.LoadFromFile(caminho);
            if (img is not null) { img.GenerateMipmaps(); t = ImageTexture.CreateFromImage(img); }
        }
        // A null result is cached too, so a missing or unreadable image is not tried again.
        return cache[e.Imagem] = t;
    }

    /// <summary>
    /// Returns -1 both for an unknown number and for a custom emote.
    /// </summary>
    public static int Quadro(int tipo)
    { Garantir(); return emotes.TryGetValue(tipo, out var e) ? e.Quadro : -1; }

    /// <summary>
    /// Lookup ignores case because of the comparer given to porComando.
    /// </summary>
    public static Emote DoComando(string comando)
    { Garantir(); return porComando.TryGetValue(comando, out var e) ? e : null; }

    /// <summary>Os clicaveis, na ordem do emotion.lub.</summary>
    public static List<Emote> DoQuadro()
    {
        Garantir();
        var l = new List<Emote>();
        // Only entries with Ordem of zero or more are listed.
        foreach (var e in emotes.Values) if (e.Ordem >= 0) l.Add(e);
        l.Sort((a, b) => a.Ordem.CompareTo(b.Ordem));
        return l;
    }
}
