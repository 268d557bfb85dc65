namespace EvneVik.Resources;

using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.UI;

/// <summary>
/// Extrai para o disco tudo que um mapa referencia: o RSW, o GND, o GAT, os RSM dos
/// modelos e suas texturas, as texturas do chão, os sons e a água — tudo no layout
/// de data\ do cliente.
/// </summary>
public static class MapExtractor
{
    public static void Extract(string map)
    {
        // Replace is case-sensitive and strips the suffix anywhere in the name, so "prontera.gat"
        // and "prontera" give the same base, but ".RSW" is kept.
        map = map.Trim().Replace(".rsw", "").Replace(".gat", "");
        var pastas = new List<string> { $@"data\{map}.rsw", $@"data\{map}.gnd", $@"data\{map}.gat" };

        var rswBytes = Vfs.Read(pastas[0]);
        var gndBytes = Vfs.Read(pastas[1]);
        // Only RSW and GND are parsed. A missing GAT is still tried below and counted in fora.
        if (rswBytes == null || gndBytes == null)
        {
            Log.Warn($"[extrair] mapa {map} nao encontrado");
            return;
        }
        var rsw = Rsw.Load(rswBytes);
        var gnd = Gnd.Load(gndBytes);

        foreach (var textura in gnd.Textures)
            pastas.Add(@"data\texture\" + textura);

        // A model placed many times is read and parsed only once.
        var modelos = new HashSet<string>();
        foreach (var obj in rsw.Models)
            modelos.Add(obj.File);
        foreach (var nome in modelos)
        {
            var caminho = @"data\model\" + nome;
            pastas.Add(caminho);
            var bytes = Vfs.Read(caminho);
            // A missing model stays in pastas and is counted in fora.
            if (bytes == null) continue;

            try
            {
                foreach (var textura in Rsm.Load(bytes).Textures)
                    pastas.Add(@"data\texture\" + textura);
            }
            catch (Exception ex) { Log.Warn($"[extrair] modelo {nome}: {ex.Message}"); }
        }
        foreach (var s in rsw.Sounds)
            pastas.Add(@"data\wav\" + s.File);

        // as texturas animadas da água
        var water = gnd.ReadWater() ?? rsw.Water;
        var tipos = new HashSet<int>();
        if (water != null) tipos.Add(water.Type);
        var zonas = gnd.ReadWaterZones(out _, out _);
        if (zonas != null)
            foreach (var z in zonas) tipos.Add(z.Type);
        // There are 32 frames per water type, for example type 3 gives water300.jpg through
        // water331.jpg.
        foreach (var t in tipos)
            for (int i = 0; i < 32; i++)
                pastas.Add($@"data\texture\{Enc.Ko("워터")}\water{t}{i:00}.jpg");

        // o loading da tela de login deste mapa
        pastas.Add(LoginScreen.UiDir + $@"map\{map}.bmp");

        int ok = 0, fora = 0;
        var vistos = new HashSet<string>();
        foreach (var p in pastas)
        {
            // Ground and models often share textures, so each normalized path is extracted and
            // counted once.
            if (!vistos.Add(GrfArchive.NormalizePath(p))) continue;       // um cadastro por caminho
            if (Vfs.ExtractToDisk(p)) ok++; else fora++;
        }
        Log.Info($"[extrair] {map}: {ok} arquivos em client/data ({modelos.Count} modelos, {gnd.Textures.Count} texturas de chao), {fora} nao existem");
    }
}
