/*
 * Shows a toggleable window that lists instances read from instancias.json, grouped under headers,
 * and lets the player pick one and ask the map server to create or enter it. Alternar builds the
 * window under the HUD root. Montar loads the entries, builds the rows and panels, then Selecionar
 * fills the image, title, value boxes and detail text for the chosen entry, taking reward text and
 * a fallback image from the Lua EntryQueueList entry whose BattleFieldName is "Inst<id>". The row
 * and value controls draw themselves from the window's _sel, so a selection change queues their
 * redraw. The static helpers NomeEmPortugues and DadosDaInstancia answer lookups by the db field,
 * each parsing the JSON once into its own case-insensitive cache.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Lua;
using EvneVik.Net;
using EvneVik.Data;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Gerenciador de Instâncias — janela 720×478.
/// </summary>
public partial class InstanciasWindow : ThemedWindow
{
    /// <summary>
    /// Fixed window size; the image panel, info labels, button bar and the bar drawn in _Draw are
    /// all placed from these values.
    /// </summary>
    private const float DW = 720f, DH = 478f, MARG = 10f;
    private const float LISTA_W = 250f, TOP = 28f;
    private const float LISTA_H = 370f;
    /// <summary>
    /// The one open window; Alternar closes it when open, and Close clears it only when it still
    /// points at the window being closed.
    /// </summary>
    private static InstanciasWindow? _janela;

    // estado
    private sealed class StampData
    {
        /// <summary>
        /// NomePt comes from the JSON key "en" and is used only as the row tooltip.
        /// </summary>
        public string Nome = "", NomePt = "", Grupo = "", Imagem = "";
        public int Lv, Id, Premio, Minimo;
        /// <summary>
        /// An id of zero or less marks an entry with no server counterpart: it is drawn locked,
        /// skips the Lua lookup and cannot be entered or created.
        /// </summary>
        public bool Disponivel => Id > 0;
    }
    private readonly List<StampData> _lista = new();
    private StampData? _sel;
    private TextureRect _imagem = null!;
    private Label _semImagem = null!, _titulo = null!, _detalhes = null!;
    private Control _valores = null!;
    private Button _entrar = null!, _criar = null!;

    /// <summary>
    /// The reference alone is not enough, because Close frees the node with QueueFree, so liveness
    /// and visibility are checked too.
    /// </summary>
    public static bool Aberta => _janela != null && GodotObject.IsInstanceValid(_janela) && _janela.Visible;
    public static void Alternar(Node perto)
    {
        if (Aberta) { _janela!.Close(); return; }
        // The window is parented to the first node named HudRoot under the tree root; without it
        // nothing opens and _janela is left untouched.
        var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        if (hud == null) return;
        var w = new InstanciasWindow { Title = Lang.T("Gerenciador de Instancias"), V3 = true };
        _janela = w; hud.AddChild(w);
        // Content is built after the window joins the HUD and before Open, so it is complete when
        // the window first shows.
        w.Montar();
        w.Open();
    }
    public override void Close()
    {
        // Makes a second Close harmless, since Escape and the Enter button can both reach it.
        if (!Visible) return;
        base.Close();
        if (_janela == this) _janela = null;
        // The window is freed rather than hidden, so each Alternar builds a fresh one and Ler
        // fills an empty list again.
        QueueFree();
    }
    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible) return;
        // Marking Escape as handled keeps it from reaching other handlers once this window has
        // closed.
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape) { Close(); GetViewport().SetInputAsHandled(); }
    }

    // ---------------------------------------------------------------- dados

    private void Ler()
    {
        // Appends one entry per item of every group's "lista", in file order. Missing optional
        // keys fall back to premio 0, minimo 1, imagem "" and en "". A missing file or required
        // key throws, is logged, and leaves whatever entries were already added.
        string path = Path.Combine(ClientConfig.SystemDir, "instancias.json");
        try
        {
            var j = Json.ParseString(File.ReadAllText(path)).AsGodotDictionary();
            foreach (var gV in j["grupos"].AsGodotArray())
            {
                var g = gV.AsGodotDictionary(); string grupo = g["grupo"].AsString();
                foreach (var iV in g["lista"].AsGodotArray())
                {
                    var it = iV.AsGodotDictionary();
                    _lista.Add(new StampData
                    {
                        Grupo = grupo,
                        Nome = it["nome"].AsString(),
                        NomePt = it.ContainsKey("en") ? it["en"].AsString() : "",
                        Lv = it["lv"].AsInt32(),
                        Id = it["id"].AsInt32(),
                        Premio = it.ContainsKey("premio") ? it["premio"].AsInt32() : 0,
                        Minimo = it.ContainsKey("minimo") ? it["minimo"].AsInt32() : 1,
                        Imagem = it.ContainsKey("imagem") ? it["imagem"].AsString() : ""
                    });
                }
            }
        }
        catch (Exception e) { Log.Warn($"instancias.json: {e.Message}"); }
    }

    // nome da instância em português, casando pelo campo `db` do instancias.json
    private static Dictionary<string, string>? _nomesPt;
    /// <summary>
    /// The cache is built on the first call and never rebuilt; if reading fails it stays empty and
    /// every later call returns db unchanged. Items without "db" are skipped, and on a repeated db
    /// the first item wins through TryAdd.
    /// </summary>
    public static string NomeEmPortugues(string db)
    {
        if (_nomesPt == null)
        {
            _nomesPt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var j = Json.ParseString(File.ReadAllText(Path.Combine(ClientConfig.SystemDir, "instancias.json"))).AsGodotDictionary();
                foreach (var gV in j["grupos"].AsGodotArray())
                    foreach (var iV in gV.AsGodotDictionary()["lista"].AsGodotArray())
                    {
                        var it = iV.AsGodotDictionary();
                        if (it.ContainsKey("db")) _nomesPt.TryAdd(it["db"].AsString(), it["nome"].AsString());
                    }
            }
            catch (Exception e) { Log.Warn($"instancias.json: {e.Message}"); }
        }
        // A null db is looked up as the empty string; on a miss the argument itself is returned,
        // null included.
        return _nomesPt.TryGetValue(db ?? "", out var n) ? n : db!;
    }

    // dados da instância (imagem + nível + prêmio) a partir do campo `db`
    private static Dictionary<string, (string file, int lv, int premio)>? _instPt;
    /// <summary>
    /// Built lazily like NomeEmPortugues, but keeps the image file, lv and premio per db, with
    /// premio defaulting to 0 and the image to "".
    /// </summary>
    public static (Godot.Texture2D? Imagem, int Nivel, int TotalMoeda)? DadosDaInstancia(string db)
    {
        if (_instPt == null)
        {
            _instPt = new Dictionary<string, (string, int, int)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var j = Json.ParseString(File.ReadAllText(Path.Combine(ClientConfig.SystemDir, "instancias.json"))).AsGodotDictionary();
                foreach (var gV in j["grupos"].AsGodotArray())
                    foreach (var iV in gV.AsGodotDictionary()["lista"].AsGodotArray())
                    {
                        var it = iV.AsGodotDictionary();
                        if (it.ContainsKey("db"))
                            _instPt.TryAdd(it["db"].AsString(),
                                (it.ContainsKey("imagem") ? it["imagem"].AsString() : "",
                                 it["lv"].AsInt32(),
                                 it.ContainsKey("premio") ? it["premio"].AsInt32() : 0));
                    }
            }
            catch (Exception e) { Log.Warn($"instancias.json: {e.Message}"); }
        }
        // Unknown db gives null. For a db mapped to ("a.png", 50, 10) the result is (texture from
        // instancias/a.png or null, 50, 10).
        if (!_instPt.TryGetValue(db ?? "", out var d)) return null;
        return (ImagemNossa(d.file), d.lv, d.premio);
    }

    // entrada da Entry Queue cujo BattleFieldName é "Inst<id>"
    private static LuaTable? _queueInst;
    /// <summary>
    /// The .lub file is run only on first use; if it defines no EntryQueueList table, an empty
    /// table is cached so the file is not run again and every lookup returns null.
    /// </summary>
    private static LuaTable? ParaInstancia(int id)
    {
        if (_queueInst == null)
        {
            ClientData.RunFile(@"data\luafiles514\lua files\entryqueue\entryqueuelist.lub");
            _queueInst = ClientData.Lua.Globals["EntryQueueList"] as LuaTable ?? new LuaTable();
        }
        foreach (object? o in _queueInst.Hash.Values)
        {
            if (o is not LuaTable t) continue;
            // Linear scan over the table's hash values; id 7 matches BattleFieldName "Inst7".
            // Non-table values and non-string names are skipped.
            if (t["BattleFieldName"] is string bf && bf == $"Inst{id}") return t;
        }
        return null;
    }

    // imagem da instância lida da pasta `instancias` em disco, com cache
    private static readonly Dictionary<string, Godot.Texture2D?> _imgInst = new();
    /// <summary>
    /// Misses are cached as null as well, so each file name is checked on disk at most once for the
    /// life of the process.
    /// </summary>
    private static Godot.Texture2D? ImagemNossa(string arquivo)
    {
        if (string.IsNullOrEmpty(arquivo)) return null;
        if (_imgInst.TryGetValue(arquivo, out var cache)) return cache;
        Godot.Texture2D? t = null;
        string side = Path.Combine(ClientConfig.SystemDir, "instancias", arquivo);
        if (File.Exists(side))
        {
            var img = Godot.Image.LoadFromFile(side);
            if (img != null) t = Godot.ImageTexture.CreateFromImage(img);
        }
        return _imgInst[arquivo] = t;
    }
    private static string Txt(LuaTable? t, string campo)
    {
        // Null table, missing field or non-string value all give ""; strings are converted through
        // Enc.ToDisplay for display.
        string? s = t?[campo] as string;
        return s == null ? "" : Core.Enc.ToDisplay(s);
    }

    // ---------------------------------------------------------------- UI

    private readonly List<(StampData D, Control Linha)> _rows = new();
    private void Montar()
    {
        Size = new Vector2(DW, DH);
        // Ler appends to _lista, which is safe only because each window is built once.
        Ler();

        // ---- painel esquerdo: lista ----
        float y0 = TOP + 18f;
        var left = new Panel { Position = new Vector2(MARG, y0), Size = new Vector2(LISTA_W, LISTA_H) };
        left.AddThemeStyleboxOverride("panel", UiTheme.Flat(EstiloV3.C(EstiloV3.HexSurface), EstiloV3.Linha, 1, 5));
        AddChild(left);
        var scroll = new ScrollContainer
        {
            Position = new Vector2(6, 6), Size = left.Size - new Vector2(12, 12),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        left.AddChild(scroll);
        var lista = new VBoxContainer { CustomMinimumSize = new Vector2(LISTA_W - 26f, 0) };
        lista.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(lista);

        string? grupoAtual = null;
        foreach (var d in _lista)
        {
            // A header is emitted whenever the group changes between consecutive entries, so a
            // group split across the file gets two headers.
            if (d.Grupo != grupoAtual)   // cabeçalho de grupo
            {
                grupoAtual = d.Grupo;
                var cab = MakeLabel(grupoAtual.ToUpperInvariant(), 10, true, EstiloV3.Azul);
                cab.CustomMinimumSize = new Vector2(0, 20);
                cab.VerticalAlignment = VerticalAlignment.Bottom;
                cab.AddThemeFontOverride("font", EstiloV3.F(900));
                cab.AddThemeConstantOverride("outline_size", 0);
                lista.AddChild(cab);
            }
            var row = new EstampaLinha(this, d) { CustomMinimumSize = new Vector2(LISTA_W - 26f, 28f) };
            lista.AddChild(row);
            _rows.Add((d, row));
        }

        // ---- área da imagem ----
        const float rx = LISTA_W + MARG + 8f;
        // rx = 250 + 10 + 8 = 268, so the panel is 720 − 268 − 10 = 442 wide.
        float painelW = DW - rx - MARG;
        // proporção 616×324
        float imgH = Mathf.Round(painelW * 324f / 616f);
        var imgPanel = new EstampaImagem { Position = new Vector2(rx, y0), Size = new Vector2(painelW, imgH) };
        AddChild(imgPanel);

        _imagem = new TextureRect
        {
            Position = new Vector2(1f, 1f), Size = imgPanel.Size - new Vector2(2f, 2f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = true
        };
        imgPanel.AddChild(_imagem);
        // The scale tween enlarges the texture beyond the frame, and clipping here keeps it inside
        // the panel.
        imgPanel.ClipContents = true;   // a animação de hover cresce a textura pra fora
        _semImagem = MakeLabel("", 12, false, EstiloV3.Apagado);
        _semImagem.Position = Vector2.Zero; _semImagem.Size = imgPanel.Size;
        _semImagem.HorizontalAlignment = HorizontalAlignment.Center; _semImagem.VerticalAlignment = VerticalAlignment.Center;
        imgPanel.AddChild(_semImagem);
        // Centering the pivot makes the 1.03 scale tween grow the image from its middle instead of
        // its top-left corner.
        _imagem.PivotOffset = _imagem.Size / 2f;
        imgPanel.MouseEntered += () => CreateTween().TweenProperty(_imagem, "scale", new Vector2(1.03f, 1.03f), 0.4f);
        imgPanel.MouseExited += () => CreateTween().TweenProperty(_imagem, "scale", Vector2.One, 0.4f);

        // ---- painel de info ----
        _titulo = MakeLabel("", 16, true, EstiloV3.Marinho);
        _titulo.AddThemeFontOverride("font", EstiloV3.F(900));
        _titulo.AddThemeConstantOverride("outline_size", 0);
        _titulo.Position = new Vector2(rx + 2f, y0 + imgH + 6f);
        _titulo.Size = new Vector2(painelW, 22);
        _titulo.ClipText = true;
        AddChild(_titulo);

        _valores = new EstampaValores(this) { Position = new Vector2(rx, y0 + imgH + 32f), Size = new Vector2(painelW, 42), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_valores);

        _detalhes = MakeLabel("", 11, false, EstiloV3.Apagado);
        _detalhes.AddThemeConstantOverride("outline_size", 0);
        _detalhes.Position = new Vector2(rx + 2f, y0 + imgH + 80f);
        // Takes the space left under the image inside the list height; with imgH 232 that is 370 −
        // 232 − 80 = 58.
        _detalhes.Size = new Vector2(painelW - 4f, LISTA_H - imgH - 80f);
        _detalhes.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _detalhes.ClipText = true;
        AddChild(_detalhes);

        // ---- barra de botões inferiores ----
        float by = DH - 42f;
        // by = 478 − 42 = 436, which puts the buttons inside the bar that _Draw paints from y 428.
        var loja = EstiloV3.BotaoV3(Lang.T("Loja de Instancia"), () => AbrirLoja(), false);
        loja.Position = new Vector2(MARG, by); loja.Size = new Vector2(140, 30); AddChild(loja);
        loja.TooltipText = Lang.T("Trocar Moedas de Instancia por itens");

        _entrar = EstiloV3.BotaoV3(Lang.T("Entrar"), () => Pedir(1), false);
        _entrar.Position = new Vector2(DW - 216, by); _entrar.Size = new Vector2(100, 30); AddChild(_entrar);
        _entrar.TooltipText = Lang.T("Entrar na instancia que o lider do seu grupo ja criou");

        _criar = EstiloV3.BotaoV3(Lang.T("Criar"), () => Pedir(2), true);
        _criar.Position = new Vector2(DW - 110, by); _criar.Size = new Vector2(100, 30); AddChild(_criar);
        _criar.TooltipText = Lang.T("Criar a instancia para o seu grupo (so o lider)");

        // Starts on the first available entry, else the first entry, else null, which blanks the
        // texts and disables both buttons.
        var primeiro = _lista.Find(d => d.Disponivel) ?? (_lista.Count > 0 ? _lista[0] : null);
        Selecionar(primeiro);
    }

    public override void _Draw()
    {
        base._Draw();
        // barra da área de prêmio
        Rect2 pr = new Rect2(5, DH - 50f, DW - 10f, 45f);
        DrawRect(pr, EstiloV3.C(EstiloV3.HexSurface), true);
        DrawRect(new Rect2(pr.Position, new Vector2(pr.Size.X, 1)), EstiloV3.Linha, true);
        // Drawn at x 160, just right of the store button, which spans x 10 to 150.
        DrawString(EstiloV3.F(700), new Vector2(160, DH - 23f), Lang.T("Premio em Moedas de Instancia"), HorizontalAlignment.Left, 220, 10, EstiloV3.Apagado);
    }

    // ---------------------------------------------------------------- seleção

    private void Selecionar(StampData? d)
    {
        _sel = d;
        // Every row is redrawn because each row's highlight is decided in its own _Draw from _sel.
        foreach (var (dd, l) in _rows) l.QueueRedraw();
        if (d == null)
        {
            _titulo.Text = "";
            _detalhes.Text = "";
            _entrar.Disabled = _criar.Disabled = true;
            return;
        }

        // Unavailable entries get no Lua data, so they have no reward text and no MiniMapFile
        // fallback.
        var inst = d.Disponivel ? ParaInstancia(d.Id) : null;
        // imagem própria do instancias.json; sem ela, a do MiniMapFile da Entry Queue
        var img = ImagemNossa(d.Imagem);
        // The Entry Queue minimap image is used only when the entry's own image is missing or
        // fails to load.
        string mini = img == null ? Txt(inst, "MiniMapFile") : "";
        if (mini.Length > 0) img = ResourceCache.GetTexture(LoginScreen.UiDir + "battle_field\\" + mini, false);
        _imagem.Texture = img;
        // The placeholder text appears only when no texture ended up set, and it tells apart an
        // entry that is missing on the server from one without an image.
        _semImagem.Text = img == null ? Lang.T(d.Disponivel ? "Sem imagem" : "Nao existe no servidor") : "";
        _titulo.Text = "[" + d.Lv + "+] " + d.Nome;
        _valores.QueueRedraw();

        var partes = new List<string>();
        if (!d.Disponivel) partes.Add(Lang.T("Esta instancia ainda nao esta disponivel no servidor."));
        else
        {
            foreach (var c in new[] { "RewardWin", "RewardDraw" })
            {
                string txt = Txt(inst, c);
                // Win reward text comes before draw reward text, and any line containing "Party"
                // is left out.
                if (txt.Length > 0 && !txt.Contains("Party")) partes.Add(txt);
            }
        }
        _detalhes.Text = string.Join("\n", partes);

        _entrar.Disabled = _criar.Disabled = !d.Disponivel;
    }

    // ---------------------------------------------------------------- rede

    /// <summary>Diagnóstico: abre a loja da instância após 3 s.</summary>
    public static void TesteLoja()
    {
        if (!Aberta) return;
        var w = _janela!;
        // The window is captured and checked again when the timer fires, since it may have been
        // freed by then; processAlways lets the timer run while the tree is paused.
        w.GetTree().CreateTimer(3, processAlways: true).Timeout += () => { if (GodotObject.IsInstanceValid(w)) w.AbrirLoja(); };
    }

    /// <summary>
    /// Sends the same packet id as Pedir with first field 1 and the fixed name "InstLoja" in place
    /// of "Inst&lt;id&gt;", without the party check; nothing is sent when there is no map
    /// connection.
    /// </summary>
    private void AbrirLoja() => GameClient.Instance.Map?.Send(new PacketWriter(0x08D7, 28).U16(1).Fixed("InstLoja", 24, true), false);

    private void Pedir(int tipo)
    {
        // tipo 1 comes from Entrar and tipo 2 from Criar; both need an available selection.
        if (_sel == null || !_sel.Disponivel) return;
        // a instância exige grupo
        if (!Party.InParty)
        {
            // Without a party the request is not sent; only a system chat line is shown.
            Hud.Instance?.AddChat(Lang.T("[Instancias] Voce precisa estar em um grupo."), new Color(1.00f, 0.55f, 0.45f, 1f), ChatKind.System);
            return;
        }
        // With entry id 12 selected, Criar sends 2 followed by "Inst12" in a 24-byte field.
        GameClient.Instance.Map?.Send(new PacketWriter(0x08D7, 28).U16(tipo).Fixed("Inst" + _sel.Id, 24, true), false);
        // Only entering closes the window; after a create request it stays open so the same entry
        // can then be entered.
        if (tipo == 1) Close();
    }

    /// <summary>Diagnóstico: seleciona a instância, pede a criação após 4 s e a entrada após 7 s.</summary>
    public static void TesteCriar(int id)
    {
        if (!Aberta) return;
        // Both delayed calls go through Pedir, so the party check applies, and the 7 s entry
        // request closes the window.
        var d = _janela!._lista.Find(x => x.Id == id);
        if (d == null) return;
        _janela.Selecionar(d);
        var w = _janela;
        w.GetTree().CreateTimer(4, processAlways: true).Timeout += () => { if (GodotObject.IsInstanceValid(w)) w.Pedir(2); };
        w.GetTree().CreateTimer(7, processAlways: true).Timeout += () => { if (GodotObject.IsInstanceValid(w)) w.Pedir(1); };
    }

    // ================================================================ linhas

    /// <summary>Linha da lista de instâncias.</summary>
    private sealed partial class EstampaLinha : Control
    {
        private readonly InstanciasWindow _janela;
        private readonly StampData _d;
        private bool _hover;
        public EstampaLinha(InstanciasWindow janela, StampData d)
        {
            // Pass lets the mouse reach this row while still letting events go on to the parents,
            // including the scroll container.
            _janela = janela; _d = d; MouseFilter = MouseFilterEnum.Pass;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            TooltipText = d.Disponivel ? d.NomePt : Lang.T("Esta instancia ainda nao existe no servidor");
            MouseEntered += () => { _hover = true; QueueRedraw(); };
            MouseExited += () => { _hover = false; QueueRedraw(); };
        }
        public override void _GuiInput(InputEvent e)
        {
            // A left press selects this row's entry and is consumed here.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) { _janela.Selecionar(_d); AcceptEvent(); }
        }
        public override void _Draw()
        {
            bool sel = _janela._sel == _d;
            int nvl = Session.Current?.BaseLevel ?? 0;
            // At level 40, an entry with Lv 50 is locked and drawn at alpha 0.55; at level 0 only
            // availability locks it.
            bool bloqueada = !_d.Disponivel || (nvl > 0 && nvl < _d.Lv);   // sem personagem ainda → não julga nível
            float alpha = bloqueada ? 0.55f : 1f;
            Rect2 r = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(EstiloV3.Caixa(new Color(sel ? EstiloV3.C(EstiloV3.HexSurface) : _hover ? EstiloV3.C("f4f8fe") : EstiloV3.Papel, alpha),
                sel ? EstiloV3.Azul : _hover ? EstiloV3.C(EstiloV3.HexSelected) : EstiloV3.Linha, 1, 4), r);

            // selo de nível
            string lv = _d.Lv + "+";
            // The badge is as wide as its text at size 10 plus 8 px, and vertically centered at 15
            // px tall.
            float cw = EstiloV3.F(900).GetStringSize(lv, HorizontalAlignment.Left, -1, 10).X + 8;
            Rect2 cap = new Rect2(7, (Size.Y - 15) / 2, cw, 15);
            // Red marks an entry missing on the server, grey a level-locked entry, and blue an
            // open one.
            DrawStyleBox(EstiloV3.Caixa(!_d.Disponivel ? new Color(0.85f, 0.25f, 0.20f) : bloqueada ? EstiloV3.C("9aa6bb") : EstiloV3.Azul, new Color(0, 0, 0, 0), 0, 3), cap);
            DrawString(EstiloV3.F(900), new Vector2(cap.Position.X, cap.End.Y - 3.5f), lv, HorizontalAlignment.Center, cw, 10, new Color(1, 1, 1));
            DrawString(EstiloV3.F(800), new Vector2(cap.End.X + 7, Size.Y / 2 + 4.5f), _d.Nome, HorizontalAlignment.Left, Size.X - cap.End.X - 12, 12,
                !_d.Disponivel ? new Color(0.85f, 0.25f, 0.20f) : new Color(EstiloV3.Tinta, alpha));
        }
    }

    // caixas de valores: prêmio, nível mínimo e jogadores
    private sealed partial class EstampaValores : Control
    {
        private readonly InstanciasWindow _janela;
        public EstampaValores(InstanciasWindow janela) { _janela = janela; }
        public override void _Draw()
        {
            var d = _janela._sel; if (d == null) return;
            int nvl = Session.Current?.BaseLevel ?? 0;   // o nível do personagem (0 = ainda sem um válido)
            var cel = new (string tit, string val, Color ok)[]
            {
                (Lang.T("Premio"),        d.Premio > 0 ? Lang.F("{0} Moedas", d.Premio) : "-", EstiloV3.Tinta),
                (Lang.T("Nivel minimo"),  d.Lv.ToString(),                              nvl >= d.Lv ? EstiloV3.Verde : EstiloV3.Vermelho),
                (Lang.T("Jogadores"),     d.Minimo > 1 ? Lang.F("{0}+ no grupo", d.Minimo) : Lang.T("Grupo"), EstiloV3.Tinta)
            };
            // Three equal boxes with two 6 px gaps; at width 442 each box is (442 − 12) / 3 ≈
            // 143.3.
            float w = (Size.X - 12f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                Rect2 r = new Rect2(i * (w + 6), 0, w, Size.Y);
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 4), r);
                DrawString(EstiloV3.F(800), new Vector2(r.Position.X + 8, 15), cel[i].tit, HorizontalAlignment.Left, w - 12, 10, EstiloV3.Apagado);
                DrawString(EstiloV3.F(900), new Vector2(r.Position.X + 8, 34), cel[i].val, HorizontalAlignment.Left, w - 12, 13, cel[i].ok);
            }
        }
    }

    // moldura da imagem
    private sealed partial class EstampaImagem : Control
    {
        /// <summary>
        /// Pass lets this frame receive the mouse enter and exit signals that drive the hover
        /// tween, while the texture inside ignores the mouse.
        /// </summary>
        public EstampaImagem() { MouseFilter = MouseFilterEnum.Pass; }
        public override void _Draw() => DrawStyleBox(EstiloV3.Caixa(EstiloV3.C(EstiloV3.HexSurface), EstiloV3.C("c7d6ec"), 1, 6), new Rect2(Vector2.Zero, Size));
    }
}
