using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace EvneVik.Render;

/// <summary>
/// Reconhecimento de ossos humanos num rig arbitrário + geração de animações base
/// (parado/andando/atacando/morrendo).
///
/// Os eixos são descobertos medindo a posição global real dos ossos (forward
/// kinematics): girar 25° no eixo local k desloca o filho do osso, e o eixo que
/// mais desloca na direção `alvo` é o escolhido.
/// </summary>
public static class AnimacaoBase
{
    // aliases do humanoide -> partes canônicas
    private static readonly (string Parte, string[] Sinonimos)[] SinonimosDasPartes = new (string Parte, string[] Sinonimos)[]
    {
        ("coxa", new[]{"hip","upleg","upperleg","thigh"}),
        ("joelho", new[]{"knee","lowleg","lowerleg","shin","calf"}),
        ("pe", new[]{"ankle","foot"}),
        ("ombro", new[]{"shoulder","upperarm","uparm"}),
        ("cotovelo", new[]{"elbow","forearm","lowerarm","lowarm"}),
        ("mao", new[]{"wrist","hand"}),
        ("espinha", new[]{"spine","chest","torso","canter","center"}),
        ("cabeca", new[]{"head"}),
        ("pelve", new[]{"pelv","hips","hip_root"}),
    };

    /// <summary>
    /// Mapeia as partes canônicas aos ossos reais do esqueleto. Ossos de dedo, olho,
    /// mandíbula e auxiliares são ignorados; um "ombro" com "fore"/"lower" no nome
    /// não conta como ombro. O lado (L/R) vem do prefixo/sufixo do nome.
    /// </summary>
    public static Dictionary<string, string> Mapear(Skeleton3D? ossos)
    {
        var mapa = new Dictionary<string, string>(StringComparer.Ordinal);
        if (ossos == null) return mapa;
        for (int i = 0; i < ossos.GetBoneCount(); i++)
        {
            string nome = ossos.GetBoneName(i);
            string inf = nome.ToLowerInvariant();
            // These are substring tests, so any name containing these pieces is skipped, for
            // example "l_index1".
            if (inf.Contains("index") || inf.Contains("thumb") || inf.Contains("middle")
                || inf.Contains("ring") || inf.Contains("little") || inf.Contains("pinky")
                || inf.Contains("eye") || inf.Contains("jaw") || inf.Contains("_inv_")
                || inf.Contains("_con")) continue;
            string lado = Lado(inf);
            foreach (var (parte, sinon) in SinonimosDasPartes)
            {
                // The first part in table order whose synonym occurs in the name wins. Table order
                // therefore decides overlaps such as "hip" inside "hips".
                if (!sinon.Any(s => inf.Contains(s))) continue;
                if (parte == "ombro" && (inf.Contains("fore") || inf.Contains("lower"))) continue;
                string chave = lado.Length > 0 ? $"{parte}.{lado}" : parte;
                // The first bone found for a key keeps it. The break also stops this bone from
                // trying later parts.
                if (mapa.ContainsKey(chave)) break; // primeiro ganha
                mapa[chave] = nome;
                break;
            }
        }
        return mapa;
    }

    private static string Lado(string inf)
    {
        // Contains("left") already covers StartsWith("left"), and L is tested before R.
        // "upperarm_l" gives "L", so the key is "ombro.L".
        if (inf.StartsWith("l_") || inf.StartsWith("left") || inf.EndsWith("_l") || inf.EndsWith(".l") || inf.Contains("left")) return "L";
        if (inf.StartsWith("r_") || inf.StartsWith("right") || inf.EndsWith("_r") || inf.EndsWith(".r") || inf.Contains("right")) return "R";
        return "";
    }

    /// <summary>
    /// Qual eixo local do osso move o seu primeiro filho na direção `alvo`? Parte da
    /// pose de descanso, gira +25° em cada eixo sobre a rotação de repouso e mede o
    /// deslocamento global do filho; depois restaura a rotação original. Retorna
    /// (eixo 0..2, sinal +1/-1); (0, +1) se o osso ou o filho não existir.
    /// </summary>
    public static (int Eixo, float Sinal) EixoQueLeva(Skeleton3D ossos, string nomeOsso, Vector3 alvo)
    {
        int o = ossos.FindBone(nomeOsso);
        if (o < 0) return (0, 1f);
        int f = FilhoDe(ossos, o);
        if (f < 0) return (0, 1f);

        Quaternion poseOrig = ossos.GetBonePoseRotation(o);
        // Measuring from the rest pose keeps the result independent of the current animation.
        // poseOrig is put back at the end.
        ossos.ResetBonePose(o);
        // Global poses are recomputed only on this call, so each rotation needs one before its
        // reading.
        ossos.ForceUpdateAllBoneTransforms();
        Vector3 baseF = ossos.GetBoneGlobalPose(f).Origin;

        int eixoMelhor = 0;
        float melhor = 0f;
        float sinal = 1f;
        Quaternion descansoRot = ossos.GetBoneRest(o).Basis.GetRotationQuaternion();
        for (int k = 0; k < 3; k++)
        {
            Vector3 ang = Vector3.Zero;
            ang[k] = Mathf.DegToRad(25f);
            // The offset is applied on top of the rest rotation, so the 25 degrees turn about the
            // bone's own local axis k.
            ossos.SetBonePoseRotation(o, descansoRot * Quaternion.FromEuler(ang));
            ossos.ForceUpdateAllBoneTransforms();
            Vector3 direcao = ossos.GetBoneGlobalPose(f).Origin - baseF;
            float proj = direcao.Dot(alvo.Normalized());
            // The axis with the largest absolute projection is kept, with the sign saying which
            // way it leads. Ties keep the earlier axis, and if every projection is 0 the result is
            // (0, +1).
            if (Mathf.Abs(proj) > Mathf.Abs(melhor)) { melhor = proj; eixoMelhor = k; sinal = proj >= 0 ? 1f : -1f; }
        }
        ossos.SetBonePoseRotation(o, poseOrig);
        ossos.ForceUpdateAllBoneTransforms();
        return (eixoMelhor, sinal);
    }

    private static int FilhoDe(Skeleton3D ossos, int osso)
    {
        // The lowest-index child is used when a bone has several.
        for (int i = 0; i < ossos.GetBoneCount(); i++) if (ossos.GetBoneParent(i) == osso) return i;
        return -1;
    }

    /// <summary>
    /// As animações base para os ossos reconhecidos: parado, andando, atacando e
    /// morrendo. Cada pose guarda a rotação (graus, por eixo local) do osso real.
    /// </summary>
    public static Dictionary<string, AnimacaoMonstro> Gerar(Godot.Skeleton3D? ossos)
    {
        var d = new Dictionary<string, AnimacaoMonstro>(StringComparer.OrdinalIgnoreCase);
        if (ossos == null) return d;
        var mapa = Mapear(ossos);
        if (mapa.Count == 0) { Core.Log.Warn("[monstro] nao reconheci nenhum osso deste esqueleto"); return d; }
        // Keyed by "part|target", so the same bone measured against Up and against -Z gets two
        // entries.
        var cache = new Dictionary<string, (int eixo, float sinal)>(StringComparer.Ordinal);

        // PARADO: respiração leve (frente do humanoide em Godot = -Z).
        // Cada eixo é medido 1x e guardado no cache.
        var eixoFrente = new Vector3(0, 0, -1);
        var eixoCima = Vector3.Up;
        var parado = new AnimacaoMonstro { Nome = "parado", Duracao = 2.6f, Repete = true };
        for (int k = 0; k < 3; k++)
        {
            // Only the middle frame (1.3 s) has nonzero angles. Rot returns Zero for 0 degrees and
            // Par drops Zero, so the frames at 0 and 2.6 s carry no poses.
            float subindo = k == 1 ? 1f : 0f;
            var q = new AnimacaoMonstro.Quadro { T = k * 1.3f };
            Par(q, "espinha", Rot("espinha", -3 * subindo, eixoFrente, mapa, cache));
            Par(q, "cabeca", Rot("cabeca", 2.5f * subindo, eixoFrente, mapa, cache));
            Par(q, "ombro.L", Rot("ombro.L", 4 * subindo, eixoFrente, mapa, cache));
            Par(q, "ombro.R", Rot("ombro.R", 4 * subindo, eixoFrente, mapa, cache));
            parado.Quadros.Add(q);
        }
        d["parado"] = parado;

        // ANDANDO: 0.9s em quatro passadas iguais (0.225 s): coxas em oposição,
        // joelho dobrado no lado que vai para trás, braços na onda contrária e
        // espinha oscilando com o dobro da frequência.
        var andando = new AnimacaoMonstro { Nome = "andando", Duracao = 0.9f, Repete = true };
        // Five frames at 0, 0.225, 0.45, 0.675 and 0.9 s. phi runs 0 to 2π, so the last frame
        // repeats the first and the loop closes. passo is 0, 1, 0, -1, 0. The left knee bends only
        // at phi = π, and the right knee at 0 and 2π. The spine goes -4, -2, -4, -2, -4, which is
        // twice the stride frequency.
        for (int k = 0; k < 5; k++)
        {
            float phi = k * Mathf.Pi / 2f;
            float passo = Mathf.Sin(phi);
            float planta = Mathf.Max(0, -Mathf.Cos(phi));
            var q = new AnimacaoMonstro.Quadro { T = k * 0.225f };
            Par(q, "coxa.L", Rot("coxa.L", 26 * passo, eixoFrente, mapa, cache));
            Par(q, "coxa.R", Rot("coxa.R", -26 * passo, eixoFrente, mapa, cache));
            Par(q, "joelho.L", Rot("joelho.L", -30 * planta, eixoFrente, mapa, cache));
            Par(q, "joelho.R", Rot("joelho.R", -30 * Mathf.Max(0, Mathf.Cos(phi)), eixoFrente, mapa, cache));
            Par(q, "ombro.L", Rot("ombro.L", -18 * passo, eixoFrente, mapa, cache));
            Par(q, "ombro.R", Rot("ombro.R", 18 * passo, eixoFrente, mapa, cache));
            Par(q, "cotovelo.L", Rot("cotovelo.L", -12, eixoFrente, mapa, cache));
            Par(q, "cotovelo.R", Rot("cotovelo.R", -12, eixoFrente, mapa, cache));
            Par(q, "espinha", Rot("espinha", -4 + 2 * Mathf.Abs(passo), eixoFrente, mapa, cache));
            andando.Quadros.Add(q);
        }
        d["andando"] = andando;

        // ATACANDO: ~0.7s, sem repetir: recua o braço direito e golpeia, voltando ao repouso.
        var atacando = new AnimacaoMonstro { Nome = "atacando", Duracao = 0.7f, Repete = false };
        // Frames with no poses, at the start and end of the attack.
        atacando.Quadros.Add(new AnimacaoMonstro.Quadro { T = 0f });
        var wind = new AnimacaoMonstro.Quadro { T = 0.22f };
        Par(wind, "ombro.R", Rot("ombro.R", -70f, eixoFrente, mapa, cache));
        Par(wind, "cotovelo.R", Rot("cotovelo.R", -55f, eixoFrente, mapa, cache));
        Par(wind, "espinha", Rot("espinha", 8f, eixoFrente, mapa, cache));
        Par(wind, "cabeca", Rot("cabeca", -5f, eixoFrente, mapa, cache));
        atacando.Quadros.Add(wind);
        var golpe = new AnimacaoMonstro.Quadro { T = 0.36f };
        Par(golpe, "ombro.R", Rot("ombro.R", 55f, eixoFrente, mapa, cache));
        Par(golpe, "cotovelo.R", Rot("cotovelo.R", -10f, eixoFrente, mapa, cache));
        Par(golpe, "espinha", Rot("espinha", -14f, eixoFrente, mapa, cache));
        Par(golpe, "ombro.L", Rot("ombro.L", -20f, eixoFrente, mapa, cache));
        atacando.Quadros.Add(golpe);
        atacando.Quadros.Add(new AnimacaoMonstro.Quadro { T = 0.7f });
        d["atacando"] = atacando;

        // MORRENDO: cai pra frente em 1.1s e fica caído (não repete).
        var morrendo = new AnimacaoMonstro { Nome = "morrendo", Duracao = 1.1f, Repete = false };
        morrendo.Quadros.Add(new AnimacaoMonstro.Quadro { T = 0f });
        var cai = new AnimacaoMonstro.Quadro { T = 0.30f };
        Par(cai, "espinha", Rot("espinha", 22f, eixoFrente, mapa, cache));
        Par(cai, "cabeca", Rot("cabeca", 25f, eixoFrente, mapa, cache));
        // The shoulders use Up as the target here, so their axis is measured and cached apart from
        // the -Z one.
        Par(cai, "ombro.L", Rot("ombro.L", -40f, eixoCima, mapa, cache));
        Par(cai, "ombro.R", Rot("ombro.R", -40f, eixoCima, mapa, cache));
        morrendo.Quadros.Add(cai);
        var caido = new AnimacaoMonstro.Quadro { T = 1.1f };
        Par(caido, "espinha", Rot("espinha", 70f, eixoFrente, mapa, cache));
        Par(caido, "cabeca", Rot("cabeca", 35f, eixoFrente, mapa, cache));
        Par(caido, "coxa.L", Rot("coxa.L", 55f, eixoFrente, mapa, cache));
        Par(caido, "coxa.R", Rot("coxa.R", 50f, eixoFrente, mapa, cache));
        Par(caido, "joelho.L", Rot("joelho.L", -70f, eixoFrente, mapa, cache));
        Par(caido, "joelho.R", Rot("joelho.R", -65f, eixoFrente, mapa, cache));
        Par(caido, "ombro.L", Rot("ombro.L", -25f, eixoCima, mapa, cache));
        Par(caido, "ombro.R", Rot("ombro.R", -25f, eixoCima, mapa, cache));
        morrendo.Quadros.Add(caido);
        d["morrendo"] = morrendo;

        Core.Log.Info($"[monstro] animacoes base: {mapa.Count} ossos reconhecidos ({string.Join(", ", mapa.Keys.OrderBy(s => s))})");
        return d;

        // Eixo+sinal deste osso canônico (via cache, mede 1x); (0,0) = osso faltando.
        (int Eixo, float Sinal) Eixo(string chave, Vector3 alvo, Dictionary<string, string> mapa, Dictionary<string, (int eixo, float sinal)> cache)
        {
            // A sign of 0 is the marker for a missing bone, which Rot turns into Zero.
            if (!mapa.TryGetValue(chave, out string? osso)) return (0, 0f);
            string chaveCache = $"{chave}|{alvo}";
            // ossos is the captured parameter, already checked for null before any call.
            if (!cache.TryGetValue(chaveCache, out var em)) cache[chaveCache] = em = EixoQueLeva(ossos!, osso, alvo);
            return em;
        }

        // Rotação de `grau` no eixo local do osso que leva na direção `eixo`
        // (Vector3.Zero quando o osso não existe no esqueleto — e Zero é descartado no Par).
        Vector3 Rot(string chave, float grau, Vector3 eixo, Dictionary<string, string> mapa, Dictionary<string, (int eixo, float sinal)> cache)
        {
            var (indice, sinal) = Eixo(chave, eixo, mapa, cache);
            if (sinal == 0) return Vector3.Zero;
            var v = Vector3.Zero;
            v[indice] = grau * sinal;
            return v;
        }

        void Par(AnimacaoMonstro.Quadro q, string osso, Vector3 rot)
        {
            // Poses are keyed by the real bone name, not the canonical key. chave here holds the
            // bone name.
            if (mapa.TryGetValue(osso, out string? chave) && rot != Vector3.Zero) q.Poses[chave] = rot;
        }
    }
}
