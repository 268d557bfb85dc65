using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;

namespace EvneVik.Effects;

/// <summary>
/// Efeito de morte: uma nuvem de fumaca clara explode em silencio e some,
/// com algumas faiscas e um clarao. As particulas sao PNGs; se um PNG
/// faltar, a particula correspondente nao e criada.
/// </summary>
public partial class Morte : Node3D
{
    private static readonly string[] Fumacas = ["fumaca1", "fumaca2", "fumaca3"];
    private static readonly Dictionary<string, Texture2D> Cache = [];
    private static bool Aquecido;
    private static readonly Random Sorte = new();

    private const float GravidadeAd = 1.4f;
    private const float ArrastoAr = 2.2f;

    private class Peca
    {
        public Sprite3D No;
        public Vector3 Vel;
        public float Vida;
        public float T;
        public float raioIni;
        public float raioFim;
        public Color cor;
    }
    private readonly List<Peca> Pecas = [];

    private static Texture2D Carregar(string nome)
    {
        if (Cache.TryGetValue(nome, out Texture2D jaTem))
            return jaTem;
        string caminho = ClientConfig.Fora($"assets/efeitos/particulas/{nome}.png");
        Texture2D tex = null;
        if (File.Exists(caminho))
        {
            Image img = Image.LoadFromFile(caminho);
            if (img is not null)
                tex = ImageTexture.CreateFromImage(img);
        }
        else
        {
            Log.Warn($"Particula sem arquivo: {nome}.png");
        }
        // A missing file is cached as null too, so each PNG is looked up on disk and warned about
        // only once per process.
        return Cache[nome] = tex;
    }

    /// <summary>Explode a nuvem na posicao (no mundo do mapa). altura = altura
    /// da sprite do monstro, pra fumaca sair do corpo.</summary>
    public static void Estourar(Node pai, Vector3 posGlobal, float altura, Color cor)
    {
        if (pai is null || !GraphicsSettings.EfeitoMorte)
            return;
        Morte efeito = new() {Name = "MorteFx"};
        pai.AddChild(efeito);
        efeito.GlobalTransform = new Transform3D(Basis.Identity, posGlobal);
        efeito.Montar(Mathf.Max(0.8f, altura), cor);
        if (Log.Diag)
            Log.Info($"[diag] morte: pai={pai.Name} pos={posGlobal} alto={altura} pecas={efeito.Pecas.Count}");
    }

    // Monta o efeito uma vez, bem pequeno, para carregar as texturas das
    // particulas antes da primeira morte.
    public static void Aquecer(Node pai)
    {
        if (pai is null || Aquecido)
            return;
        // Set before mounting, so warm-up runs once even if textures fail to load.
        Aquecido = true;
        Morte fogo = new() { Name = "MorteAquece" };
        pai.AddChild(fogo);
        // pai must be a Node3D, or this cast throws.
        fogo.GlobalTransform = new Transform3D(Basis.Identity, ((Node3D)pai).GlobalPosition);
        // Calls Montar directly, bypassing the 0.8 minimum and the EfeitoMorte setting, so the
        // textures load even with the effect turned off.
        fogo.Montar(0.02f, new(1f, 1f, 1f));
    }

    private void Montar(float altura, Color c)
    {
        float altoTronco = altura * 0.45f; // a nuvem nasce na cintura do monstro

        // Baforada inicial: fumaca grande, sobe devagar e fica clara.
        for (int i = 0; i < 10; i++)
        {
            Texture2D tex = Carregar(Fumacas[i % Fumacas.Length]);
            if (tex is null)
                continue;
            float ang = (float)(Sorte.NextDouble() * Math.PI * 2);
            float raio = 0.15f + (float)Sorte.NextDouble() * 0.5f;
            // The vertical jitter runs from -0.16 to +0.24, biased upward.
            Vector3 pos = new(Mathf.Cos(ang) * 0.2f, altoTronco + ((float)Sorte.NextDouble() - 0.4f) * 0.4f, Mathf.Sin(ang) * 0.2f);
            Sprite3D no = Criar(tex, pos, c);
            Pecas.Add(new Peca { No = no, Vel = new(Mathf.Cos(ang) * raio, 0.35f + (float)Sorte.NextDouble() * 0.5f, Mathf.Sin(ang) * raio), Vida = 0.7f + (float)Sorte.NextDouble() * 0.45f, raioIni = altura * 0.45f, raioFim = altura * (1.5f + (float)Sorte.NextDouble() * 0.7f), cor = c });
        }

        // Faiscas: poucas, amarelas, voam rapido e ja somem.
        Texture2D fx = Carregar("faisca");
        for (int i = 0; i < 9 && fx is not null; i++)
        {
            float ang = (float)(Sorte.NextDouble() * Math.PI * 2);
            float raio = 1.2f + (float)Sorte.NextDouble() * 1.6f; // espalham bem rapido
            Color cor = new(1f, 0.85f, 0.55f, 1f);
            Vector3 pos = new(Mathf.Cos(ang) * raio, 1.6f + (float)Sorte.NextDouble() * 1.6f, Mathf.Sin(ang) * raio);
            // Sparks all start at one point, and pos is used as their initial velocity, not as a
            // position.
            Sprite3D no = Criar(fx, new(0, altoTronco * 0.7f, 0), cor, aditivo: true);
            Pecas.Add(new Peca { No = no, Vel = pos, Vida = 0.4f + (float)Sorte.NextDouble() * 0.45f, raioIni = altura * 0.13f, raioFim = altura * 0.02f, cor = cor });
        }

        // Flash: um clarao so no comeco.
        Texture2D br = Carregar("brilho");
        if (br is not null)
        {
            Color cor = new(1f, 0.92f, 0.7f, 1f);
            Sprite3D no = Criar(br, new(0, 0.15f, 0), cor, aditivo: true);
            // The flash has no starting velocity, but gravity still pulls it down while it lasts.
            Pecas.Add(new Peca { No = no, Vida = 0.22f, raioIni = altura * 0.5f, raioFim = altura * 1.6f, cor = cor });
        }

        // With no textures at all, the node frees itself right away.
        if (Pecas.Count == 0)
            QueueFree();
    }

    private Sprite3D Criar(Texture2D tex, Vector3 pos, Color cor, bool aditivo = false)
    {
        Sprite3D s = new()
        {
            Texture = tex,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, // vira pra camera
            Shaded = false,           // ignora luz — particula e auto-iluminada
            DoubleSided = true,
            NoDepthTest = false, // teste de profundidade ligado
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            PixelSize = 0.01f,
            Modulate = cor,
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 2,
        };
        s.AlphaCut = SpriteBase3D.AlphaCutMode.Disabled; // alpha suave, sem recorte
        AddChild(s);
        return s;
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        bool algumaViva = false;
        foreach (Peca p in Pecas)
        {
            if (p.No is null || !GodotObject.IsInstanceValid(p.No))
                continue;
            p.T += dt;
            float fase = p.T / p.Vida;
            // Expired particles are only hidden. Their sprites are children, so they go when the
            // whole effect frees itself.
            if (fase >= 1f)
            {
                p.No.Visible = false;
                continue;
            }
            algumaViva = true;
            p.Vel.Y -= GravidadeAd * dt;     // gravidade
            // Drag is capped at 90% per frame, so a long frame slows a particle without reversing
            // it. At 60 fps the factor is 1 - 2.2/60 ≈ 0.963.
            p.Vel *= 1f - Mathf.Min(0.9f, ArrastoAr * dt); // arrasto (ar)
            p.No.Position += p.Vel * dt;
            // Cresce rapido no comeco (sqrt) e desacelera depois.
            float raio = Mathf.Lerp(p.raioIni, p.raioFim, Mathf.Sqrt(fase));
            // PixelSize is world units per texture pixel, so a 128-pixel-wide texture spans
            // exactly raio units. For example, raio 1.28 gives 0.01.
            p.No.PixelSize = raio / 128f;
            Color cor = p.cor;
            // Alpha fades quadratically and never exceeds 0.85. At fase 0.5 it is (1 - 0.25) *
            // 0.85 ≈ 0.64.
            cor.A = Mathf.Clamp(1f - fase * fase, 0f, 1f) * 0.85f;
            p.No.Modulate = cor;
        }
        if (!algumaViva)
            QueueFree();
    }
}
