/*
 * Shows a modal window where the player picks one experience rate from a list the server sends.
 * Abrir parses the server string into RateInfo entries and waits while the HUD is loading. It then
 * puts a dimming backdrop and the window into the HUD, and Montar builds one CartaoRate card per
 * entry. Clicking a card calls Marcar, and two clicks on the button call Confirmar, which passes
 * the 1-based choice to the callback and closes the window. Close refuses to run until an answer
 * exists. The static fields _aberta, _esperando and _depois are shared by every instance, so only
 * one window counts as current, and queued actions run once it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// A janela de rates do personagem. Cada rate que o servidor manda vira um cartao com o multiplicador de
/// experiencia, o drop extra e as vantagens. O primeiro clique no botao pede confirmacao e o segundo responde
/// com a rate escolhida. A janela e obrigatoria: quem tentar fechar antes de escolher ve um aviso no botao.
/// </summary>
public partial class RatesWindow : ThemedWindow
{
    /// <summary>
    /// Sprite names handed out in order to the ordinary cards only; with five names, a sixth
    /// ordinary card gets the first name again.
    /// </summary>
    private static readonly string[] Kafras = { "4_F_KAFRA1", "4_F_KAFRA5", "4_F_KAFRA4", "4_F_KAFRA8", "4_F_KAFRA7" };
    /// <summary>
    /// Actions deferred by DepoisDeEscolher. The queue is static and shared by all windows, and
    /// RodarDepois empties it.
    /// </summary>
    private static readonly List<System.Action> _depois = new();
    private readonly List<RateInfo> _rates = new();
    private readonly List<CartaoRate> _cartoes = new();
    /// <summary>
    /// Receives the chosen card's 1-based index, or 255 when Abrir has nothing to show.
    /// </summary>
    private System.Action<int> _responder;
    /// <summary>
    /// Close ignores every request until this is true; Confirmar and FecharSemResponder are the
    /// only places that set it.
    /// </summary>
    private bool _respondido;
    private int _marcada = -1;
    private Button _confirmar;

    /// <summary>Teste: marca e confirma sozinho o cartao informado (a partir de 1) tres segundos depois de montar.</summary>
    public static int TestEscolha = 0;

    /// <summary>Teste: marca o cartao informado (a partir de 1) um segundo depois de montar.</summary>
    public static int TestMarcar = 0;
    /// <summary>
    /// Card index awaiting its second click. Marcar resets it to -1, so changing the marked card
    /// always needs two clicks again.
    /// </summary>
    private int _confirmando = -1;
    /// <summary>
    /// A sibling of the window inside the HUD, freed together with it. Its Stop filter keeps clicks
    /// from reaching the HUD behind.
    /// </summary>
    private ColorRect _fundo;
    /// <summary>
    /// Layout sizes in pixels. _Draw repeats several of them as literal numbers, so a change here
    /// must be mirrored there.
    /// </summary>
    private const float Largura = 920f;
    private const float Margem = 12f;
    private const float Espaco = 9f;
    private const float AlturaCartao = 362f;
    private const float AlturaBanner = 92f;
    private const float AlturaAvisos = 74f;
    private const float AlturaRodape = 52f;
    /// <summary>
    /// The window currently shown. Abrir closes any previous one first, so at most one is current.
    /// </summary>
    private static RatesWindow _aberta;
    /// <summary>A Kafra que aparece no cartao da rate especial.</summary>
    private const string KafraEspecial = "4_F_KAFRA9";
    private Godot.Texture2D _banner;
    /// <summary>
    /// True while Abrir is retrying on a timer because the HUD is still loading; Escolhendo counts
    /// this as choosing.
    /// </summary>
    private static bool _esperando;

    /// <summary>
    /// A primeira vantagem de uma rate especial vem como "etiqueta:nota"; aqui sai a parte antes dos dois pontos.
    /// </summary>
    private static string Etiqueta(string nota)
    {
        // For "abc: def" this returns "abc"; without a colon it returns the whole text, trimmed.
        int pos = nota.IndexOf(':');
        return (pos < 0 ? nota : nota[..pos]).Trim();
    }

    /// <summary>
    /// A parte depois dos dois pontos de "etiqueta:nota", ou vazio quando nao ha dois pontos.
    /// </summary>
    private static string Depois(string nota)
    {
        // For "abc: def" this returns "def".
        int pos = nota.IndexOf(':');
        if (pos >= 0)
        {
            return nota[(pos + 1)..].Trim();
        }
        return "";
    }

    /// <summary>
    /// Draws the window chrome behind the child controls: frame, title strip, banner, dashed
    /// warning box with its icons, and footer strip.
    /// </summary>
    public override void _Draw()
    {
        EstiloV3.DesenharMoldura(this, Size);
        Rect2 faixa = new(6f, 6f, Size.X - 12f, 26f);
        // The two top corners get the light colour and the two bottom corners the paper colour, so
        // the polygon shades vertically.
        DrawPolygon(new Vector2[4] { faixa.Position, new Vector2(faixa.End.X, faixa.Position.Y), faixa.End, new Vector2(faixa.Position.X, faixa.End.Y) }, new Color[4]
        {
            EstiloV3.C("eef4fd"),
            EstiloV3.C("eef4fd"),
            EstiloV3.Papel,
            EstiloV3.Papel
        });
        DrawRect(new Rect2(6f, faixa.End.Y, Size.X - 12f, 1f), EstiloV3.Linha);
        DrawString(EstiloV3.F(900), new Vector2(15f, 24f), base.Title, HorizontalAlignment.Left, -1f, 13);
        // 26 for the title strip plus an 8 px gap, the same origin Montar uses for the banner.
        float topo = 26f + 8f;
        if (_banner != null)
        {
            DrawTextureRect(_banner, new Rect2(12f, topo, Size.X - 24f, 92f), tile: false);
        }
        // Traced: yCartoes = 34 + 92 + 12 = 138 and yAvisos = 138 + 362 + 12 = 512, matching where
        // Montar placed the cards and warnings.
        float yCartoes = topo + 92f + 12f;
        float yAvisos = yCartoes + 362f + 12f;
        Rect2 quadro = new(12f, yAvisos, Size.X - 24f, 66f);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("fff7e0"), default, 0, 8), quadro);
        Vector2[] cantos = EstiloV3.Cantos(quadro, 8f);
        // The dash state carries over from one outline segment to the next, so the 5 px dash, 3 px
        // gap pattern runs continuously around the rounded corners.
        float andado = 0f;
        bool traco = true;
        for (int i = 0; i < cantos.Length; i++)
        {
            Vector2 de = cantos[i];
            Vector2 ate = cantos[(i + 1) % cantos.Length];
            float lado = de.DistanceTo(ate);
            float pos = 0f;
            while (pos < lado)
            {
                // Takes whichever is shorter: what is left of the current dash or gap, or what is
                // left of the segment. On a fresh 7 px segment that gives a 5 px dash, then 2 px
                // of gap, with 1 px of gap carried to the next segment.
                float passo = Mathf.Min((traco ? 5 : 3) - andado, lado - pos);
                if (traco)
                {
                    DrawLine(de + (ate - de) * (pos / lado), de + (ate - de) * ((pos + passo) / lado), EstiloV3.C("e0b25a"), 1f);
                }
                pos += passo;
                // The 0.01 tolerance lets a dash or gap that ends exactly on the limit toggle
                // despite float rounding.
                if ((andado += passo) >= (traco ? 5 : 3) - 0.01f)
                {
                    andado = 0f;
                    traco = !traco;
                }
            }
        }
        Vector2 estrela = new(29f, yAvisos + 34f);
        Vector2[] pontas = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            // Ten points 36° apart start straight up and alternate between radii 6.5 and 2.8,
            // which forms a five-pointed star. It sits beside the second warning line, whose text
            // label is empty.
            float angulo = (float)Math.PI / 5f * i - (float)Math.PI / 2f;
            pontas[i] = estrela + new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * (float)((i % 2 == 0) ? 6.5f : 2.8f);
        }
        DrawColoredPolygon(pontas, EstiloV3.Tinta);
        Vector2 grupo = new(29f, yAvisos + 55f);
        // Two small person icons, one faded and one in ink, each a head circle over a body box.
        // They sit beside the third warning line.
        foreach (var item in new (float, Color)[2] { (-3.5f, EstiloV3.Apagado), (3f, EstiloV3.Tinta) })
        {
            var (dx, cor) = item;
            DrawCircle(grupo + new Vector2(dx, -3.5f), 2.6f, cor);
            DrawStyleBox(EstiloV3.Caixa(cor, default, 0, 3), new Rect2(grupo + new Vector2(dx - 4f, 0f), new Vector2(8f, 5f)));
        }
        // Footer band 52 px up from the bottom, matching AlturaRodape.
        Rect2 rodape = new(5f, Size.Y - 52f, Size.X - 10f, 47f);
        DrawRect(rodape, EstiloV3.C("fffdf8"));
        DrawRect(new Rect2(rodape.Position, new Vector2(rodape.Size.X, 1f)), EstiloV3.Linha);
    }

    /// <summary>
    /// IsInstanceValid keeps a freed window from counting; a hidden window also stops counting.
    /// </summary>
    public static bool Escolhendo => _esperando || (_aberta != null && GodotObject.IsInstanceValid(_aberta) && _aberta.Visible);

    /// <summary>
    /// Roda a acao quando a escolha da rate terminar. Se a janela estiver aberta, ou esperando para abrir, a acao
    /// entra numa fila e roda quando ela fecha.
    /// </summary>
    public static void DepoisDeEscolher(System.Action a)
    {
        // While choosing is in progress the action waits in the queue. Otherwise it runs at once,
        // and a null action is ignored.
        if (Escolhendo)
        {
            _depois.Add(a);
            return;
        }
        a?.Invoke();
    }

    /// <summary>
    /// Abre a janela com as rates que o servidor mandou: uma rate por trecho separado por '|', com os campos
    /// separados por ';'. O responder recebe a rate escolhida a partir de 1, ou 255 quando nao ha o que mostrar.
    /// Enquanto o HUD carrega, tenta de novo a cada 0,3 s.
    /// </summary>
    public static void Abrir(Node perto, string dados, System.Action<int> responder)
    {
        // If the anchor node has left the tree, the retry chain ends here. Queued actions stay in
        // _depois until a later window closes.
        if (perto == null || !GodotObject.IsInstanceValid(perto) || !perto.IsInsideTree())
        {
            _esperando = false;
            return;
        }
        // Each retry schedules Abrir again with the same arguments 0.3 s later, for as long as the
        // HUD reports loading.
        if (Hud.Instance?.Carregando ?? false)
        {
            _esperando = true;
            perto.GetTree().CreateTimer(0.3).Timeout += delegate
            {
                Abrir(perto, dados, responder);
            };
            return;
        }
        _esperando = false;
        LogueGanheWindow.SairParaAsRates();
        // _aberta is cleared before the old window closes, so its Close sees it is no longer
        // current and does not flush the queue that belongs to the new window. Its callback is not
        // invoked.
        if (_aberta != null && GodotObject.IsInstanceValid(_aberta))
        {
            RatesWindow anterior = _aberta;
            _aberta = null;
            anterior.FecharSemResponder();
        }
        Control hud = perto.GetTree().Root.FindChild("HudRoot", recursive: true, owned: false) as Control;
        RatesWindow janela = new()
        {
            Title = Lang.T("Rate do personagem"),
            _responder = responder,
            V3 = true
        };
        // Entries are split by '|' and fields by ';': name, exp, drop, bonus, optional extra,
        // optional '~'-separated advantages. For "A;10;10;5|B;50;40;0" this gives two rates.
        // Entries with fewer than four fields are skipped, and unparsable numbers become 0.
        string[] linhas = dados.Split('|', System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string linha in linhas)
        {
            string[] campos = linha.Split(';');
            if (campos.Length < 4)
            {
                continue;
            }
            int.TryParse(campos[1], out var exp);
            int.TryParse(campos[2], out var drop);
            int.TryParse(campos[3], out var bonus);
            int extra = 0;
            if (campos.Length > 4)
            {
                int.TryParse(campos[4], out extra);
            }
            // A non-blank sixth field makes Vantagens non-null, which Montar treats as the marker
            // of a special rate.
            string[] vantagens = ((campos.Length > 5 && campos[5].Trim().Length > 0) ? campos[5].Split('~', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries) : null);
            janela._rates.Add(new RateInfo
            {
                Nome = campos[0],
                Exp = exp,
                Drop = drop,
                Bonus = bonus,
                Extra = extra,
                Vantagens = vantagens
            });
        }
        // With no HUD or no valid rates the window is never added to the tree. The caller gets 255
        // and the queued actions run immediately.
        if (hud == null || janela._rates.Count == 0)
        {
            responder?.Invoke(255);
            RodarDepois();
            return;
        }
        _aberta = janela;
        janela._fundo = new ColorRect
        {
            Color = new Color(0f, 0f, 0f, 0.55f),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        janela._fundo.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The backdrop is added first so the window, as a later sibling, draws above it.
        hud.AddChild(janela._fundo);
        hud.AddChild(janela);
        // Montar runs after AddChild because its test timers need GetTree.
        janela.Montar();
        janela.Open();
    }

    /// <summary>
    /// Marks the window as answered without calling the callback, so the following Close goes
    /// through.
    /// </summary>
    private void FecharSemResponder()
    {
        _respondido = true;
        Close();
    }

    public override void Close()
    {
        // A hidden window is already closed, so this check prevents a second pass.
        if (!Visible)
        {
            return;
        }
        // While no answer exists, closing is refused. If no card is marked, the button text
        // becomes a prompt; if one is marked, the text stays as it is.
        if (!_respondido)
        {
            if (_confirmar != null && _marcada < 0)
            {
                _confirmar.Text = Lang.T("Escolha uma rate para continuar");
            }
            return;
        }
        base.Close();
        // Only the current window clears _aberta and runs the queue. A pending Abrir retry also
        // holds the queue back for the window that is coming.
        bool eraAberta = _aberta == this;
        if (eraAberta)
        {
            _aberta = null;
        }
        if (_fundo != null && GodotObject.IsInstanceValid(_fundo))
        {
            _fundo.QueueFree();
        }
        QueueFree();
        if (eraAberta && !_esperando)
        {
            RodarDepois();
        }
    }

    private static void RodarDepois()
    {
        // The queue is copied and cleared before running, so an action that queues more work (for
        // example by opening a new window) adds to the fresh list, not to this pass.
        System.Action[] fila = _depois.ToArray();
        _depois.Clear();
        foreach (System.Action acao in fila)
        {
            acao?.Invoke();
        }
    }

    /// <summary>
    /// Special rates are gold. Otherwise the colour is chosen by Exp thresholds ≤1, ≤12, ≤25, ≤50
    /// and above; for example Exp 30 falls in the ≤50 band.
    /// </summary>
    private static Color CorDaRate(RateInfo rate, bool especial)
    {
        if (especial)
        {
            return EstiloV3.C("d9a520");
        }
        if (rate.Exp <= 1)
        {
            return EstiloV3.C("2fa36b");
        }
        if (rate.Exp <= 12)
        {
            return EstiloV3.C("2f7acd");
        }
        if (rate.Exp <= 25)
        {
            return EstiloV3.C("e08a22");
        }
        if (rate.Exp <= 50)
        {
            return EstiloV3.C("e08a22");
        }
        return EstiloV3.C("d9473f");
    }

    /// <summary>
    /// Special rates take the label part of their first advantage. Otherwise the name comes from
    /// the same Exp bands as the colour, so Exp 30 gives "Rapida"; the caller translates it.
    /// </summary>
    private static string NomeDaRate(RateInfo rate, bool especial)
    {
        if (especial)
        {
            return Etiqueta(rate.Vantagens[0]);
        }
        if (rate.Exp <= 1)
        {
            return "Raiz";
        }
        if (rate.Exp <= 12)
        {
            return "Tranquila";
        }
        if (rate.Exp <= 25)
        {
            return "Equilibrada";
        }
        if (rate.Exp <= 50)
        {
            return "Rapida";
        }
        return "Turbo";
    }

    /// <summary>
    /// Lays out the cards, warnings and confirm button. The window height traces to 26 + 8 + 92 +
    /// 12 + 362 + 12 + 74 + 52 = 638. Abrir only calls this with at least one rate, so total is
    /// never zero.
    /// </summary>
    private void Montar()
    {
        int total = _rates.Count;
        float topo = 26f;
        Size = new Vector2(Largura, topo + 8f + AlturaBanner + Margem + AlturaCartao + Margem + AlturaAvisos + AlturaRodape);
        _banner = Imagens.Interface("rates/banner");
        // Card width is (920 - 24 - (n - 1) * 9) / n; for four cards that is (896 - 27) / 4 =
        // 217.25.
        float larguraCartao = (Largura - Margem * 2f - (total - 1) * Espaco) / total;
        float yCartoes = topo + 8f + AlturaBanner + Margem;
        // Both maxima start at 1, so the divisions for the meter bars below never divide by zero.
        int maiorExp = 1;
        int maiorBonus = 1;
        foreach (RateInfo rate in _rates)
        {
            maiorExp = Math.Max(maiorExp, rate.Exp);
            maiorBonus = Math.Max(maiorBonus, rate.Bonus);
        }
        // Only ordinary cards advance this counter, so special cards do not use up a sprite.
        int proximaKafra = 0;
        for (int i = 0; i < total; i++)
        {
            // A per-iteration copy for the click lambda, because every closure would otherwise
            // share the loop variable i.
            int indice = i;
            RateInfo rate = _rates[i];
            bool especial = rate.Vantagens != null;
            CartaoRate cartao = new()
            {
                Position = new Vector2(Margem + i * (larguraCartao + Espaco), yCartoes),
                Size = new Vector2(larguraCartao, AlturaCartao),
                Cor = CorDaRate(rate, especial),
                Ritmo = Lang.T(NomeDaRate(rate, especial)),
                Multiplicador = rate.Exp + "x",
                NomeLongo = especial ? rate.Exp + "x " + Etiqueta(rate.Vantagens[0]) : rate.Exp + "x",
                Legenda = especial ? Depois(rate.Vantagens[0]) : "EXP",
                ValorExp = rate.Exp == rate.Drop ? rate.Exp + "x" : rate.Exp + "x / " + rate.Drop + "x",
                ValorDrop = rate.Bonus > 0 ? "+" + rate.Bonus.ToString(CultureInfo.InvariantCulture) + "%" : Lang.T("sem bonus"),
                Vantagens = especial && rate.Vantagens.Length > 1
                    ? rate.Vantagens[1..]
                    : new string[]
                    {
                        Lang.T("Sem prazo de validade"),
                        Lang.F("Grupo com outros {0}x", rate.Exp),
                        rate.Bonus > 0 ? Lang.T("Drop extra a partir do nivel 200") : Lang.T("Sobe de nivel mais rapido")
                    },
                Especial = especial,
                BarraExp = (float)Math.Sqrt(rate.Exp / (double)maiorExp),
                BarraDrop = rate.Bonus / (float)maiorBonus,
                Kafra = especial ? KafraEspecial : Kafras[proximaKafra++ % Kafras.Length],
                AoClicar = () => Marcar(indice)
            };
            // The card joins the tree before its own Montar runs, and it needs Position and Size
            // already set from the initializer.
            AddChild(cartao);
            cartao.Montar();
            _cartoes.Add(cartao);
        }
        // Warnings sit 20 px apart at +6, +26 and +46. Only the first has a text mark; _Draw
        // paints icons for the other two.
        float yAvisos = yCartoes + AlturaCartao + Margem;
        Aviso("!", Lang.T("A escolha vale so para este personagem e nao pode ser trocada depois."), yAvisos + 6f, true);
        Aviso("", Lang.T("Drop extra a partir do nivel 200. Temporada: no 200 a experiencia cai 90% e os bonus comecam no 250."), yAvisos + 26f, false);
        Aviso("", Lang.T("So da para formar grupo com quem escolheu a mesma rate."), yAvisos + 46f, false);
        // Centred with (920 - 320) / 2 = 300. The button stays disabled until Marcar enables it.
        _confirmar = EstiloV3.BotaoV3(Lang.T("Escolha uma rate"), Confirmar, true);
        _confirmar.Position = new Vector2(300f, Size.Y - AlturaRodape + 8f);
        _confirmar.Size = new Vector2(320f, 34f);
        _confirmar.Disabled = true;
        AddChild(_confirmar);
        // Test values are 1-based and reset to 0 once read, so they affect only the next window
        // built.
        if (TestMarcar > 0 && TestMarcar <= total)
        {
            int marcar = TestMarcar - 1;
            TestMarcar = 0;
            GetTree().CreateTimer(1.0).Timeout += () => Marcar(marcar);
        }
        if (TestEscolha > 0 && TestEscolha <= total)
        {
            int escolha = TestEscolha - 1;
            TestEscolha = 0;
            GetTree().CreateTimer(3.0).Timeout += () =>
            {
                Marcar(escolha);
                Confirmar();
                // Two calls are needed because the first only asks for confirmation.
                Confirmar();
            };
        }
    }

    /// <summary>
    /// The mark label sits at x 22, and the text is clipped to 920 - 24 - 42 = 854 px. The strong
    /// style uses red for both labels.
    /// </summary>
    private void Aviso(string marca, string texto, float y, bool forte)
    {
        Color cor = forte ? EstiloV3.Vermelho : EstiloV3.Tinta;
        Label simbolo = MakeLabel(marca, 13, true, forte ? EstiloV3.Vermelho : EstiloV3.C("c9921f"));
        simbolo.AddThemeFontOverride("font", EstiloV3.F(900));
        simbolo.Position = new Vector2(22f, y - 1f);
        simbolo.Size = new Vector2(14f, 18f);
        simbolo.HorizontalAlignment = HorizontalAlignment.Center;
        simbolo.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        AddChild(simbolo);
        Label linha = MakeLabel(texto, 11, true, cor);
        linha.AddThemeFontOverride("font", EstiloV3.F(800));
        linha.Position = new Vector2(42f, y);
        linha.Size = new Vector2(Size.X - 24f - 42f, 18f);
        linha.ClipText = true;
        AddChild(linha);
    }

    /// <summary>
    /// Highlights only card i, restarts the confirmation step and names the marked card on the
    /// button.
    /// </summary>
    private void Marcar(int i)
    {
        _marcada = i;
        _confirmando = -1;
        for (int j = 0; j < _cartoes.Count; j++)
        {
            _cartoes[j].Selecionar(j == i);
        }
        _confirmar.Disabled = false;
        _confirmar.Text = Lang.F("Escolher {0}", _cartoes[i].NomeLongo);
    }

    /// <summary>
    /// Works in two steps. For example, after marking the second card (i = 1), the first click only
    /// switches the text to a question and the second click answers 2. _respondido is set before
    /// Close so the close is allowed.
    /// </summary>
    private void Confirmar()
    {
        if (_marcada < 0)
        {
            return;
        }
        if (_confirmando != _marcada)
        {
            _confirmando = _marcada;
            _confirmar.Text = Lang.F("Confirmar {0}? Clique de novo", _cartoes[_marcada].NomeLongo);
            return;
        }
        _respondido = true;
        _responder?.Invoke(_marcada + 1);
        Close();
    }

    /// <summary>
    /// Values parsed from one server entry. Vantagens is null for an ordinary rate.
    /// </summary>
    private sealed class RateInfo
    {
        public string Nome;
        public int Exp;
        public int Drop;
        public int Bonus;
        public int Extra;
        public string[] Vantagens;
    }

    /// <summary>O cartao de uma rate, com a Kafra no topo, os medidores de experiencia e drop e as vantagens.</summary>
    private partial class CartaoRate : Control
    {
        /// <summary>
        /// Set by RatesWindow.Montar before this card's own Montar runs.
        /// </summary>
        public Color Cor;
        public string Ritmo;
        public string Multiplicador;
        public string NomeLongo;
        public string Legenda;
        public string ValorExp;
        public string ValorDrop;
        public string Kafra;
        public string[] Vantagens;
        public bool Especial;
        /// <summary>
        /// Meter fractions; the meter drawing clamps them to the 0 to 1 range.
        /// </summary>
        public float BarraExp;
        public float BarraDrop;
        public System.Action AoClicar;
        private bool _sel;
        private bool _hover;
        /// <summary>
        /// Lift progress from 0 to 1, eased toward a target each frame. _yBase is the resting Y
        /// that the lift is measured from.
        /// </summary>
        private float _sobe;
        private float _yBase;
        /// <summary>
        /// Vertical layout inside the card: header height, multiplier baseline, meter rows, and the
        /// top of the advantage list. The dotted divider at y 229 sits between the meters and the
        /// list.
        /// </summary>
        private const float Topo = 118f;
        private const float LinhaMultiplicador = 150f;
        private const float LinhaExp = 164f;
        private const float LinhaDrop = 196f;
        private const float TopoVantagens = 236f;
        /// <summary>
        /// Overlay clipped to the header, added after the Kafra is placed, that carries the ribbon
        /// and the check badge.
        /// </summary>
        private Control _porCima;

        public void Montar()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // The resting Y is captured here, so Position must already be final when this is
            // called.
            _yBase = Position.Y;
            EstiloV3.Bicho(this, Kafra, new Rect2((Size.X - 100f) / 2f, 6f, 100f, 112f), null, 0);
            _porCima = new Control
            {
                Size = new Vector2(Size.X, Topo),
                ClipContents = true,
                MouseFilter = MouseFilterEnum.Ignore
            };
            _porCima.Draw += DesenharPorCima;
            AddChild(_porCima);
            VBoxContainer lista = new()
            {
                Position = new Vector2(10f, TopoVantagens),
                MouseFilter = MouseFilterEnum.Ignore
            };
            AddChild(lista);
            // At most five advantages are shown. Font size starts at 10 with spacing 3; if the
            // estimated height exceeds 362 - 236 - 8 = 118 px, it tries 9 with spacing 1. After
            // that the loop stops at 8 without checking again.
            int linhas = Math.Min(Vantagens.Length, 5);
            int tamanho = 10;
            int separacao = 3;
            float cabe = Size.Y - TopoVantagens - 8f;
            float largura = Size.X - 30f;
            while (tamanho > 8)
            {
                float altura = 0f;
                for (int i = 0; i < linhas; i++)
                {
                    altura += EstiloV3.F(800).GetMultilineStringSize(Vantagens[i], HorizontalAlignment.Left, largura, tamanho).Y - 2f + separacao;
                }
                if (altura <= cabe)
                {
                    break;
                }
                tamanho--;
                separacao = 1;
            }
            lista.AddThemeConstantOverride("separation", separacao);
            for (int i = 0; i < linhas; i++)
            {
                Label texto = ThemedWindow.MakeLabel(Vantagens[i], tamanho, true, Especial ? EstiloV3.Tinta : EstiloV3.Apagado);
                texto.AddThemeFontOverride("font", EstiloV3.F(800));
                texto.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                texto.AddThemeConstantOverride("line_spacing", -3);
                texto.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
                // Width leaves room for the check mark and the 4 px gap beside it.
                texto.CustomMinimumSize = new Vector2(Size.X - 30f, 0f);
                HBoxContainer item = new()
                {
                    MouseFilter = MouseFilterEnum.Ignore
                };
                item.AddThemeConstantOverride("separation", 4);
                Label marca = ThemedWindow.MakeLabel("✓", tamanho, true, Cor);
                marca.AddThemeFontOverride("font", EstiloV3.F(900));
                marca.SizeFlagsVertical = SizeFlags.ShrinkBegin;
                marca.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
                item.AddChild(marca);
                item.AddChild(texto);
                lista.AddChild(item);
            }
            MouseEntered += () =>
            {
                _hover = true;
                QueueRedraw();
            };
            MouseExited += () =>
            {
                _hover = false;
                QueueRedraw();
            };
        }

        /// <summary>
        /// Both this card and the overlay are redrawn, because the check badge lives on the
        /// overlay.
        /// </summary>
        public void Selecionar(bool sim)
        {
            _sel = sim;
            QueueRedraw();
            _porCima?.QueueRedraw();
        }

        public override void _Process(double delta)
        {
            // Targets are 1 when selected and 0.65 when hovered, approached at 7 units per second,
            // so a full lift takes about 0.14 s. The card rises up to 6 px, or 3.9 px on hover,
            // and is raised in Z order while lifted.
            float alvo = _sel ? 1f : _hover ? 0.65f : 0f;
            if (Mathf.IsEqualApprox(_sobe, alvo))
            {
                return;
            }
            _sobe = Mathf.MoveToward(_sobe, alvo, (float)delta * 7f);
            Position = new Vector2(Position.X, _yBase - 6f * _sobe);
            ZIndex = _sobe > 0.01f ? 1 : 0;
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            // The left press is consumed here so it does not reach the window underneath.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                AoClicar?.Invoke();
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            Rect2 caixa = new(Vector2.Zero, Size);
            // The shadow's opacity grows with the lift. A selected card also gets a glow 4 px
            // outside its box and a 2 px accent border.
            if (_sobe > 0.01f)
            {
                Color sombra = new(0.16f, 0.27f, 0.5f, 0.16f * _sobe);
                DrawStyleBox(EstiloV3.Caixa(sombra, default, 0, 14), new Rect2(2f, 6f, Size.X - 4f, Size.Y));
            }
            if (_sel)
            {
                Color brilho = Cor;
                brilho.A = 0.22f;
                DrawStyleBox(EstiloV3.Caixa(brilho, default, 0, 16), caixa.Grow(4f));
            }
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, _sel ? Cor : EstiloV3.Linha, _sel ? 2 : 1, 12), caixa);
            float borda = _sel ? 2 : 1;
            // The header is inset by the border width so it does not cover the border.
            DesenharTopo(new Rect2(borda, borda, Size.X - borda * 2f, Topo - borda));
            Font fonte = EstiloV3.F(900);
            // The pill is the text width plus 16, giving 8 px of padding on each side of text
            // drawn at x 16.
            float larguraRitmo = fonte.GetStringSize(Ritmo, HorizontalAlignment.Left, -1f, 10).X + 16f;
            DrawStyleBox(EstiloV3.Caixa(Cor, default, 0, 9), new Rect2(8f, 8f, larguraRitmo, 17f));
            DrawString(fonte, new Vector2(16f, 20.5f), Ritmo, HorizontalAlignment.Left, -1f, 10, Colors.White);
            float larguraMult = fonte.GetStringSize(Multiplicador, HorizontalAlignment.Left, -1f, 30).X;
            float larguraLegenda = EstiloV3.F(900).GetStringSize(Legenda, HorizontalAlignment.Left, -1f, 10).X;
            // The multiplier and its caption are centred together as one run with a 5 px gap.
            float x = (Size.X - larguraMult - 5f - larguraLegenda) / 2f;
            DrawString(fonte, new Vector2(x, LinhaMultiplicador), Multiplicador, HorizontalAlignment.Left, -1f, 30, Cor);
            DrawString(fonte, new Vector2(x + larguraMult + 5f, LinhaMultiplicador), Legenda, HorizontalAlignment.Left, -1f, 10, EstiloV3.Apagado);
            Medidor(Lang.T("Experiencia"), ValorExp, LinhaExp, BarraExp, Cor, false);
            // With no bonus the drop meter shows an empty track under the plain "Drop" label.
            Medidor(Lang.T(BarraDrop <= 0f ? "Drop" : "Drop extra"), ValorDrop, LinhaDrop, BarraDrop, EstiloV3.C("e88a26"), BarraDrop <= 0f);
            for (float tx = 10f; tx < Size.X - 10f; tx += 6f)
            {
                DrawLine(new Vector2(tx, 229f), new Vector2(Math.Min(tx + 3f, Size.X - 10f), 229f), EstiloV3.Linha, 1f);
            }
        }

        /// <summary>
        /// The label is left-aligned and the value right-aligned on the same baseline. A non-empty
        /// bar is at least 8 px wide, so small fractions stay visible.
        /// </summary>
        private void Medidor(string rotulo, string valor, float y, float fracao, Color cor, bool vazia)
        {
            DrawString(EstiloV3.F(900), new Vector2(10f, y + 10f), rotulo, HorizontalAlignment.Left, -1f, 10, EstiloV3.Apagado);
            DrawString(EstiloV3.F(900), new Vector2(10f, y + 10f), valor, HorizontalAlignment.Right, Size.X - 20f, 11, EstiloV3.Marinho);
            Rect2 trilho = new(10f, y + 15f, Size.X - 20f, 8f);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e6edf7"), default, 0, 4), trilho);
            if (vazia)
            {
                return;
            }
            float largura = Math.Max(8f, trilho.Size.X * Mathf.Clamp(fracao, 0f, 1f));
            Rect2 barra = new(trilho.Position, new Vector2(largura, 8f));
            // The drop colour is recognised by equality and gets a gradient from light at the left
            // to full colour at the right; Max(1) guards against a zero-width bar.
            if (cor == EstiloV3.C("e88a26"))
            {
                Vector2[] cantos = EstiloV3.Cantos(barra, 4f);
                Color[] cores = new Color[cantos.Length];
                for (int i = 0; i < cantos.Length; i++)
                {
                    cores[i] = EstiloV3.C("f8c27a").Lerp(EstiloV3.C("e88a26"), (cantos[i].X - barra.Position.X) / Math.Max(1f, barra.Size.X));
                }
                DrawPolygon(cantos, cores);
                return;
            }
            DrawStyleBox(EstiloV3.Caixa(cor, default, 0, 4), barra);
        }

        /// <summary>
        /// Fills the header with a radial gradient fanned out from a centre 65% of the way down.
        /// The outline is two rounded top corners of radius 11, the right edge, the bottom and the
        /// left edge.
        /// </summary>
        private void DesenharTopo(Rect2 r)
        {
            bool escuro = UiTheme.Escuro;
            Color perto = escuro ? Cor.Lerp(EstiloV3.C("1a2234"), 0.55f) : Cor.Lerp(Colors.White, 0.7f);
            Color longe = escuro ? Cor.Lerp(EstiloV3.C("141b29"), 0.75f) : Cor.Lerp(Colors.White, 0.3f);
            Vector2 centro = new(r.Position.X + r.Size.X / 2f, r.Position.Y + r.Size.Y * 0.65f);
            // The radius is 80% of the distance to the farther top corner, so the corners reach
            // the "longe" colour.
            float raio = Math.Max(centro.DistanceTo(r.Position), centro.DistanceTo(r.Position + new Vector2(r.Size.X, 0f))) * 0.8f;
            List<Vector2> contorno = new();
            for (int i = 0; i <= 6; i++)
            {
                float angulo = Mathf.Pi + i * Mathf.Pi / 12f;
                contorno.Add(r.Position + new Vector2(11f, 11f) + new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * 11f);
            }
            for (int i = 0; i <= 6; i++)
            {
                float angulo = Mathf.Pi * 1.5f + i * Mathf.Pi / 12f;
                contorno.Add(new Vector2(r.End.X - 11f, r.Position.Y + 11f) + new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * 11f);
            }
            for (int i = 1; i <= 6; i++)
            {
                contorno.Add(new Vector2(r.End.X, r.Position.Y + 11f + (r.Size.Y - 11f) * i / 6f));
            }
            for (int i = 1; i <= 8; i++)
            {
                contorno.Add(new Vector2(r.End.X - r.Size.X * i / 8f, r.End.Y));
            }
            for (int i = 1; i < 6; i++)
            {
                contorno.Add(new Vector2(r.Position.X, r.End.Y - (r.Size.Y - 11f) * i / 6f));
            }

            Color CorEm(Vector2 p) => perto.Lerp(longe, Mathf.Clamp(p.DistanceTo(centro) / raio, 0f, 1f));

            Color corCentro = CorEm(centro);
            for (int i = 0; i < contorno.Count; i++)
            {
                Vector2 a = contorno[i];
                Vector2 b = contorno[(i + 1) % contorno.Count];
                DrawPolygon(new Vector2[] { centro, a, b }, new Color[] { corCentro, CorEm(a), CorEm(b) });
            }
        }

        private void DesenharPorCima()
        {
            Font fonte = EstiloV3.F(900);
            if (Especial)
            {
                // The ribbon is rotated 38° at the top-right and clipped by the overlay. The
                // transform is reset afterwards so the check badge is drawn upright.
                _porCima.DrawSetTransform(new Vector2(Size.X - 34f, 20f), Mathf.DegToRad(38f), Vector2.One);
                _porCima.DrawPolygon(
                    new Vector2[] { new(-62f, -8f), new(62f, -8f), new(62f, 8f), new(-62f, 8f) },
                    new Color[] { EstiloV3.C("ffd970"), EstiloV3.C("ffd970"), EstiloV3.C("f0b23a"), EstiloV3.C("f0b23a") });
                _porCima.DrawRect(new Rect2(-62f, 8f, 124f, 1.5f), new Color(0f, 0f, 0f, 0.18f));
                _porCima.DrawString(fonte, new Vector2(-62f, 3.5f), Lang.T("TEMPORADA"), HorizontalAlignment.Center, 124f, 9, EstiloV3.C("6b4a12"));
                _porCima.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            }
            if (_sel)
            {
                // The check badge is a white 2 px ring around an accent disc, with a white check
                // stroke.
                Vector2 centro = new(Size.X - 19f, 99f);
                _porCima.DrawCircle(centro, 12f, Colors.White);
                _porCima.DrawCircle(centro, 10f, Cor);
                _porCima.DrawPolyline(new Vector2[] { centro + new Vector2(-4.5f, 0f), centro + new Vector2(-1.2f, 3.6f), centro + new Vector2(4.8f, -3.6f) }, Colors.White, 2.4f, true);
            }
        }
    }
}
