using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

/// <summary>
/// Tudo do celular: joystick à esquerda, ataque + 6 atalhos à direita em arco do polegar,
/// e os utilitários (mapa, chat, menu) bem discretos no canto.
/// </summary>
public partial class ControlesToque : Control
{
    /// <summary>Vetor ligado ao joystick (y positivo = norte).</summary>
    public static Vector2 Direcao;
    /// <summary>True enquanto o jogador empurra o morrinho direto pra borda — pedindo corrida.</summary>
    public static bool PedindoCorrida;

    public System.Action Atacar, AbrirMenu, AlternarMapa, AlternarChat;
    public System.Action<int> UsarAtalho;
    public HotBar Atalhos;

    const int NumAtalhos = 6;
    /// <summary>Espaço acima do ataque reservado ao bloco de atalhos.</summary>
    const float AlturaBloco = 272f;
    /// <summary>Raio do arco dos atalhos a partir do centro do ataque.</summary>
    const float RaioArco = 115f;
    /// <summary>Raio do arco das pontas de fora.</summary>
    const float RaioPontas = 180f;

    /// <summary>Ângulos, em graus, dos atalhos em volta do ataque.</summary>
    static readonly float[] Angulos = { 175f, 205f, 235f, 265f, 190f, 250f };

    Direcional _direcional;
    BotaoRedondo _ataque, _menu, _verMapa, _verChat;
    readonly BotaoRedondo[] _habilidades = new BotaoRedondo[NumAtalhos];
    static readonly System.Collections.Generic.Dictionary<string, Texture2D> _imagens = new();

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // O Control de tela cheia não pode engolir os toques antes dos botões.
        MouseFilter = MouseFilterEnum.Ignore;

        _direcional = new Direcional();
        AddChild(_direcional);

        _ataque = new BotaoRedondo { Raio = 46f, Cor = new Color(0.72f, 0.74f, 0.8f), Desenho = BotaoRedondo.Simbolo.Espada,
            Icone = () => Imagem("assets/interface/ataque.png") };
        _ataque.Tocado += () => Atacar?.Invoke();
        AddChild(_ataque);

        for (int i = 0; i < NumAtalhos; i++)
        {
            // Copy for the lambdas, since the loop variable is shared by all iterations.
            int indice = i;
            var b = new BotaoRedondo { Raio = 30f, Cor = new Color(0.55f, 0.58f, 0.66f), Numero = i + 1 };
            b.Tocado += () => UsarAtalho?.Invoke(indice);
            b.Icone = () => IconeDoAtalho(indice);
            _habilidades[i] = b;
            AddChild(b);
        }

        _verMapa = new BotaoRedondo { Raio = 22f, Cor = new Color(0.25f, 0.25f, 0.3f), Desenho = BotaoRedondo.Simbolo.Mapa };
        _verMapa.Tocado += () => AlternarMapa?.Invoke();
        AddChild(_verMapa);
        _verChat = new BotaoRedondo { Raio = 22f, Cor = new Color(0.25f, 0.25f, 0.3f), Desenho = BotaoRedondo.Simbolo.Chat };
        _verChat.Tocado += () => AlternarChat?.Invoke();
        AddChild(_verChat);
        _menu = new BotaoRedondo { Raio = 30f, Cor = new Color(0.25f, 0.25f, 0.3f), Rotulo = "≡" };
        _menu.Tocado += () => AbrirMenu?.Invoke();
        AddChild(_menu);

        // Lay out again on every resize; the call below does the first pass.
        Resized += Arrumar;
        Arrumar();
    }

    static Texture2D Imagem(string relativo)
    {
        // Misses are cached as null too, so a missing file is only looked for once.
        if (_imagens.TryGetValue(relativo, out var ja)) return ja;
        string caminho = ClientConfig.Fora(relativo);
        Texture2D tex = null;
        if (System.IO.File.Exists(caminho))
        {
            var img = new Image();
            if (img.Load(caminho) == Error.Ok) tex = ImageTexture.CreateFromImage(img);
        }
        _imagens[relativo] = tex;
        return tex;
    }

    Texture2D IconeDoAtalho(int i)
    {
        if (Atalhos == null || i < 0 || i >= 36) return null;
        var e = Atalhos.Entries[i];
        if (e.Empty) return null;
        return e.IsSkill ? SkillDb.Icon(e.Id) : ItemDb.Icon(e.Id, true);
    }

    void Arrumar()
    {
        Vector2 v = UiTheme.ViewSize(this);
        // 26 px margin at bottom-left; the attack button mirrors it at bottom-right.
        _direcional.Position = new Vector2(26f, v.Y - Direcional.Area - 26f);
        Vector2 a = new Vector2(v.X - 26f - _ataque.Raio, v.Y - 26f - _ataque.Raio);
        _ataque.Centro = a;

        // Argolas menores conforme a altura da tela; o joystick continua do tamanho de sempre.
        foreach (var b in _habilidades) { b.Raio = 27f; b.Size = new Vector2(54f, 54f); }
        // Fraction of free height above the shortcut block. E.g. a screen 480 high puts the attack
        // centre at Y = 408, so (408 − 272 − 27) / 171 ≈ 0.64. Tall screens clamp to 1 and very
        // short ones to 0.62.
        float escala = Mathf.Clamp((a.Y - AlturaBloco - _habilidades[0].Raio) / 171f, 0.62f, 1f);
        if (escala < 1f)
            foreach (var b in _habilidades) { b.Raio = 27f * escala; b.Size = new Vector2(b.Raio * 2f, b.Raio * 2f); }
        for (int i = 0; i < NumAtalhos; i++)
        {
            // Y points down, so 180–270° lie left of and above the attack; 175° dips slightly
            // below its centre.
            float ang = Mathf.DegToRad(Angulos[i]);
            // The first four sit on the inner arc; entries 4 and 5 fall between them on the outer
            // arc.
            float r = (i < 4 ? RaioArco : RaioPontas) * escala;
            _habilidades[i].Centro = a + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
        }

        // All three utilities share one column, set by the menu's radius.
        float x = 26f + _menu.Raio;
        float y = 246f;
        _verMapa.Centro = new Vector2(x, y);
        _verChat.Centro = new Vector2(x, y + 54f);
        _menu.Centro = new Vector2(x, y + 112f);
    }
}
