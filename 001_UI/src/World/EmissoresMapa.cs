/*
 * Builds a map's background particle clouds from its effecttool script, which is read as text with
 * regular expressions rather than run as Lua. Montar parses the emitters and groups them by
 * texture and blend mode. It makes one MultiMeshInstance3D per group, with instances scattered
 * once inside each emitter's radius. The shader then pulses each particle over its own lifetime.
 * Shaders are shared per blend mode and billboard flag through a locked static cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;
using static EvneVik.Core.SN;

namespace EvneVik.World;

/// Emissores de partículas de fundo de cada mapa. As posições (escala 0,2)
/// e os parâmetros saem do tool de efeitos, effecttool\mapa.lub.
public static class EmissoresMapa
{
    public static Node3D Montar(string mapa, Gnd gnd)
    {
        byte[] lub = Vfs.Read("data\\luafiles514\\lua files\\effecttool\\" + mapa + ".lub");
        // Returns null for a missing or empty file, or one whose first byte is 27. Everything else
        // is parsed as text.
        if (lub == null || lub.Length == 0 || lub[0] == 27)
            return null;
        // Latin1 maps each byte to one char. CRLF becomes LF because the block and field patterns
        // anchor on \n.
        List<Emissor> itens = Ler(Encoding.Latin1.GetString(lub).Replace("\r\n", "\n"));
        if (itens.Count == 0)
            return null;

        // Emitters with the same lower-cased texture and mode share one MultiMesh and one
        // material. Mode 1 emitters and emitters without a texture are dropped.
        Dictionary<(string textura, int modo), List<Emissor>> grupos = new();
        foreach (Emissor item in itens)
        {
            if (string.IsNullOrEmpty(item.Textura) || Modo(item) == 1)
                continue;
            (string, int) chave = (item.Textura.ToLowerInvariant(), Modo(item));
            if (!grupos.TryGetValue(chave, out List<Emissor> g))
                grupos[chave] = g = new List<Emissor>();
            g.Add(item);
        }

        Node3D n = new() { Name = "EmissoresMapa" };
        // Seeded from the map name, so the scatter repeats within one process. .NET randomizes
        // string hash codes per process, so it can differ between runs.
        System.Random rnd = new(mapa.GetHashCode());
        int qtd = 0;
        foreach (((string textura, int modo), List<Emissor> grupo) in grupos)
        {
            Texture2D tex = ResourceCache.GetTexture("data\\texture\\" + textura, true);
            if (tex == null)
            {
                Log.Warn("Emissor do mapa sem textura: " + textura);
                continue;
            }
            // One instance per allowed particle. A maxcount of 0 or less still gets one.
            int total = 0;
            foreach (Emissor item in grupo)
                total += Math.Max(1, item.Maximo);

            MultiMesh mm = new()
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
                Mesh = new QuadMesh() { Size = Vector2.One },
                InstanceCount = total,
            };
            int i = 0;
            foreach (Emissor item in grupo)
            {
                // Script coordinates are scaled by 0.2 and shifted by the ground's width and
                // height on X and Z. Y is only scaled.
                Vector3 origem = new(item.Posicao.X * 0.2f + gnd.Width, item.Posicao.Y * 0.2f,
                                     item.Posicao.Z * 0.2f + gnd.Height);
                for (int c = 0, fim = Math.Max(1, item.Maximo); c < fim; c++)
                {
                    Vector3 offset = origem + new Vector3(Espalhar(rnd, item.Raio.X), Espalhar(rnd, item.Raio.Y),
                                                          Espalhar(rnd, item.Raio.Z)) * 0.2f;
                    // Example: size (10, 20) gives 2 to 4 units. When Y is smaller than X, every
                    // instance gets X.
                    float tam = Mathf.Lerp(item.Tamanho.X, Mathf.Max(item.Tamanho.X, item.Tamanho.Y),
                                           (float)rnd.NextDouble()) * 0.2f;
                    mm.SetInstanceTransform(i, new Transform3D(
                        Basis.Identity.Scaled(Vector3.One * tam), offset));
                    mm.SetInstanceColor(i, item.Cor);
                    // x = fase inicial, y = vida: INSTANCE_CUSTOM do shader.
                    float vida = Mathf.Max(0.5f, Mathf.Lerp(item.Vida.X, item.Vida.Y, (float)rnd.NextDouble()));
                    mm.SetInstanceCustomData(i, new Color((float)rnd.NextDouble() * vida, vida, 0f, 0f));
                    i++;
                }
            }
            qtd += total;

            // The whole group takes the billboard flag of its first emitter.
            var mat = new ShaderMaterial { Shader = ShaderDe(modo, grupo[0]) };
            mat.SetShaderParameter(SN.De("tex"), tex);
            // The bounds cover the whole map plus 50 units on each side and 200 units up and down.
            n.AddChild(new MultiMeshInstance3D
            {
                Name = "Emissores",
                Multimesh = mm,
                MaterialOverride = mat,
                CustomAabb = new Aabb(new Vector3(-50, -200, -50),
                    new Vector3(gnd.Width * 2 + 100, 400, gnd.Height * 2 + 100)),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Layers = 2,
            });
        }
        Log.Info($"  {itens.Count} emissores do mapa (effecttool), {qtd} particulas");
        // If no group found its texture, the empty node is freed and null is returned.
        if (n.GetChildCount() == 0)
        {
            n.Free();
            return null;
        }
        return n;
    }

    private static float Espalhar(System.Random rnd, float raio) => ((float)rnd.NextDouble() * 2 - 1) * raio;

    /// <summary>
    /// destmode 2 wins even when srcmode is 9. Example: srcmode 9 with destmode 6 gives 1, and
    /// srcmode 5 with destmode 6 gives 2.
    /// </summary>
    private static int Modo(Emissor item)
    {
        if (item.ModoDestino == 2) return 0;
        if (item.ModoOrigem == 9) return 1;
        return 2;
    }

    /// modo: 0 = aditivo, 1 = multiplicativo, 2 = mista.
    private static Shader ShaderDe(int modo, Emissor primeiro)
    {
        (int modo, bool horizontal) chave = (modo, primeiro.Billboard);
        Shader sh;
        // The lock guards the static cache shared by all maps.
        lock (Shaders)
        {
            if (Shaders.TryGetValue(chave, out sh))
                return sh;
            // Multiplicative mode mixes toward white by alpha, so see-through parts leave what is
            // behind unchanged.
            string blend = modo == 0 ? "blend_add" : modo == 1 ? "blend_mul" : "blend_mix";
            // Keeps the instance position but takes the camera's rotation, then reapplies the
            // scale read from the model matrix column lengths, so each quad faces the camera at
            // its random size.
            string vertex = primeiro.Billboard
                ? "MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]); MODELVIEW_MATRIX = MODELVIEW_MATRIX * mat4(vec4(length(MODEL_MATRIX[0].xyz), 0.0, 0.0, 0.0), vec4(0.0, length(MODEL_MATRIX[1].xyz), 0.0, 0.0), vec4(0.0, 0.0, length(MODEL_MATRIX[2].xyz), 0.0), vec4(0.0, 0.0, 0.0, 1.0));"
                : "";
            // t is the particle's place in its cycle, from 0 to 1. brilho = clamp(sin(t·π)·2.5)
            // fades in and out at the ends: t = 0.05 gives about 0.39, and t = 0.5 gives 1.
            string code =
                "shader_type spatial;\n" +
                $"render_mode unshaded, cull_disabled, depth_draw_never, {blend};\n" +
                "uniform sampler2D tex : source_color, filter_linear_mipmap;\n" +
                "varying float brilho;\n" +
                "void vertex() {\n" +
                "    float t = fract((TIME + INSTANCE_CUSTOM.x) / max(INSTANCE_CUSTOM.y, 0.1));\n" +
                "    brilho = clamp(sin(t * 3.14159) * 2.5, 0.0, 1.0);\n" +
                $"    {vertex}\n" +
                "}\n" +
                "void fragment() {\n" +
                "    vec4 t = texture(tex, UV);\n" +
                "    float a = clamp(t.a * COLOR.a * 2.5, 0.0, 1.0) * brilho;\n" +
                (modo == 1
                    ? "    ALBEDO = mix(vec3(1.0), t.rgb * COLOR.rgb, a);\n"
                    : "    ALBEDO = t.rgb * COLOR.rgb; ALPHA = a;\n") +
                "}";
            sh = new Shader { Code = code };
            Shaders[chave] = sh;
        }
        return sh;
    }

    /// <summary>
    /// Each block is a one-tab entry "[n] = { ... }". Its fields are two-tab lines "name = value",
    /// where the value is a brace table, a quoted string or a number. Blocks without maxcount are
    /// skipped.
    /// </summary>
    private static List<Emissor> Ler(string texto)
    {
        List<Emissor> r = new();
        foreach (Match bloco in Blocos.Matches(texto))
        {
            Dictionary<string, string> c = new();
            foreach (Match m in Campos.Matches(bloco.Groups[1].Value))
                c[m.Groups[1].Value] = m.Groups[2].Value;
            if (!c.ContainsKey("maxcount"))
                continue;
            Emissor item = new()
            {
                Posicao = Vetor3(c, "pos"),
                Raio = Vetor3(c, "radius"),
                Direcao1 = Vetor3(c, "dir1"),
                Direcao2 = Vetor3(c, "dir2"),
                Gravidade = Vetor3(c, "gravity"),
                Tamanho = Vetor2(c, "size", new Vector2(10, 10)),
                Vida = Vetor2(c, "life", new Vector2(2, 3)),
                Taxa = Vetor2(c, "rate", new Vector2(1, 1)),
                Maximo = (int)Numero(c, "maxcount", 10),
                ModoOrigem = (int)Numero(c, "srcmode", 5),
                ModoDestino = (int)Numero(c, "destmode", 2),
                Velocidade = Numero(c, "speed", 0f),
                Billboard = Numero(c, "billboard_off", 0f) == 0f,
                Textura = c.TryGetValue("texture", out var t) ? t.Trim('"').Replace("\\\\", "\\") : null,
            };
            // Needs at least three 0..255 numbers. A fourth number sets alpha, otherwise alpha is
            // 1. Without colour the emitter stays white.
            if (Numeros(c, "color") is { Count: >= 3 } cor)
                item.Cor = new Color(cor[0] / 255f, cor[1] / 255f, cor[2] / 255f,
                                     cor.Count > 3 ? cor[3] / 255f : 1f);
            r.Add(item);
        }
        return r;
    }

    /// <summary>
    /// Collects every number after "] =" in order. Example: "{ [1] = 1.5, [2] = -3 }" yields 1.5
    /// and -3. A missing field gives an empty list.
    /// </summary>
    private static List<float> Numeros(Dictionary<string, string> c, string chave)
    {
        List<float> r = new();
        if (c.TryGetValue(chave, out string valor))
            foreach (Match m in Valores.Matches(valor))
                r.Add(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        return r;
    }

    /// <summary>
    /// A table value yields its first element. A plain value is parsed with invariant culture. A
    /// missing or unparsable value gives reserva.
    /// </summary>
    private static float Numero(Dictionary<string, string> c, string chave, float reserva)
    {
        if (!c.TryGetValue(chave, out string valor))
            return reserva;
        if (valor.StartsWith('{'))
        {
            List<float> l = Numeros(c, chave);
            return l.Count > 0 ? l[0] : reserva;
        }
        return float.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : reserva;
    }

    private static Vector3 Vetor3(Dictionary<string, string> c, string chave)
    {
        List<float> l = Numeros(c, chave);
        return l.Count >= 3 ? new Vector3(l[0], l[1], l[2]) : Vector3.Zero;
    }

    private static Vector2 Vetor2(Dictionary<string, string> c, string chave, Vector2 reserva)
    {
        List<float> l = Numeros(c, chave);
        // A single number fills both parts: "{ [1] = 4 }" gives (4, 4).
        return l.Count >= 2 ? new Vector2(l[0], l[1]) : l.Count == 1 ? new Vector2(l[0], l[0]) : reserva;
    }
    private static readonly Regex Blocos = new(@"\n\t\[\d+\] = \{(.*?)\n\t\}", RegexOptions.Singleline);

    private static readonly Regex Campos = new(@"\n\t\t(\w+) = (\{[^}]*\}|""[^""]*""|-?[\d.]+)",
        RegexOptions.Singleline);

    private static readonly Regex Valores = new(@"\] = (-?[\d.]+)");

    private static readonly Dictionary<(int, bool), Shader> Shaders = new();

    /// <summary>
    /// Field defaults match the fallbacks Ler passes.
    /// </summary>
    private sealed class Emissor
    {
        public Vector3 Posicao, Raio, Direcao1, Direcao2, Gravidade;
        public Vector2 Tamanho = new(10, 10), Vida = new(2, 3), Taxa = new(1, 1);
        public Color Cor = Colors.White;
        public int Maximo = 10, ModoOrigem = 5, ModoDestino = 2;
        public float Velocidade;
        public bool Billboard = true;
        public string Textura;
    }
}
