using System;
using System.Collections.Generic;
using Godot;

namespace EvneVik.UI;

/// <summary>
/// Arraste de janelas ao ESTILO RO: agarra a janela por qualquer ponto que não seja
/// controle interativo nem controle com arraste próprio, e arrasta a janela INTEIRA.
///
/// Janela = todo Control do HudRoot que EhJanela reconhece (ThemedWindow, marcado com
/// <see cref="Marca"/> ou cujo tipo termina em "Window").
///
/// Feedback: arrastando, a janela fica transparente; a transparência volta suave ao soltar.
/// Clicar numa janela a traz à frente das irmãs visíveis.
/// </summary>
public partial class ArrastarJanelas : Node
{
    const float LimiarArrasto = 12f;
    const float FolgaCola = 10f;

    /// <summary>Encaixe na hora de arrastar: janelas grudam nas bordas da tela e entre si.</summary>
    public static bool Grudar = true;

    Control _janela;
    Vector2 _pegada;      // onde o clique caiu dentro da janela
    Vector2 _apertouEm;   // onde o MOUSE apertou — limiar do arrasto
    bool _andando;

    const float AlfaAoArrastar = .6f;
    // Entrada rápida; saída um pouco mais lenta.
    const double DuracaoIda = .15;
    const double DuracaoVolta = .2;

    // Tween ativo por janela e o alfa que ela tinha antes do arraste.
    readonly Dictionary<Control, Tween> _tweens = new();
    readonly Dictionary<Control, float> _alfaOriginal = new();
    Control _transparente;
    Color _corAntes;

    void FicarTransparente(Control c)
    {
        // Fades any window still marked transparent back first, because _transparente and
        // _corAntes are about to be overwritten.
        Restaurar();
        _transparente = c;
        // Com a animação ainda rodando, o alfa atual está no meio do caminho: usa o de antes.
        _corAntes = _tweens.ContainsKey(c)
            ? new Color(c.Modulate, _alfaOriginal.TryGetValue(c, out float alfa) ? alfa : 1f)
            : c.Modulate;
        // Keeps the pre-drag alpha, so a new drag that starts during the fade-back reads this
        // value instead of a half-animated one.
        _alfaOriginal[c] = _corAntes.A;
        Animar(c, _corAntes.A * AlfaAoArrastar, DuracaoIda);
    }

    /// <summary>Volta o alfa do que está sendo arrastado.</summary>
    void Restaurar()
    {
        if (_transparente != null && GodotObject.IsInstanceValid(_transparente))
        {
            Animar(_transparente, _corAntes.A, DuracaoVolta);
        }
        _transparente = null;
    }

    void Animar(Control c, float alfa, double tempo)
    {
        // Only one tween per window may drive modulate:a; two running tweens would fight over the
        // value.
        if (_tweens.Remove(c, out var antigo) && antigo.IsValid())
        {
            antigo.Kill();
        }

        var tween = c.CreateTween().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(c, "modulate:a", alfa, tempo);
        tween.Finished += () =>
        {
            // Removes the entry only if it is still this tween, so a replaced tween cannot drop
            // its successor's entry.
            if (_tweens.TryGetValue(c, out var atual) && atual == tween)
            {
                _tweens.Remove(c);
            }
        };
        _tweens[c] = tween;
    }

    public override void _Ready()
    {
        // Expects a sibling named HudRoot. Without it, no window is watched.
        var root = GetParent()?.GetNodeOrNull<Control>("HudRoot");
        if (root == null) return;

        foreach (Node n in root.GetChildren())
        {
            Vigiar(n);
        }
        // Windows added to HudRoot later are watched too.
        root.ChildEnteredTree += Vigiar;
    }

    /// <summary>Decide se o nó recém-chegado ao HudRoot é janela. Se for, a posição guardada
    /// é reaplicada (e a janela vem à frente) agora e toda vez que ela aparece.</summary>
    void Vigiar(Node n)
    {
        if (n is not Control janela || !EhJanela(janela)) return;

        janela.VisibilityChanged += () =>
        {
            if (GodotObject.IsInstanceValid(janela) && janela.Visible)
            {
                // Deferred, so the saved position is applied after the code that showed the window
                // has finished.
                Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(janela) && janela.IsInsideTree())
                    {
                        PosicaoDasJanelas.Aplicar(janela);
                        TrazerParaFrente(janela);
                    }
                }).CallDeferred();
            }
        };

        // Covers windows that are already visible when they are first watched; no
        // VisibilityChanged fires for them.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(janela) && janela.IsInsideTree() && janela.Visible)
            {
                PosicaoDasJanelas.Aplicar(janela);
                TrazerParaFrente(janela);
            }
        }).CallDeferred();
    }

    public override void _Input(InputEvent e)
    {
        // Clicar numa janela a eleva à frente das irmãs visíveis.
        if (e is InputEventMouseButton sob && sob.Pressed &&
            (sob.ButtonIndex == MouseButton.Left || sob.ButtonIndex == MouseButton.Right) &&
            JanelaQualquer(GetViewport().GuiGetHoveredControl()) is Control alvoSob)
        {
            TrazerParaFrente(alvoSob);
        }

        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                _andando = false;
                // Null when the press lands on an interactive or self-dragging control. In that
                // case the gesture is ignored.
                _janela = JanelaDe(GetViewport().GuiGetHoveredControl());
                if (_janela == null) return;

                _apertouEm = mb.Position;
                // GlobalMousePosition (não UI): respeita zoom/Window.content_scale.
                _pegada = _janela.GetGlobalMousePosition() - _janela.GlobalPosition;
                return;
            }

            // A press and release that never passed the threshold is an ordinary click and passes
            // through.
            if (_andando)
            {
                // Soltou depois de arrastar: esse clique NÃO chega aos controles de baixo.
                GetViewport().SetInputAsHandled();
                // Onde caiu fica: a próxima vez que esta mesma janela aparecer,
                // PosicaoDasJanelas.Aplicar a recoloca aqui.
                if (GodotObject.IsInstanceValid(_janela))
                {
                    PosicaoDasJanelas.Guardar(_janela);
                }
            }

            Restaurar();
            _janela = null;
            _andando = false;
        }
        else if (e is InputEventMouseMotion move && _janela != null)
        {
            if (!GodotObject.IsInstanceValid(_janela) || !_janela.IsVisibleInTree())
            {
                Restaurar();
                _janela = null;
                _andando = false;
                return;
            }

            if (!_andando)
            {
                // Moves under 12 px keep the gesture a click. Both positions are in the same event
                // coordinate space.
                if (move.Position.DistanceTo(_apertouEm) < LimiarArrasto) return;

                // O Viewport já está num arraste próprio de algum controle: desiste deste gesto.
                if (GetViewport().GuiIsDragging())
                {
                    // Nothing turned transparent yet, so there is nothing to restore.
                    _janela = null;
                    return;
                }

                _andando = true;
                FicarTransparente(_janela);
            }

            // Mantém sempre uma faixa da janela dentro da tela.
            var posicao = _janela.GetGlobalMousePosition() - _pegada;
            var tela = UiTheme.ViewSize(_janela);
            // With width 300 and screen 1280, X stays in -260..1240, so at least 40 px stays on
            // screen.
            posicao.X = Mathf.Clamp(posicao.X, 40f - _janela.Size.X, tela.X - 40f);
            posicao.Y = Mathf.Clamp(posicao.Y, 0f, tela.Y - 30f); // nunca some pelo topo
            if (Grudar)
            {
                // Snapping runs after the clamp and can move the window again, to a screen edge or
                // a sibling edge.
                posicao = Grudado(_janela, posicao, tela);
            }
            _janela.GlobalPosition = posicao;

            // Consumes the motion so controls under the cursor get no hover while dragging.
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Meta que marca um Control como janela arrastável.</summary>
    public const string Marca = "arrastavel";

    /// <summary>Janela do jogo: ThemedWindow, Control marcado com <see cref="Marca"/> ou
    /// qualquer tipo cujo nome termine em "Window".</summary>
    public static bool EhJanela(Control c)
    {
        return c is ThemedWindow || c.HasMeta(Marca)
               || c.GetType().Name.EndsWith("Window", StringComparison.Ordinal);
    }

    static bool Interativo(Control c)
    {
        return c is BaseButton or LineEdit or TextEdit or SpinBox or ScrollBar or Slider
                 or ItemList or Tree;
    }

    static readonly Dictionary<Type, bool> DonoDefineArrasto = new();

    /// <summary>Controle com arraste próprio: o tipo sobrescreve _GetDragData.
    /// Resultado guardado por tipo.</summary>
    static bool ArrastaItem(Control c)
    {
        var tipo = c.GetType();
        if (!DonoDefineArrasto.TryGetValue(tipo, out var dono))
        {
            // GetMethod finds the most-derived declaration. Any override below Control counts as
            // its own drag.
            DonoDefineArrasto[tipo] = dono =
                tipo.GetMethod("_GetDragData", [typeof(Vector2)])?.DeclaringType != typeof(Control);
        }
        return dono;
    }

    // O clique pode cair num filho do conteúdo: sobe até a janela — e nunca por cima
    // de controle interativo ou com arraste próprio.
    static Control JanelaDe(Control c)
    {
        for (; c != null; c = c.GetParent() as Control)
        {
            // Tested before EhJanela, so a control that is both interactive and a window never
            // starts a drag.
            if (Interativo(c) || ArrastaItem(c))
            {
                return null;
            }
            if (EhJanela(c))
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>Sobe à procura da janela pelo caminho, SEM o teste de arrastável.</summary>
    static Control JanelaQualquer(Control c)
    {
        for (; c != null; c = c.GetParent() as Control)
        {
            if (EhJanela(c))
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>Eleva a janela para depois da última janela visível entre as irmãs.</summary>
    static void TrazerParaFrente(Control janela)
    {
        if (janela.GetParent() is not Node pai)
        {
            return;
        }
        // Example: children [A(janela), B, C(window)] gives acima=2, and MoveChild gives [B, C,
        // A]. A window is only moved forward, never back.
        int acima = -1;
        for (int i = 0; i < pai.GetChildCount(); i++)
        {
            if (pai.GetChild(i) is Control irma && irma != janela && irma.Visible
                && EhJanela(irma))
            {
                acima = i; // última candidata = a mais à frente
            }
        }
        if (acima > janela.GetIndex())
        {
            pai.MoveChild(janela, acima);
        }
    }

    /// <summary>Cola a posição nas bordas da tela e nas bordas das janelas vizinhas visíveis.</summary>
    static Vector2 Grudado(Control janela, Vector2 alvo, Vector2 tela)
    {
        var tam = janela.Size;
        var x = alvo.X;
        var y = alvo.Y;
        // Screen edges first. Later Cola calls win, so a nearby sibling edge overrides a screen
        // edge.
        Cola(ref x, 0f);                    // bordas da tela
        Cola(ref x, tela.X - tam.X);
        Cola(ref y, 0f);
        Cola(ref y, tela.Y - tam.Y);
        if (janela.GetParent() is Node pai)
        {
            foreach (var irma in pai.GetChildren(false))
            {
                if (irma is not Control c || c == janela || !c.Visible || !EhJanela(c))
                {
                    continue;
                }
                var r = new Rect2(c.GlobalPosition, c.Size);
                // Só cola num eixo se as janelas se sobrepõem (com folga) no outro.
                var noAlturaX = y < r.End.Y + FolgaCola && y + tam.Y > r.Position.Y - FolgaCola;
                var noLarguraY = x < r.End.X + FolgaCola && x + tam.X > r.Position.X - FolgaCola;
                if (noAlturaX)
                {
                    Cola(ref x, r.End.X);                  // cola à direita da irmã
                    Cola(ref x, r.Position.X - tam.X);     // cola à esquerda
                    Cola(ref x, r.Position.X);             // alinha as bordas
                }
                if (noLarguraY)
                {
                    Cola(ref y, r.End.Y);                  // cola embaixo da irmã
                    Cola(ref y, r.Position.Y - tam.Y);     // cola em cima
                    Cola(ref y, r.Position.Y);             // alinha as bordas
                }
            }
        }
        return new Vector2(x, y);
    }

    /// <summary>Puxa o valor para o alvo se estiver a menos de FolgaCola dele.</summary>
    internal static void Cola(ref float valor, float alvo)
    {
        // Strict: with a gap of 10 px, valor stays put. With 995 and a target of 1000, it becomes
        // 1000.
        if (Mathf.Abs(valor - alvo) < FolgaCola)
        {
            valor = alvo;
        }
    }
}
