using System.Linq;
using Godot;

namespace EvneVik.Render;

/// <summary>Modelo 3D de uma criatura: o GLB tem o desenho, o esqueleto e as animacoes, e a gente so toca.</summary>
public partial class Visual3D : Node3D
{
    /// <summary>Cache das criaturas ja lidas do disco, pra nao abrir o mesmo arquivo de novo.</summary>
    static readonly System.Collections.Generic.Dictionary<string, Node3D> _cache = new();

    Node3D _modelo;
    AnimationPlayer _tocador;
    Skeleton3D _ossos;
    System.Collections.Generic.Dictionary<string, AnimacaoMonstro> _curvas;
    AnimacaoMonstro _clipeAtual;
    float _tempo;
    readonly System.Collections.Generic.HashSet<int> _aplicados = new();
    float _giro = float.NaN;
    ulong _acaoAte;
    public float GiroExtra;
    MeshInstance3D _placa;
    Texture2D _emblemaPosto;
    bool _placaProcurada;

    public float Altura { get; private set; }
    public float Raio { get; set; }

    bool EmAcao => Time.GetTicksMsec() < _acaoAte;

    /// <summary>Le o GLB uma vez so. Se nao achar, guarda null e nem tenta de novo.</summary>
    public static Node3D Ler(string caminho)
    {
        if (_cache.TryGetValue(caminho, out Node3D ja)) return ja;
        // A missing file is cached as null too, so the warning shows only once per path.
        if (!System.IO.File.Exists(caminho)) { EvneVik.Core.Log.Warn($"Visual3D: nao achei {caminho}"); _cache[caminho] = null; return null; }
        var doc = new GltfDocument();
        var estado = new GltfState();
        if (doc.AppendFromFile(caminho, estado) != Error.Ok) { EvneVik.Core.Log.Warn($"Visual3D: falha ao ler {caminho}"); _cache[caminho] = null; return null; }
        var no = doc.GenerateScene(estado) as Node3D;
        _cache[caminho] = no;
        return no;
    }

    /// <summary>Node3D + AnimationPlayer, ja do tamanho pedido (altura em celulas).</summary>
    public bool Montar(string caminho, float alturaCelulas)
    {
        var ler = Ler(caminho);
        if (ler == null) return false;
        // The cached node is shared and never goes into the tree. Each creature gets its own copy.
        _modelo = (Node3D)ler.Duplicate();
        AddChild(_modelo);
        _modelo.RotateX(Mathf.Pi);
        if (!UsarLuzDoMapa(_modelo, criatura: true)) { EvneVik.Core.Log.Warn($"Visual3D: {caminho} nao tem malha"); return false; }
        _modelo.Scale = Vector3.One * alturaCelulas;
        Altura = alturaCelulas;
        // Only fills Raio if nobody set it before. Height 2 gives 0.9.
        if (Raio <= 0) Raio = alturaCelulas * 0.45f;
        _tocador = _modelo.FindChildren("*", "AnimationPlayer").OfType<AnimationPlayer>().FirstOrDefault();
        _ossos = _modelo.FindChildren("*", "Skeleton3D").OfType<Skeleton3D>().FirstOrDefault();
        _curvas = AnimacaoMonstro.Ler(caminho);
        Parado();
        return true;
    }

    /// <summary>Troca os materiais pelo shader do mapa (ou o de criatura), camadas 1 e 2, e sem sombra. Devolve se achou malha.</summary>
    public static bool UsarLuzDoMapa(Node3D raiz, bool criatura = false)
    {
        var sombra = Godot.GD.Load<Shader>(criatura ? "res://shaders/criatura3d.gdshader" : "res://shaders/model.gdshader");
        bool achou = false;
        foreach (var mi in raiz.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>())
        {
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // Bits 1 and 2, so the mask value is 3.
            mi.Layers = (uint)1 | 2;
            if (mi.Mesh == null) continue;
            for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
            {
                var m = new ShaderMaterial { Shader = sombra };
                // Only the albedo texture passes to the new shader. Other material settings are
                // lost.
                if (mi.Mesh.SurfaceGetMaterial(i) is BaseMaterial3D basic && basic.AlbedoTexture != null)
                    m.SetShaderParameter(EvneVik.Core.SN.De("albedo"), basic.AlbedoTexture);
                mi.SetSurfaceOverrideMaterial(i, m);
            }
            achou = true;
        }
        return achou;
    }

    /// <summary>Acha a primeira animacao que tem algum desses pedacos no nome.</summary>
    string Achar(params string[] pedacos)
    {
        if (_tocador == null) return null;
        var tem = _tocador.GetAnimationList();
        foreach (var p in pedacos)
            foreach (string nome in tem)
                if (nome.Contains(p, System.StringComparison.OrdinalIgnoreCase)) return nome;
        return null;
    }

    /// <summary>Toca uma animacao do AnimationPlayer. Se ja for a mesma, deixa ela correr.</summary>
    void Tocar(string nome, bool repete)
    {
        _clipeAtual = null;
        // The own curves are cleared even on the early return. Asking for the same name does not
        // restart it.
        if (nome == null || _tocador == null || _tocador.CurrentAnimation == nome) return;
        _tocador.GetAnimation(nome).LoopMode = repete ? Godot.Animation.LoopModeEnum.Linear : Godot.Animation.LoopModeEnum.None;
        _tocador.Play(nome);
    }

    /// <summary>Usa as curvas proprias, amostradas a cada quadro, em vez do AnimationPlayer. True quando achou a animacao.</summary>
    bool Nossa(string nome)
    {
        if (_curvas == null || !_curvas.TryGetValue(nome, out var a) || a.Quadros.Count == 0) return false;
        // The same clip keeps its time, so calling Parado every frame does not restart it.
        if (_clipeAtual != a) { _clipeAtual = a; _tempo = 0f; }
        return true;
    }

    /// <summary>Tira das animacoes as trilhas de posicao, rotacao e escala sem osso e as do osso raiz, pra criatura nao sair do lugar.</summary>
    public void PrenderNoLugar()
    {
        if (_tocador == null) return;
        foreach (string nome in _tocador.GetAnimationList())
        {
            var a = _tocador.GetAnimation(nome);
            // Goes backwards because RemoveTrack shifts the indices of the tracks after it.
            for (int i = a.GetTrackCount() - 1; i >= 0; i--)
            {
                var ht = a.TrackGetType(i); if (ht < Godot.Animation.TrackType.Position3D || ht > Godot.Animation.TrackType.Scale3D) continue;
                var path = a.TrackGetPath(i);
                // A track with no subname moves the node itself, not a bone.
                if (path.GetSubNameCount() == 0) { a.RemoveTrack(i); continue; }
                // A bone with parent below zero is a root bone.
                if (_ossos != null) { int bi = _ossos.FindBone(path.GetSubName(0)); if (bi >= 0 && _ossos.GetBoneParent(bi) < 0) a.RemoveTrack(i); }
            }
        }
    }

    public void TocarUnica(float velocidade = 1f)
    {
        if (_tocador == null) return;
        var nomes = _tocador.GetAnimationList();
        if (nomes.Length == 0) return;
        _tocador.SpeedScale = velocidade;
        Tocar(nomes[0], repete: true);
    }

    public void Velocidade(float v)
    {
        if (_tocador != null) _tocador.SpeedScale = v;
    }

    public void Parado()
    {
        // While an attack or hurt clip runs, idle and walk requests are dropped, not queued.
        if (EmAcao) return;
        if (!Nossa("parado")) Tocar(Achar("idle", "parado", "stand"), repete: true);
    }
    public void Andando()
    {
        if (EmAcao) return;
        if (!Nossa("andando")) Tocar(Achar("walk", "run", "andar"), repete: true);
    }
    public void Morreu()
    {
        _acaoAte = 0; // morreu manda: acao em curso nao atrapalha
        if (!Nossa("morrendo")) Tocar(Achar("death", "die", "morr"), repete: false);
    }

    /// <summary>Poe o emblema na placa da bandeira (malha0 ou Plane01). Sem emblema, a placa some.</summary>
    public void Emblema(Godot.Texture2D emblema)
    {
        // The plate is searched for only once and starts hidden until an emblem arrives.
        if (!_placaProcurada)
        {
            _placaProcurada = true;
            _placa = (_modelo?.FindChild("malha0", true, false)
                  ?? _modelo?.FindChild("Plane01", true, false)) as MeshInstance3D;
            if (_placa == null) EvneVik.Core.Log.Warn("Visual3D: a bandeira nao tem a placa do emblema (malha0)");
            if (_placa != null) _placa.Visible = false;
        }
        // The same texture again does not build a new material.
        if (_placa == null || emblema == _emblemaPosto) return;
        _emblemaPosto = emblema;
        _placa.Visible = emblema != null;
        if (emblema == null) return; // bandeira limpa
        _placa.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
            AlphaScissorThreshold = 0.5f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, // placa fina, le dos dois lados
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            AlbedoTexture = emblema,
        };
    }

    /// <summary>Toca a animacao de ataque ou de dano uma vez, no tempo da acao; enquanto ela dura, parado e andando esperam.</summary>
    public void Acao(string qual, float duracaoMs)
    {
        if (_tocador == null) return;
        string nome = qual == "attack" ? Achar("attack", "atac") : Achar("hurt", "damage", "dano");
        if (nome == null) return;
        var anim = _tocador.GetAnimation(nome);
        // A animacao de uma acao toca UMA vez
        anim.LoopMode = Godot.Animation.LoopModeEnum.None;
        // A velocidade encaixa o clipe inteiro na duracao da acao
        _clipeAtual = null;
        // Stopping first makes a repeated hit restart from the beginning, even when that clip is
        // already playing.
        _tocador.Stop();
        // Speed is clip length over the action time, with the time floored at 0.15 s and the speed
        // at 0.5. A 1.2 s clip in a 600 ms action plays at 2.0. In a 3000 ms action it would be
        // 0.4, so it plays at 0.5 and ends after 2.4 s, while parado and andando stay blocked
        // until 3 s.
        _tocador.Play(nome, 0.05, Mathf.Max(0.5f, (float)anim.Length / Mathf.Max(0.15f, duracaoMs / 1000f)));
        // Uses the same 0.15 s floor as the speed, so a 100 ms action still blocks for 150 ms.
        _acaoAte = Godot.Time.GetTicksMsec() + (ulong)(Mathf.Max(0.15f, duracaoMs / 1000f) * 1000f);
    }

    /// <summary>Troca as curvas proprias da criatura e volta pra parado.</summary>
    public void TrocarAnimacoes(System.Collections.Generic.Dictionary<string, AnimacaoMonstro> novas)
    {
        _curvas = novas;
        _clipeAtual = null;
        Parado();
    }

    public override void _Process(double delta)
    {
        // Without a skeleton the own curves have nothing to drive.
        if (_clipeAtual == null || _ossos == null) return;
        _tempo += (float)delta;
        AnimacaoMonstro.Aplicar(_ossos, _clipeAtual.Em(_tempo), _aplicados);
    }

    /// <summary>Vira suave pra direcao do servidor (oito direcoes de 45 graus).</summary>
    public void Virar(int direcaoServidor, double delta)
    {
        // Direction 2 gives 2*45 + 180 = 270 degrees, plus GiroExtra.
        float alvo = Mathf.DegToRad(direcaoServidor * 45f + 180f + GiroExtra);
        if (float.IsNaN(_giro)) _giro = alvo; // primeira vez: ja vem virado
        // Exponential smoothing that works the same at any frame rate. At 60 fps it closes about
        // 15% of the gap each frame (1 - e^(-1/6)). LerpAngle takes the short way around.
        _giro = Mathf.LerpAngle(_giro, alvo, 1f - Mathf.Exp(-(float)delta * 10f));
        Rotation = new Vector3(0, _giro, 0);
    }
}
