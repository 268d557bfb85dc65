/*
 * Draws a fixed-size help window listing keyboard shortcuts and chat commands as two columns of
 * key badges beside translated descriptions, with a footer line about right-click actions. _Ready
 * sizes the window from constants and from the length of the longer list, and _Draw lays out both
 * lists through DrawSection using the same row height. Toggle switches visibility through the
 * inherited Close and Open.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>Referência dos atalhos, no padrão das janelas do jogo.</summary>
public partial class HelpWindow : ThemedWindow
{
    public override void _Ready()
    {
        base._Ready();
        Title = "Atalhos e comandos";
        Hint = "Alt+F1";
        // The window size is computed once here, so the layout constants below must match what
        // _Draw expects.
        Size = new Vector2(Width, Height);
    }

    /// <summary>
    /// Each call flips the current state, so one shortcut can both open and close the window.
    /// </summary>
    public void Toggle()
    {
        if (Visible) Close();
        else Open();
    }

    public override void _Draw()
    {
        base._Draw();

        // Duas colunas: teclas aqui, comandos do chat no lado.
        float colB = 316f;

        // The Keys column starts at Pad (16); its descriptions are limited to colB - (KeyW + 8) =
        // 180 pixels, which ends at 332, before the second column starts.
        DrawSection(Pad, "Teclado", Keys, ref colB);
        // The Chat column starts at 316 + 32 = 348, and its 180-pixel descriptions end at 664,
        // which is Width - Pad, so both columns use the same wrap width.
        DrawSection(colB + Pad * 2, "Chat", Chat, ref colB);

        // The footer sits 34 pixels above the bottom: with Height 736 the rule is at 702 and the
        // text baseline at 722.
        float bottom = Height - 34f;
        DrawLine(new Vector2(Pad, bottom), new Vector2(Width - Pad, bottom), UiTheme.PanelBorder, 1f);
        HudStyle.Text(this, HudStyle.Font, new Vector2(Pad, bottom + 20f),
            Core.Lang.T("Botao direito em um jogador: sussurrar, trocar, grupo, guilda, amigo.   Alt + botao direito: comandar o homunculo."),
            10, UiTheme.TextDim, 0, HorizontalAlignment.Left, Width - Pad * 2);
    }

    private const float Width = 680f;
    private const float Pad = 16f;
    private const float Row = 18f;
    private const float KeyW = 128f;

    /// <summary>
    /// 66 pixels of header, one Row per entry of the longer list, and 40 pixels of footer: Keys has
    /// 35 entries, so the height is 66 + 35 * 18 + 40 = 736.
    /// </summary>
    private static float Height => 66f + System.Math.Max(Keys.Length, Chat.Length) * Row + 40f;

    private static readonly (string key, string desc)[] Keys =
    {
        ("Alt+Q", "Personagem e equipamentos"),
        ("Alt+E", "Inventario"),
        ("Alt+S", "Habilidades"),
        ("Alt+W", "Carrinho do mercador"),
        ("Alt+Z", "Grupo"),
        ("Alt+G", "Guilda"),
        ("Alt+H", "Amigos"),
        ("Alt+M", "Atalhos de frase (Alt+1 a Alt+0)"),
        ("Alt+U", "Missoes"),
        ("Alt+C", "Criar sala de chat"),
        ("Alt+J", "Pet"),
        ("Alt+R", "Homunculo"),
        ("Ctrl+W", "Mapa-mundi"),
        ("Tab", "Mostrar/esconder minimapa"),
        ("Alt+O", "Configuracoes"),
        ("Alt+A", "Atributos do personagem"),
        ("Alt+T", "Assistente (pocao, buffs, teclas, macros)"),
        ("Ctrl+M", "Silenciar o som"),
        ("F1-F9 / 1-9", "Barra de atalhos"),
        ("Enter", "Conversar"),
        ("Esc", "Fechar janela / menu"),
        ("F11", "Editor de mapa (modo de teste)"),
        ("Alt+F1", "Esta ajuda"),
        ("F10 / Alt+F10", "Tamanho do chat / esconder o chat"),
        ("Ctrl+Enter", "Falar no grupo"),
        ("Alt+End", "Barras de HP e SP"),
        ("Alt+Home", "Cursor no chao"),
        ("Alt+V", "Painel do personagem"),
        ("Alt+B", "Masmorra Memorial"),
        ("Alt+I / Alt+P", "Inventario / Grupo"),
        ("F11", "Editor de mapa"),
        ("Ctrl+F11", "Editor de monstro"),
        ("F12", "Mostrar/esconder a barra de atalhos"),
        ("Print Screen / Scroll Lock", "Tirar foto da tela"),
        ("Alt+Enter", "Tela cheia / janela"),
    };

    private static readonly (string cmd, string desc)[] Chat =
    {
        ("/w Nome msg", "Sussurrar"),
        ("/effect", "Ligar ou desligar os efeitos das skills"),
        ("/quake", "Ligar ou desligar o tremor de tela"),
        ("/assistente", "Abrir o Assistente"),
        ("/r msg", "Responder o ultimo sussurro"),
        ("% msg", "Chat do grupo"),
        ("$ msg", "Chat da guilda"),
        ("/criargrupo Nome", "Criar grupo"),
        ("/convidar Nome", "Convidar para o grupo"),
        ("/criarguilda Nome", "Criar guilda (Emperium)"),
        ("/onde", "Mostrar sua posicao"),
        ("/clima [tipo]", "Clima (chuva, neve...)"),
        ("/hora [0-23]", "Hora do jogo (auto solta)"),
        ("/emotes", "Lista de emotes"),
    };

    /// <summary>
    /// The section title is drawn at y 48, and rows start at y 62 and move down by Row each time.
    /// Only the title and the descriptions go through Lang.T; key labels are drawn as written.
    /// </summary>
    private void DrawSection(float x, string title, (string a, string b)[] rows, ref float right)
    {
        float y = 44f;
        HudStyle.Text(this, HudStyle.Bold, new Vector2(x, y + 4f), Core.Lang.T(title),
            14, UiTheme.OrangeLight, 2);
        y += Row;
        foreach (var (k, d) in rows)
        {
            // Each key badge is a KeyW-wide, 16-pixel box with its label centred inside it; the
            // text baseline is 12.5 pixels below the top of the row.
            var r = new Rect2(x, y, KeyW, 16f);
            DrawStyleBox(UiTheme.Flat(UiTheme.AbaApagada, UiTheme.SlotBorder, 1, 4), r);
            HudStyle.Text(this, HudStyle.Bold, new Vector2(r.Position.X, r.Position.Y + 12.5f),
                k, 11, UiTheme.Text, 0, HorizontalAlignment.Center, r.Size.X);
            // Descriptions start 8 pixels after the badge and are clipped to right - (KeyW + 8)
            // pixels.
            HudStyle.Text(this, HudStyle.Font, new Vector2(x + KeyW + 8f, y + 12.5f),
                Core.Lang.T(d), 11, UiTheme.TextDim, 0, HorizontalAlignment.Left, right - (KeyW + 8f));
            y += Row;
        }
    }
}
