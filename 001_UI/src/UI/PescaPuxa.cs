using Godot;
using System;
using EvneVik.Effects;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Minigame de pescaria. O servidor abre a janela com o período da bóia
/// e o instante em que o peixe morde; aqui o jogador acompanha o vaivém
/// de 0 a 100 e aperta ESPAÇO perto dos 50.
/// </summary>
public partial class PescaPuxa : Control
{
    /// <summary>Cenas do minigame (illust/2013_summer_fish_N.bmp), carregadas sob demanda.</summary>
    private readonly Texture2D[] _cenas = new Texture2D[7];

    /// <summary>
    /// Scene files are numbered 1 to 6. Slot 0 of _cenas is never used.
    /// </summary>
    private static readonly string _dir = LoginScreen.UiDir + "illust\\2013_summer_fish_";

    private float _periodo = 1400f;
    private int _inicio;
    private int _limite = 3000;
    private ulong _t0;
    private bool _puxando;
    private bool _esperando;
    private int _resultado = -1;
    private bool _esgotou;
    private float _tensao;
    private AudioStreamPlayer _molinete;
    private bool _autoPuxou;

    // janela de cena: 480x360 centralizada, margem para a barra de tensão
    private const float CW = 480f, CH = 360f, Rodape = 62f;

    /// <summary>Distâncias do meio da barra que marcam a faixa perfeita e a faixa em que o peixe é pego.</summary>
    public const float Perfeita = 0.05f, Pega = 0.14f;

    /// <summary>Mantém a janela aberta depois do resultado (testes).</summary>
    public static bool TesteFica;

    /// <summary>Puxa sozinho no auge do vaivém — prova que a janela manda o
    /// resultado da jogada ao servidor.</summary>
    public static bool TesteAutoPuxar;

    private void PararMolinete()
    {
        if (_molinete != null && GodotObject.IsInstanceValid(_molinete)) _molinete.QueueFree();
        _molinete = null;
    }

    private void TocarMolinete()
    {
        PararMolinete();
        _molinete = SoundManager.TocarSom("clock_stand", 0.7f);
        // Each time the clip ends it restarts through RepetirMolinete until pulling stops.
        if (_molinete != null) _molinete.Finished += RepetirMolinete;
    }

    // o molinete volta a tocar enquanto o jogador puxa
    private void RepetirMolinete()
    {
        // Pulling has stopped or the node is gone, so the player is freed instead of looped.
        if (_puxando && GodotObject.IsInstanceValid(this))
        {
            TocarMolinete();
            return;
        }
        PararMolinete();
    }

    private Texture2D Cena(int n)
    {
        // A texture that fails to load is not remembered, so it is requested again on every draw.
        if (_cenas[n] == null)
            _cenas[n] = ResourceCache.GetTexture(_dir + n + ".bmp", false);
        return _cenas[n];
    }

    public PescaPuxa()
    {
        CustomMinimumSize = new Vector2(CW + 16f, CH + Rodape + 16f);
        Size = CustomMinimumSize;
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    /// <summary>Mostra a bóia na água enquanto o peixe não morde.</summary>
    public void Esperar()
    {
        // som da bóia caindo na água
        var coleta = SoundManager.TocarSom("se_inwater1", 0.9f);
        // This is a one-shot sound that frees itself when done.
        if (coleta != null) coleta.Finished += coleta.QueueFree;

        _esperando = true;
        _puxando = false;
        _resultado = -1;
        Modulate = Colors.White;
        Visible = true;
    }

    public bool Configurar(string dados)
    {
        // "tempo;inicio;limite" — os três em milissegundos, como mandou o servidor
        string[] info = dados.Split(';');
        // Fields parsed before a failing one keep what TryParse wrote. The round does not start.
        if (info.Length < 3
            || !float.TryParse(info[0], out _periodo)
            || !int.TryParse(info[1], out _inicio)
            || !int.TryParse(info[2], out _limite))
            return false;

        // The period has a 300 ms floor so the swing stays playable. It also keeps the division in
        // _Process away from zero.
        if (_periodo < 300f) _periodo = 300f;
        // _t0 is the zero point for both the swing and Decorrido.
        _t0 = Time.GetTicksMsec();
        _puxando = true;
        _esperando = false;
        _esgotou = false;
        _autoPuxou = false;
        _resultado = -1;
        Modulate = Colors.White;
        Visible = true;
        TocarMolinete();
        return true;
    }

    /// <summary>ms — alinha com o relógio do servidor para o resultado bater.</summary>
    public int Decorrido => (int)(Time.GetTicksMsec() - _t0);

    // ESPAÇO puxa só quando há vaivém e o servidor ainda não sentenciou.
    public bool Puxando => Visible && _puxando;

    public void Terminar(int resultado)
    {
        if (!Visible) return;
        _puxando = false;
        _esperando = false;
        // The result is clamped to 0 (escaped), 1 (caught) or 2 (perfect).
        _resultado = Math.Clamp(resultado, 0, 2);
        PararMolinete();
        var som = SoundManager.TocarSom(_resultado > 0 ? "se_inwater2" : "se_chain_1", 0.8f);
        if (som != null) som.Finished += som.QueueFree;
        if (TesteAutoPuxar) Core.Log.Info($"[pesca] resultado do servidor: {_resultado}");
        GetTree().CreateTimer(2.2).Timeout += () =>
        {
            // Checked again after 2.2 s: a new round or the test flag keeps the window up. The
            // fade's own callback re-checks, since a round may start during the 0.35 s fade.
            if (!GodotObject.IsInstanceValid(this) || _puxando || _esperando || TesteFica) return;
            // The fade leaves alpha at 0. Esperar and Configurar reset Modulate before showing the
            // window again.
            var sumir = CreateTween();
            sumir.TweenProperty(this, "modulate:a", 0f, 0.35f);
            sumir.TweenCallback(Callable.From(() => { if (!_puxando && !_esperando) Visible = false; }));
        };
    }

    /// <summary>Fecha na hora, sem esperar o resultado, e cala o molinete.</summary>
    public void Esconder()
    {
        PararMolinete();
        _puxando = false;
        _esperando = false;
        Visible = false;
    }

    public override void _Input(InputEvent e)
    {
        // Echo events are ignored, so holding the key sends a single pull. The event is marked
        // handled so space does nothing else in the game.
        if (_puxando && Visible && e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Space)
        {
            GetViewport().SetInputAsHandled();
            Puxou?.Invoke();
        }
    }

    public System.Action Esgotou, Puxou;

    public override void _Process(double delta)
    {
        if (!Visible) return;
        if (_puxando)
        {
            float t = Time.GetTicksMsec() - _t0;
            // pos is the fraction of the current cycle. With _periodo 1400 and _inicio 350, t = 0
            // gives pos 0.25 and tension 0.5. Pos 0.5 is the peak, at 1.
            float pos = Mathf.PosMod((_inicio + t) * 1000f / _periodo, 1000f) / 1000f;
            // 0 no fundo, 1 no auge; 0.5 = o ponto do meio
            _tensao = (1f - Mathf.Cos(Mathf.Tau * pos)) / 2f;
            if (TesteAutoPuxar && !_autoPuxou && t > 400 && _tensao > 0.97f)
            {
                _autoPuxou = true;
                Core.Log.Info($"[pesca] puxou sozinho no auge ({t:0} ms)");
                Puxou?.Invoke();
            }
            // The timeout fires once, with a 250 ms grace period past the server's limit.
            if (!_esgotou && t > _limite + 250)
            {
                _esgotou = true;
                Esgotou?.Invoke();
            }
        }
        // The window redraws every frame while it is visible, including the result screen.
        QueueRedraw();
    }

    /// <summary>Tensão da barra a uma dada distância do meio.</summary>
    private static float TensaoDe(float distanciaDoMeio)
        => (1f - Mathf.Cos(Mathf.Tau * (0.5f - distanciaDoMeio))) / 2f;

    public override void _Draw()
    {
        // 480x360 exatos, centralizados na base 496x438 da janela
        Rect2 cena = new(8, 8, 480, 360);

        // a cena: 1 aguardando, 2 a 4 vaivém, 5 pescou, 6 escapou
        int n = _esperando ? 1
            : _resultado == 0 ? 6
            : _resultado > 0 ? 5
            : _tensao < 0.3f ? 2
            : _tensao < TensaoDe(Pega) ? 3 : 4;

        // Scene 1 shows waiting, 2 to 4 the swing by tension, 5 a catch and 6 an escape.
        var baú = Cena(n);
        if (baú != null) DrawTextureRect(baú, cena, false);

        var fonte = EstiloV3.F(900);
        Rect2 molinete = new(cena.Position.X + 30, cena.End.Y + 14f, cena.Size.X - 60, 14);
        string aviso = _esperando ? "A boia balanca... espere o peixe morder."
            : _puxando ? "Aperte ESPACO quando a vara envergar toda!"
            : _resultado == 2 ? "FISGADA PERFEITA!"
            : _resultado == 1 ? "PESCOU!"
            : "O peixe escapou...";
        Color cor = _resultado == 2 ? new Color("ffd54a")
            : _resultado == 1 ? new Color("8ef58a")
            : _resultado == 0 ? new Color("ff7b7b") : Colors.White;

        if (_puxando)
        {
            DrawRect(molinete, new Color(0, 0, 0, 0.6f));
            // The zones run from their threshold to the right end, because tension peaks at 1
            // there. For Pega 0.14, cos(2π·0.36) ≈ -0.637, giving about 0.82. For Perfeita 0.05,
            // cos(2π·0.45) ≈ -0.951, giving about 0.98.
            float zonaIn = molinete.Position.X + molinete.Size.X * TensaoDe(Pega);
            float zonaOut = molinete.Position.X + molinete.Size.X * TensaoDe(Perfeita);
            DrawRect(new Rect2(zonaIn, molinete.Position.Y, molinete.End.X - zonaIn, molinete.Size.Y), new Color("3fae4a"));
            DrawRect(new Rect2(zonaOut, molinete.Position.Y, molinete.End.X - zonaOut, molinete.Size.Y), new Color("ffd54a"));
            float cursor = molinete.Position.X + molinete.Size.X * _tensao;
            DrawRect(new Rect2(cursor - 2, molinete.Position.Y - 4, 4, molinete.Size.Y + 8), Colors.White);
            DrawRect(molinete, new Color("e9d9a6"), false, 1.5f);
        }

        // Result messages use larger text than the prompts.
        int altura = _resultado >= 0 ? 22 : 15;
        aviso = Core.Lang.T(aviso);
        var tamanho = fonte.GetStringSize(aviso, HorizontalAlignment.Left, -1, altura);
        float rodape = _puxando ? molinete.End.Y + 22 : cena.End.Y + 32;
        var origem = new Vector2(cena.Position.X + (CW - tamanho.X) / 2f, rodape);
        DrawStringOutline(fonte, origem, aviso, HorizontalAlignment.Left, -1, altura, 5, new Color(0, 0, 0, 0.85f));
        DrawString(fonte, origem, aviso, HorizontalAlignment.Left, -1, altura, cor);
    }
}
