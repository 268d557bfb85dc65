using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

// Janela de PM: lista própria de balões, avatar do contato + nome/status
// online, mini toolbar (amigo/grupo/correio) e campo próprio — estado
// privado por janela.
public partial class PmWindow : ThemedWindow
{
    // tamanho salvo pelo usuário (substitui o padrão a cada abertura)
    public static Vector2 TamanhoSalvo = Vector2.Zero;
    private static readonly Vector2 Mini = new Vector2(300, 220), Maxi = new Vector2(900, 700);
    // janela cujo campo teve o foco por último (recebe os links de item)
    public static PmWindow UltimoCampo;
    private const float Barra = 37;
    private string _nome;
    private Baloes _log;
    private LineEdit _campo;
    private Button _enviar;
    private HBoxContainer _atalhos;
    private AlcaDeTamanho _alca;
    public static Action<string, string> Enviar;
    public static Action<string> Comando;

    // janelas de PM abertas, por nome do contato
    private static readonly System.Collections.Generic.Dictionary<string, PmWindow> Janelas =
        new(StringComparer.OrdinalIgnoreCase);

    // cola o link do item no campo da última janela de PM focada, na posição
    // do cursor (true se havia alguma)
    public static bool InserirItem(InvItem it)
    {
        var w = UltimoCampo;
        if (w == null || !GodotObject.IsInstanceValid(w) || !w.Visible) return false;
        string g = ItemLink.Marcar(it);
        var f = w._campo;
        int pos = f.HasFocus() ? f.CaretColumn : f.Text.Length;
        f.Text = f.Text.Insert(Mathf.Clamp(pos, 0, f.Text.Length), g);
        f.GrabFocus(); f.Edit();
        f.CaretColumn = pos + g.Length;
        return true;
    }

    // obtém/cria a janela do contato; nomes vazios ou iniciados por '#'
    // não têm janela
    private static PmWindow Janela(string nome, bool trazerParaFrente)
    {
        if (string.IsNullOrWhiteSpace(nome) || nome.StartsWith('#')) return null;
        if (Janelas.TryGetValue(nome, out var w) && GodotObject.IsInstanceValid(w))
        {
            if (!w.Visible) w.Open();
            if (trazerParaFrente) w.GetParent()?.MoveChild(w, -1);
            return w;
        }
        var cam = Hud.Instance?.GetNodeOrNull<Control>("HudRoot");
        if (cam == null) return null;
        w = new PmWindow { Title = nome, _nome = nome, V3 = true };
        cam.AddChild(w);
        w.Montar();
        // pede a classe do contato uma única vez
        if (!Friends.ClassePorNome.ContainsKey(nome))
        {
            Friends.ClassePorNome[nome] = 0;
            Friends.PedirClassePorNome?.Invoke(nome);
        }
        var vp = UiTheme.ViewSize(w);
        int casc = Janelas.Count % 6;
        var tam = w.Tamanho;
        w.Open(new Vector2(Mathf.Max(8, vp.X - tam.X - 30 - casc * 24),
                           Mathf.Max(8, vp.Y - tam.Y - 26 - 260 - casc * 24)));
        Janelas[nome] = w;
        return w;
    }
    public static bool Enviou(string nome, string msg)
    {
        var w = Janela(nome, true);
        w?.Linha(EvneVik.Core.Lang.T("Voce"), msg, new Color(1f, 0.85f, 0.45f));
        return w != null;
    }
    public static bool Recebeu(string nome, string msg)
    {
        var w = Janela(nome, false);
        w?.Linha(nome, msg, new Color(0.75f, 0.9f, 1f));
        return w != null;
    }
    // abre/foca a janela do contato e põe o foco no campo
    public static void Abrir(string nome)
    {
        var w = Janela(nome, true);
        if (w != null) Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(w._campo))
            {
                w._campo.GrabFocus(); w._campo.Edit();
            }
        }).CallDeferred();
    }

    private void Montar()
    {
        void quando() { if (GodotObject.IsInstanceValid(this)) QueueRedraw(); else Friends.Changed -= quando; }
        Friends.Changed += quando;
        _log = new Baloes();
        AddChild(_log);
        // atalhos: amigo, grupo, correio
        _atalhos = new HBoxContainer();
        _atalhos.AddThemeConstantOverride("separation", 4);
        AddChild(_atalhos);
        void atalho(string txt, string tip, Action fn)
        {
            var b = EstiloV3.BotaoV3(txt, fn);
            b.CustomMinimumSize = new Vector2(28, 26);
            b.TooltipText = EvneVik.Core.Lang.T(tip);
            // o texto dos atalhos é símbolo — não traduzir o nodo
            // (no PT põe "Adicionar" dentro do "+")
            b.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            _atalhos.AddChild(b);
        }
        atalho("+", "Adicionar amigo", () => Friends.Add?.Invoke(_nome));      // add friend
        atalho("G", "Convidar para o grupo", () => Party.Invite?.Invoke(_nome)); // invite party
        atalho("@", "Enviar correio", () => Hud.Instance?.MailWin.Compose(_nome));
        _campo = new LineEdit
        {
            PlaceholderText = EvneVik.Core.Lang.F("Mensagem para {0}", _nome),
            MaxLength = 150
        };
        EstiloV3.Campo(_campo, 12);
        _enviar = EstiloV3.BotaoV3(EvneVik.Core.Lang.T("Enviar"), () => _campo.EmitSignal(LineEdit.SignalName.TextSubmitted,
                                                    _campo.Text), true);
        AddChild(_enviar);
        // /q fecha; outros comandos vão ao Comando | texto normal vai como PM
        _campo.TextSubmitted += t =>
        {
            t = t.Trim();
            _campo.Text = "";
            if (t.Equals("/q", StringComparison.OrdinalIgnoreCase)) { Close(); return; }
            if (t.StartsWith('/')) Comando?.Invoke(t);
            else if (t.Length > 0)
                Enviar?.Invoke(_nome, ItemLink.AoEnviar(t));             // cochicho
            Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(_campo))
                {
                    _campo.GrabFocus(); _campo.Edit();
                }
            }).CallDeferred();
        };
        _campo.FocusEntered += () => UltimoCampo = this;
        AddChild(_campo);
        _alca = new AlcaDeTamanho { Size = new Vector2(18, 18) };
        _alca.Arrastou = d => Arrumar(Tamanho + d);
        _alca.Soltou = () => { TamanhoSalvo = Tamanho; EvneVik.Core.ClientConfig.Save(); };
        AddChild(_alca);
        Arrumar(TamanhoSalvo != Vector2.Zero ? TamanhoSalvo : new Vector2(380, 330));
    }
    private Vector2 Tamanho => new Vector2(base.Size.X, base.Size.Y - 26);
    private void Arrumar(Vector2 tam)
    {
        tam = tam.Clamp(Mini, Maxi);
        Size = new Vector2(tam.X, 26 + tam.Y);
        float cky = Barra;
        _log.Position = new Vector2(12, cky + 44 + 8);
        _log.Size = new Vector2(tam.X - 24, tam.Y - 44 - 46 - 25);
        _atalhos.Position = new Vector2(tam.X - 12 - 3 * 28 - 2 * 4, cky + 9);
        _campo.Position = new Vector2(10, cky - 11 + tam.Y - 46 + 8);
        _campo.Size = new Vector2(tam.X - 20 - 84, 30);
        _enviar.Position = new Vector2(tam.X - 10 - 78, cky - 11 + tam.Y - 46 + 8);
        _enviar.Size = new Vector2(78, 30);
        _alca.Position = new Vector2(tam.X - 19, 26 + tam.Y - 19);
        QueueRedraw();
    }
    private void Linha(string quem, string msg, Color cor)
    {
        string h = DateTime.Now.ToString("HH:mm");
        bool ehEu = quem == EvneVik.Core.Lang.T("Voce");
        // clique em link de item = abrir info do item; o resto abre pelo navi
        var tag = EvneVik.Data.ItemLink.ParaBbcode(msg.Replace("[", "[lb]"), ehEu ? "#ffe9a8" : "#b5560a");
        _log.Adicionar(tag, ehEu, h, m =>
        {
            var it = EvneVik.Data.ItemLink.DoLink(m);
            if (it != null) InventoryWindow.ShowInfo?.Invoke(it.ItemId, it);
            else InventoryWindow.AbrirNavi(m);
        });
        QueueRedraw();
    }
    // contato com aquele nome (o personagem alvo do PM, na lista)
    private FriendInfo Contato() =>
        Friends.List.Values.FirstOrDefault(d =>
            string.Equals(d.Name, _nome, StringComparison.OrdinalIgnoreCase));

    // desenha avatar do contato + nome/online acima dos balões e a tarja do
    // campo
    public override void _Draw()
    {
        base._Draw();
        if (_log == null) return;
        float cky = Barra;
        var linha = new Rect2(6, cky - 5, Size.X - 12, 44);
        DrawRect(linha, EstiloV3.Papel);
        DrawRect(new Rect2(linha.Position.X, linha.End.Y, linha.Size.X, 1), EstiloV3.Linha);
        float av = 30;
        var cabeca = new Rect2(14, linha.GetCenter().Y - av / 2, av, av);
        // avatar = ícone da classe do contato; se faltar, inicial num círculo
        var fr = Contato();
        int cls = fr != null && Friends.Classes.TryGetValue(fr.Cid, out var c) ? c
            : Friends.ClassePorNome.GetValueOrDefault(_nome, 0);
        Texture2D tx = null;
        if (cls > 0 && (tx = EstiloV3.IconeDaClasse(cls)) != null)
        {
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), cabeca);
            DrawTextureRect(tx, new Rect2(cabeca.GetCenter() - new Vector2(11, 11),
                new Vector2(22, 22)), false);
        }
        else
        {
            // marcador azul com a inicial do contato
            DrawCircle(cabeca.GetCenter(), 15, EstiloV3.Azul);
            DrawString(EstiloV3.F(900), new Vector2(cabeca.Position.X, cabeca.GetCenter().Y + 5),
                _nome.Length > 0 ? _nome.Substring(0, 1).ToUpperInvariant() : "?",
                HorizontalAlignment.Center, 30, 13, Colors.White);
        }
        DrawString(EstiloV3.F(900), new Vector2(cabeca.End.X + 9, linha.GetCenter().Y - 1),
                   _nome, HorizontalAlignment.Left, _atalhos.Position.X - cabeca.End.X - 16, 13, EstiloV3.Marinho);
        bool on = fr?.Online ?? false;
        var sst = fr == null ? EvneVik.Core.Lang.T("Cochicho") : EvneVik.Core.Lang.T(on ? "Online" : "Offline");
        if (fr != null) DrawCircle(new Vector2(cabeca.End.X + 12, linha.GetCenter().Y + 10),
                                   3, on ? EstiloV3.Verde : EstiloV3.Apagado);
        DrawString(EstiloV3.F(800), new Vector2(cabeca.End.X + (fr == null ? 9 : 18), linha.GetCenter().Y + 14), sst,
                   HorizontalAlignment.Left, -1, 10, on ? EstiloV3.Verde : EstiloV3.Apagado);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 4),
                     new Rect2(_log.Position - new Vector2(4, 4), _log.Size + new Vector2(8, 8)));
        // campo do PM e envio: painel-papel com divisor
        var caixa = new Rect2(5, Size.Y - 46 - 1, Size.X - 10, 42);
        DrawRect(caixa, EstiloV3.Papel);
        DrawRect(new Rect2(caixa.Position, new Vector2(caixa.Size.X, 1)), EstiloV3.Linha);
    }
}
