/*
 * Shows a party join request as a card with the character's name, level and class, and asks the
 * player to accept or refuse. The caller passes a callback that gets the answer. A guard flag
 * makes sure the callback runs at most once. Either button answers through Responder, which then
 * closes the window. Closing the window before any answer reports a refusal, and the node is then
 * freed.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

// Pedido de entrada no grupo: mostra o personagem e pergunta se aceita.
public partial class AgenciaPedido : ThemedWindow
{
    private const float Largura = 300f;
    private const float Altura = 168f;

    /// <summary>
    /// Callback for the answer, given by Mostrar. The two buttons reach it through Responder, and
    /// any close before an answer reaches it through Close.
    /// </summary>
    private System.Action<bool>? _resposta;
    /// <summary>
    /// Set on the first answer so that neither Responder nor Close calls the callback a second
    /// time.
    /// </summary>
    private bool _respondeu;

    public static void Mostrar(string nome, int nivel, int classe, System.Action<bool> resposta)
    {
        var raiz = Hud.Instance?.GetNode<Control>("HudRoot");
        // Without the HUD root no window can be shown, so the request is refused on the spot and
        // the caller is not left waiting.
        if (raiz == null) { resposta(false); return; }

        var win = new AgenciaPedido { Title = Lang.T("Pedido de entrada no grupo"), _resposta = resposta, V3 = true };
        raiz.AddChild(win);

        win.Size = new Vector2(Largura, Altura);
        float y = 40f;

        // Cartao com o personagem do pedido.
        var cartao = new Panel { Position = new Vector2(14, y), Size = new Vector2(Largura - 28, 62) };
        cartao.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(
            EstiloV3.C("f7faff"), EstiloV3.C("d3deef"), 1, 6));
        win.AddChild(cartao);
        var nomeLabel = MakeLabel(nome, 15, true);
        nomeLabel.Position = new Vector2(12, 8);
        nomeLabel.Size = new Vector2(248, 22);
        nomeLabel.ClipText = true;
        nomeLabel.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled; // Nome de personagem, nao traduz.
        cartao.AddChild(nomeLabel);
        var sub = MakeLabel(Lang.F("Nivel {0}  -  {1}", nivel, JobNames.Get(classe)), 12, false, EstiloV3.Azul);
        sub.Position = new Vector2(12, 34);
        sub.Size = new Vector2(248, 18);
        sub.ClipText = true;
        cartao.AddChild(sub);
        // The card spans y 40 to 102, and 12 more pixels of gap place the buttons at y 114, so
        // they end at 142 inside the 168 height.
        y += 74;

        var aceitar = UiTheme.Button("Aceitar", () => win.Responder(true), true);
        EstiloV3.Botao(aceitar, true, 12);
        // Both buttons are centred around the middle (150) with an 8 px gap: Aceitar covers 46 to
        // 146 and Recusar covers 154 to 254.
        aceitar.Position = new Vector2(Largura / 2f - 100 - 4, y);
        aceitar.Size = new Vector2(100, 28);
        win.AddChild(aceitar);
        var recusar = UiTheme.Button("Recusar", () => win.Responder(false), false);
        EstiloV3.Botao(recusar, false, 12);
        recusar.Position = new Vector2(Largura / 2f + 4, y);
        recusar.Size = new Vector2(100, 28);
        win.AddChild(recusar);

        win.Open();
    }

    // Clicou Aceitar ou Recusar - avisa quem espera e fecha a janela.
    private void Responder(bool sim)
    {
        if (_respondeu) return;
        _respondeu = true;
        _resposta?.Invoke(sim);
        // _respondeu is already true here, so Close does not send a second, false answer.
        Close();
    }

    public override void Close()
    {
        if (!Visible) return;
        // Any close that comes before a button press counts as a refusal.
        if (!_respondeu) { _respondeu = true; _resposta?.Invoke(false); }
        base.Close();
        // QueueFree frees the node at the end of the frame, so each request builds a new window.
        QueueFree();
    }
}
