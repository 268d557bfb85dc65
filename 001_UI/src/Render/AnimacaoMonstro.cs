/*
 * Reads, writes, samples and applies per-bone keyframe animations for a monster model. Ler parses
 * the JSON beside the .glb into a case-insensitive map of animations with frames sorted by time,
 * and Gravar writes the same shape back with rounded numbers. Em blends the two frames around a
 * time into bone name → degrees, and Aplicar turns that into bone rotations on a Skeleton3D. The
 * caller must pass the same mexidos set on every call, so bones posed by the previous call are
 * returned to rest.
 */
using System.Linq;
using Godot;
using EvneVik.Core;

namespace EvneVik.Render;

/// Animacao por osso de um modelo de monstro, feita pelo editor (Ctrl+F11).
///
/// As rotacoes sao guardadas em GRAUS, por cima da pose de repouso de cada osso, ou
/// seja: uma pose zerada deixa a malha exatamente como o modelo sai.
///
/// O arquivo fica em models/monstros, com o nome do .glb seguido de _anim.json.
public sealed class AnimacaoMonstro
{
    public string Nome = "parado";
    /// <summary>
    /// Ler never stores less than 0.05 here. Em wraps or clamps time by this value.
    /// </summary>
    public float Duracao = 1f;
    public bool Repete = true;
    public readonly System.Collections.Generic.List<Quadro> Quadros = new();

    /// Acoes do jogo, em ordem, pra montar os botoes do editor.
    public static readonly string[] Conhecidas = { "parado", "andando", "atacando", "morrendo" };

    public sealed class Quadro
    {
        /// <summary>
        /// Time of the frame in seconds. Nothing checks that it lies inside Duracao.
        /// </summary>
        public float T;
        /// Nome do osso -> rotacao em graus, em cima da pose de repouso.
        public readonly System.Collections.Generic.Dictionary<string, Vector3> Poses = new(System.StringComparer.Ordinal);

        /// <summary>
        /// The copy gets its own dictionary, so editing its poses leaves the original frame
        /// untouched.
        /// </summary>
        public Quadro Copiar()
        {
            var c = new Quadro { T = T };
            foreach (var (osso, ang) in Poses) c.Poses[osso] = ang;
            return c;
        }
    }

    /// O arquivo de animacoes de um .glb em disco.
    public static string CaminhoDe(string arquivoGlb)
        => System.IO.Path.Combine(EvneVik.Core.ClientConfig.Fora("models/monstros"),
            System.IO.Path.GetFileNameWithoutExtension(arquivoGlb) + "_anim.json");

    /// As animacoes de um modelo. Vazio quando ele ainda nao tem nenhuma.
    public static System.Collections.Generic.Dictionary<string, AnimacaoMonstro> Ler(string arquivoGlb)
    {
        // Names are compared ignoring case, so "Parado" and "parado" share one slot and the later
        // one read wins.
        var lista = new System.Collections.Generic.Dictionary<string, AnimacaoMonstro>(System.StringComparer.OrdinalIgnoreCase);
        string caminho = CaminhoDe(arquivoGlb);
        // A model with no animation file yet gives an empty map, not an error.
        if (!System.IO.File.Exists(caminho)) return lista;

        // Any failure while reading or converting is only logged. Animations already filled in are
        // still returned.
        try
        {
            var raiz = Json.ParseString(System.IO.File.ReadAllText(caminho));
            if (raiz.VariantType != Variant.Type.Dictionary) return lista;
            if (!raiz.AsGodotDictionary().TryGetValue("animacoes", out var animacoes)
                || animacoes.VariantType != Variant.Type.Dictionary) return lista;

            foreach (Variant chave in animacoes.AsGodotDictionary().Keys)
            {
                var consulta = animacoes.AsGodotDictionary()[chave];
                if (consulta.VariantType != Variant.Type.Dictionary) continue;
                var c = consulta.AsGodotDictionary();

                var a = new AnimacaoMonstro { Nome = chave.AsString() };
                // A duracao of 0 in the file becomes 0.05.
                if (c.TryGetValue("duracao", out var dur)) a.Duracao = Mathf.Max(0.05f, dur.AsSingle());
                if (c.TryGetValue("repete", out var rep)) a.Repete = rep.AsBool();

                if (c.TryGetValue("quadros", out var qs) && qs.VariantType == Variant.Type.Array)
                {
                    foreach (Variant qv in qs.AsGodotArray())
                    {
                        if (qv.VariantType != Variant.Type.Dictionary) continue;
                        var qc = qv.AsGodotDictionary();
                        // A frame with no "t" is placed at time 0.
                        var q = new Quadro { T = qc.TryGetValue("t", out var t) ? t.AsSingle() : 0f };
                        if (qc.TryGetValue("poses", out var poses) && poses.VariantType == Variant.Type.Dictionary)
                        {
                            foreach (Variant osso in poses.AsGodotDictionary().Keys)
                            {
                                var ang = poses.AsGodotDictionary()[osso];
                                // Arrays with fewer than three angles are skipped, and entries
                                // after the third are ignored.
                                if (ang.VariantType == Variant.Type.Array && ang.AsGodotArray().Count >= 3)
                                {
                                    var v = ang.AsGodotArray();
                                    q.Poses[osso.AsString()] = new Vector3(v[0].AsSingle(), v[1].AsSingle(), v[2].AsSingle());
                                }
                            }
                        }
                        a.Quadros.Add(q);
                    }
                }
                // Em scans frames in this order and relies on it. List.Sort is not stable, so
                // frames with equal T may swap.
                a.Quadros.Sort((p, r) => p.T.CompareTo(r.T));
                lista[a.Nome] = a;
            }
            Log.Info($"Animacoes de {System.IO.Path.GetFileName(arquivoGlb)}: {string.Join(", ", lista.Keys)}");
        }
        catch (System.Exception ex) { Log.Warn($"{System.IO.Path.GetFileName(caminho)}: {ex.Message}"); }
        return lista;
    }

    public static void Gravar(string arquivoGlb, System.Collections.Generic.Dictionary<string, AnimacaoMonstro> animacoes)
    {
        var blocos = new Godot.Collections.Dictionary();
        foreach (var (nome, a) in animacoes)
        {
            var quadros = new Godot.Collections.Array();
            // OrderBy sorts only what is written. The list in memory keeps its order.
            foreach (Quadro q in a.Quadros.OrderBy(z => z.T))
            {
                var poses = new Godot.Collections.Dictionary();
                // Angles are kept to one decimal: 12.34 becomes 12.3.
                foreach (var (osso, ang) in q.Poses)
                    poses[osso] = new Godot.Collections.Array { Mathf.Round(ang.X * 10) / 10f, Mathf.Round(ang.Y * 10) / 10f, Mathf.Round(ang.Z * 10) / 10f };
                // Times are kept to hundredths: 0.456 becomes 0.46.
                quadros.Add(new Godot.Collections.Dictionary { { "t", Mathf.Round(q.T * 100) / 100f }, { "poses", poses } });
            }
            blocos[nome] = new Godot.Collections.Dictionary { { "duracao", Mathf.Round(a.Duracao * 100) / 100f }, { "repete", a.Repete }, { "quadros", quadros } };
        }

        var raiz = new Godot.Collections.Dictionary
        {
            { "_comentario", "Feito no editor de monstro (Ctrl+F11). Graus, por cima da pose de repouso do osso." },
            { "animacoes", blocos },
        };

        string caminho = CaminhoDe(arquivoGlb);
        // The folder is created when missing. The file is then fully overwritten, so animations
        // left out of the map are lost.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(caminho));
        System.IO.File.WriteAllText(caminho, Json.Stringify(raiz, "\t"));
        Log.Info($"[monstro] animacoes gravadas: {caminho}");
    }

    /// Pose no tempo. Repete volta pro inicio; senao para no ultimo quadro.
    public System.Collections.Generic.Dictionary<string, Vector3> Em(float tempo)
    {
        var pose = new System.Collections.Generic.Dictionary<string, Vector3>(System.StringComparer.Ordinal);
        if (Quadros.Count == 0) return pose;
        // A single frame is the pose at every time.
        if (Quadros.Count == 1) { foreach (var (o, v) in Quadros[0].Poses) pose[o] = v; return pose; }

        // With Duracao 1 and Repete set, 2.3 becomes 0.3 and -0.2 becomes 0.8.
        tempo = Repete ? Mathf.PosMod(tempo, Duracao) : Mathf.Clamp(tempo, 0f, Duracao);

        // The starting frame is the last one shifted back by Duracao, so a time before the first
        // frame blends in from the last. With frames at 0.2 and 0.8 and tempo 0.1, ta is -0.2, tb
        // is 0.2, and f is 0.75.
        Quadro a = Quadros[^1], b = Quadros[0];
        float ta = Quadros[^1].T - Duracao, tb = Quadros[0].T;
        for (int i = 0; i < Quadros.Count; i++)
        {
            if (Quadros[i].T > tempo) { b = Quadros[i]; tb = Quadros[i].T; break; }
            a = Quadros[i]; ta = Quadros[i].T;
            // Past the last frame, a repeating animation blends toward the first frame placed at T
            // plus Duracao. With tempo 0.9 that gives ta 0.8, tb 1.2 and f 0.25. Otherwise b
            // equals a, the span is zero and the last frame holds.
            if (i == Quadros.Count - 1) { b = Repete ? Quadros[0] : Quadros[^1]; tb = Repete ? Quadros[0].T + Duracao : Quadros[^1].T; }
        }

        float melhor = tb - ta;
        // A zero span, such as two frames at the same time, stays on frame a instead of dividing
        // by zero.
        float f = melhor <= 0.0001f ? 0f : Mathf.Clamp((tempo - ta) / melhor, 0f, 1f);
        // Smoothstep: 0.75 becomes 0.84375, while 0 and 1 stay put.
        f = f * f * (3f - 2f * f); // entrada e saida suaves

        // A bone present in only one of the two frames blends to or from zero, which is its rest
        // pose.
        foreach (string osso in a.Poses.Keys.Union(b.Poses.Keys))
        {
            Vector3 va = a.Poses.TryGetValue(osso, out var qa) ? qa : Vector3.Zero;
            Vector3 vb = b.Poses.TryGetValue(osso, out var qb) ? qb : Vector3.Zero;
            pose[osso] = va.Lerp(vb, f);
        }
        return pose;
    }

    /// Aplica uma pose. Os ossos mexidos antes voltam pro repouso primeiro.
    public static void Aplicar(Skeleton3D ossos, System.Collections.Generic.Dictionary<string, Vector3> pose,
        System.Collections.Generic.HashSet<int> mexidos)
    {
        if (ossos == null) return;

        // Only the rotation goes back to rest. Position and scale are not touched.
        foreach (int osso in mexidos)
            ossos.SetBonePoseRotation(osso, ossos.GetBoneRest(osso).Basis.GetRotationQuaternion());
        mexidos.Clear();

        // A null pose just clears the previous one.
        if (pose == null) return;
        foreach (var (nome, ang) in pose)
        {
            int osso = ossos.FindBone(nome);
            // Names the skeleton does not have are skipped and are not recorded.
            if (osso < 0) continue;

            // Repouso vezes a virada. A ordem nao e capricho: ao contrario, vira torcao.
            Quaternion repouso = ossos.GetBoneRest(osso).Basis.GetRotationQuaternion();
            Quaternion virada = Quaternion.FromEuler(new Vector3(
                Mathf.DegToRad(ang.X), Mathf.DegToRad(ang.Y), Mathf.DegToRad(ang.Z)));
            ossos.SetBonePoseRotation(osso, repouso * virada);
            // Recorded so the next call puts this bone back to rest first.
            mexidos.Add(osso);
        }
    }
}
