/*
 * Shows a window of emotes in a five-column grid, filtered by one of three tabs on the left edge
 * and by a command search. Left-clicking a card raises Escolheu with the emote's Tipo, and
 * right-clicking toggles it as a favorite. Montar rebuilds the grid whenever the tab or the search
 * changes, with one EmoteCell per visible emote, and each cell reads the static favorites set when
 * it draws its star. Favorites are loaded once per process from a comma-separated file and
 * rewritten on every toggle. Emotes without their own image get an icon built by Icone from the
 * frames of one ACT action, cached per action index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Janela de emotes com 3 abas verticais na borda esquerda: Basico (emotes sem
/// imagem propria), Valviria (emotes com imagem) e Favoritos. Uma busca filtra pelos
/// comandos. As fotos dos emotes basicos sao frames do sprite "emotion" (SPR+ACT),
/// recortados no conteudo opaco. Favoritos vivem em user://emotes_favoritos.txt e
/// aparecem marcados. Clicar escolhe o emote; botao direito marca/desmarca.
/// </summary>
public partial class EmojiWindow : ThemedWindow
{
    /// <summary>
    /// Receives the Tipo of the emote the player clicked, after the button sound plays; nothing
    /// happens if no handler is attached.
    /// </summary>
    public Action<int>? Escolheu;

    /// <summary>
    /// Static, so every window instance shares the same favorites, and EmoteCell reads it directly
    /// when drawing.
    /// </summary>
    private static readonly HashSet<int> _favoritos = new();
    private static readonly string[] _abas = ["Basico", "Valviria", "Favoritos"];  // 0, 1, 2
    private const float LarguraJanela = 392f, AlturaJanela = 470f;
    private const float LarguraAba = 30f, AlturaAba = 10f;
    // Grade: cada emote vira um cartao com a foto em cima e o comando embaixo.
    private const float CelWidth = 58f, CelHeight = 64f;

    /// <summary>
    /// Selected tab index: 0 lists emotes without an image, 1 lists emotes with an image, and 2
    /// lists favorites.
    /// </summary>
    private int _aba;
    private LineEdit _busca = null!;
    private GridContainer _grade = null!;
    /// <summary>
    /// Holds null entries too, so an action index that failed to build is not retried on later
    /// draws.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> _cacheIcone = new();
    private static bool _favCarregado;
    private const string ArquivoFavoritos = "user://emotes_favoritos.txt";

    // ---------- criacao --------------------------------------------------
    public override void _Ready()
    {
        base._Ready();
        Title = Lang.T("Emotes");
        Hint = "Alt+L";
        CustomMinimumSize = new Vector2(LarguraJanela, AlturaJanela);
        Size = new Vector2(LarguraJanela, AlturaJanela);

        // Must run before the first Montar so the favorites tab and the stars reflect the saved
        // file.
        LerFavoritos();

        _busca = new LineEdit
        {
            PlaceholderText = Lang.T("Buscar (ex.: lv, heart, ?)"),
            Position = new Vector2(44f, 34f),
            Size = new Vector2(338f, 26f),
            ClearButtonEnabled = true,
        };
        UiTheme.StyleLineEdit(_busca);
        // Every keystroke rebuilds the whole grid.
        _busca.TextChanged += _ => Montar();
        _busca.TextSubmitted += _ => _busca.ReleaseFocus();
        AddChild(_busca);

        var rolagem = new ScrollContainer
        {
            Position = new Vector2(44f, 68f),
            Size = new Vector2(338f, 382f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(rolagem);

        _grade = new GridContainer { Columns = 5 };
        _grade.AddThemeConstantOverride("h_separation", 4);
        _grade.AddThemeConstantOverride("v_separation", 4);
        rolagem.AddChild(_grade);

        Montar();
    }

    /// <summary>Abre ja escolhendo a aba: 0 Basico, 1 Valviria, 2 Favoritos.</summary>
    public void AbrirNaAba(int aba)
    {
        // Out-of-range requests land on a valid tab, for example 5 becomes 2 and -1 becomes 0.
        _aba = Math.Clamp(aba, 0, _abas.Length - 1);
        if (!Visible)
            Open();
        Montar();
        QueueRedraw();
    }

    /// <summary>Abre/fecha; ao abrir reconstroi a grade.</summary>
    public void Toggle()
    {
        if (Visible)
            Close();
        else
        {
            Open();
            // Rebuilding on open picks up favorites toggled by other instances, since the set is
            // shared.
            Montar();
        }
    }

    // ---------- abas verticais na borda esquerda (texto em pe, uma letra
    // por linha, empilhada de cima pra baixo) ------
    private Rect2 RetanguloDaAba(int i) => new(4f, 34f + i * 112f, 30f, 108f);

    public override void _GuiInput(InputEvent e)
    {
        // Only left presses inside a tab rectangle are consumed; every other event goes on to the
        // base class.
        if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left)
        {
            for (var i = 0; i < _abas.Length; i++)
            {
                if (!RetanguloDaAba(i).HasPoint(m.Position)) continue;
                _aba = i;
                Montar();
                QueueRedraw();
                AcceptEvent();
                return;
            }
        }
        base._GuiInput(e);
    }

    public override void _Draw()
    {
        base._Draw(); // fundo da janela + titulo

        for (var i = 0; i < _abas.Length; i++)
        {
            var r = RetanguloDaAba(i);
            var selecionada = i == _aba;
            DrawStyleBox(
                UiTheme.Flat(
                    selecionada ? UiTheme.PanelBg : UiTheme.AbaApagada,
                    selecionada ? UiTheme.Orange : UiTheme.SlotBorder, 1, 4),
                r);

            // Texto em pe: uma letra por linha, centralizada na aba estreita.
            var texto = Lang.T(_abas[i]);
            var fonte = HudStyle.Bold;
            const int tamanho = 10;
            // Centers the letter column vertically, at 10 pixels per letter. For a 6-letter label,
            // (108 − 60) / 2 = 24, plus 9 for the baseline, so the first letter sits 33 pixels
            // below the tab top.
            var y = r.Position.Y + (r.Size.Y - texto.Length * 10) / 2f + 9f;
            var cor = selecionada ? UiTheme.OrangeLight : UiTheme.TextDim;
            foreach (var letra in texto)
            {
                HudStyle.Text(this, fonte, new Vector2(r.Position.X, y), letra.ToString(),
                    tamanho, cor, 0, HorizontalAlignment.Center, r.Size.X);
                y += 10f;
            }
        }
    }

    /// <summary>Reconstroi a grade conforme aba + busca. Emotes favoritos tem marca dourada.</summary>
    private void Montar()
    {
        if (_grade == null) return;
        // QueueFree defers removal, so the old cells are freed at the end of the frame rather than
        // immediately.
        foreach (var filho in _grade.GetChildren())
            filho.QueueFree();

        // Normalizes the query so "/LV " becomes "lv", matching case-insensitively against any of
        // the emote's commands.
        var texto = (_busca?.Text ?? "").Trim().TrimStart('/').ToLowerInvariant();
        // For tabs 0 and 1, the comparison parses as (_aba == 1) == (Imagem != null). Tab 1 keeps
        // emotes that have an image, and tab 0 keeps those that don't.
        var visiveis = EmotesRo.DoQuadro()
            .Where(e => (_aba == 2
                ? _favoritos.Contains(e.Tipo)
                : _aba == 1 == (e.Imagem != null))
                        && (texto.Length == 0
                            || e.Comandos.Any(c => c.ToLowerInvariant().Contains(texto))))
            .ToList();

        foreach (var emote in visiveis)
            _grade.AddChild(new EmoteCell(emote, this));

        if (visiveis.Count == 0)
        {
            // The favorites hint appears only when tab 2 is empty and no search is typed.
            // Otherwise the generic "not found" text is used.
            var nada = new Label
            {
                Text = Lang.T(_aba == 2 && texto.Length == 0 ? "Nenhum favorito. Clique com o botao direito num emote para marcar."
                    : "Nenhum emote encontrado."),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(322f, 0f),
            };
            nada.AddThemeFontSizeOverride("font_size", 11);
            nada.AddThemeColorOverride("font_color", UiTheme.TextDim);
            _grade.AddChild(nada);
        }
    }

    /// <summary>Um clique num emote: toca o som do botao e avisa quem escuta Escolheu.</summary>
    private void Soltar(int tipo)
    {
        SoundManager.PlayButton();
        Escolheu?.Invoke(tipo);
    }

    // ---------- cartao de um emote: foto em cima, comando embaixo; clique
    // escolhe, botao direito marca/desmarca favorito --
    private sealed partial class EmoteCell : Control
    {
        private readonly EmotesRo.Emote _emote;
        private readonly EmojiWindow _janela;
        private bool _hover;

        public EmoteCell()
        {
        }

        public EmoteCell(EmotesRo.Emote emote, EmojiWindow janela)
        {
            _emote = emote;
            _janela = janela;
            CustomMinimumSize = new Vector2(CelWidth, CelHeight);
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // Tooltip is the translated name, if any, followed by every command prefixed with "/",
            // for example "/lv  /heart". A single space stands in when there are no commands.
            TooltipText = (emote.Nome != null ? Lang.T(emote.Nome) + "  " : "") +
                          (emote.Comandos.Length != 0 ? "/" + string.Join("  /", emote.Comandos) : " ");
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent ev)
        {
            // Reacts only on press, not release. AcceptEvent keeps the click from reaching the
            // window underneath.
            if (ev is not InputEventMouseButton m || !m.Pressed) return;
            if (m.ButtonIndex == MouseButton.Left) { _janela.Soltar(_emote.Tipo); AcceptEvent(); }
            else if (m.ButtonIndex == MouseButton.Right) { _janela.AlternarFavorito(_emote.Tipo); AcceptEvent(); }
        }

        public override void _Draw()
        {
            var caixa = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(UiTheme.Flat(_hover ? UiTheme.SobreLinha : UiTheme.SlotBg,
                _hover ? UiTheme.Orange : UiTheme.SlotBorder, 1, 5), caixa);

            // Emotes with their own image use EmotesRo.Textura. The others use the composed action
            // frame selected by Quadro.
            var tex = _emote.Imagem != null ? EmotesRo.Textura(_emote) : Icone(_emote.Quadro);
            if (tex != null)
            {
                var origTam = tex.GetSize();
                // Scales to fit a 42×38 area, capped at 1.5×. A 20×20 frame gives min(2.1, 1.9) =
                // 1.9, which is capped to 1.5, so it is drawn at 30×30 at x = (58 − 30) / 2 = 14
                // and y = 4 + (38 − 30) / 2 = 8.
                var fator = Mathf.Min(42f / origTam.X, 38f / origTam.Y);
                fator = Mathf.Min(fator, 1.5f);
                var tam = origTam * fator;
                DrawTextureRect(tex, new Rect2(
                    new Vector2((Size.X - tam.X) / 2f, 4f + (38f - tam.Y) / 2f), tam), false);
            }

            // So o comando principal embaixo da foto, pra nao poluir o cartao.
            if (_emote.Comandos.Length != 0)
                HudStyle.Text(this, HudStyle.Font, new Vector2(0f, Size.Y - 6f),
                    "/" + _emote.Comandos[0], 9, _hover ? UiTheme.OrangeLight : UiTheme.TextDim,
                    0, HorizontalAlignment.Center, Size.X);

            // Favorito: marca dourada de estrela no canto.
            if (_favoritos.Contains(_emote.Tipo))
            {
                var c = new Vector2(Size.X - 8f, 8f);
                // Ten points alternate between an outer radius of 5.5 and an inner radius of 2.3,
                // at 36° steps starting straight up. This forms a five-pointed star centered 8
                // pixels in from the top-right corner.
                var pts = new Vector2[10];
                for (var i = 0; i < 10; i++)
                {
                    var ang = -Mathf.Pi / 2f + i * Mathf.Pi / 5f;
                    var raio = i % 2 == 0 ? 5.5f : 2.3f;
                    pts[i] = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * raio;
                }
                DrawColoredPolygon(pts, new Color("f2b931"));
            }
        }
    }

    // ---------- favoritos (aba 2): arquivo proprio em user:// ----
    private void AlternarFavorito(int tipo)
    {
        // Remove returns false when the type was absent, so the same call either unmarks or marks.
        if (!_favoritos.Remove(tipo)) _favoritos.Add(tipo);
        GravarFavoritos();
        // On the favorites tab the visible set changes, so the grid is rebuilt. On the other tabs
        // only the stars change, so the cells are just redrawn.
        if (_aba == 2)
            Montar();
        else
            foreach (var filho in _grade.GetChildren())
                (filho as CanvasItem)?.QueueRedraw();
    }

    private static void LerFavoritos()
    {
        if (_favCarregado) return;
        // Set before reading, so a missing or unreadable file is not retried for the rest of the
        // process.
        _favCarregado = true;
        try
        {
            using var f = FileAccess.Open(ArquivoFavoritos, FileAccess.ModeFlags.Read);
            if (f == null) return;
            // Tokens that don't parse as integers are skipped silently.
            foreach (var tok in f.GetAsText().Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(tok.Trim(), out var id)) _favoritos.Add(id);
        }
        catch (Exception ex) { Log.Warn("emotes favoritos: " + ex.Message); }
    }

    private static void GravarFavoritos()
    {
        try
        {
            using var f = FileAccess.Open(ArquivoFavoritos, FileAccess.ModeFlags.Write);
            // Writes the IDs in ascending order as one comma-separated line, replacing the file's
            // previous contents.
            f?.StoreString(string.Join(",", _favoritos.OrderBy(x => x)));
        }
        catch (Exception ex) { Log.Warn("emotes favoritos: " + ex.Message); }
    }

    // ---------- foto: frame do acervo, recortado na caixa de conteudo ----------
    /// <summary>SPR+ACT de 'emotion', cacheados por quadro.</summary>
    public static Texture2D? Icone(int quadro)
    {
        if (_cacheIcone.TryGetValue(quadro, out var cached)) return cached;
        Texture2D? tex = null;
        try
        {
            // Both files share this base path and differ only by extension.
            var caminho = "data\\sprite\\" + Enc.Ko("이팩트") + "\\emotion"; // 이팩트 + \emotion
            var spr = ResourceCache.GetSpr(caminho + ".spr");
            var act = ResourceCache.GetAct(caminho + ".act");
            // An out-of-range index or an action with no frames leaves tex null, and that null is
            // cached.
            if (spr != null && act != null && quadro >= 0 && quadro < act.Actions.Count &&
                act.Actions[quadro].Frames.Length != 0)
            {
                // Usa o frame de maior conteudo opaco como representativo do quadro.
                Image? melhor = null;
                // Starts at −1 so even a frame with zero counted pixels is kept if it is the only
                // one that composes.
                long maisConteudo = -1;
                foreach (var f in act.Actions[quadro].Frames)
                {
                    var c = Compor(spr, f);
                    if (c == null) continue;
                    var n = Preenchidos(c);
                    if (n > maisConteudo) { maisConteudo = n; melhor = c; }
                }
                if (melhor != null)
                    tex = ImageTexture.CreateFromImage(melhor);
            }
        }
        catch (Exception ex) { Log.Warn($"emote {quadro}: {ex.Message}"); }
        // Caches and returns in one step, including null results.
        return _cacheIcone[quadro] = tex;
    }

    // Conta (de 2 em 2 pixels) a area opaca do frame que nao e quase branca.
    private static long Preenchidos(Image img)
    {
        long a = 0;
        for (var y = 0; y < img.GetHeight(); y += 2)
        for (var x = 0; x < img.GetWidth(); x += 2)
        {
            var c = img.GetPixel(x, y);
            // Counts only every other pixel on each axis. A pixel counts if its alpha is above 0.1
            // and at least one channel is below 0.82, which excludes near-white.
            if (c.A > 0.1f && (c.R < 0.82f || c.G < 0.82f || c.B < 0.82f))
                a++;
        }
        return a;
    }

    /// <summary>
    /// Monta na mao o quadro do ACT numa tela 160x160, com cada camada centrada em
    /// (80,80) mais o deslocamento dela, e devolve a regiao do conteudo opaco.
    /// </summary>
    internal static Image? Compor(Spr spr, Act.Frame frame)
    {
        // Layers are placed relative to the canvas center (80,80), and anything outside the
        // 160×160 canvas is cut off.
        var objeto = Image.CreateEmpty(160, 160, false, Image.Format.Rgba8);
        var temCamada = false;
        foreach (var layer in frame.Layers ?? Array.Empty<Act.Layer>())
        {
            var sf = spr.GetFrame(layer.SprIndex, layer.SprType);
            if (sf == null || sf.Width <= 0 || sf.Height <= 0) continue;

            var d = spr.ToRgba(sf);
            var img = Image.CreateFromData(sf.Width, sf.Height, false, Image.Format.Rgba8, d);
            // Mirroring happens before scaling. Negative scales only set the size through their
            // absolute value, and each side is at least 1 pixel.
            if (layer.Mirror) img.FlipX();
            var largura = Math.Max(1, (int)(sf.Width * Math.Abs(layer.ScaleX)));
            var altura = Math.Max(1, (int)(sf.Height * Math.Abs(layer.ScaleY)));
            if (largura != sf.Width || altura != sf.Height)
                img.Resize(largura, altura, Image.Interpolation.Nearest);

            // Centers the layer on (80,80) plus its offset. For example, a 30×20 layer with X = −5
            // and Y = 10 lands at (80 − 5 − 15, 80 + 10 − 10) = (60, 80).
            var x = 80 + layer.X - largura / 2;
            var y = 80 + layer.Y - altura / 2;
            objeto.BlendRect(img, new Rect2I(0, 0, largura, altura), new Vector2I(x, y));
            temCamada = true;
        }
        if (!temCamada) return null;
        var bbox = objeto.GetUsedRect();
        // Crops to the opaque bounding box. A canvas with no opaque pixels yields null, as does a
        // frame with no usable layer.
        return bbox.Size.X <= 0 ? null : objeto.GetRegion(bbox);
    }
}
