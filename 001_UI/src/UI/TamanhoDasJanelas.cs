using System.Collections.Generic;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

// ====================================================================
// TAMANHO — alça no canto inferior direito de cada janela do usuário.
//   Uma alça transparente cobre o canto (18 px); segurar e arrastar muda o
//   tamanho da janela com-tudo-dentro (Scale, que escala a janela inteira e
//   não os itens). O novo fator parte do fator de quando a alça foi pega e
//   cresce com o deslocamento do mouse, medido em proporção da largura e da
//   altura da janela (média dos dois eixos). Limite 0,6–1,6. E POR SLOT: cada
//   janela tem seu próprio fator (identificado pelo tipo — BagWindow,
//   SkillWindow...); um tipo sem fator guardado começa em 1,0. Ao soltar, a
//   janela é mantida dentro da tela e a configuração é salva.
// ====================================================================

public partial class TamanhoDasJanelas : Node
{
    /// Fator (Scale) de cada janela, por tipo. Tipo sem fator guardado
    /// começa em 1,0; reabrir o mesmo tipo retoma o fator atual.
    public static readonly Dictionary<string, float> Fatores = new();
    public const float Minimo = 0.6f;
    public const float Maximo = 1.6f;

    /// Meta opcional com a Scale base da janela (usada no lugar da Scale
    /// atual); janelas com ela não recebem fator nem alça.
    public const string Pulando = "pulando";

    public override void _Process(double delta)
    {
        if ((_relogio += delta) < 0.25) return; // a cada 0,25 s

        _relogio = 0;
        Godot.Control hud = Hud.Instance?.GetNodeOrNull<Godot.Control>("HudRoot");
        if (hud is null) return;

        Vector2 view = UiTheme.ViewSize(hud);

        // janelas que cobrem 0,9× o ecrã nos dois eixos (tela cheia) ficam de fora.
        foreach (Node child in hud.GetChildren())
        {
            if (child is not Godot.Control c || !c.Visible || c is PmWindow || !EhJanela(c)
                || (c.Size.X >= view.X * 0.9f && c.Size.Y >= view.Y * 0.9f))
                continue;

            // primeira vez que aparece: guarda a própria Scale como "base" (o
            // tamanho natural) e sai do dicionário quando a janela é liberada.
            if (!_baseScale.ContainsKey(c))
            {
                // The meta value is applied the same on both axes.
                _baseScale[c] = c.HasMeta(Pulando) ? Vector2.One * c.GetMeta(Pulando).AsSingle() : c.Scale;
                c.TreeExiting += () => _baseScale.Remove(c);
            }

            if (c.HasMeta(Pulando))
                continue;

            // reaplica o fator a cada 0,25 s: reaberta/recriada, a janela volta
            // no fator do slot dela.
            Vector2 esperado = _baseScale[c] * FatorDe(Chave(c));

            // The window being dragged is skipped so this periodic reapply doesn't fight the drag.
            if (!c.Scale.IsEqualApprox(esperado) && c != _janela)
                c.Scale = esperado;

            // This looks up the same Name assigned in PorAlca, so the handle is added only once.
            if (c.GetNodeOrNull("AlcaDeTamanho") is null)
                PorAlca(c);
        }
    }

    private void PorAlca(Godot.Control janela)
    {
        var alca = new AlcaDeTamanho { Name = "AlcaDeTamanho" };
        alca.SetAnchorsPreset(Godot.Control.LayoutPreset.BottomRight);
        alca.OffsetLeft = -18f;
        alca.OffsetTop = -18f;
        alca.OffsetRight = -1f;
        alca.OffsetBottom = -1f;

        alca.Comecou = () =>
        {
            _janela = janela;
            _fatorInicial = FatorDe(Chave(janela));
            Rect2 ret = janela.GetGlobalRect();
            // The minimum of 1 prevents division by zero in Arrastou for a window with no size.
            _larguraInicial = Mathf.Max(1f, ret.Size.X);
            _alturaInicial = Mathf.Max(1f, ret.Size.Y);
            _mouseInicial = janela.GetGlobalMousePosition();
        };

        alca.Arrastou = _ =>
        {
            // Only the window whose handle started the drag reacts. Without a stored base (window
            // already freed) nothing changes.
            if (_janela != janela || !_baseScale.TryGetValue(janela, out Vector2 baseScale)) return;

            Vector2 desloc = janela.GetGlobalMousePosition() - _mouseInicial;
            // Example: start factor 1.0, window 200×100, mouse moves 50 px right and 0 down: mult
            // = 1 + (0.25 + 0) / 2 = 1.125, so the factor becomes 1.125. The sizes come from the
            // global rect, so a window that is already enlarged changes less for the same mouse
            // movement.
            float mult = 1f + (desloc.X / _larguraInicial + desloc.Y / _alturaInicial) / 2f;
            float fator = Mathf.Clamp(_fatorInicial * mult, Minimo, Maximo);
            // The key is the type name, so every window of the same type shares this factor.
            Fatores[Chave(janela)] = fator;
            janela.Scale = baseScale * fator;
        };

        alca.Soltou = () =>
        {
            // Clearing this first lets _Process reapply the factor again.
            _janela = null;
            Vector2 view = UiTheme.ViewSize(janela);
            Vector2 tamanho = janela.Size * janela.Scale;
            // Max(Zero) keeps the upper bound from going negative, so a window larger than the
            // screen stays pinned to the top-left corner.
            janela.Position = janela.Position.Clamp(Vector2.Zero, (view - tamanho).Max(Vector2.Zero));
            ClientConfig.Save();
        };

        janela.AddChild(alca);
    }

    /// É janela do USUÁRIO (arrastável, gerenciável): ThemedWindow, qualquer
    /// nó com o marcador explícito "arrastavel", ou tipo cujo nome termina
    /// em "Window".
    private static bool EhJanela(Godot.Control c) =>
        c is ThemedWindow || c.HasMeta("arrastavel") || c.GetType().Name.EndsWith("Window", System.StringComparison.Ordinal);

    private double _relogio;
    private Godot.Control _janela;             // arrastada agora (o _Process não mexe no fator dela)
    private float _fatorInicial, _larguraInicial, _alturaInicial;
    private Godot.Vector2 _mouseInicial;       // posição do mouse no Global
    private readonly Dictionary<Godot.Control, Vector2> _baseScale = new(); // Scale base de cada janela

    private static string Chave(Godot.Control c) => c.GetType().Name; // identifica o slot da janela

    public static float FatorDe(string chave) => Fatores.TryGetValue(chave, out var f) ? f : 1.0f; // sem fator guardado começa em 1,0
}
