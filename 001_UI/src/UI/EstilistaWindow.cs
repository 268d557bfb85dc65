/*
 * Lets the player change three look values (hair style, hair colour and clothes colour) and
 * reports the choice once through a callback, or an empty string when the window closes without
 * confirming. Abrir reads the current look from the static Visual delegate, sets each value's
 * range, loads the saved hair favourites and builds the layout. After that, most actions change
 * the selection, page or tab and then call Atualizar, which refills the twelve cards of the
 * current page and the large preview. The nested controls keep a reference back to the window and
 * call its private Escolher, Favoritar and tab methods. Favourite hairs are stored in a user
 * config file under a key built from race and sex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// Janela de estilo do personagem: cabelo, cor do cabelo e cor da roupa, escolhidos em páginas de cartões.
///
/// Resposta: "Roupa,Cabelo,Cor". Cancelar (ou fechar) responde "" e não muda nada.
///
/// Favoritos de cabelo ficam numa aba à parte e são gravados num arquivo do usuário, por raça e sexo.
public partial class EstilistaWindow : ThemedWindow
{
    /// <summary>
    /// Supplies the current look as a tuple. Abrir treats a null result, or no provider being set,
    /// as nothing to style and answers with the empty string at once.
    /// </summary>
    public static Func<(int job, int sex, int hair, int hairColor, int clothesColor, int top, int mid, int bottom, int robe)?> Visual;

    // Só uma janela aberta por vez: abrir outra fecha a anterior, que responde cancelar.
    private static EstilistaWindow _instancia;

    // Usados pelos testes: a aba ao abrir e a resposta confirmada sozinha.
    public static int TestAba;
    public static string TestResposta;

    private Action<string> _responder;
    /// <summary>
    /// Set before the answer goes out, so Close never sends a second, empty answer after Confirmar
    /// has already answered.
    /// </summary>
    private bool _respondido;
    // Job e sexo do visual atual: a chave dos favoritos depende deles.
    private int _job;
    private int _sex;
    // Chapéus cosméticos: mostrados no personagem grande e não mudam a resposta do visual.
    private int _top;
    private int _mid;
    private int _bottom;
    private int _robe;
    /// <summary>
    /// The four per-field arrays share one index: 0 is hair, 1 is hair colour and 2 is clothes
    /// colour, matching the first three Tab values. _original keeps the look on arrival for
    /// Restaurar and for the "atual" tag.
    /// </summary>
    private readonly int[] _original = new int[3];
    private readonly int[] _valor = new int[3];
    private readonly int[] _min = new int[3];
    private readonly int[] _max = new int[3];
    private Tab _aba;
    /// <summary>
    /// Zero-based page within the value list of the current tab.
    /// </summary>
    private int _pagina;
    /// <summary>
    /// Facing of the large preview, kept in 0..7 by Girar.
    /// </summary>
    private int _dir;
    private bool _comChapeu;
    /// <summary>
    /// Sorted, so the favourites tab lists hairs in ascending order and the saved string comes out
    /// in that same order.
    /// </summary>
    private readonly SortedSet<int> _favoritosCabelo = new();
    private const string ArquivoFav = "user://estilista.cfg";

    private SpritePreview _grande;
    private readonly StylePreview[] _cartoes = new StylePreview[PorPagina];
    private readonly TabButton[] _abas = new TabButton[4];
    private LineEdit _ir;
    private CheckBox _chapeu;

    private const float X = 14f, L = 250f, AbaL = 54f, CartaoL = 120f, CartaoA = 104f, Vao = 8f;
    private const int Colunas = 4;
    private const int Linhas = 3;
    private const int PorPagina = Colunas * Linhas;
    /// <summary>
    /// GradeL = 4 × 128 − 8 = 504 and GradeA = 3 × 112 − 8 = 328, because the gap only falls
    /// between cards.
    /// </summary>
    private const float GradeL = Colunas * (CartaoL + Vao) - Vao;
    private const float GradeA = Linhas * (CartaoA + Vao) - Vao;
    private const float Janela = 856f;
    private static float Corpo => 40f;
    /// <summary>
    /// GridX = 14 + 250 + 10 + 54 + 10 = 338, so the grid's right edge is 338 + 504 = 842, leaving
    /// the same 14 px margin as X inside the 856 px window. Cabeca works out to 64, Altura to 396
    /// and Pe to 500, which is the window height.
    /// </summary>
    private static float GridX => X + L + 10f + AbaL + 10f;
    private static float Cabeca => Corpo + 24f;
    private static float Altura => Cabeca + GradeA + 44f - Corpo;
    private static float Pe => Corpo + Altura + 14f + 50f;
    private static readonly string[] _abaNome = ["Cabelo", "Cor do cabelo", "Cor da roupa", "Favoritos"];
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _artes = new();

    private enum Tab
    {
        Cabelo,
        CabeloCor,
        RoupaCor,
        Favoritos,
    }

    /// <summary>
    /// Caches each path's texture on first request. A null result is stored too, so a missing file
    /// is looked up only once.
    /// </summary>
    private static Texture2D Arte(string caminho) => _artes.TryGetValue(caminho, out var t) ? t : (_artes[caminho] = ResourceCache.GetTexture(LoginScreen.UiDir + caminho + ".bmp"));
    private static Texture2D Loja(string nome) => Arte("styleshop\\" + nome);

    // Ilustração do penteado: só existe para os números que têm arte.
    private Texture2D Ilustracao(int cabelo)
    {
        // Sex 0 selects the "f" art. Hair 7 on a female human gives illust\hair_f_07. Numbers
        // outside the drawn range return null, and the card then shows the 3D preview instead.
        var n = _sex == 0 ? "f" : "m";
        if (SpritePaths.IsDoram(_job))
        {
            if (cabelo < 1 || cabelo > 10) return null;
            return Arte($@"illust\hair_dr_{n}_{cabelo:00}");
        }
        if (cabelo < 1 || cabelo > 32) return null;
        return Arte($@"illust\hair_{n}_{cabelo:00}");
    }

    public static void Abrir(Node perto, int maxRoupa, int maxCabelo, int maxCorCabelo, Action<string> responder)
    {
        // Closing the previous instance makes it answer its own caller with the empty string
        // before this one replaces it.
        if (_instancia != null && GodotObject.IsInstanceValid(_instancia)) _instancia.Close();
        var raiz = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        var visual = Visual?.Invoke();
        // With no HUD root to attach to or no current look, the caller still gets an answer: the
        // empty cancel string.
        if (raiz == null || visual is not { } atual)
        {
            responder?.Invoke("");
            return;
        }
        var (job, sexo, cabelo, corCabelo, corRoupa, top, mid, bottom, robe) = atual;
        var janela = new EstilistaWindow { Title = Lang.T("Estilista"), _responder = responder, V3 = true };
        _instancia = janela;

        janela._job = job;
        janela._sex = sexo;
        janela._top = top; janela._mid = mid;
        janela._bottom = bottom; janela._robe = robe;
        if (SpritePaths.IsDoram(job)) maxCabelo = Math.Min(maxCabelo, 10); // Doram tem 10
        // Hair starts at 1 while both colours start at 0. The ranges must be set before
        // LerFavoritos, which drops saved ids outside the hair range. _job and _sex must also be
        // set before it, because they form the favourites key.
        janela.Faixa(Tab.Cabelo, 1, maxCabelo, cabelo);
        janela.Faixa(Tab.CabeloCor, 0, maxCorCabelo, corCabelo);
        janela.Faixa(Tab.RoupaCor, 0, maxRoupa, corRoupa);
        janela.LerFavoritos();
        // The window joins the tree before Montar, which calls GetTree for the test timer.
        raiz.AddChild(janela);
        janela.Montar();
        janela.Open();
    }

    private void Faixa(Tab a, int min, int max, int atual)
    {
        _min[(int)a] = min;
        // A max below min collapses the range to the single value min. The current value is
        // clamped into the range, so hair 40 with max 10 starts at 10, and that clamped value also
        // becomes the original.
        _max[(int)a] = Math.Max(min, max);
        _original[(int)a] = _valor[(int)a] = Math.Clamp(atual, min, _max[(int)a]);
    }

    public override void Close()
    {
        // Returns when the window is already hidden, so a repeated Close neither answers nor frees
        // again.
        if (!Visible) return;
        if (!_respondido)
        {
            _respondido = true;
            _responder?.Invoke("");
        }
        base.Close();
        if (_instancia == this) _instancia = null;
        QueueFree();
    }

    private void Confirmar()
    {
        _respondido = true;
        // The order is clothes colour, hair, then hair colour (_valor[2], _valor[0], _valor[1]).
        // Setting _respondido first keeps Close from also sending the empty answer.
        _responder?.Invoke($"{_valor[2]},{_valor[0]},{_valor[1]}");
        Close();
    }

    // ── Favoritos (cabelo) ────────────────────────────────────────
    // Por raça (doram ou humano) e sexo.
    private string ChaveFav => (SpritePaths.IsDoram(_job) ? "doram_" : "humano_") + _sex;

    private void LerFavoritos()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file just leaves the favourites empty. Entries that are not
        // numbers or fall outside the current hair range are skipped, and duplicates collapse in
        // the set.
        if (cfg.Load(ArquivoFav) != Error.Ok) return;
        var ids = ((string)cfg.GetValue("favoritos", ChaveFav, "")).Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var texto in ids)
            if (int.TryParse(texto, out var id) && id >= _min[(int)Tab.Cabelo] && id <= _max[(int)Tab.Cabelo])
                _favoritosCabelo.Add(id);
    }

    private void GravarFavoritos()
    {
        var cfg = new ConfigFile();
        // Loading first keeps the other race/sex keys already in the file, and a failed load
        // simply starts from an empty one. The set is written as ascending comma-separated ids,
        // e.g. "3,12,27".
        cfg.Load(ArquivoFav);
        cfg.SetValue("favoritos", ChaveFav, string.Join(",", _favoritosCabelo));
        cfg.Save(ArquivoFav);
    }

    private void Favoritar(int cabelo)
    {
        // Toggle: Remove returns false when the hair was not a favourite, and in that case it is
        // added.
        if (!_favoritosCabelo.Remove(cabelo)) _favoritosCabelo.Add(cabelo);
        GravarFavoritos();
        Atualizar();
    }

    // ── UI ────────────────────────────────────────────────────────
    private void Montar()
    {
        Size = new Vector2(Janela, Pe);

        _grande = new SpritePreview { ViewSize = new Vector2I(230, (int)Altura - 110), OrthoSize = 2.6f, CameraHeight = 1.2f, Position = new Vector2(24, Corpo + 40f), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_grande);

        _chapeu = new CheckBox { Text = Lang.T("Com chapeu"), Position = new Vector2(22, Corpo + 8f), FocusMode = FocusModeEnum.None };
        UiTheme.StyleCheckBox(_chapeu);
        // The helmet checkbox only affects the large preview; cards are always drawn without
        // headgear.
        _chapeu.Toggled += v => { _comChapeu = v; MostrarGrande(); };
        AddChild(_chapeu);
        // The heart always acts on the currently selected hair, _valor[0], whatever tab is open.
        AddChild(new HeartButton { Position = new Vector2(226, Corpo + 8f), Size = new Vector2(28, 28), Dono = this, Apertou = () => Favoritar(_valor[0]) });

        var meio = Corpo + Altura - 62f;
        // The left button turns with +1 and the right one with −1; Girar wraps both into 0..7.
        var voltar = new RoundButton { Texto = "⟲", Position = new Vector2(28, meio), Size = new Vector2(34, 34), Apertou = () => Girar(1) };
        var avancar = new RoundButton { Texto = "⟳", Position = new Vector2(216, meio), Size = new Vector2(34, 34), Apertou = () => Girar(-1) };
        voltar.TooltipText = avancar.TooltipText = Lang.T("Girar");
        AddChild(voltar);
        AddChild(avancar);

        // Abas em coluna, entre a lateral e a grade.
        for (var i = 0; i < 4; i++)
        {
            // A per-iteration copy of the index, so each lambda captures its own tab.
            var aba = i;
            var botao = new TabButton
            {
                Qual = i,
                Dono = this,
                Position = new Vector2(X + L + 10f, Corpo + i * 62),
                Size = new Vector2(AbaL, 56),
            };
            botao.TooltipText = Lang.T(_abaNome[i]);
            botao.Apertou = () => TrocarAba((Tab)aba);
            AddChild(_abas[i] = botao);
        }

        for (var i = 0; i < PorPagina; i++)
        {
            // Card i sits at column i % 4 and row i / 4. Card 5, for example, is at column 1, row
            // 1: x = 338 + 128 and y = 64 + 112. Size is set before the no-argument Montar, which
            // sizes the inner preview from it.
            var cartao = new StylePreview
            {
                Dono = this,
                Position = new Vector2(GridX + (i % Colunas) * (CartaoL + Vao), Cabeca + (i / Colunas) * (CartaoA + Vao)),
                Size = new Vector2(CartaoL, CartaoA),
            };
            AddChild(_cartoes[i] = cartao);
            cartao.Montar();
        }

        // Navegação no rodapé e campo numérico na mesma linha.
        var linha = Cabeca + GradeA + 12f;
        var x = GridX;
        // Local helper that places each button at the running x on the footer line, then advances
        // x by the button's width plus 6.
        Button Botao(string texto, Action acao, float largura, string dica)
        {
            var b = EstiloV3.BotaoV3(Lang.T(texto), acao);
            b.Position = new Vector2(x, linha);
            b.Size = new Vector2(largura, 28);
            b.TooltipText = Lang.T(dica);
            AddChild(b);
            x += largura + 6f;
            return b;
        }
        Botao("‹", () => IrParaPagina(_pagina - 1), 30, "Pagina anterior");
        // The 120 px gap between the arrows is where _Draw centres the page label (at GridX + 36,
        // width 120).
        x += 120f;
        Botao("›", () => IrParaPagina(_pagina + 1), 30, "Proxima pagina");
        // Right-aligns the number field and the two buttons after it: 842 − 66 − 6 − 40 − 6 − 86 =
        // 638, so Aleatorio ends exactly at the grid's right edge.
        x = GridX + GradeL - 66f - 6f - 40f - 6f - 86f;
        _ir = new LineEdit { Position = new Vector2(x, linha), Size = new Vector2(66, 28), MaxLength = 5, SelectAllOnFocus = true, PlaceholderText = Lang.T("Numero") };
        EstiloV3.Campo(_ir, 12);
        // Pressing Enter in the field does the same as the Ir button.
        _ir.TextSubmitted += _ => IrParaNumero();
        AddChild(_ir);
        x += 66f + 6f;
        Botao("Ir", IrParaNumero, 40, "Escolher pelo numero");
        Botao("Aleatorio", Sortear, 86, "Sorteia um desta aba");

        // Rodapé: confirmar, cancelar e restaurar.
        var fundo = Pe - 42f;
        var ok = EstiloV3.BotaoV3(Lang.T("Confirmar"), Confirmar, true);
        ok.Position = new Vector2(Janela - 144f, fundo);
        ok.Size = new Vector2(130, 30);
        AddChild(ok);
        var fora = EstiloV3.BotaoV3(Lang.T("Cancelar"), Close);
        fora.Position = new Vector2(Janela - 252f, fundo);
        fora.Size = new Vector2(100, 30);
        AddChild(fora);
        var nada = EstiloV3.BotaoV3(Lang.T("Restaurar"), Restaurar);
        nada.Position = new Vector2(Janela - 370f, fundo);
        nada.Size = new Vector2(110, 30);
        nada.TooltipText = Lang.T("Volta ao visual com que voce chegou");
        AddChild(nada);
        // The large preview and the first tab are applied only after every card and _ir exist,
        // because Atualizar writes to both.
        MostrarGrande();
        TrocarAba((Tab)Math.Clamp(TestAba, 0, 3));

        // Teste: depois de 3 s, confirma sozinho a resposta pedida.
        if (TestResposta is { } t)
        {
            var p = t.Split(',');
            // TestResposta uses the same clothes,hair,colour order as the answer, so its three
            // parts go to _valor[2], _valor[0] and _valor[1].
            GetTree().CreateTimer(3).Timeout += () => { _valor[2] = int.Parse(p[0]); _valor[0] = int.Parse(p[1]); _valor[1] = int.Parse(p[2]); Confirmar(); };
        }
    }

    private bool Escuro => UiTheme.Escuro;

    public override void _Draw()
    {
        base._Draw();
        var marinho = Escuro ? EstiloV3.C("2c3850") : EstiloV3.C("1A2D56");
        var borda = Escuro ? EstiloV3.C("3a465c") : EstiloV3.C("C8D0E0");
        var borda2 = Escuro ? EstiloV3.C("2c3546") : EstiloV3.Linha;
        var lateral = new Rect2(X, Corpo, L, Altura);
        var cantos = EstiloV3.Cantos(lateral, 8);
        DrawPolygon(cantos, EstiloV3.Degrade(cantos, lateral, marinho, Escuro ? EstiloV3.C("1c2232") : EstiloV3.C("e3ebf8")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), borda, 1, 8), lateral);

        var legenda = Lang.F("Cabelo {0}  ·  Cor {1}  ·  Roupa {2}", _valor[0], _valor[1], _valor[2]);
        DrawString(EstiloV3.F(800), new Vector2(lateral.Position.X, lateral.End.Y - 14), legenda,
            HorizontalAlignment.Center, lateral.Size.X, 10, EstiloV3.Apagado);

        var titulo = Lang.T(_abaNome[(int)_aba]);
        DrawString(EstiloV3.F(900), new Vector2(GridX, Corpo + 14), titulo, 0, -1, 13, Escuro ? EstiloV3.C("9fbcff") : EstiloV3.Marinho);
        var larguraTitulo = EstiloV3.F(900).GetStringSize(titulo, 0, -1, 13).X;
        // On the favourites tab the count is the number of favourites; otherwise it is the size of
        // the field's range, e.g. 0..8 gives 9 options.
        var total = _aba == Tab.Favoritos ? Lang.F("{0} penteados", _favoritosCabelo.Count) : Lang.F("{0} opcoes", _max[(int)_aba] - _min[(int)_aba] + 1);
        DrawString(EstiloV3.F(800), new Vector2(GridX + larguraTitulo + 8, Corpo + 14), total, 0, -1, 10, EstiloV3.Apagado);
        if (_aba == Tab.Favoritos && _favoritosCabelo.Count == 0)
            DrawString(EstiloV3.F(700), new Vector2(GridX, Cabeca + 40), Lang.T("Nenhum favorito ainda: clique no coracao de um penteado."), 0, GradeL, 12, EstiloV3.Apagado);

        // Página atual / total.
        DrawString(EstiloV3.F(900), new Vector2(GridX + 36, Cabeca + GradeA + 31),
            Lang.F("Pagina {0} / {1}", _pagina + 1, Paginas), HorizontalAlignment.Center, 120, 11, Escuro ? EstiloV3.C("d6dceb") : EstiloV3.C("14224d"));

        var rodape = new Rect2(6f, Pe - 52f, Janela - 12f, 46f);
        DrawRect(rodape, Escuro ? EstiloV3.C("1a1f2a") : EstiloV3.Fundo2);
        DrawRect(new Rect2(rodape.Position, new Vector2(rodape.Size.X, 1)), borda2);
    }

    /// <summary>
    /// Headgear values from arrival are copied only when capacete is set; otherwise all four are
    /// zeroed.
    /// </summary>
    private CharInfo Aparencia(int cabelo, int corCabelo, int corRoupa, bool capacete)
        => new()
        {
            Job = _job, Sex = _sex,
            Hair = cabelo, HairColor = corCabelo, ClothesColor = corRoupa,
            HeadTop = capacete ? _top : 0, HeadMid = capacete ? _mid : 0, HeadBottom = capacete ? _bottom : 0, Robe = capacete ? _robe : 0,
        };

    private void MostrarGrande()
    {
        var visual = Aparencia(_valor[0], _valor[1], _valor[2], _comChapeu);
        // The first call creates the sprite and later calls swap the look on it. The direction is
        // set again afterwards, since Trocar takes no direction argument.
        if (_grande.Sprite == null) _grande.Show(visual, _dir);
        else _grande.Trocar(visual);
        if (_grande.Sprite != null) _grande.Sprite.Direction = _dir;
        QueueRedraw();
    }

    private void Girar(int passo)
    {
        // Adding 8 before the modulo keeps the result non-negative: 0 − 1 gives 7, and 7 + 1 gives
        // 0.
        _dir = (_dir + passo + 8) % 8;
        if (_grande.Sprite != null) _grande.Sprite.Direction = _dir;
    }

    // ── Páginas ──────────────────────────────────────────────────

    private int Campo3(Tab a) => a == Tab.Favoritos ? 0 : (int)a;

    /// <summary>
    /// Repaints the tab buttons, which read _aba, and gives every card the full-body framing only
    /// on the clothes-colour tab. It then opens the page holding the current value: hair 30 with
    /// min 1 gives (30 − 1) / 12 = 2, the third page. Favourites always open on the first page.
    /// </summary>
    private void TrocarAba(Tab a)
    {
        _aba = a;
        foreach (var botao in _abas) botao.QueueRedraw();
        foreach (var cartao in _cartoes) cartao.Enquadrar(a == Tab.RoupaCor);
        _pagina = a == Tab.Favoritos ? 0 : (_valor[(int)a] - _min[(int)a]) / PorPagina;
        Atualizar();
    }

    /// <summary>
    /// The values the current tab offers: the favourite hairs in ascending order, or every integer
    /// in the field's range.
    /// </summary>
    private System.Collections.Generic.List<int> ValoresPossiveis()
        => _aba == Tab.Favoritos
            ? _favoritosCabelo.ToList()
            : Enumerable.Range(_min[(int)_aba], _max[(int)_aba] - _min[(int)_aba] + 1).ToList();

    /// <summary>
    /// Ceiling division with a minimum of one page, so an empty favourites list still shows page 1
    /// of 1. For 25 values, (25 + 11) / 12 gives 3 pages.
    /// </summary>
    private int Paginas => Math.Max(1, (ValoresPossiveis().Count + PorPagina - 1) / PorPagina);

    private void IrParaPagina(int p)
    {
        _pagina = Math.Clamp(p, 0, Paginas - 1);
        Atualizar();
    }

    private void IrParaNumero()
    {
        // Text that does not parse as an integer is ignored.
        if (!int.TryParse(_ir.Text.Trim(), out var n)) return;
        // Vale a faixa daquela aba e entrega a página que mostra o valor.
        if (_aba == Tab.Favoritos) TrocarAba(Tab.Cabelo);
        // On favourites the number is taken as a hair, so the hair tab opens first and its range
        // applies. Out-of-range numbers are clamped, e.g. 99 on a 0..8 colour field selects 8.
        var aba = (int)_aba;
        _valor[aba] = Math.Clamp(n, _min[aba], _max[aba]);
        _pagina = (_valor[aba] - _min[aba]) / PorPagina;
        _ir.ReleaseFocus();
        Atualizar();
    }

    private void Sortear()
    {
        var valores = ValoresPossiveis();
        if (valores.Count == 0) return;
        // Randi modulo the count picks an index. The page comes from that index in the list, which
        // also works for favourites, whose values are not contiguous. On favourites the value goes
        // to the hair field.
        var valor = valores[(int)(GD.Randi() % (uint)valores.Count)];
        _valor[Campo3(_aba)] = valor;
        _pagina = valores.IndexOf(valor) / PorPagina;
        Atualizar();
    }

    private void Restaurar()
    {
        // Resets all three fields, not just the one for the open tab.
        for (var i = 0; i < 3; i++) _valor[i] = _original[i];
        _pagina = _aba == Tab.Favoritos ? 0 : (_valor[(int)_aba] - _min[(int)_aba]) / PorPagina;
        Atualizar();
    }

    private void Atualizar()
    {
        var valores = ValoresPossiveis();
        // Clamped again because the list can shrink, e.g. when the only hair on the last
        // favourites page is unfavourited.
        _pagina = Math.Clamp(_pagina, 0, Paginas - 1);
        // On the favourites tab the field being edited is hair, index 0.
        var aba = Campo3(_aba);
        for (var i = 0; i < PorPagina; i++)
        {
            var indice = _pagina * PorPagina + i;
            // Slots past the end of the list are cleared, so a last page holding 1 value shows 11
            // empty cards.
            if (indice >= valores.Count) { _cartoes[i].Esvaziar(); continue; }
            var valor = valores[indice];
            // Cada cartão troca só o campo da aba e mantém os outros valores atuais.
            var cabelo = aba == 0 ? valor : _valor[0];
            var corDoCabelo = aba == 1 ? valor : _valor[1];
            var corDaRoupa = aba == 2 ? valor : _valor[2];
            // Cards never show headgear. Only hair values get an illustration and a heart, and
            // that includes the favourites tab.
            _cartoes[i].Montar(
                valor,
                aba == 0 ? Ilustracao(valor) : null,
                Aparencia(cabelo, corDoCabelo, corDaRoupa, false),
                valor == _valor[aba], valor == _original[aba],
                favoritavel: aba == 0,
                fav: aba == 0 && _favoritosCabelo.Contains(valor));
        }
        // Keeps the number field in step with the selected value of the current field.
        _ir.Text = _valor[aba].ToString();
        MostrarGrande();
    }

    private void Escolher(int n)
    {
        // Card click: stores the value in the current tab's field; on favourites that field is
        // hair.
        _valor[Campo3(_aba)] = n;
        Atualizar();
    }

    // ── Interação de páginas (roda do mouse) ─────────────────────

    public override void _GuiInput(InputEvent e)
    {
        // Wheel down turns to the next page and wheel up to the previous one, with IrParaPagina
        // clamping at both ends.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } roda)
        {
            IrParaPagina(_pagina + (roda.ButtonIndex == MouseButton.WheelDown ? 1 : -1));
            AcceptEvent();
            return;
        }
        base._GuiInput(e);
    }

    // ── Botões das abas ──────────────────────────────────────────
    private sealed partial class TabButton : Control
    {
        public int Qual;
        public EstilistaWindow Dono;
        public Action Apertou;
        private bool _sobre;

        public TabButton()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _sobre = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _sobre = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                Apertou?.Invoke();
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            // Highlighted when Qual equals the window's current tab, which is why TrocarAba queues
            // a redraw of every tab button.
            var ligado = (int)Dono._aba == Qual;
            var oscuro = Dono.Escuro;
            var caixa = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(EstiloV3.Caixa(
                ligado ? (oscuro ? EstiloV3.C("33456b") : EstiloV3.C("F6FAFF")) : (oscuro ? EstiloV3.C("2a3346") : EstiloV3.C("FFFFFF")),
                ligado ? EstiloV3.Azul : (_sobre ? EstiloV3.C("CFE4FF") : (oscuro ? EstiloV3.C("3a465c") : EstiloV3.C("DCE3F0"))),
                ligado ? 2 : 1, 9), caixa);

            var centro = caixa.GetCenter();
            // The hair-colour tab draws four 13 px swatches in a 2 × 2 grid, offset −15 or +2 from
            // the centre, which leaves a 4 px gap between them.
            if (Qual == 1)
            {
                // Quatro pontinhos de cor no lugar de uma arte única.
                var cores = new[] { "color01_on", "color03_on", "color05_on", "color08_on" };
                for (var i = 0; i < 4; i++)
                {
                    var t = Loja(cores[i]);
                    if (t != null)
                        DrawTextureRect(t, new Rect2(centro + new Vector2(i % 2 == 0 ? -15 : 2, i < 2 ? -15 : 2), new Vector2(13, 13)), false);
                }
                return;
            }
            // The other tabs draw one 37 × 40 art centred on the button, picking the _on or _off
            // variant by state.
            var nome = Qual == 0 ? "tab_hair" : (Qual == 2 ? "tab_2ndcostume" : "tab_favorite");
            var arte = Loja(nome + (ligado ? "_on" : "_off"));
            if (arte != null)
                DrawTextureRect(arte, new Rect2(centro - new Vector2(18.5f, 20f), new Vector2(37f, 40f)), false);
        }
    }

    /// Cartão de uma opção: o personagem usando a opção, ou a ilustração do penteado. O número fica no pé do cartão.
    private sealed partial class StylePreview : Control
    {
        public EstilistaWindow Dono;
        private SpritePreview _prev;
        private Texture2D _ilu;     // não-nulo: cartão de ilustração
        /// <summary>
        /// −1 together with _vazio marks a card that shows no value.
        /// </summary>
        private int _n = -1;
        private bool _sel, _orig, _sobre, _vazio = true;
        private bool _favoritavel, _fav;

        /// <summary>
        /// Heart rectangle in the top-right corner: on a 120 px card it spans x 95 to 113. Clicks
        /// test this rectangle grown by 3 px.
        /// </summary>
        private static Rect2 Coracao(Vector2 tam) => new(tam.X - 25, 6, 18, 18);

        public void Montar()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // The inner preview is inset 4 px on every side, so Size must already be set when this
            // runs.
            _prev = new SpritePreview { ViewSize = new Vector2I((int)Size.X - 8, (int)Size.Y - 8), Position = new Vector2(4, 4), MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_prev);
            MouseEntered += () => { _sobre = true; QueueRedraw(); };
            MouseExited += () => { _sobre = false; QueueRedraw(); };
        }

        /// A aba da cor da roupa usa outro enquadramento, com o corpo inteiro.
        public void Enquadrar(bool corpoInteiro)
        {
            if (corpoInteiro) _prev.Enquadrar(2.7f, 1.15f);
            else _prev.Enquadrar(1.55f, 2.1f);
        }

        public void Esvaziar()
        {
            _vazio = true;
            _n = -1;
            _ilu = null;
            _prev.Visible = false;
            QueueRedraw();
        }

        public void Montar(int valor, Texture2D ilu, CharInfo visual, bool sel, bool orig, bool favoritavel, bool fav)
        {
            _vazio = false;
            _n = valor;
            _sel = sel;
            _orig = orig;
            _ilu = ilu;
            _favoritavel = favoritavel;
            _fav = fav;
            // When an illustration is given, the 3D preview is hidden and its look is left
            // unchanged.
            _prev.Visible = ilu == null;
            if (ilu == null)
            {
                if (_prev.Sprite == null) _prev.Show(visual, 0); else _prev.Trocar(visual);
            }
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            // Empty cards ignore clicks.
            if (_vazio) return;
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } botao)
            {
                // The heart can be hit only while it is drawn, that is on hover or when the hair
                // is already a favourite; a click anywhere else selects the value.
                if (_favoritavel && (_sobre || _fav) && Coracao(Size).Grow(3).HasPoint(botao.Position)) Dono.Favoritar(_n);
                else Dono.Escolher(_n);
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            var caixa = new Rect2(Vector2.Zero, Size);
            var oscuro = Dono.Escuro;
            if (_vazio)
            {
                DrawStyleBox(EstiloV3.Caixa(oscuro ? new Color(1, 1, 1, 0.03f) : new Color(0.9f, 0.93f, 0.98f, 0.5f), oscuro ? EstiloV3.C("2c3546") : EstiloV3.Linha, 1, 8), caixa);
                return;
            }
            // A selected card gets three translucent blue rings, grown 4.5, 3 and 1.5 px, drawn
            // before its body.
            if (_sel)
                for (var i = 3; i >= 1; i--)
                    DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.12f), new Color(0, 0, 0, 0), 0, 8 + i), caixa.Grow(i * 1.5f));
            var fundo = _ilu != null ? Colors.White : (oscuro ? EstiloV3.C("222a38") : EstiloV3.Papel);
            DrawStyleBox(EstiloV3.Caixa(fundo, _sel ? EstiloV3.Azul : (_sobre ? EstiloV3.C("8ea6cf") : (oscuro ? EstiloV3.C("3a465c") : EstiloV3.Linha)), _sel ? 2 : 1, 8), caixa);
            if (_ilu != null) DrawTextureRect(_ilu, new Rect2(4, 4, Size.X - 8, Size.Y - 8), false);

            // Número no pé do cartão.
            var numero = _n.ToString();
            // The tag width fits the number plus 12 px of padding and sits 21 px above the card's
            // bottom.
            var franja = EstiloV3.F(900).GetStringSize(numero, 0, -1, 10).X + 12;
            var etiqueta = new Rect2(7, Size.Y - 21, franja, 15);
            DrawStyleBox(EstiloV3.Caixa(new Color(0.16f, 0.25f, 0.56f, 0.88f), new Color(0, 0, 0, 0), 0, 5), etiqueta);
            DrawString(EstiloV3.F(900), new Vector2(etiqueta.Position.X, etiqueta.End.Y - 3.5f), numero,
                HorizontalAlignment.Center, franja, 10, Colors.White);
            // "atual" marks the value the window opened with, drawn on the right of the same row.
            if (_orig)
            {
                var atual = Lang.T("atual");
                var larguraAtual = EstiloV3.F(900).GetStringSize(atual, 0, -1, 9).X + 12;
                var tag = new Rect2(Size.X - larguraAtual - 7f, Size.Y - 21f, larguraAtual, 15f);
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Verde, new Color(0, 0, 0, 0), 0, 5), tag);
                DrawString(EstiloV3.F(900), new Vector2(tag.Position.X, tag.End.Y - 3.5f), atual, HorizontalAlignment.Center, larguraAtual, 9, Colors.White);
            }

            // Coração dos favoritos: clicar nele favorita em vez de escolher.
            if (_favoritavel && (_sobre || _fav))
            {
                var tex = Loja(_fav ? "btn_favorite_on" : "btn_favorite_off");
                if (tex != null) DrawTextureRect(tex, Coracao(Size), false);
            }
        }
    }

    /// Coração que favorita o cabelo selecionado.
    private sealed partial class HeartButton : BotaoDesenhado
    {
        public EstilistaWindow Dono;
        public override void _Draw()
        {
            DrawStyleBox(EstiloV3.Caixa(Dono.Escuro ? EstiloV3.C("222a38") : EstiloV3.Papel, _hover ? EstiloV3.Azul : (Dono.Escuro ? EstiloV3.C("3a465c") : EstiloV3.C("C8D0E0")), 1, 7), new Rect2(Vector2.Zero, Size));
            // Shows the favourite state of the selected hair, _valor[0].
            var tex = Loja(Dono._favoritosCabelo.Contains(Dono._valor[0]) ? "btn_favorite_on" : "btn_favorite_off");
            if (tex != null) DrawTextureRect(tex, new Rect2(Size / 2 - new Vector2(8, 8), new Vector2(16, 16)), false);
        }
    }

    private sealed partial class RoundButton : BotaoDesenhado
    {
        public string Texto = "";
        public override void _Draw()
        {
            // Botão redondo com sombra e contorno.
            var c = Size / 2;
            var r = Size.X / 2;
            // The shadow is the same circle 3 px lower in 18% black. The glyph size scales with
            // the radius: 18 for a 34 px button.
            DrawCircle(c + new Vector2(0, 3), r, new Color(0, 0, 0, 0.18f));
            DrawCircle(c, r, _hover ? EstiloV3.Azul : EstiloV3.Papel);
            DrawArc(c, r - 0.5f, 0, Mathf.Tau, 32, EstiloV3.C("1A2D56"), 1.0f, true);
            DrawString(EstiloV3.F(900), new Vector2(0, c.Y + r * 0.42f), Texto, HorizontalAlignment.Center, Size.X, (int)(r * 1.1f), _hover ? Colors.White : EstiloV3.Azul);
        }
    }
}
