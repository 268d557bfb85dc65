/*
 * Builds and runs the Godot window that raises an unequipped equipment item to its next grade. It
 * has a left list of backpack items, a middle capsule showing the chosen item with its animations,
 * and a right panel with materials, blessing steps, the chance ring and the confirm button. Talk
 * with the server goes only through static delegates: picking a row calls Escolher, the reply
 * comes back through the static Materiais, confirming calls Pedir, and the outcome arrives through
 * Resultado. One live instance is held in _dia, and the static entry points do nothing to the
 * window when it is gone. Every state change reruns Refazer, which rebuilds the list and then
 * calls Detalhar to rebuild the right panel from the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Janela de aprimoramento de nivel (grau) dos equipamentos.</summary>
public partial class GradeWindow : ThemedWindow
{
    /// <summary>
    /// W is the window width and H the body height. Montar adds 26 pixels to H for the window size,
    /// and _Draw places the footer in the last 50 pixels of the real Size.
    /// </summary>
    private const float W = 820f, H = 470f;
    /// <summary>
    /// These constants give three columns: the list from 10 to 240, the capsule from 248 to 468,
    /// and the detail panel from 476 to 810.
    /// </summary>
    private const float LarguraLista = 230f, LarguraResultado = 220f, Margem = 10f;
    /// <summary>
    /// Topo leaves 28 pixels below the margin for the column headers. AltCorpo is the body height,
    /// 470 - 56 = 414.
    /// </summary>
    private float Topo => Margem + 28f;
    private float AltCorpo => H - 56f;

    private Capsula _capsula;
    private VBoxContainer _itens;
    private VBoxContainer _detalhe;
    /// <summary>
    /// -1 means nothing is selected. Any other value is a key into Inventory.Items, and it is reset
    /// to -1 when that item leaves the list.
    /// </summary>
    private int _escolhido = -1;
    /// <summary>
    /// Set when a materials or upgrade request is sent and cleared in Materiais. While it is set,
    /// Detalhar shows only a waiting message.
    /// </summary>
    private bool _esperando;
    /// <summary>
    /// The chance and the blessing settings as last sent by the server. The blessing item is needed
    /// per step, and each step adds _bencaoBonus percent, up to _bencaoMax steps.
    /// </summary>
    private int _chance, _bencaoItem, _bencaoPorPasso, _bencaoMax, _bencaoBonus;
    /// <summary>
    /// null means no reply has been received for the current selection. An empty list means the
    /// item cannot take a grade, and Detalhar shows a warning for it.
    /// </summary>
    private List<Material> _materiais;
    /// <summary>
    /// Index of the chosen material in _materiais. Each new reply resets it to 0.
    /// </summary>
    private int _material;
    private int _passos;
    /// <summary>
    /// Request counter. Each request's timeout timer captures its own value, so a timer left from
    /// an older request does nothing.
    /// </summary>
    private int _pedido;
    /// <summary>
    /// Set by the 4-second timer when no reply came. It only matters while _esperando is still
    /// true.
    /// </summary>
    private bool _semResposta;

    /// <summary>Pede, ao servidor, os materiais de um equipamento.</summary>
    public static Action<int> Escolher;

    /// <summary>Pede o aprimoramento.</summary>
    public static Action<int, int, int> Pedir;

    /// <summary>Fechou a janela.</summary>
    public static Action Fechou;

    /// <summary>Modo de teste: escolhe sozinho um equipamento e pede o aprimoramento.</summary>
    public static bool TestAuto;

    /// <summary>O zeny do jogador.</summary>
    public static Func<long> Zeny;

    /// <summary>
    /// When set, PodeAparecer stops checking identification, damage and the grade list, so any
    /// unequipped equipment appears.
    /// </summary>
    public static bool TesteVisual;

    /// <summary>
    /// One material option sent by the server: item id, quantity, zeny cost, and whether failing
    /// with it can lower the refine or break the item. With neither flag set, the panel shows the
    /// item as protected.
    /// </summary>
    public struct Material
    {
        public int Id;
        public int Quantos;
        public int Zeny;
        public bool PodeBaixar;
        public bool PodeQuebrar;
    }

    /// <summary>D, C, B, A: a letra do grau.</summary>
    public static string Letra(int grau) => grau switch { 1 => "D", 2 => "C", 3 => "B", 4 => "A", _ => "" };

    /// <summary>
    /// The single open window. Close clears it, and the static methods check it with
    /// IsInstanceValid because the node may have been freed.
    /// </summary>
    private static GradeWindow _dia;

    /// <summary>Fecha, se estiver aberta.</summary>
    public static void Fechar()
    {
        if (_dia != null && GodotObject.IsInstanceValid(_dia))
            _dia.Close();
    }

    /// <summary>Abre a janela.</summary>
    public static void Abrir(Node perto)
    {
        // Opening again while a window exists just shows that window instead of creating a second
        // one.
        if (_dia != null && GodotObject.IsInstanceValid(_dia))
        {
            _dia.Open();
            return;
        }
        // The window is attached under the first node named HudRoot, searched recursively from the
        // scene root. If there is none, Fechou is raised so the caller learns nothing stayed open.
        var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        if (hud == null)
        {
            Fechou?.Invoke();
            return;
        }
        _dia = new GradeWindow { Title = Lang.T("Aprimoramento de nivel"), V3 = true };
        var dia = _dia;
        hud.AddChild(dia);
        // Montar runs after AddChild because it needs the scene tree for the test timer and for
        // Open.
        dia.Montar();
    }

    /// <summary>Os materiais e a chance chegaram do servidor.</summary>
    public static void Materiais(int indice, int chance, int bencaoItem, int bencaoPorPasso, int bencaoMax,
        int bencaoBonus, List<Material> materiais)
    {
        // A reply that arrives after the window closed is dropped.
        if (_dia == null || !GodotObject.IsInstanceValid(_dia)) return;
        var w = _dia;
        w._esperando = false;
        w._chance = chance;
        w._bencaoItem = bencaoItem;
        w._bencaoPorPasso = bencaoPorPasso;
        w._bencaoMax = bencaoMax;
        w._bencaoBonus = bencaoBonus;
        // If the reply belongs to an index other than the current selection, an empty list is
        // stored, so Detalhar shows the cannot-take-a-grade warning instead of another item's
        // materials.
        w._materiais = indice == w._escolhido ? materiais : new List<Material>();
        // The material choice and the blessing steps start over with every reply.
        w._material = 0;
        w._passos = 0;
        w.Detalhar();
    }

    /// <summary>O resultado do aprimoramento: 0 subiu, 1 falhou, 2 falhou e caiu, 3 quebrou, outro falhou mas estava protegido.</summary>
    public static void Resultado(int indice, int grau, int resultado)
    {
        // The sound and the chat message below run even when the window is already closed.
        SoundManager.PlayResultado(resultado == 0);

        // Reflete o resultado na copia local para que quadros redesenhados mostrem
        // o estado real, e anuncia no chat.
        if (Inventory.Items.TryGetValue(indice, out InvItem item))
        {
            item.Grade = grau;
            if (resultado == 0) item.Refine = 0;
            else if (resultado == 2) item.Refine = Math.Max(0, item.Refine - 1);
        }

        string texto = resultado switch
        {
            0 => Lang.F("O grau subiu! Agora e grau {0}.", Letra(grau)),
            1 => Lang.T("O aprimoramento falhou."),
            2 => Lang.T("O aprimoramento falhou e o refino do item caiu."),
            3 => Lang.T("O aprimoramento falhou e o equipamento foi destruido."),
            _ => Lang.T("O aprimoramento falhou, mas o equipamento estava protegido."),
        };
        // Green for success and red for every failure kind.
        Hud.Instance?.AddChat(texto, resultado == 0 ? new Color(0.6f, 1f, 0.6f) : new Color(1f, 0.45f, 0.45f),
            ChatKind.System);
        // Notify fires Inventory.Changed, which also makes an open window run Refazer.
        Inventory.Notify();

        if (_dia == null || !GodotObject.IsInstanceValid(_dia)) return;
        // Mostrar stops the shaking and starts the result animation, and Ocupada stays true until
        // it ends.
        _dia._capsula?.Mostrar(resultado == 0);
        // If the item survived, selecting it again asks for the materials of its new grade. A
        // destroyed or vanished item clears the selection.
        if (resultado != 3 && Inventory.Items.ContainsKey(indice))
            _dia.Selecionar(indice);
        else
        {
            _dia._escolhido = -1;
            _dia._materiais = null;
            _dia.Refazer();
        }
    }

    public override void Close()
    {
        // Close on a hidden window returns at once, so a second call does not raise Fechou again.
        if (!Visible) return;
        base.Close();
        // The handler is removed before the node is queued for freeing, so inventory events stop
        // reaching this window.
        Inventory.Changed -= Refazer;
        // _dia is cleared only if it still points at this instance.
        if (_dia == this) _dia = null;
        Fechou?.Invoke();
        QueueFree();
    }

    // ------------------------------------------------------------------ build

    private void Montar()
    {
        Size = new Vector2(W, H + 26f);

        // Lista dos equipamentos da mochila.
        var scroll = new ScrollContainer
        {
            Position = new Vector2(Margem + 6f, Topo + 28f),
            Size = new Vector2(LarguraLista - 12f, AltCorpo - 34f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        // The minimum width, 230 - 26 = 204, keeps the rows from collapsing inside the scroll
        // container, whose horizontal scroll is disabled.
        _itens = new VBoxContainer { CustomMinimumSize = new Vector2(LarguraLista - 26f, 0f) };
        _itens.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_itens);
        AddChild(scroll);

        // The capsule keeps a back reference to the window so it can read Item and call Detalhar
        // when its animation ends.
        _capsula = new Capsula
        {
            Janela = this,
            Position = new Vector2(Margem + LarguraLista + 8f, Topo),
            Size = new Vector2(LarguraResultado, AltCorpo),
            ClipContents = true,
        };
        AddChild(_capsula);

        // Left edge of the detail column: 10 + 230 + 8 + 220 + 8 = 476. The scroll width is then
        // 820 - 476 - 10 - 12 = 322.
        float esq = Margem + LarguraLista + 8f + LarguraResultado + 8f;
        var direita = new ScrollContainer
        {
            Position = new Vector2(esq + 6f, Topo + 6f),
            Size = new Vector2(W - esq - Margem - 12f, AltCorpo - 12f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _detalhe = new VBoxContainer { CustomMinimumSize = new Vector2(W - esq - Margem - 26f, 0f) };
        _detalhe.AddThemeConstantOverride("separation", 6);
        direita.AddChild(_detalhe);
        AddChild(direita);

        var fechar = EstiloV3.BotaoV3(Lang.T("Fechar"), Close);
        fechar.Position = new Vector2(W - 110f, H - 15f);
        fechar.Size = new Vector2(100f, 30f);
        AddChild(fechar);

        // The handler is added before the first Refazer, so changes made from here on rebuild the
        // list.
        Inventory.Changed += Refazer;
        Refazer();
        Open();

        // Modo de teste: escolhe o equipamento de maior refino e pede os materiais.
        if (TestAuto)
            GetTree().CreateTimer(1.0).Timeout += () =>
            {
                // In test mode the window picks, after one second, the eligible item with the
                // highest refine, breaking ties by the lower index.
                var item = Inventory.Items.Values
                    .Where(PodeAparecer)
                    .OrderByDescending(i => i.Refine).ThenBy(i => i.Index).FirstOrDefault();
                Log.Info("[grau] janela aberta; primeiro equipamento: "
                    + (item != null ? ItemDb.DisplayName(item.ItemId) : "nenhum"));
                if (item != null) Selecionar(item.Index);
            };
    }

    /// <summary>
    /// Only the list and detail columns get frames and headers here. The capsule paints its own
    /// background.
    /// </summary>
    public override void _Draw()
    {
        base._Draw();
        EstiloV3.Quadro(this, new Rect2(Margem, Topo, LarguraLista, AltCorpo));
        DrawString(EstiloV3.F(), new Vector2(Margem + 9f, Topo + 18f), Lang.T("EQUIPAMENTO DA MOCHILA"),
            HorizontalAlignment.Left, -1f, 10, EstiloV3.Azul);
        float esq = Margem + LarguraLista + 8f + LarguraResultado + 8f;
        EstiloV3.Quadro(this, new Rect2(esq, Topo, W - esq - Margem, AltCorpo));
        // The footer strip is computed from the real Size, so it follows the 26 pixels added in
        // Montar.
        var rodape = new Rect2(5f, Size.Y - 50f, Size.X - 10f, 45f);
        DrawRect(rodape, EstiloV3.C("f5f8fc"));
        DrawRect(new Rect2(rodape.Position, new Vector2(rodape.Size.X, 1f)), EstiloV3.Linha);
        DrawString(EstiloV3.F(700), new Vector2(12f, rodape.GetCenter().Y + 4f),
            Lang.T("Ao subir de grau o refino volta a +0  ·  botao direito no item: descricao"),
            HorizontalAlignment.Left, 680f, 10, EstiloV3.Apagado);
    }

    /// <summary>
    /// Texture paths are joined with backslashes, and the lookup goes through ResourceCache.
    /// </summary>
    private static Texture2D Ui(string arquivo)
        => ResourceCache.GetTexture(LoginScreen.UiDir + "grade_enchant\\" + arquivo);
    private static Texture2D Efeito(string arquivo)
        => ResourceCache.GetTexture("data\\texture\\effect\\" + arquivo);

    /// <summary>Ícone do grau (grade_icon1..4.bmp, do mais baixo ao mais alto).
    /// Null fora de 1..4.</summary>
    public static Texture2D IconeDoGrau(int grau)
    {
        if (grau < 1 || grau > 4) return null;
        return Ui($"grade_icon{grau}.bmp");
    }

    /// <summary>Abre a janela com materiais de mentira, sem pedir nada ao servidor:
    /// para conferir o visual.</summary>
    public static void TesteComMentira(Node perto)
    {
        // TesteVisual is set before Abrir, so the first Refazer already uses the looser filter.
        TesteVisual = true;
        Abrir(perto);
        var item = Inventory.Items.Values
            .Where(i => i.Tab == ItemTab.Equip && !i.IsEquipped)
            .OrderByDescending(i => i.Refine).FirstOrDefault();
        if (item == null || _dia == null) return;
        // The item is marked as selected before the fake reply, because Materiais keeps the list
        // only when the index matches _escolhido.
        _dia._escolhido = item.Index;
        _dia.Refazer();
        // The fake reply gives a 40% base, blessing item 501 at 1 per step, 10 steps at most and
        // 5% per step. With 2 steps the ring shows 40 + 2 × 5 = 50%.
        Materiais(item.Index, 40, 501, 1, 10, 5, new List<Material>
        {
            new() { Id = 501, Quantos = 5, Zeny = 100000, PodeQuebrar = true },
            new() { Id = 502, Quantos = 2, Zeny = 200000 },
        });
    }

    /// <summary>Os equipamentos da mochila que aparecem na lista.</summary>
    private static bool PodeAparecer(InvItem i)
    {
        // Normal mode also needs the item identified, not damaged, and allowed by PodeTerGrau.
        if (!TesteVisual)
            return i.Tab == ItemTab.Equip && !i.IsEquipped && i.Identified && !i.Damaged && PodeTerGrau(i.ItemId);
        return i.Tab == ItemTab.Equip && !i.IsEquipped;
    }

    /// <summary>Equipamentos que podem subir de grau, lidos de itens_grau.json;
    /// sem a lista, todos podem.</summary>
    private static HashSet<int> _itensComGrau;
    private static bool PodeTerGrau(int id)
    {
        // The list is read on first use and cached for the life of the process. A missing file
        // leaves the set empty.
        if (_itensComGrau == null)
        {
            _itensComGrau = new HashSet<int>();
            string arq = ClientConfig.SystemFile("itens_grau.json");
            if (System.IO.File.Exists(arq))
                foreach (Variant v in Godot.Json.ParseString(System.IO.File.ReadAllText(arq)).AsGodotArray())
                    _itensComGrau.Add(v.AsInt32());
        }
        // An empty set means no restriction, so every item id passes.
        return _itensComGrau.Count == 0 || _itensComGrau.Contains(id);
    }

    /// <summary>Monta a linha do equipamento com o grau antes do nome.</summary>
    private static string DefinirNome(InvItem i)
    {
        // Builds the row label. Grade 2 with refine 7 gives "[C] +7 " before the name, while grade
        // 0 and refine 0 give just the name.
        string g = Letra(i.Grade);
        return (g != "" ? "[" + g + "] " : "") + (i.Refine > 0 ? $"+{i.Refine} " : "")
            + ItemDb.DisplayName(i.ItemId);
    }

    /// <summary>
    /// Returns null both when nothing is selected and when the selected index is no longer in the
    /// inventory.
    /// </summary>
    private InvItem Item => _escolhido < 0 ? null : Inventory.Items.TryGetValue(_escolhido, out InvItem i) ? i : null;

    /// <summary>
    /// Clears the old materials and sets the waiting flag before Refazer, so the panel shows the
    /// waiting text. Only then does it send the request and start the timeout.
    /// </summary>
    private void Selecionar(int indice)
    {
        _escolhido = indice;
        _materiais = null;
        _esperando = true;
        Refazer();
        Escolher?.Invoke(indice);
        EsperarResposta();
    }

    private void EsperarResposta()
    {
        // Each call bumps the counter and clears the no-reply flag. The timer closure compares its
        // captured value with the current one.
        int pedido = ++_pedido;
        _semResposta = false;
        GetTree().CreateTimer(4.0).Timeout += () =>
        {
            // After 4 seconds the timer gives up quietly if the window was freed, a newer request
            // was made, or the reply already arrived. Otherwise it shows the no-reply warning.
            if (!GodotObject.IsInstanceValid(this) || pedido != _pedido || !_esperando) return;
            _semResposta = true;
            Detalhar();
        };
    }

    // ------------------------------------------------------------------ lista e painel

    private void Refazer()
    {
        // Also guards calls from Inventory.Changed that come before Montar built _itens.
        if (!GodotObject.IsInstanceValid(this) || _itens == null) return;
        // QueueFree defers the removal of the old rows to the end of the frame, so the new rows
        // are added right after them.
        foreach (Node n in _itens.GetChildren()) n.QueueFree();
        var itens = Inventory.Items.Values.Where(PodeAparecer).OrderBy(i => i.Index).ToList();
        // Se o escolhido saiu da lista, desmarca: continuar marcado faz a janela pedir
        // os dados de um item que ja nao esta ali.
        if (itens.All(i => i.Index != _escolhido))
        {
            _escolhido = -1;
            _materiais = null;
        }
        // With no eligible items, an explanatory label is shown, and the loop below then adds
        // nothing.
        if (itens.Count == 0)
        {
            var vazio = MakeLabel(Lang.T(
                "Nenhum equipamento na mochila pode subir de grau (desequipe o item; so armaduras e armas que aceitam grau aparecem aqui)."),
                11, false, EstiloV3.Apagado);
            vazio.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            vazio.CustomMinimumSize = new Vector2(LarguraLista - 28f, 0f);
            _itens.AddChild(vazio);
        }
        foreach (InvItem i in itens)
        {
            int indice = i.Index;
            var linha = new LinhaItem
            {
                Item = i,
                Escolhido = indice == _escolhido,
                CustomMinimumSize = new Vector2(LarguraLista - 26f, 44f),
            };
            // Clicks are ignored while the capsule is busy, so the selection cannot change during
            // an upgrade or its result animation.
            linha.Clicado = () => { if (_capsula == null || !_capsula.Ocupada) Selecionar(indice); };
            _itens.AddChild(linha);
        }
        _capsula?.QueueRedraw();
        Detalhar();
    }

    private void Texto(string t, int tamanho = 12, bool negrito = false, Color? cor = null)
    {
        var lab = MakeLabel(t, tamanho, negrito, cor ?? EstiloV3.Tinta);
        lab.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Labels take the panel width so WordSmart autowrap has a width to break at.
        lab.CustomMinimumSize = new Vector2(_detalhe.CustomMinimumSize.X, 0f);
        _detalhe.AddChild(lab);
    }

    private void Titulo(string t)
    {
        var lab = MakeLabel(Lang.T(t).ToUpperInvariant(), 10, true, EstiloV3.Azul);
        lab.AddThemeFontOverride("font", EstiloV3.F());
        lab.AddThemeConstantOverride("outline_size", 0);
        _detalhe.AddChild(lab);
    }

    private void Aviso(string t, bool protegido = false)
    {
        // The warning box needs its width before it enters the tree, because its _Ready measures
        // the wrapped text against it.
        _detalhe.AddChild(new CaixaDeAviso { Texto = t, Protegido = protegido, CustomMinimumSize = new Vector2(_detalhe.CustomMinimumSize.X, 0f) });
    }

    /// <summary>
    /// The checks below run in a fixed order, and only the first that matches is shown: no item, no
    /// reply after timeout, waiting, no materials, zero chance. Only when none match is the full
    /// panel built.
    /// </summary>
    private void Detalhar()
    {
        foreach (Node n in _detalhe.GetChildren()) n.QueueFree();
        _capsula?.QueueRedraw();
        InvItem item = Item;
        if (item == null)
        {
            Titulo("Aprimoramento de nivel");
            Texto(Lang.T("Escolha na lista o equipamento que vai subir de grau."), 12, false, EstiloV3.Apagado);
            return;
        }
        if (_semResposta && _esperando)
        {
            Aviso(Lang.T("O servidor nao respondeu. Feche esta janela e fale com o Sratos de novo."));
            return;
        }
        if (_esperando || _materiais == null)
        {
            Texto(Lang.T("Perguntando ao servidor..."), 12, false, EstiloV3.Apagado);
            return;
        }
        if (_materiais.Count == 0)
        {
            Aviso(Lang.T("Este equipamento nao pode subir de grau (o tipo ou o nivel dele nao permite, ou ja esta no grau maximo)."));
            return;
        }
        // A server chance of zero or less is shown as a refine too low for the next grade.
        if (_chance <= 0)
        {
            Aviso(Lang.T("O refino deste equipamento ainda e baixo para subir de grau. Ao subir de grau o refino volta a +0: refine de novo (a partir do grau D, +10 ou mais) e tente outra vez."));
            return;
        }
        float larg = _detalhe.CustomMinimumSize.X;

        Titulo("Material");
        for (int i = 0; i < _materiais.Count; i++)
        {
            // k copies the loop index so each row's click closure keeps its own material index.
            int k = i;
            var lin = new LinhaMaterial
            {
                Material = _materiais[i],
                Escolhido = i == _material,
                CustomMinimumSize = new Vector2(larg, 42f),
            };
            lin.Clicado = () => { _material = k; Detalhar(); };
            _detalhe.AddChild(lin);
        }
        // The clamp keeps the index inside the list even if _material is stale.
        Material usado = _materiais[Math.Clamp(_material, 0, _materiais.Count - 1)];

        bool podeBencao = true;
        // The blessing block appears only when the server sent both a blessing item and a step
        // limit. Otherwise podeBencao stays true and no steps are added.
        if (_bencaoItem > 0 && _bencaoMax > 0)
        {
            Titulo("Bencao (aumenta a chance)");
            int montadas = Inventory.CountOf(_bencaoItem);
            var steps = new LinhaSteps
            {
                Item = _bencaoItem, Passos = _passos, Bonus = _bencaoBonus, PorPasso = _bencaoPorPasso,
                Max = _bencaoMax, Tem = montadas,
                CustomMinimumSize = new Vector2(larg, 50f),
            };
            // Mudou sends +1 or -1, and the result is clamped to 0..max before the panel is
            // rebuilt.
            steps.Mudou = d => { _passos = Math.Clamp(_passos + d, 0, _bencaoMax); Detalhar(); };
            _detalhe.AddChild(steps);
            // Se o material for a propria bencao, a quantidade dele tambem sai da mochila.
            int roupao = _passos * _bencaoPorPasso + (usado.Id == _bencaoItem ? usado.Quantos : 0);
            // With zero steps the check always passes, even if the material alone uses blessings.
            podeBencao = _passos == 0 || montadas >= roupao;
            if (!podeBencao)
                Texto(Lang.T("Voce nao tem bencao suficiente para esses passos."), 11, false, EstiloV3.Vermelho);
        }

        // The shown chance is capped at 100. A 40% base with 3 steps of 5% gives 55, and a 90%
        // base with the same steps gives 105, which is capped to 100.
        int chance = Math.Min(100, _chance + _passos * _bencaoBonus);
        _detalhe.AddChild(new MiniChance
        {
            Total = chance, Base = _chance, DaBencao = _passos * _bencaoBonus,
            CustomMinimumSize = new Vector2(larg, 74f),
        });
        // Breaking takes priority over refine loss. With neither flag set, the material counts as
        // protected.
        if (usado.PodeQuebrar)
            Aviso(Lang.T("Com este material, se falhar o equipamento pode ser destruido."));
        else if (usado.PodeBaixar)
            Aviso(Lang.T("Com este material, se falhar o refino pode cair."));
        else
            Aviso(Lang.T("Protegido: se falhar, o equipamento nao quebra."), protegido: true);

        bool temMaterial = Inventory.CountOf(usado.Id) >= usado.Quantos;
        // When no zeny source is set, zeny is treated as enough.
        bool temZeny = Zeny == null || Zeny() >= usado.Zeny;
        var go = EstiloV3.BotaoV3(Lang.T(!temMaterial ? "Falta material" : !temZeny ? "Falta zeny"
            : !podeBencao ? "Falta bencao" : "Aprimorar"), () =>
        {
            // Steps, material and item are copied when the button is pressed, so changes made
            // while the dialog is open do not alter the request.
            int passos = _passos, material = _material, escolhido = _escolhido;
            string pergunta = Lang.F("Tentar subir o grau com {0}% de chance?", chance)
                + (usado.PodeQuebrar ? "\n" + Lang.T("Se falhar, o equipamento pode ser destruido.") : "");
            ConfirmDialog.Ask(Title, pergunta, Lang.T("Confirmar"), Lang.T("Cancelar"), ok =>
            {
                if (!ok) return;
                // Waiting is set and the animation starts before Detalhar, so the rebuilt panel
                // shows the waiting text while the request goes out.
                _esperando = true;
                _capsula?.Comecar();
                Detalhar();
                Pedir?.Invoke(escolhido, material, passos);
                EsperarResposta();
            }, 0d);
        }, principal: true);
        // The label above names the first missing thing. The button is also disabled while the
        // capsule is busy.
        go.Disabled = !temMaterial || !podeBencao || !temZeny || (_capsula?.Ocupada ?? false);
        go.CustomMinimumSize = new Vector2(larg, 38f);
        go.AddThemeFontSizeOverride("font_size", 14);
        _detalhe.AddChild(go);
        if (!temZeny)
            Texto(Lang.F("Falta zeny: precisa de {0:N0} z.", usado.Zeny), 11, false, EstiloV3.Vermelho);

        // Test mode sends the request once, without the dialog and with zero steps, when the
        // material is on hand. The flag is cleared in both branches, so this happens only once.
        if (TestAuto && temMaterial)
        {
            TestAuto = false;
            Log.Info($"[grau] chance {chance}%, {_materiais.Count} material(is); pedindo");
            _esperando = true;
            _capsula?.Comecar();
            Pedir?.Invoke(_escolhido, _material, 0);
        }
        else if (TestAuto)
        {
            TestAuto = false;
            Log.Info($"[grau] chance {chance}%, {_materiais.Count} material(is); falta material ({ItemDb.DisplayName(usado.Id)} x{usado.Quantos})");
        }
    }

    // ------------------------------------------------------------------ nos pintados

    /// <summary>Moldura do ícone do item: branca por dentro, com a borda marinho.</summary>
    private static void QuadroDeItem(CanvasItem ci, Rect2 r, int raio = 6)
    {
        Vector2[] p = EstiloV3.Cantos(r, raio);
        ci.DrawPolygon(p, EstiloV3.Degrade(p, r, EstiloV3.C("f7faff"), EstiloV3.C("ffffff")));
        ci.DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.Marinho, 1, raio), r);
    }

    /// <summary>Painel do meio: o equipamento escolhido, os selos de grau e a
    /// animação do aprimoramento.</summary>
    private sealed partial class Capsula : Control
    {
        /// <summary>
        /// Set by Montar. Used to read the selected item and to rebuild the panel when the result
        /// display ends.
        /// </summary>
        public GradeWindow Janela;
        /// <summary>
        /// Busy while shaking during the request and for as long as the result countdown runs.
        /// </summary>
        public bool Ocupada => _tremendo || _resultado > 0;
        private bool _tremendo;
        /// <summary>
        /// Seconds left of the result display. Mostrar sets it to 1.9, and _Process counts it down.
        /// </summary>
        private double _resultado;
        private bool _deu;
        /// <summary>
        /// Running time that drives the shake, the breathing and the arrow wobble.
        /// </summary>
        private double _t;
        private TextureRect _brilho;
        private TextureRect _estrela;
        private TextureRect _palavra;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Pass;
            // Additive blending makes the glow textures brighten what lies under them.
            var aditivo = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            _brilho = new TextureRect
            {
                Texture = Efeito("ui_enchant\\ui_intro_blue\\suc_shine_04.bmp"), Material = aditivo,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
                Size = new Vector2(300f, 230f), MouseFilter = MouseFilterEnum.Ignore, Visible = false,
            };
            _estrela = new TextureRect
            {
                Texture = Efeito("grade_enchant\\new_success\\suc_glow_2.bmp"), Material = aditivo,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
                Size = new Vector2(150f, 150f), MouseFilter = MouseFilterEnum.Ignore, Visible = false,
            };
            _palavra = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Size = new Vector2(200f, 80f), MouseFilter = MouseFilterEnum.Ignore, Visible = false,
            };
            foreach (var n in new Control[] { _brilho, _estrela, _palavra })
                AddChild(n);
        }

        /// <summary>
        /// The item icon and the glow effects are centered horizontally at a height of 174.
        /// </summary>
        private Vector2 CentroDoItem => new(Size.X / 2, 174f);

        /// <summary>A animação do aprimoramento: ela dura a espera da resposta. Quem
        /// chama pode seguir depois que <see cref="Ocupada"/> voltar a ser false.</summary>
        public void Comecar()
        {
            // The shake lasts until Mostrar is called. Setting _resultado to 0 cancels any result
            // display still running.
            _tremendo = true;
            _resultado = 0;
            QueueRedraw();
        }

        public void Mostrar(bool deu)
        {
            _tremendo = false;
            _deu = deu;
            // Ocupada stays true through this 1.9-second display, and the upgrade button stays
            // disabled until it ends.
            _resultado = 1.9;
            _palavra.Texture = deu
                ? Efeito("ui_enchant\\ui_reset_success\\ui_success_g.tga")
                : Efeito("grade_enchant\\new_failed\\ui_fail_last.tga");
            _palavra.PivotOffset = _palavra.Size / 2;
            _palavra.Position = new Vector2((Size.X - _palavra.Size.X) / 2, 120f);
            // The word image is shown only if its texture loaded.
            _palavra.Visible = _palavra.Texture != null;
            _palavra.Scale = Vector2.One * 0.3f;
            _palavra.Modulate = new Color(1, 1, 1, 0);
            // The word grows from 0.3 to full size in 0.6 seconds with an overshooting ease, and
            // fades in over 0.25 seconds.
            Tween t = _palavra.CreateTween().SetParallel();
            t.TweenProperty(_palavra, "scale", Vector2.One, 0.6f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            t.TweenProperty(_palavra, "modulate:a", 1f, 0.25f);
            // The glow (300x230) and the star (150x150) are centered on the item, grow to 1.6
            // times their size and fade out over 1.2 seconds. Failure tints them bluish.
            foreach ((TextureRect rect, Vector2 tam) in new[] { (_brilho, new Vector2(300f, 230f)), (_estrela, new Vector2(150f, 150f)) })
            {
                if (rect.Texture == null) continue;
                rect.Visible = true;
                rect.PivotOffset = tam / 2;
                rect.Position = CentroDoItem - tam / 2;
                rect.Scale = Vector2.One;
                rect.Modulate = deu ? Godot.Colors.White : new Color(0.6f, 0.7f, 1f);
                Tween u = rect.CreateTween().SetParallel();
                u.TweenProperty(rect, "scale", Vector2.One * 1.6f, 1.2f);
                u.TweenProperty(rect, "modulate:a", 0f, 1.2f);
            }
            SoundManager.PlayButton(true);
        }

        public override void _Process(double delta)
        {
            _t += delta;
            // When the countdown crosses zero, the effects are hidden and Detalhar rebuilds the
            // panel, so the button is enabled again because Ocupada is now false.
            if (_resultado > 0 && (_resultado -= delta) <= 0)
            {
                _brilho.Visible = _estrela.Visible = _palavra.Visible = false;
                Janela?.Detalhar();
            }
            // Redraws every frame, because the breathing and wobble depend on _t.
            QueueRedraw();
        }

        /// <summary>Largura do selo: o texto e, com ícone, o espaço dele.</summary>
        private static float LarguraChip(string t, bool comIcone)
            => EstiloV3.F().GetStringSize(t, fontSize: 11).X + (comIcone ? 34 : 18);

        /// <summary>
        /// centro.X is the horizontal center of the chip and centro.Y its top edge. The chip is 24
        /// pixels tall.
        /// </summary>
        private void Chip(Vector2 centro, string t, int grau, bool novo, bool comIcone)
        {
            float largura = LarguraChip(t, comIcone);
            var rot = new Rect2(centro.X - largura / 2f, centro.Y, largura, 24f);
            if (novo)
                DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.2f), new Color(0, 0, 0, 0), 0, 14), rot.Grow(2f));
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, novo ? EstiloV3.Azul : EstiloV3.Linha, 1, 12), rot);
            // Ícone de grau (insígnia metálica) à esquerda do texto, quando cabe.
            float x = rot.Position.X + 9f;
            if (comIcone)
            {
                Texture2D icone = GradeWindow.IconeDoGrau(grau);
                if (icone != null)
                {
                    DrawTextureRect(icone,
                        new Rect2(rot.Position.X + 5f, rot.Position.Y + 2f, 20f, 20f),
                        false);
                    // The text starts after the icon only when the icon actually loaded.
                    x = rot.Position.X + 28f;
                }
            }
            DrawString(EstiloV3.F(), new Vector2(x, rot.End.Y - 7f), t,
                HorizontalAlignment.Left, fontSize: 11, modulate: EstiloV3.Tinta);
        }

        public override void _Draw()
        {
            Rect2 r = new(Vector2.Zero, Size);
            var canto = EstiloV3.Cantos(r, 8f);
            DrawPolygon(canto, EstiloV3.Degrade(canto, r, EstiloV3.C("eaf6ff"), EstiloV3.C("c9def5")));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.Linha, 1, 8), r);

            var escolhido = Janela?.Item;
            // While shaking, the offset moves up to ±1.5 pixels sideways and ±1 pixel vertically
            // at two different rates.
            Vector2 tremor = _tremendo
                ? new Vector2((float)Math.Sin(_t * 70f) * 1.5f, (float)Math.Cos(_t * 55f))
                : Vector2.Zero;

            Texture2D caixa = GradeWindow.Ui("bg_gradeitem1.bmp");
            if (caixa != null)
                DrawTextureRect(caixa, new Rect2(new Vector2((Size.X - 146f) / 2, 44f) + tremor, new Vector2(146f, 292f)), false);

            if (escolhido == null)
            {
                DrawString(EstiloV3.F(800), new Vector2(0, Size.Y - 30f), Lang.T("Escolha um equipamento"),
                    HorizontalAlignment.Center, Size.X, 11, EstiloV3.Apagado);
                return;
            }

            // Breathing moves the icon up and down by up to 4 pixels when it is not shaking.
            float respira = (float)Math.Sin(_t * 2.6f) * 4f;
            float escala = _tremendo ? 1.25f : 1f;
            Texture2D icone = ItemDb.Icon(escolhido.ItemId);
            Vector2 icCentro = CentroDoItem + new Vector2(0f, _tremendo ? -14f : respira - 4f);
            // A aura fica atrás do item, por isso se desenha antes do ícone.
            if (icone != null)
            {
                // Three circles with radii 29, 24 and 19 are drawn from the outside in. Their
                // alpha doubles while shaking.
                for (int j = 3; j >= 1; j--)
                    DrawCircle(icCentro, 14 + j * 5, new Color(0.55f, 0.82f, 1f, 0.1f * (_tremendo ? 2 : 1)));
                Vector2 tam = new Vector2(48f, 48f) * escala;
                // A modulate above 1 brightens the icon while shaking.
                DrawTextureRect(icone, new Rect2(icCentro - tam / 2, tam),
                    false, _tremendo ? new Color(1.6f, 1.6f, 1.6f, 1) : Godot.Colors.White);
            }

            // O grau atual e o almejado, em selos separados e destacados: o da
            // esquerda mostra o que o item já é, o da direita o que vai virar se o
            // aprimoramento der certo.
            int grau = escolhido.Grade;
            const float ladoCima = 10f;
            // Grade 4 or above shows a single maximum chip instead of the from/to pair.
            if (grau >= 4)
            {
                Chip(new Vector2(Size.X / 2, ladoCima), Lang.T("Grau A (maximo)"), 4, true, true);
            }
            else
            {
                string de = grau > 0 ? Lang.F("Grau {0}", Letra(grau)) : Lang.T("Sem grau");
                string para = Lang.F("Grau {0}", Letra(grau + 1));
                float w1 = LarguraChip(de, grau > 0);
                float w2 = LarguraChip(para, true);
                // The pair and a 22-pixel gap are centered together. The arrow sits 5 pixels into
                // that gap and wobbles 1.5 pixels sideways.
                float ini = (Size.X - (w1 + 22f + w2)) / 2;
                Chip(new Vector2(ini + w1 / 2, ladoCima), de, grau, false, grau > 0);
                float ax = ini + w1 + 5f + (float)Math.Sin(_t * 6f) * 1.5f;
                DrawString(EstiloV3.F(), new Vector2(ax, ladoCima + 16), "→", HorizontalAlignment.Left,
                    fontSize: 15, modulate: EstiloV3.Azul);
                Chip(new Vector2(ini + w1 + 22f + w2 / 2, ladoCima), para, grau + 1, true, true);
            }

            string nome = (escolhido.Refine > 0 ? $"+{escolhido.Refine} " : "")
                + ItemDb.DisplayName(escolhido.ItemId);
            DrawString(EstiloV3.F(), new Vector2(6f, Size.Y - 34f), nome,
                HorizontalAlignment.Center, Size.X - 12f, 13, EstiloV3.Marinho);

            string refino = Lang.F("Refino +{0}", escolhido.Refine);
            // The refine badge is the text width plus 16 pixels, centered near the bottom.
            float rw = EstiloV3.F().GetStringSize(refino, fontSize: 10).X + 16f;
            var rr = new Rect2((Size.X - rw) / 2, Size.Y - 24f, rw, 17f);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 8), rr);
            DrawString(EstiloV3.F(), new Vector2(rr.Position.X, rr.End.Y - 4.5f), refino,
                HorizontalAlignment.Center, rw, 10, EstiloV3.Azul);
        }
    }

    /// <summary>Uma linha da lista: ícone + nome, com o grau embaixo.</summary>
    private sealed partial class LinhaItem : Control
    {
        public InvItem Item { get; set; }
        public bool Escolhido { get; set; }
        public Action Clicado { get; set; }
        private float _desl;
        private bool _sobre;

        /// <summary>
        /// A non-blank tooltip text is needed for Godot to show a tooltip, which then comes from
        /// _MakeCustomTooltip.
        /// </summary>
        public LinhaItem() { MouseFilter = MouseFilterEnum.Pass; MouseDefaultCursorShape = CursorShape.PointingHand; TooltipText = " "; }

        // Mesmo tooltip da mochila/loja.
        public override Control _MakeCustomTooltip(string forText) => InventoryWindow.MakeItemTooltip(Item.ItemId, Item);

        public override void _Notification(int what)
        {
            if (what != NotificationMouseEnter && what != NotificationMouseExit) return;
            _sobre = what == NotificationMouseEnter;
            // Hovering slides the row 2 pixels to the right over 0.12 seconds. Leaving slides it
            // back from wherever it is.
            CreateTween().TweenMethod(Callable.From<float>(Deslizar), _desl, _sobre ? 2f : 0f, 0.12);
        }

        private void Deslizar(float v)
        {
            _desl = v;
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            // A left click selects the row and a right click opens the item description. Both are
            // consumed.
            if (e is InputEventMouseButton mb && mb.Pressed
                && (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
            {
                if (mb.ButtonIndex == MouseButton.Right)
                    InventoryWindow.ShowInfo?.Invoke(Item.ItemId, Item);
                else
                    Clicado?.Invoke();
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            // The slide offset shifts the whole row frame, and the width is cut by 2 pixels so the
            // shifted frame still fits.
            var r = new Rect2(_desl, 0f, Size.X - 2f, Size.Y);
            DrawStyleBox(EstiloV3.Caixa(Escolhido ? EstiloV3.Marinho : EstiloV3.Papel,
                Escolhido ? EstiloV3.Azul : _sobre ? EstiloV3.Marinho : EstiloV3.Linha, 1, 6), r);
            var quadro = new Rect2(r.Position.X + 6f, (Size.Y - 32f) / 2, 32f, 32f);
            QuadroDeItem(this, quadro);
            Texture2D icone = ItemDb.Icon(Item.ItemId);
            if (icone != null)
                DrawTextureRect(icone, new Rect2(quadro.GetCenter() - new Vector2(12f, 12f), new Vector2(24f, 24f)), false);
            string nome = (Item.Refine > 0 ? $"+{Item.Refine} " : "") + ItemDb.DisplayName(Item.ItemId);
            DrawString(EstiloV3.F(), new Vector2(quadro.End.X + 8f, Size.Y / 2 - 1f), nome,
                HorizontalAlignment.Left, r.End.X - quadro.End.X - 40f, 11, EstiloV3.Tinta);
            DrawString(EstiloV3.F(800), new Vector2(quadro.End.X + 8f, Size.Y / 2 + 13f),
                Item.Grade > 0
                    ? Lang.F("Grau {0}", Letra(Item.Grade)) + (Item.Grade >= 4 ? "  ·  " + Lang.T("maximo") : "")
                    : Lang.T("Sem grau"),
                HorizontalAlignment.Left, fontSize: 10, modulate: EstiloV3.Apagado);
            // Medalhinha do grau à direita (grade_iconX.bmp, a mesma do selo de cima).
            Texture2D medalha = GradeWindow.IconeDoGrau(Item.Grade);
            // The medal is drawn only for grades 1 to 4, because IconeDoGrau returns null
            // otherwise.
            if (medalha != null)
                DrawTextureRect(medalha, new Rect2(r.End.X - 30f, (Size.Y - 20f) / 2, 20f, 20f), false);
        }
    }

    /// <summary>Uma linha dos materiais: com clique, descrição do item, vermelho se falta.</summary>
    private sealed partial class LinhaMaterial : Control
    {
        public Material Material { get; set; }
        public bool Escolhido { get; set; }
        public Action Clicado { get; set; }
        private bool _sobre;

        public LinhaMaterial() { MouseFilter = MouseFilterEnum.Pass; MouseDefaultCursorShape = CursorShape.PointingHand; TooltipText = " "; }
        public override Control _MakeCustomTooltip(string forText) => InventoryWindow.MakeItemTooltip(Material.Id, null);
        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _sobre = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _sobre = false; QueueRedraw(); }
        }
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.Pressed
                && (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
            {
                if (mb.ButtonIndex == MouseButton.Right)
                    InventoryWindow.ShowInfo?.Invoke(Material.Id, null);
                else
                    Clicado?.Invoke();
                AcceptEvent();
            }
        }
        public override void _Draw()
        {
            DrawStyleBox(EstiloV3.Caixa(Escolhido ? EstiloV3.Marinho : EstiloV3.Papel,
                Escolhido ? EstiloV3.Azul : _sobre ? EstiloV3.Marinho : EstiloV3.Linha, 1, 6),
                new Rect2(Vector2.Zero, Size));
            var centro = new Vector2(16f, Size.Y / 2);
            // A radio mark: a chosen row shows a thin blue ring, and other rows show a thicker
            // navy one.
            DrawCircle(centro, 8f, Escolhido ? EstiloV3.Azul : EstiloV3.Marinho);
            DrawCircle(centro, Escolhido ? 3.5f : 6.5f, EstiloV3.Papel);
            Texture2D icone = ItemDb.Icon(Material.Id);
            if (icone != null)
                DrawTextureRect(icone, new Rect2(32f, (Size.Y - 24f) / 2, 24f, 24f), false);
            DrawString(EstiloV3.F(), new Vector2(64f, Size.Y / 2 - 1f),
                $"{ItemDb.DisplayName(Material.Id)} x{Material.Quantos}",
                HorizontalAlignment.Left, Size.X - 70f, 11, EstiloV3.Tinta);
            // The owned count turns red when it is below the needed quantity.
            int tenho = Inventory.CountOf(Material.Id);
            string sub = Lang.F("tem {0}", tenho.ToString("N0"));
            DrawString(EstiloV3.F(), new Vector2(64f, Size.Y / 2 + 13f), sub, HorizontalAlignment.Left,
                fontSize: 10, modulate: tenho >= Material.Quantos ? EstiloV3.Verde : EstiloV3.Vermelho);
            if (Material.Zeny > 0)
            {
                // The zeny cost follows the owned-count text on the same line.
                float ex = 64f + EstiloV3.F().GetStringSize(sub, fontSize: 10).X;
                DrawString(EstiloV3.F(800), new Vector2(ex, Size.Y / 2 + 13f), $"  ·  {Material.Zeny:N0} z",
                    HorizontalAlignment.Left, Size.X - ex - 6f, 10, EstiloV3.Apagado);
            }
        }
    }

    /// <summary>Passos da bencao, com o bônus e o custo de cada um e quantas o jogador tem.</summary>
    private sealed partial class LinhaSteps : Control
    {
        public int Item { get; set; }
        public int Passos { get; set; }
        public int Bonus, PorPasso, Max;
        public int Tem;
        public Action<int> Mudou { get; set; }
        private int _sobre = -1;

        public LinhaSteps() { MouseFilter = MouseFilterEnum.Pass; }

        /// <summary>
        /// The up and down buttons are fixed 36x17 areas at the top and bottom of the right edge.
        /// </summary>
        private Rect2 Sobe => new(Size.X - 44f, 4, 36f, 17f);
        private Rect2 Desce => new(Size.X - 44f, Size.Y - 21f, 36f, 17f);

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseMotion mo)
            {
                // The hover index is 0 for up, 1 for down and -1 for neither, and the row redraws
                // only when it changes.
                int sob = Sobe.HasPoint(mo.Position) ? 0 : Desce.HasPoint(mo.Position) ? 1 : -1;
                if (sob != _sobre)
                {
                    _sobre = sob;
                    MouseDefaultCursorShape = sob >= 0 ? CursorShape.PointingHand : CursorShape.Arrow;
                    QueueRedraw();
                }
            }
            if (e is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
            // The step is only proposed here. GradeWindow clamps it and rebuilds the panel, which
            // creates a new row.
            if (Sobe.HasPoint(mb.Position)) Mudou?.Invoke(1);
            else if (Desce.HasPoint(mb.Position)) Mudou?.Invoke(-1);
            AcceptEvent();
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseExit && _sobre >= 0) { _sobre = -1; QueueRedraw(); }
        }

        public override void _Draw()
        {
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), new Rect2(Vector2.Zero, Size));
            var ico = ItemDb.Icon(Item);
            if (ico != null) DrawTextureRect(ico, new Rect2(10f, (Size.Y - 24f) / 2, 24f, 24f), false);
            DrawString(EstiloV3.F(), new Vector2(42f, Size.Y / 2 - 2), ItemDb.DisplayName(Item),
                HorizontalAlignment.Left, Size.X - 100f, 11, EstiloV3.Tinta);
            DrawString(EstiloV3.F(800), new Vector2(42f, Size.Y / 2 + 12f),
                Lang.F("+{0}% por passo  ·  {1} cada  ·  voce tem {2}", Bonus, PorPasso, Tem),
                HorizontalAlignment.Left, Size.X - 100f, 10, EstiloV3.Apagado);
            Texture2D a = GradeWindow.Ui(_sobre == 0 ? "btn_chance_up_over.bmp" : "btn_chance_up.bmp");
            Texture2D b = GradeWindow.Ui(_sobre == 1 ? "btn_chance_down_over.bmp" : "btn_chance_down.bmp");
            // Each button is dimmed at its limit: up when Passos has reached Max, down when Passos
            // is 0.
            var esm = new Color(1f, 1f, 1f, Passos < Max ? 1f : 0.4f);
            if (a != null) DrawTextureRect(a, Sobe, false, esm);
            if (b != null) DrawTextureRect(b, Desce, false, new Color(1f, 1f, 1f, Passos > 0 ? 1f : 0.4f));
            DrawString(EstiloV3.F(), new Vector2(Sobe.Position.X, Size.Y / 2 + 5f), Passos.ToString(),
                HorizontalAlignment.Center, Sobe.Size.X, 13, EstiloV3.Marinho);
        }
    }

    /// <summary>Anel com a chance de dar certo.</summary>
    private sealed partial class MiniChance : Control
    {
        public int Total, Base, DaBencao;

        public MiniChance() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("fff7e8"), EstiloV3.Linha, 1, 8), new Rect2(Vector2.Zero, Size));
            var centro = new Vector2(40f, Size.Y / 2);
            // The ring is green from 70%, a middle color from 45% to 69%, and red below 45%.
            var cor = Total >= 70 ? EstiloV3.Verde : Total >= 45 ? EstiloV3.C("e8ad2a") : EstiloV3.Vermelho;
            DrawArc(centro, 26f, 0f, Mathf.Tau, 48, EstiloV3.C("e3ebf7"), 7f, true);
            // The arc starts at the top and sweeps in proportion to the chance, so 55% covers 0.55
            // of a full turn.
            if (Total > 0)
                DrawArc(centro, 26f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + Mathf.Tau * Total / 100f, 48, cor, 7f, true);
            DrawString(EstiloV3.F(), new Vector2(centro.X - 26f, centro.Y + 6f), $"{Total}%", HorizontalAlignment.Center,
                52f, 15, EstiloV3.Marinho);
            DrawString(EstiloV3.F(), new Vector2(centro.X + 40f, centro.Y - 2f), Lang.T("Chance de dar certo"), HorizontalAlignment.Left,
                Size.X - 90f, 13, EstiloV3.Marinho);
            // The second line splits the total into the material part and the blessing part only
            // when blessing steps were added.
            DrawString(EstiloV3.F(800), new Vector2(centro.X + 40f, centro.Y + 15f),
                DaBencao > 0 ? Lang.F("{0}% do material + {1}% da bencao", Base, DaBencao) : Lang.F("{0}% do material", Base),
                HorizontalAlignment.Left, Size.X - 90f, 10, EstiloV3.Apagado);
        }
    }

    /// <summary>Aviso amarelo de cautela; azul quando o equipamento está protegido.</summary>
    private sealed partial class CaixaDeAviso : Control
    {
        public string Texto = "";
        public bool Protegido;

        public CaixaDeAviso() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Ready()
        {
            // The height is measured once on entering the tree, with the text wrapped at the given
            // width minus 38. It is at least 30 pixels.
            float altura = EstiloV3.F(800).GetMultilineStringSize(Texto, HorizontalAlignment.Left,
                CustomMinimumSize.X - 38f, 11).Y;
            CustomMinimumSize = new Vector2(CustomMinimumSize.X, Mathf.Max(30f, altura + 14f));
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            var cor = Protegido ? EstiloV3.Azul : EstiloV3.C("f0b060");
            DrawStyleBox(EstiloV3.Caixa(Protegido ? EstiloV3.Papel : EstiloV3.C("fff7e8"),
                Protegido ? EstiloV3.Linha : new Color(0, 0, 0, 0), Protegido ? 1 : 0, 6), r);
            // Only the caution style gets the dashed orange border, drawn as four sides.
            if (!Protegido)
                foreach ((Vector2 a, Vector2 b) in new[] { (r.Position, new Vector2(r.End.X, r.Position.Y)),
                    (new Vector2(r.End.X, r.Position.Y), r.End), (r.End, new Vector2(r.Position.X, r.End.Y)),
                    (new Vector2(r.Position.X, r.End.Y), r.Position) })
                    DrawDashedLine(a, b, EstiloV3.C("f0b060"), 1f, 3f, true);
            Texture2D icone = Protegido ? GradeWindow.Ui("btn_unbroken.bmp") : GradeWindow.Ui("caution.bmp");
            if (icone != null)
                DrawTextureRect(icone, Protegido ? new Rect2(8, 7, 18, 18) : new Rect2(10, 9, 15, 12), false);
            DrawMultilineString(EstiloV3.F(800), new Vector2(32, 19), Texto, HorizontalAlignment.Left,
                Size.X - 38f, 11, -1, cor);
        }
    }
}
