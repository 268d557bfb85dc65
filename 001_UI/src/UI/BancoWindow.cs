/*
 * Runs a bank window drawn entirely in code. It shows the stored balance, the zeny carried, an
 * amount field, quick-add buttons, a deposit/withdraw switch and the movements made this session.
 * Static delegates are the only link to the outside: PedirAbrir and PedirFechar ask for opening
 * and closing, Depositar and Sacar send the amount, and ZenyComVoce reads the carried zeny.
 * Alternar only asks for opening. The window is built when Atualizar arrives with a balance. Fazer
 * validates and sends a request, and the next Atualizar that brings a different balance without an
 * error turns that request into a logged movement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// Banco — o saldo em destaque, o campo pra digitar quanto, botões de soma rápida, e Depositar/Sacar.
/// Desenhado no código, nada de .tscn.
/// </summary>
public partial class BancoWindow : ThemedWindow
{
    /// <summary>
    /// Single shared instance. Aberta and Atualizar read it, and Close clears it.
    /// </summary>
    private static BancoWindow _atual;

    /// <summary>
    /// Hooks set from outside. Every call goes through ?., so an unset hook does nothing.
    /// </summary>
    public static Action PedirAbrir, PedirFechar;
    public static Action<int> Depositar, Sacar;
    /// <summary>Zeny na bolsa — pra saber o que depositar e travar o teto.</summary>
    public static Func<long> ZenyComVoce;

    private long _guardado;                 // o saldo no banco
    /// <summary>
    /// -1 means no balance has been seen yet, so the first Atualizar neither pulses nor logs a
    /// movement.
    /// </summary>
    private long _antes = -1;               // o saldo da vez que a janela viu
    private bool _deposito = true;          // true = depósito; false = saque
    /// <summary>
    /// 1 means at rest and 0 restarts the pulse. _Process raises it by 2.2 per second, so one pulse
    /// lasts about 0.45 s.
    /// </summary>
    private float _pulo = 1f;               // pulo do número quando o saldo muda
    /// <summary>
    /// Seconds left until the next periodic redraw, which keeps the carried-zeny line current,
    /// since that value is read while drawing.
    /// </summary>
    private double _redesenho;
    private LineEdit _valor;
    private Button _ok;
    /// <summary>
    /// Message for the lower box, drawn red when _erro is set and green otherwise.
    /// </summary>
    private string _aviso = "";
    private bool _erro;

    // Os últimos movimentos, só desta sessão — o servidor manda o saldo, não o histórico.
    private readonly List<(bool, long)> _movimentos = new();
    /// <summary>
    /// 0 means no request is waiting for a balance reply.
    /// </summary>
    private long _pedido;                   // o pedido que está indo
    private bool _pedidoDep;

    /// <summary>
    /// Equals int.MaxValue, so the (int) cast in Fazer cannot overflow.
    /// </summary>
    private const long Teto = 2147483647;   // o teto do banco
    private const float Largura = 360f, Margem = 12f, TopoSaldo = 38f, AlturaSaldo = 62f,
                        TopoComigo = 108f, TopoChaves = 146f, TopoCampo = 186f, TopoAtalhos = 230f,
                        TopoOk = 296f, TopoSub = 342f, Altura = 426f;

    /// <summary>
    /// IsInstanceValid keeps a freed instance from counting as open.
    /// </summary>
    public static bool Aberta => _atual != null && GodotObject.IsInstanceValid(_atual) && _atual.Visible;

    public static void Alternar(Node perto)
    {
        // When closed, it only asks for opening; the window appears once Atualizar brings a
        // balance.
        if (Aberta) _atual.Close();
        else PedirAbrir?.Invoke();
    }

    /// <summary>Chegou o saldo novo — abre se precisar, e se o número mudou, lá vai ele pular.</summary>
    public static void Atualizar(Node perto, long guardado, string aviso = null, bool erro = false)
    {
        if (!Aberta)
        {
            // Without a HudRoot control the call returns and nothing is updated.
            var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
            if (hud == null) return;
            _atual = new BancoWindow { Title = Lang.T("Banco"), V3 = true };
            hud.AddChild(_atual);
            _atual.Montar();
            _atual.Open();
        }

        var w = _atual;
        // Pulses only when a balance was already seen and the new one differs.
        if (w._antes >= 0 && guardado != w._antes)
        {
            w._pulo = 0f;   // o número pula de novo
            // Example: a 1,000,000 deposit is pending and the balance goes from 0 to 1,000,000
            // without an error, so (true, 1000000) is logged and the pending request is cleared.
            if (w._pedido > 0 && !erro)
            {
                w._movimentos.Add((w._pedidoDep, w._pedido));
                if (w._movimentos.Count > 4) w._movimentos.RemoveAt(0);
                w._pedido = 0;
            }
        }
        // The first call also sets _antes here, which is why later calls can compare against it.
        w._antes = w._guardado = guardado;
        w.Mostrar(aviso, erro);
    }

    private void Montar()
    {
        Size = new Vector2(Largura, Altura);

        _valor = new LineEdit
        {
            PlaceholderText = "0 z",
            MaxLength = 15,
            Alignment = HorizontalAlignment.Center,
            Position = new Vector2(Margem, TopoCampo),
            Size = new Vector2(Largura - Margem * 2, 36),
        };
        EstiloV3.Campo(_valor);
        _valor.AddThemeFontOverride("font", EstiloV3.F(900));
        // Formatar rewrites the text; its early return when nothing changes stops the rewrite from
        // feeding back forever.
        _valor.TextChanged += _ => Formatar();
        _valor.TextSubmitted += _ => Fazer();
        AddChild(_valor);

        var atalhos = new[]
        {
            ("+100 mil", (Action)(() => Somar(100000))),
            ("+1 kk", () => Somar(1000000)),
            ("+10 kk", () => Somar(10000000)),
            ("+100 kk", () => Somar(100000000)),
            (Lang.T("Tudo"), Tudo),
            (Lang.T("Limpar"), () => _valor.Text = ""),
        };
        // Three columns with two 4 px gaps: (360 − 24 − 8) / 3 ≈ 109.3 px each.
        float w = (Largura - Margem * 2 - 8) / 3f;
        for (int i = 0; i < atalhos.Length; i++)
        {
            var b = EstiloV3.BotaoV3(atalhos[i].Item1, atalhos[i].Item2);
            b.AddThemeFontSizeOverride("font_size", 11);
            // i % 3 picks the column and i / 3 the row, so the six shortcuts fill two rows 32 px
            // apart.
            b.Position = new Vector2(Margem + (i % 3) * (w + 4), TopoAtalhos + (i / 3) * 32);
            b.Size = new Vector2(w, 28);
            AddChild(b);
        }

        _ok = EstiloV3.BotaoV3(Lang.T("Depositar"), Fazer, principal: true);
        _ok.AddThemeFontSizeOverride("font_size", 14);
        _ok.Position = new Vector2(Margem, TopoOk);
        _ok.Size = new Vector2(Largura - Margem * 2, 36);
        AddChild(_ok);
    }

    // Os dois interruptores do depósito/sacar, um de cada lado.
    private Rect2 ChaveRect(int i) => new(Margem + i * (Largura - Margem * 2) / 2, TopoChaves, (Largura - Margem * 2) / 2, 30);

    /// <summary>
    /// pt-BR groups with dots: 1234567 becomes "1.234.567 z".
    /// </summary>
    private static string FormatarZeny(long v) => v.ToString("N0", CultureInfo.GetCultureInfo("pt-BR")) + " z";

    // Os números do campo, sem os pontinhos — e nunca maiores que o teto.
    private long Valor()
    {
        // Keeps only digits, so the thousand dots and any other typed character are dropped.
        string s = new(Array.FindAll(_valor.Text.ToCharArray(), char.IsDigit));
        if (s.Length == 0) return 0;
        // Anything over 12 digits is far above the 10-digit ceiling, so it returns Teto without
        // parsing; "12345678901" parses and is clamped to Teto.
        return s.Length > 12 ? Teto : Math.Min(long.Parse(s), Teto);
    }

    // Formata enquanto a pessoa digita. Ignora o próprio sinal de volta para evitar loop.
    private void Formatar()
    {
        long v = Valor();
        // Zero shows as empty so the "0 z" placeholder comes back.
        string t = v == 0 ? "" : v.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));
        if (t == _valor.Text) return;
        _valor.Text = t;
        // The text was replaced, so the caret is put back at the end.
        _valor.CaretColumn = t.Length;   // o cursor vai pro fim
    }

    private void Somar(long quanto)
    {
        // Writes raw digits and lets Formatar add the dots: "1.000.000" plus 100000 gives
        // "1100000", shown as "1.100.000".
        _valor.Text = Math.Min(Valor() + quanto, Teto).ToString();
        Formatar();
    }

    /// <summary>
    /// In deposit mode it fills in the carried zeny (0 if the hook is unset), and in withdraw mode
    /// the stored balance, capped at Teto.
    /// </summary>
    private void Tudo() { _valor.Text = Math.Min(_deposito ? ZenyComVoce?.Invoke() ?? 0 : _guardado, Teto).ToString(); Formatar(); }

    private void Fazer()
    {
        long v = Valor();
        // Each failed check leaves the field as it is and shows the reason in the lower box.
        if (v <= 0) { Mostrar(Lang.T("Digite quanto zeny."), true); return; }
        if (_deposito && v > (ZenyComVoce?.Invoke() ?? 0)) { Mostrar(Lang.T("Voce nao tem esse zeny para depositar."), true); return; }
        if (!_deposito && v > _guardado) { Mostrar(Lang.T("O banco nao tem esse valor."), true); return; }
        // Remembered so the next Atualizar can log it once the balance changes.
        _pedido = v; _pedidoDep = _deposito;
        (_deposito ? Depositar : Sacar)?.Invoke((int)v);
        _valor.Text = "";
    }

    /// <summary>
    /// A null message becomes empty, and the draw then skips the message line.
    /// </summary>
    private void Mostrar(string aviso, bool erro) { _aviso = aviso ?? ""; _erro = erro; QueueRedraw(); }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // Taken before the increment, so the frame where _pulo reaches 1 still redraws at normal
        // scale.
        bool pulando = _pulo < 1f;
        if (_pulo < 1f) _pulo = Mathf.Min(1f, _pulo + (float)delta * 2.2f);
        if (pulando || (_redesenho -= delta) <= 0)
        {
            _redesenho = 0.25;
            QueueRedraw();
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        // The switch halves are drawn, not controls, so clicks are hit-tested against ChaveRect:
        // left half for deposit, right half for withdraw.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            for (int i = 0; i < 2; i++)
                if (ChaveRect(i).HasPoint(mb.Position))
                {
                    _deposito = i == 0;
                    _ok.Text = Lang.T(_deposito ? "Depositar" : "Sacar");
                    // Consumes the click so it goes no further.
                    AcceptEvent();
                    QueueRedraw();
                    return;
                }
        base._GuiInput(e);
    }

    public override void _Draw()
    {
        base._Draw();

        // O saldo, em destaque, com a moedinha do RO.
        var faixa = new Rect2(Margem, TopoSaldo, Largura - Margem * 2, AlturaSaldo);
        // Three faint glow layers, each 1.5 px wider than the last, drawn from the outermost in.
        for (int i = 3; i >= 1; i--)
            DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.08f), new Color(0, 0, 0, 0), 0, 6 + i),
                faixa.Grow(i * 1.5f));
        var pontos = EstiloV3.Cantos(faixa, 6);
        DrawPolygon(pontos, EstiloV3.Degrade(pontos, faixa, new Color("#6f9ae6"), new Color("#3f6cc4")));

        var moeda = new Rect2(faixa.Position + new Vector2(10, 9), new Vector2(44, 44));
        DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, .18f), new Color(1, 1, 1, .35f), 1, 6), moeda);
        if (Imagens.Interface("zeny") is Texture2D tz)
            DrawTextureRect(tz, new Rect2(moeda.GetCenter() - new Vector2(14, 14), new Vector2(28, 28)), false);

        DrawString(EstiloV3.F(800), new Vector2(moeda.End.X + 10, faixa.Position.Y + 22),
            Lang.T("Guardado no banco (da conta)"), HorizontalAlignment.Left, -1, 11, new Color(1, 1, 1, .85f));

        // Over the first 0.4 of _pulo the scale rises and falls by sine: at _pulo = 0.2 it is
        // 1.15, and from 0.4 on it is 1.
        float escala = _pulo < 1f ? 1f + 0.15f * Mathf.Sin(Mathf.Min(1f, _pulo / 0.4f) * Mathf.Pi) : 1f;
        DrawSetTransform(new Vector2(moeda.End.X + 10, faixa.Position.Y + 48), 0, new Vector2(escala, escala));
        DrawString(EstiloV3.F(900), Vector2.Zero, FormatarZeny(_guardado), HorizontalAlignment.Left, -1, 22, Colors.White);
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);

        // Quanto de zeny você tem com você, logo acima dos dois botões — é ele que vai pro campo.
        var comigo = new Rect2(Margem, TopoComigo, Largura - Margem * 2, 30);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), comigo);
        DrawString(EstiloV3.F(800), new Vector2(comigo.Position.X + 10, comigo.Position.Y + 20),
            Lang.T("Com voce"), HorizontalAlignment.Left, -1, 12, EstiloV3.Apagado);
        // Right-aligned within Size.X − 10, so the amount ends 10 px before the box edge.
        DrawString(EstiloV3.F(900), new Vector2(comigo.Position.X, comigo.Position.Y + 21),
            FormatarZeny(ZenyComVoce?.Invoke() ?? 0), HorizontalAlignment.Right, comigo.Size.X - 10, 14, EstiloV3.Marinho);

        // Os dois interruptores do depósito/sacar.
        for (int i = 0; i < 2; i++)
        {
            var r = ChaveRect(i);
            // Reads as (i == 0) == _deposito, which is true for the half that matches the current
            // mode.
            bool depos = i == 0 == _deposito;   // 0 = depositar
            var sb = new StyleBoxFlat
            {
                BgColor = depos ? EstiloV3.Azul : EstiloV3.Papel,
                BorderColor = depos ? EstiloV3.Azul : EstiloV3.Linha,
                AntiAliasing = true,
            };
            sb.SetBorderWidthAll(1);
            // Only the outer corners are rounded, so the two halves join as one pill.
            if (i == 0) sb.CornerRadiusTopLeft = sb.CornerRadiusBottomLeft = 6;
            else sb.CornerRadiusTopRight = sb.CornerRadiusBottomRight = 6;
            DrawStyleBox(sb, r);
            DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.Position.Y + 20),
                Lang.T(i == 0 ? "Depositar" : "Sacar"), HorizontalAlignment.Center, r.Size.X,
                13, depos ? Colors.White : EstiloV3.Apagado);
        }

        // Movimentos desta sessão + aviso.
        var sub = new Rect2(Margem, TopoSub, Largura - Margem * 2, 72);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), sub);
        // A message takes the first line and pushes the movement list down 17 px.
        float y = sub.Position.Y + 17;
        if (_aviso.Length > 0)
        {
            DrawString(EstiloV3.F(800), new Vector2(sub.Position.X + 10, y), _aviso, HorizontalAlignment.Left, sub.Size.X - 20, 11, _erro ? EstiloV3.Vermelho : EstiloV3.Verde);
            y += 17;
        }
        if (_movimentos.Count == 0)
            DrawString(EstiloV3.F(800), new Vector2(sub.Position.X + 10, y), Lang.T("Nenhum movimento ainda"), HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        // Newest first, and it stops within 4 px of the box bottom (410). Without a message, rows
        // fall at 359, 375, 391 and 407, so 4 fit. With a message, rows fall at 376, 392 and 408,
        // so 3 fit.
        for (int i = _movimentos.Count - 1; i >= 0 && y < sub.End.Y - 4; i--, y += 16)
        {
            var (dep, v) = _movimentos[i];
            DrawString(EstiloV3.F(800), new Vector2(sub.Position.X + 10, y), Lang.T(dep ? "Deposito" : "Saque"), HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
            DrawString(EstiloV3.F(900), new Vector2(sub.Position.X, y), (dep ? "+" : "-") + FormatarZeny(v), HorizontalAlignment.Right, sub.Size.X - 10, 11, dep ? EstiloV3.Verde : EstiloV3.Vermelho);
        }
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible) return;
        // Escape closes the window only while it is visible, and marks the key as handled.
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape) { Close(); GetViewport().SetInputAsHandled(); }
    }

    public override void Close()
    {
        base.Close();
        PedirFechar?.Invoke();
        // Clears the shared reference only if it still points here. After QueueFree, the next
        // Atualizar builds a fresh window with an empty movement list.
        if (_atual == this) _atual = null;
        QueueFree();
    }
}
