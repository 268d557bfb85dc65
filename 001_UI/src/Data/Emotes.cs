using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using EvneVik.Core;

namespace EvneVik.Data;

/// <summary>Os emotes novos, com modelo 3D. Cada um vem de um .glb na pasta models/emotes, e a
/// lista fica no emotes.json da pasta, para não ser preciso recompilar a cada emote. Cada item tem o
/// número, o arquivo, o comando e, se precisar, o que o arquivo não diz sozinho.</summary>
public static class Emotes
{
    /// <summary>Um emote 3D, como vem do emotes.json.</summary>
    public sealed class Emote
    {
        public int Numero;
        public string Arquivo, Comando, Nome, Icone;
        public float Altura = 2.1f, Tamanho = 1f, Duracao = 2.2f;
        public float Girar, GirarX = 180f, GirarY, GirarZ, Balancar;
        public string Animacao;

        /// <summary>
        /// A null Arquivo yields the emotes folder itself, not a file.
        /// </summary>
        public string Caminho => Path.Combine(ClientConfig.Fora("models/emotes"), Arquivo ?? "");
        public string CaminhoDoIcone => Icone == null ? null : Path.Combine(ClientConfig.Fora("models/emotes"), Icone);
    }

    static Dictionary<int, Emote> emotes;
    static Dictionary<string, Emote> porComando;
    static ulong escaneadoEm;
    static DateTime arquivoVisto;         // a versão do emotes.json lida; comparar o relógio é
                                          // comparar a versão em vez de reler o arquivo a cada teste

    public static IReadOnlyDictionary<int, Emote> Todos { get { Garantir(); return emotes; } }

    public static Emote De(int numero) { Garantir(); return emotes.TryGetValue(numero, out var e) ? e : null; }

    public static Emote DoComando(string comando)
    {
        Garantir();
        // comando must not be null.
        return porComando.TryGetValue(comando.ToLowerInvariant(), out var e) ? e : null;
    }

    /// <summary>Relê o emotes.json.</summary>
    public static void Recarregar() { emotes = null; Garantir(); }

    /// <summary>Confere o relógio do JSON, para um JSON editado com o jogo aberto aparecer sem
    /// reiniciar. O relógio é a versão: comparar a data evita reler o arquivo inteiro.</summary>
    static void Garantir()
    {
        var json = Path.Combine(ClientConfig.Fora("models/emotes"), "emotes.json");
        if (emotes != null)
        {
            // Confere no máximo uma vez por segundo, e só relê se o relógio do arquivo mudou.
            var agora = Time.GetTicksMsec();
            // At most one timestamp check per second; the unsigned difference works because
            // escaneadoEm starts at 0.
            if (agora - escaneadoEm < 1000) return;
            escaneadoEm = agora;
            // A missing file maps to default, so deleting emotes.json after a load triggers a
            // reload into an empty list.
            var visto = File.Exists(json) ? File.GetLastWriteTimeUtc(json) : default;
            if (visto == arquivoVisto) return;
        }

        // The timestamp is recorded before parsing, so a broken file is not parsed again until it
        // changes.
        arquivoVisto = File.Exists(json) ? File.GetLastWriteTimeUtc(json) : default;
        // Fresh dictionaries replace the old ones, so if parsing fails partway only the entries
        // read so far remain.
        emotes = new Dictionary<int, Emote>();
        porComando = new Dictionary<string, Emote>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(json)) { Log.Info("emotes: nao achei models/emotes/emotes.json"); return; }
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Keys starting with '_' and non-numeric keys are not emotes.
                if (prop.Name.StartsWith('_') || !int.TryParse(prop.Name, out var numero)) continue;
                var i = prop.Value;
                var e = new Emote
                {
                    Numero = numero, Arquivo = Texto(i, "arquivo"), Comando = Texto(i, "comando"),
                    Nome = Texto(i, "nome") ?? $"Emote {numero}", Icone = Texto(i, "icone"),
                    Animacao = Texto(i, "animacao"),
                    Altura = Float(i, "altura", 2.1f), Tamanho = Float(i, "tamanho", 1f),
                    Duracao = Float(i, "duracao", 2.2f), Girar = Float(i, "girar"),
                    GirarX = Float(i, "virar_x", 180f), GirarY = Float(i, "virar_y"), GirarZ = Float(i, "virar_z"),
                    Balancar = Float(i, "balancar"),
                };
                // Entries without arquivo are dropped. When two entries share a command, the later
                // one wins.
                if (e.Arquivo == null) continue;
                emotes[numero] = e;
                if (e.Comando != null) porComando[e.Comando] = e;
            }
            Log.Info($"emotes: {emotes.Count} carregados de emotes.json");
        }
        catch (Exception e) { Log.Warn("emotes.json: " + e.Message); }
    }

    /// <summary>
    /// A missing key or wrong JSON type gives null or the default instead of throwing.
    /// </summary>
    static string Texto(JsonElement e, string nome)
        => e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static float Float(JsonElement e, string nome, float padrao = 0)
        => e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : padrao;
}
