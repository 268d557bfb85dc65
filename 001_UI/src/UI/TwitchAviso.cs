/*
 * Shows a slide-in toast announcing that a Twitch channel went live, with queued notices shown one
 * at a time. Mensagem parses and validates "<LIVE>" messages and hands them to the single
 * Instance, which drops repeats of a login within the same UTC hour. Avatar images are downloaded
 * on background tasks into a shared static cache, then turned into textures on the main thread
 * through deferred calls. _Process advances a timer that drives the entry animation, the
 * auto-close and the exit animation, after which Proximo shows the next queued notice. A click
 * opens the channel; a click on the X only closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Effects;

namespace EvneVik.UI;

/// Toast da Twitch avisando que um canal está ao vivo.
public partial class TwitchAviso : Control
{
    /// <summary>
    /// When set to any non-null value, the countdown stops once the entry animation ends, so the
    /// toast stays until it is clicked.
    /// </summary>
    public static string? Teste;

    /// <summary>
    /// Points at the most recently constructed toast; _ExitTree clears it only if it still points
    /// at the exiting node.
    /// </summary>
    public static TwitchAviso? Instance { get; private set; }

    /// <summary>
    /// Toast size in pixels; Larg also sets how far the toast slides, Larg + 24 = 344 px off to the
    /// right.
    /// </summary>
    private const float Larg = 320f;
    private const float Alt = 110f;
    /// <summary>
    /// Seconds the toast stays after the entry animation, so it starts closing at Visivel + Anim =
    /// 10.28 s unless hover or Teste pauses the timer.
    /// </summary>
    private const float Visivel = 10f;
    private const float Anim = 0.28f;
    private const float AnimSaida = 0.28f;

    private static readonly Color Twitch = new("9146ff");
    private static readonly Color TwitchLuz = new("bf94ff");
    private static readonly Color TwitchEscura = new("5c2bb5");
    private static readonly Color Fundo = new("1d1029");
    private static readonly Color Borda = new("0e0913");
    private static readonly Color AoVivo = new("eb0400");
    private static readonly Color TextoSuave = new("e6deef");
    private static readonly Color TextoSubtitulo = new("b3a6c4");
    /// <summary>
    /// One font per weight, created lazily by F.
    /// </summary>
    private static readonly Dictionary<int, Font> Fontes = new();
    /// <summary>
    /// Shared by every download task; a request that takes longer than 8 seconds throws and is
    /// logged by the task.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Keyed by image URL or by "auto:" plus login. A null value marks a download already started
    /// or failed, so the same key is never requested twice.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Fotos = new();

    private readonly Queue<QueuedNotice> _fila = new();
    /// <summary>
    /// Holds login plus a UTC "yyyyMMddHH" stamp, so a login gets at most one toast per clock hour;
    /// a repeat after the hour boundary passes is accepted again.
    /// </summary>
    private readonly HashSet<string> _recentes = new();

    /// <summary>
    /// Null means idle: the toast is hidden and lets the mouse through.
    /// </summary>
    private QueuedNotice? _atual;
    /// <summary>
    /// Seconds since the current notice appeared, not counting time paused by hover.
    /// </summary>
    private double _t;
    private bool _sobre, _sobreX, _sobreBotao, _saindo;
    /// <summary>
    /// Seconds since the exit animation started.
    /// </summary>
    private double _saidaT;

    public TwitchAviso()
    {
        Instance = this;
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        Size = CustomMinimumSize = new Vector2(Larg, Alt);
    }

    public override void _ExitTree()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// Chamado pelo roteamento global com mensagens <LIVE>usuario|nome|foto
    public static bool Mensagem(string? texto)
    {
        // Returns false only for text that is not a LIVE message. Any LIVE message, even a
        // malformed one, returns true, which marks it as handled.
        if (texto == null || !texto.StartsWith("<LIVE>", StringComparison.Ordinal)) return false;

        // Skips the 6-character "<LIVE>" prefix; the fields are login, display name and an
        // optional photo URL.
        var p = texto[6..].Split('|');
        if (p.Length < 2) return true;

        string login = p[0].Trim().ToLowerInvariant();
        // The lowercased login must be 3 to 25 letters, digits or underscores, or the message is
        // dropped.
        if (!Regex.IsMatch(login, "^[a-z0-9_]{3,25}$")) return true;

        string nome = p[1].Trim();
        // An empty display name, or one longer than 25 characters, falls back to the login.
        if (nome.Length == 0 || nome.Length > 25) nome = login;

        string foto = p.Length > 2 ? p[2].Trim() : "";
        // Only photo URLs on the Twitch static CDN prefix are kept. Any other value becomes empty,
        // which makes Enfileirar look up the avatar by login.
        if (!foto.StartsWith("https://static-cdn.jtvnw.net/", StringComparison.Ordinal)) foto = "";

        Log.Info($"[twitch] {login} ao vivo");
        // With no live Instance the notice is dropped, but the message still counts as handled.
        Instance?.Enfileirar(new QueuedNotice { Login = login, NomeExibido = nome, Foto = foto });
        return true;
    }

    public void Enfileirar(string login, string nome, string foto = "")
        => Enfileirar(new QueuedNotice { Login = login, NomeExibido = nome, Foto = foto ?? "" });

    private void Enfileirar(QueuedNotice item)
    {
        string chave = item.Login + "|" + DateTime.UtcNow.ToString("yyyyMMddHH");
        if (!_recentes.Add(chave)) return;

        if (item.Foto.Length > 0) BaixarFoto(item.Foto);
        else
        {
            // This "auto:" value matches the cache key FotoDoCanal fills, so _Draw finds the
            // avatar under it once it arrives.
            item.Foto = "auto:" + item.Login;
            FotoDoCanal(item.Login);
        }

        _fila.Enqueue(item);
        // Starts showing only when idle; otherwise the notice waits until the exit of the current
        // one calls Proximo.
        if (_atual == null) Proximo();
    }

    private void Proximo()
    {
        // Resets the timers and hover flags for the next notice. Visibility, mouse capture and the
        // sound all follow whether a notice was dequeued.
        _atual = _fila.Count > 0 ? _fila.Dequeue() : null;
        _t = 0;
        _saindo = false;
        _sobre = _sobreX = _sobreBotao = false;
        Visible = _atual != null;
        MouseFilter = _atual != null ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        if (_atual != null) SoundManager.PlayButton();
        QueueRedraw();
    }

    private static void FotoDoCanal(string login)
    {
        string chave = "auto:" + login;
        // Each login's avatar is looked up once for the life of the process, even if that lookup
        // failed.
        if (Fotos.ContainsKey(chave)) return;
        Fotos[chave] = null;

        Task.Run(async () =>
        {
            try
            {
                // The service answers with the avatar URL as plain text. It is used only if it has
                // the CDN prefix and is at most 250 characters.
                string url = (await Http.GetStringAsync("https://decapi.me/twitch/avatar/" + login)).Trim();
                if (url.StartsWith("https://static-cdn.jtvnw.net/", StringComparison.Ordinal) && url.Length <= 250)
                    await CarregarFoto(url, chave);
            }
            catch (Exception ex) { Log.Info("[twitch] foto do canal: " + ex.Message); }
        });
    }

    /// Baixa uma foto uma única vez, usando a própria url como chave.
    private static void BaixarFoto(string url)
    {
        if (url.Length == 0 || Fotos.ContainsKey(url)) return;
        Fotos[url] = null;

        Task.Run(async () =>
        {
            try
            {
                await CarregarFoto(url, url);
            }
            catch (Exception ex) { Log.Info("[twitch] foto: " + ex.Message); }
        });
    }

    /// Baixa uma foto e guarda a textura pela chave indicada.
    private static async Task CarregarFoto(string url, string chave)
    {
        // Decodes as PNG when the URL ends in .png and as JPEG otherwise, then retries as PNG. If
        // both fail, the cache entry stays null and the fallback initial is drawn.
        byte[] dados = await Http.GetByteArrayAsync(url);
        var img = new Image();
        Error e = url.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? img.LoadPngFromBuffer(dados)
            : img.LoadJpgFromBuffer(dados);
        if (e != Error.Ok) e = img.LoadPngFromBuffer(dados);
        if (e != Error.Ok) return;

        img.Resize(128, 128, Image.Interpolation.Lanczos);
        // The texture is created and stored through a deferred call, so the cache and the node are
        // touched on the main thread and not on the download task.
        Callable.From(() =>
        {
            Fotos[chave] = ImageTexture.CreateFromImage(img);
            Instance?.QueueRedraw();
        }).CallDeferred();
    }

    public override void _Process(double delta)
    {
        if (_atual == null) return;

        if (_saindo)
        {
            _saidaT += delta;
            // When the exit animation finishes, Proximo shows the next notice or hides the toast.
            if (_saidaT >= AnimSaida) Proximo();
            QueueRedraw();
            return;
        }

        // Reads as (!_sobre && Teste == null) || _t < Anim: the entry animation always finishes,
        // but afterwards hover or Teste freezes the countdown.
        if (!_sobre && Teste == null || _t < Anim) _t += delta;
        if (_t >= Visivel + Anim) Fechar();
        // Redraws only during the entry here; after it, _Draw asks for its own next frame.
        if (_t < Anim + 0.05) QueueRedraw();
    }

    private void Fechar()
    {
        if (_saindo) return;
        _saindo = true;
        _saidaT = 0;
        // Mouse capture is dropped at once, so clicks pass through the toast while it slides out.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Close X in the top-right corner; hit tests grow it by 3 px to make it easier to hit.
    /// </summary>
    private Rect2 RX => new(Larg - 21f, 8f, 13f, 13f);
    private Rect2 RBotao => new(152f, 76f, 130f, 26f);

    public override void _GuiInput(InputEvent e)
    {
        if (_atual == null || _saindo) return;

        if (e is InputEventMouseMotion m)
        {
            bool overX = RX.Grow(3f).HasPoint(m.Position);
            bool overButton = RBotao.HasPoint(m.Position);
            if (overX != _sobreX || overButton != _sobreBotao)
            {
                _sobreX = overX;
                _sobreBotao = overButton;
                QueueRedraw();
            }
            // The pointing-hand cursor covers the whole toast, since a click anywhere acts.
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            AcceptEvent();
            SoundManager.PlayButton();
            // A left click outside the X opens the channel; a click on the X only closes.
            if (!RX.Grow(3f).HasPoint(mb.Position))
            {
                // Falls back to the browser when TwitchPlayer has no instance or Abrir does not
                // return true.
                if (TwitchPlayer.Instance?.Abrir(_atual.Login, _atual.NomeExibido) != true)
                    OS.ShellOpen("https://www.twitch.tv/" + _atual.Login);
            }
            Fechar();
        }
    }

    public override void _Notification(int what)
    {
        // _sobre pauses the countdown in _Process; leaving the toast also clears the hover
        // highlights of the X and the button.
        if (what == NotificationMouseEnter) { _sobre = true; QueueRedraw(); }
        else if (what == NotificationMouseExit) { _sobre = _sobreX = _sobreBotao = false; QueueRedraw(); }
    }

    public override void _Draw()
    {
        if (_atual == null) return;

        // p runs from 0 to 1 during the entry and from 1 back to 0 during the exit.
        float p = _saindo
            ? 1f - Mathf.Clamp((float)(_saidaT / AnimSaida), 0, 1)
            : Mathf.Clamp((float)(_t / Anim), 0, 1);
        // Cubic ease-out: p = 0.5 becomes 1 - 0.5³ = 0.875, so the motion slows near the end.
        p = 1f - Mathf.Pow(1f - p, 3); // ease-out

        // At p = 0 everything is drawn 344 px to the right, outside the toast; at p = 1 it is in
        // place. The tint fades the alpha along with it.
        DrawSetTransform(new Vector2((1f - p) * (Larg + 24f), 0f));
        var tint = new Color(1, 1, 1, p);
        var rect = new Rect2(Vector2.Zero, new Vector2(Larg, Alt));

        // Sombra suave
        for (int i = 4; i >= 1; i--)
        {
            // Four stacked shadow layers, each moved 3 px down, give a soft drop shadow.
            var glow = EstiloV3.Caixa(new Color(0, 0, 0, 0.13f * p), new Color(0, 0, 0, 0), 0, 12 + i * 2);
            var r = rect.Grow(i * 2);
            r.Position = rect.Position + new Vector2(-i * 2, -i * 2 + 3);
            DrawStyleBox(glow, r);
        }
        for (int i = 3; i >= 1; i--)
            DrawStyleBox(EstiloV3.Caixa(new Color(0,0,0,0), new Color(Twitch, (_sobre ? 0.22f : 0.13f) * p / i), i * 2, 10 + i * 2), rect.Grow(i * 2));

        var pts = EstiloV3.Cantos(rect, 10);
        var cores = new Color[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            // Mix factor u·0.85 + v·0.25 keeps the top-left corner at the lighter color; the
            // bottom-right reaches 1.1 and is clamped to the darker one.
            float u = pts[i].X / Larg, v = pts[i].Y / Alt;
            cores[i] = new Color("33145c").Lerp(new Color("170a2a"), Mathf.Clamp(u * 0.85f + v * 0.25f, 0, 1)) * tint;
        }
        DrawPolygon(pts, cores);
        Nuvem(new Vector2(30, 97), 1f, 1, p);
        Nuvem(new Vector2(Larg - 22, 98), 1.05f, -1, p);
        DrawStyleBox(EstiloV3.Caixa(new Color(0,0,0,0), new Color("8b5cf6") * new Color(1, 1, 1, (_sobre ? 1f : 0.85f) * p), 1, 10), rect);
        DrawRect(new Rect2(12, 1, Larg - 24, 1), new Color(TwitchLuz, 0.30f * p));

        // Logo
        var logo = new Rect2(14, 26, 48, 48);
        DrawStyleBox(EstiloV3.Caixa(new Color(Twitch, 0.35f * p), new Color(0, 0, 0, 0), 0, 12), logo.Grow(3));
        var logoPts = EstiloV3.Cantos(logo, 9);
        DrawPolygon(logoPts, EstiloV3.Degrade(logoPts, logo, new Color("a06bff") * tint, new Color("7b3ff2") * tint));
        Glitch(logo.GetCenter() + new Vector2(0, 1), 1.12f, Colors.White * tint);

        // Avatar
        var centro = new Vector2(103, 54);
        DrawCircle(centro, 40f, new Color(Twitch, 0.25f * p));
        DrawCircle(centro, 37.5f, new Color("8b5cf6") * tint);
        DrawCircle(centro, 35f, Borda * tint);
        // Looks the photo up by a URL or an "auto:" key; a missing or still-null entry falls back
        // to the initial letter.
        Fotos.TryGetValue(_atual.Foto ?? "", out Texture2D? foto);
        if (foto != null)
        {
            // A 48-sided polygon of radius 34 stands in for a circle. Its UVs span the whole
            // texture, so the square image is cut to its inscribed circle.
            var pontos = new Vector2[48];
            var uvs = new Vector2[48];
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.Tau / 48f;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                pontos[i] = centro + d * 34f;
                uvs[i] = new Vector2(0.5f, 0.5f) + d * 0.5f;
            }
            var coresFoto = new Color[48];
            Array.Fill(coresFoto, tint);
            DrawPolygon(pontos, coresFoto, uvs, foto);
        }
        else
        {
            DrawCircle(centro, 34f, TwitchEscura * tint);
            string inicial = _atual.NomeExibido.Length > 0 ? _atual.NomeExibido[..1].ToUpperInvariant() : "?";
            DrawString(F(800), new Vector2(centro.X - 34f, centro.Y + 10f), inicial, HorizontalAlignment.Center, 68f, 28, Colors.White * tint);
        }

        // Chip AO VIVO
        float tx = 152f;
        // The halo alpha swings between 0.3 and 1.0, with a period of 2π × 260 ms, about 1.63 s.
        float pulso = 0.65f + 0.35f * Mathf.Sin(Time.GetTicksMsec() / 260f);
        DrawCircle(new Vector2(tx + 5f, 18f), 5f, AoVivo * tint);
        DrawCircle(new Vector2(tx + 5f, 18f), 7.5f, new Color(AoVivo, 0.25f * pulso * p));
        DrawString(F(800), new Vector2(tx + 15f, 22f), Lang.T("AO VIVO"), HorizontalAlignment.Left, -1, 11, Colors.White * tint);

        string titulo = _atual.NomeExibido;
        // Each pass drops two characters and adds an ellipsis, one shorter in net, until the 20-pt
        // title fits Larg - 152 - 12 = 156 px or is 3 characters long.
        while (titulo.Length > 3 && F(700).GetStringSize(titulo, HorizontalAlignment.Left, -1, 20).X > Larg - tx - 12f)
            titulo = titulo[..^2] + "…";
        DrawString(F(700), new Vector2(tx, 47f), titulo, HorizontalAlignment.Left, -1, 20, new Color("c4a1ff") * tint);
        DrawString(F(600), new Vector2(tx, 65f), Lang.T("Esta ao vivo na Twitch!"), HorizontalAlignment.Left, -1, 12, Colors.White * tint);

        var cta = RBotao;
        DrawStyleBox(EstiloV3.Caixa(new Color(Twitch, (_sobreBotao ? 0.55f : 0.35f) * p), new Color(0, 0, 0, 0), 0, 9), cta.Grow(2));
        var pills = EstiloV3.Cantos(cta, 6);
        DrawPolygon(pills, EstiloV3.Degrade(pills, cta, (_sobreBotao ? new Color("b384ff") : new Color("9d5cff")) * tint, (_sobreBotao ? new Color("8a4dff") : new Color("7a36f0")) * tint));
        string textoBotao = Lang.T("Assista agora!");
        float wb = F(800).GetStringSize(textoBotao, HorizontalAlignment.Left, -1, 12).X;
        // Centers the label plus 16 px reserved for the two chevrons drawn after it.
        float bx = cta.Position.X + (cta.Size.X - wb - 16f) / 2f;
        DrawString(F(800), new Vector2(bx, cta.Position.Y + 17.5f), textoBotao, HorizontalAlignment.Left, -1, 12, Colors.White * tint);
        float sx = bx + wb + 7f, sy = cta.GetCenter().Y;
        foreach (float d in new[] { 0f, 5f })
            DrawPolyline(new[] { new Vector2(sx + d, sy - 3.5f), new Vector2(sx + d + 3.5f, sy), new Vector2(sx + d, sy + 3.5f) }, Colors.White * tint, 1.6f, true);

        // Fechar
        var rx = RX;
        if (_sobreX) DrawCircle(rx.GetCenter(), 10, new Color(1, 1, 1, 0.12f * p));
        var c = rx.GetCenter(); var xc = (_sobreX ? Colors.White : new Color("e6deef")) * tint;
        DrawLine(c + new Vector2(-4.5f, -4.5f), c + new Vector2(4.5f, 4.5f), xc, 1.6f, true);
        DrawLine(c + new Vector2(4.5f, -4.5f), c + new Vector2(-4.5f, 4.5f), xc, 1.6f, true);

        // Barra de vida
        if (!_saindo)
        {
            // The bar is full when the entry ends and empty at Visivel + Anim; at _t = 5.28 it is
            // half full, 140 px wide.
            float f = Mathf.Clamp(1f - (float)((_t - Anim) / Visivel), 0, 1);
            DrawRect(new Rect2(10, Alt - 3, (Larg - 20) * f, 2), new Color(Twitch, 0.8f * p));
        }

        DrawSetTransform(Vector2.Zero);
        // Asking for a redraw every frame while shown keeps the life bar and the pulsing chip
        // moving.
        if (!_saindo && _t >= Anim) QueueRedraw();
    }

    /// <summary>
    /// Draws a small cloud of four circles. dir mirrors it sideways, esc scales it and k fades the
    /// alpha along with the toast.
    /// </summary>
    private void Nuvem(Vector2 o, float esc, int dir, float k)
    {
        var ceu = new Color("3a1772") * new Color(1, 1, 1, 0.9f * k);
        var rosa = new Color("9d6bff") * new Color(1, 1, 1, 0.85f * k);
        var nuvens = new (Vector2 pos, float raio)[]
        {
            (new Vector2(0, 0), 10), (new Vector2(15*dir, 3), 7.5f), (new Vector2(-13*dir, 4), 6.5f), (new Vector2(26*dir, 6), 5)
        };
        foreach (var (pos, raio) in nuvens) DrawCircle(o + pos * esc, raio * esc, ceu);
        foreach (var (pos, raio) in nuvens)
        {
            Vector2 c = o + pos * esc;
            // Arc start angles and sweep direction flip with dir, so the pink rims stay on the
            // same side of each circle when the cloud is mirrored.
            float a = dir > 0 ? Mathf.Pi * 0.9f : Mathf.Pi * 0.1f;
            float wing = dir > 0 ? 1 : -1;
            DrawArc(c, raio * esc, a, a + wing * Mathf.Pi * 1.55f, 24, rosa, 1.6f, true);
            DrawArc(c + new Vector2(raio * 0.18f * dir, raio * 0.1f) * esc, raio * 0.55f * esc,
                a + wing * 0.6f, a + wing * Mathf.Pi * 1.7f, 18, rosa, 1.4f, true);
        }
    }

    private void Glitch(Vector2 c, float esc, Color cor)
    {
        // Points are given in logo units around c and scaled by esc, so the glyph can be resized
        // without changing the coordinate lists.
        Vector2 P(float x, float y) => c + new Vector2(x, y) * esc;
        var branco = new Vector2[]
        {
            P(-10, -13), P(12, -13), P(12, 3), P(4, 11), P(-1, 11), P(-5, 15), P(-5, 11), P(-12, 11), P(-12, -8)
        };
        DrawColoredPolygon(branco, cor);
        var roxo = new Vector2[]
        {
            P(-8, -10), P(9, -10), P(9, 2), P(4, 7), P(-1, 7), P(-4, 10), P(-4, 7), P(-8, 7)
        };
        DrawColoredPolygon(roxo, Twitch * new Color(1, 1, 1, cor.A));
        DrawRect(new Rect2(P(-2, -6), new Vector2(2.6f, 7) * esc), cor);
        DrawRect(new Rect2(P(4, -6), new Vector2(2.6f, 7) * esc), cor);
    }

    /// <summary>
    /// Caches one system font per weight, falling back through the listed font names.
    /// </summary>
    private static Font F(int peso)
    {
        if (!Fontes.TryGetValue(peso, out Font? f))
            Fontes[peso] = f = new SystemFont
            {
                FontNames = new[] { "Segoe UI", "Verdana", "Arial" },
                FontWeight = peso,
                Antialiasing = TextServer.FontAntialiasing.Gray
            };
        return f;
    }

    /// <summary>
    /// One pending or current notice. Foto holds either an image URL or an "auto:" key for the
    /// avatar cache.
    /// </summary>
    private sealed class QueuedNotice
    {
        public string Login = "";
        public string NomeExibido = "";
        public string Foto = "";
    }
}
