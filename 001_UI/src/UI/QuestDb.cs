/*
 * Loads navigation data once from a JSON file into static lists and indexes, then answers two
 * queries: which monsters spawn on a map, sorted by level, and which exit to take next to reach a
 * target map. Ler is lazy and is called by both DoMapa and ProximoPortal, so callers need not load
 * first. Portais holds ordinary portals, which have an empty NPC name, together with NPC warps.
 * ProximoPortal first searches with ordinary portals only and allows NPC warps only when no such
 * route exists.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

// Base de navegação lida de res://data/navegacao.json:
//   - mobs   → em quais mapas cada monstro nasce, com que nível
//   - npcs   → posição de cada NPC nos mapas
//   - portais / por_npc → grafo de saídas entre mapas
public static class NavegacaoDb
{
    public sealed class Mob
    {
        public int Id, Nivel, NivelDoElemento;
        public string Nome, Elemento, Raca, Tamanho;
        public bool Chefe;
        /// <summary>
        /// Each entry holds a map name and the Alpha value from the spawn entry; the same pair is
        /// also indexed by map in _mobsPorMapa.
        /// </summary>
        public List<(string Mapa, int Alpha)> Mapas = new();
    }

    public sealed class Npc
    {
        public string Nome, Mapa;
        public int X, Y;
    }

    public static readonly List<Mob> Mobs = new();
    public static readonly List<Npc> Npcs = new();

    // Saídas de cada mapa: (x, y, mapa destino, nome do NPC portal; vazio nos portais comuns).
    public static readonly Dictionary<string, List<(int X, int Y, string Destino, string Npc)>> Portais =
        new(System.StringComparer.OrdinalIgnoreCase);

    // Traduz termos conhecidos da base (elemento, raça, tamanho); o resto volta como veio.
    private static readonly Dictionary<string, string> en_ptbr = new()
    {
        ["Neutral"] = "Neutro", ["Water"] = "Agua", ["Earth"] = "Terra", ["Fire"] = "Fogo", ["Wind"] = "Vento",
        ["Poison"] = "Veneno", ["Holy"] = "Sagrado", ["Dark"] = "Sombrio", ["Ghost"] = "Fantasma", ["Undead"] = "Maldito",
        ["Formless"] = "Amorfo", ["Brute"] = "Bruto", ["Plant"] = "Planta", ["Insect"] = "Inseto",
        ["Fish"] = "Peixe", ["Demon"] = "Demonio", ["Demihuman"] = "Humanoide", ["Angel"] = "Anjo",
        ["Dragon"] = "Dragao", ["Small"] = "Pequeno", ["Medium"] = "Medio", ["Large"] = "Grande" };
    /// <summary>
    /// Null becomes an empty string. A known term is mapped first and then passed through Lang.T,
    /// e.g. "Fire" → "Fogo" → Lang.T("Fogo"); an unknown term is returned unchanged without Lang.T.
    /// </summary>
    public static string Traduz(string s) => en_ptbr.TryGetValue(s ?? "", out var t) ? Lang.T(t) : s ?? "";

    /// <summary>
    /// Index from map name (case-insensitive) to every mob spawning there with its Alpha; it is
    /// filled only by Ler.
    /// </summary>
    private static readonly Dictionary<string, List<(Mob Mob, int Alpha)>> _mobsPorMapa = new(System.StringComparer.OrdinalIgnoreCase);
    private static bool _carregado;

    public static void Ler()
    {
        if (_carregado) return;
        // The flag is set before parsing, so a failed read is not retried on later calls; whatever
        // was added before the failure stays in the collections.
        _carregado = true;
        try
        {
            var r = Json.ParseString(FileAccess.GetFileAsString("res://data/navegacao.json")).AsGodotDictionary();

            foreach (var n in r["mobs"].AsGodotArray())
            {
                var m = n.AsGodotArray();
                // Mob entries are positional arrays: id, name, level, element, element level,
                // race, size, boss flag (any nonzero value means boss), then at index 8 a list of
                // [map, alpha] spawns.
                var mb = new Mob { Id = m[0].AsInt32(), Nome = m[1].AsString(), Nivel = m[2].AsInt32(),
                    Elemento = m[3].AsString(), NivelDoElemento = m[4].AsInt32(), Raca = m[5].AsString(),
                    Tamanho = m[6].AsString(), Chefe = m[7].AsInt32() != 0 };
                foreach (var sp in m[8].AsGodotArray())
                {
                    var a = sp.AsGodotArray();
                    string mapa = a[0].AsString();
                    int alpha = a[1].AsInt32();
                    mb.Mapas.Add((mapa, alpha));
                    if (!_mobsPorMapa.TryGetValue(mapa, out var l)) _mobsPorMapa[mapa] = l = new();
                    l.Add((mb, alpha));
                }
                Mobs.Add(mb);
            }

            foreach (var n in r["npcs"].AsGodotArray())
            {
                var a = n.AsGodotArray();
                // NPC entries are [name, map, x, y]; the name is converted with Enc.ToDisplay.
                Npcs.Add(new Npc { Nome = Enc.ToDisplay(a[0].AsString()), Mapa = a[1].AsString(), X = a[2].AsInt32(), Y = a[3].AsInt32() });
            }

            // Only "portais" and "por_npc" are checked for presence; "mobs" and "npcs" are read
            // directly.
            if (r.ContainsKey("portais"))
                foreach (var n in r["portais"].AsGodotArray())
                {
                    var a = n.AsGodotArray();
                    string mp = a[0].AsString();
                    if (!Portais.TryGetValue(mp, out var l)) Portais[mp] = l = new();
                    // Ordinary portal entries are [map, x, y, destination]; the empty NPC name is
                    // what ARota uses to tell them from NPC warps.
                    l.Add((a[1].AsInt32(), a[2].AsInt32(), a[3].AsString(), ""));
                }
            if (r.ContainsKey("por_npc"))
                foreach (var n in r["por_npc"].AsGodotArray())
                {
                    var a = n.AsGodotArray();
                    string mp = a[0].AsString();
                    if (!Portais.TryGetValue(mp, out var l)) Portais[mp] = l = new();
                    // NPC warps take the NPC name from index 6; indexes 4 and 5 are not read.
                    l.Add((a[1].AsInt32(), a[2].AsInt32(), a[3].AsString(), Enc.ToDisplay(a[6].AsString())));
                }
        }
        catch (System.Exception e) { Log.Warn("navegacao.json: " + e.Message); }
    }

    public static List<(Mob Mob, int Alpha)> DoMapa(string mapa)
    {
        Ler();
        // Dropping ".gat" makes "prontera.gat" and "prontera" hit the same entry. Each call
        // returns a new list sorted by ascending level, or an empty list for an unknown map.
        return _mobsPorMapa.TryGetValue((mapa ?? "").Replace(".gat",""), out var l)
            ? l.OrderBy(t => t.Mob.Nivel).ToList()
            : new();
    }

    // BFS pelo grafo de portais até um mapa-destino; devolve false só se não for alcançável.
    public static bool ProximoPortal(string de, string ate,
        out int x, out int y, out string proximo, out int mapasQueFaltam, out string npc)
    {
        Ler();
        // 1º: só portais comuns. Se não houver caminho só por eles, inclui também os portais de NPC.
        if (ARota(de, ate, false, out x, out y, out proximo, out mapasQueFaltam, out npc)) return true;
        // The second search runs again from the start, and its out values replace those from the
        // failed first pass.
        return ARota(de, ate, true, out x, out y, out proximo, out mapasQueFaltam, out npc);
    }

    private static bool ARota(string de, string ate, bool usarPontos,
        out int x, out int y, out string proximo, out int mapasQueFaltam, out string npc)
    {
        // These are the out values returned when the target is never reached.
        x = y = 0; proximo = ""; mapasQueFaltam = 0; npc = "";
        // For each map reached, this records the first exit taken from the start map, that exit's
        // destination, the hop count and the NPC name of that first exit; the start map has 0
        // hops.
        var visto = new Dictionary<string, (int X, int Y, string Em, int Saltos, string Npc)>(System.StringComparer.OrdinalIgnoreCase)
        { [de] = (0, 0, "", 0, "") };
        var fila = new Queue<string>();
        fila.Enqueue(de);
        while (fila.Count > 0)
        {
            string atual = fila.Dequeue();
            var info = visto[atual];
            if (atual.Equals(ate, System.StringComparison.OrdinalIgnoreCase))
            {
                x = info.X; y = info.Y; proximo = info.Em; mapasQueFaltam = info.Saltos; npc = info.Npc;
                // When de equals ate, the start map is matched at 0 hops and the method returns
                // false with the zeroed outputs.
                return info.Saltos > 0;
            }
            if (!Portais.TryGetValue(atual, out var saidas)) continue;
            foreach (var (px, py, prox, semNome) in saidas)
            {
                // Breadth-first order means the first time a map is found is through the fewest
                // hops, so later routes to it are ignored.
                if (visto.ContainsKey(prox)) continue;
                // In the first pass, exits with an NPC name are skipped.
                if (!usarPontos && semNome.Length > 0) continue;
                // Example: A at 0 hops has an exit at (10,20) to B, so B stores (10,20,"B",1,npc).
                // From B to C, C copies B's first exit and stores 2 hops, so reaching C means
                // walking to (10,20) on A, with 2 maps still to cross.
                visto[prox] = info.Saltos == 0 ? (px, py, prox, 1, semNome) : (info.X, info.Y, info.Em, info.Saltos + 1, info.Npc);
                fila.Enqueue(prox);
            }
        }
        return false;
    }
}
