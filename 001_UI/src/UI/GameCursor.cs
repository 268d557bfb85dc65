using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Cursores de <c>data/sprite/cursors.spr</c> + <c>cursors.act</c>.
///
/// O .act traz vários quadros por estado (normal, falar, clicar...). Montamos uma
/// textura por quadro juntando as camadas como num frame de personagem. O cursor
/// anima pelo delay da ação e troca o estado consultando <see cref="Current"/>.
///
/// O hotspot é a origem do quadro no .act, que é o ponto de clique.
///
/// Se o cursors.spr não existir, ou se a montagem falhar, recuamos para o
/// cursor do próprio Godot.
/// </summary>
public partial class GameCursor : Node
{
    public static GameCursor? Instance { get; private set; }

    /// <summary>Estado do cursor; o valor é o índice da ação no cursors.act.</summary>
    public static GameCursor.Kind Current = Kind.Default;

    /// <summary>
    /// Each name is both the PNG file name and the key in cursores.json.
    /// </summary>
    private static readonly (Kind Kind, string Name)[] Custom =
    {
        (Kind.Default, "padrao"), (Kind.Talk, "falar"), (Kind.Click, "clicar"),
        (Kind.Lock, "travado"), (Kind.Rotate, "girar"), (Kind.Attack, "atacar"),
        (Kind.Attack2, "atacar2"), (Kind.Warp, "portal"), (Kind.Invalid, "proibido"),
        (Kind.Pick, "pegar"), (Kind.Target, "alvo"),
    };

    public enum Kind
    {
        Default = 0,
        Talk = 1,
        Click = 2,
        Lock = 3,
        Rotate = 4,
        Attack = 5,
        Attack2 = 6,
        Warp = 7,
        Invalid = 8,
        Pick = 9,
        Target = 10,
    }

    private sealed class Anim
    {
        public ImageTexture[] Frames = Array.Empty<ImageTexture>();
        public Vector2[] Hotspot = Array.Empty<Vector2>();
        public double Delay;
    }

    private readonly Dictionary<Kind, Anim> Anims = new();
    /// <summary>
    /// The -1 sentinel matches no state, so the first _Process always applies a cursor.
    /// </summary>
    private Kind _shown = (Kind)(-1);
    private int _frame = -1;
    private double _time;
    private bool _ok;

    /// <summary>
    /// Quanto os cursores ficam maiores que o próprio pixel dos sprites. Os SPRs do
    /// RO nascem para resolução baixa, e numa tela hoje ficam mínimos demais.
    ///
    /// É aplicado na hora de montar a textura, junto com o hotspot.
    /// </summary>
    public static float Scale => 1f + GraphicsSettings.CursorGrowth / 100f;
    private const float HotspotTarget = 32f;

    public override void _Ready()
    {
        Instance = this;
        // Always keeps the cursor animating while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        Montar();
    }

    /// <summary>Recarrega os cursores depois de uma mudança que os afeta (tamanho).</summary>
    public void Remontar()
    {
        Anims.Clear();
        // Clearing the shown state forces the rebuilt textures to be applied on the next frame.
        _shown = (Kind)(-1);
        _frame = -1;
        Montar();
    }

    private void Montar()
    {
        try
        {
            LoadCustom();
            Spr? spr = ResourceCache.GetSpr("data\\sprite\\cursors.spr");
            Act? act = ResourceCache.GetAct("data\\sprite\\cursors.act");
            if (spr is null || act is null)
            {
                Log.Warn("cursors.spr/act nao encontrados; usando cursor do sistema.");
                return;
            }

            // Os PNGs próprios têm preferência sobre as ações do .act.
            for (int i = 0; i < act.Actions.Count; i++)
            {
                // Custom PNGs are loaded first and win over the .act action with the same index.
                if (Anims.ContainsKey((Kind)i)) continue;
                var anim = Build(spr, act.Actions[i]);
                if (anim is not null)
                    Anims[(Kind)i] = anim;
            }

            // Without a Default animation, _Process does nothing and the system cursor stays.
            _ok = Anims.ContainsKey(Kind.Default);
            if (_ok)
            {
                // Only the first frame of Click and Rotate is registered for the system
                // PointingHand and Drag shapes. Those shapes do not animate.
                if (Anims.TryGetValue(Kind.Click, out var click))
                    Input.SetCustomMouseCursor(click.Frames[0], Input.CursorShape.PointingHand, click.Hotspot[0]);
                if (Anims.TryGetValue(Kind.Rotate, out var rotate))
                    Input.SetCustomMouseCursor(rotate.Frames[0], Input.CursorShape.Drag, rotate.Hotspot[0]);
            }
        }
        catch (Exception e)
        {
            Log.Warn("Falha ao montar o cursor do RO: " + e.Message);
        }
    }

    private void LoadCustom()
    {
        // Hotspots em 32 px (ver cursores.json): escalados junto com a imagem.
        string dir = ClientConfig.Fora("assets/cursores");
        if (Directory.Exists(dir))
        {
            Dictionary<string, Vector2> spots = new();
            try
            {
                string arqSpots = Path.Combine(dir, "cursores.json");
                if (File.Exists(arqSpots))
                    foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, float[]>>(File.ReadAllText(arqSpots))!)
                        if (kv.Value.Length == 2)
                            spots[kv.Key] = new Vector2(kv.Value[0], kv.Value[1]);
            }
            catch (Exception e) { Log.Warn($"cursores.json: {e.Message}"); }

            foreach (var (kind, nome) in Custom)
            {
                string png = Path.Combine(dir, nome + ".png");
                if (!File.Exists(png)) continue;
                var img = Godot.Image.LoadFromFile(png);
                if (img is null || img.IsEmpty()) continue;
                Vector2 hot = spots.TryGetValue(nome, out var h) ? h : Vector2.Zero;
                // k brings the PNG width to 32 * Scale. With Scale 1.5, a 64 px image gets k =
                // 0.75 and becomes 48 px. Hotspots are given in 32 px units, so they grow by Scale
                // only.
                float k = HotspotTarget * Scale / Math.Max(1, img.GetWidth());
                if (Math.Abs(k - 1f) > 0.01f)
                {
                    // Neither side goes below 8 px.
                    img.Resize(Math.Max(8, Mathf.RoundToInt(img.GetWidth() * k)),
                        Math.Max(8, Mathf.RoundToInt(img.GetHeight() * k)), Godot.Image.Interpolation.Lanczos);
                    hot *= Scale;
                }
                Anims[kind] = new Anim { Frames = new[] { ImageTexture.CreateFromImage(img) },
                    Hotspot = new[] { hot }, Delay = 1.0 };
            }
            if (Anims.Count > 0)
                Log.Info($"Cursores proprios: {Anims.Count}");
        }
    }

    /// <summary>
    /// Monta a animação de um estado do .act. Cada quadro vira uma imagem pronta:
    /// desenha as camadas numa mesma caixa de pixels; o hotspot é a origem do quadro.
    /// </summary>
    private Anim? Build(Spr spr, Act.Action action)
    {
        if (action.Frames.Length == 0) return null;
        var frames = new List<ImageTexture>();
        var spots = new List<Vector2>();

        foreach (var frame in action.Frames)
        {
            int left = int.MaxValue, top = int.MaxValue;
            int right = int.MinValue, bottom = int.MinValue;

            // A caixa cobre as camadas com imagem: as de índice -1 não somam.
            var parts = new List<(Act.Layer L, Spr.Frame F, byte[] Px)>();
            foreach (var l in frame.Layers)
            {
                if (l.SprIndex < 0) continue;
                var f = spr.GetFrame(l.SprIndex, l.SprType);
                if (f is null || f.Width <= 0) continue;
                // A negative scale does not shrink the box. Flipping comes only from Mirror.
                int w = (int)MathF.Round(f.Width * MathF.Abs(l.ScaleX));
                int h = (int)MathF.Round(f.Height * MathF.Abs(l.ScaleY));
                int x = l.X - w / 2;
                int y = l.Y - h / 2;
                left = Math.Min(left, x); top = Math.Min(top, y);
                right = Math.Max(right, x + w); bottom = Math.Max(bottom, y + h);
                // The palette is passed only when the sprite frame has no RGBA data of its own.
                parts.Add((l, f, spr.ToRgba(f, f.Rgba != null ? null : spr.Palette)));
            }
            // A frame with no drawable layer is dropped, so the animation can have fewer frames
            // than the action. Frames and hotspots stay aligned.
            if (parts.Count == 0) continue;

            // The box always contains the frame origin and is at least 1 px, so the hotspot
            // (-left, -top) lies inside the image.
            left = Math.Min(left, 0); top = Math.Min(top, 0);
            right = Math.Max(right, 1); bottom = Math.Max(bottom, 1);

            int cw = right - left, ch = bottom - top;
            var img = Godot.Image.CreateEmpty(cw, ch, false, Godot.Image.Format.Rgba8);
            foreach (var (l, f, px) in parts)
            {
                var part = Godot.Image.CreateFromData(f.Width, f.Height, false, Godot.Image.Format.Rgba8, px);
                int w = (int)MathF.Round(f.Width * MathF.Abs(l.ScaleX));
                int h = (int)MathF.Round(f.Height * MathF.Abs(l.ScaleY));
                if (w != f.Width || h != f.Height)
                    part.Resize(Math.Max(1, w), Math.Max(1, h), Godot.Image.Interpolation.Nearest);
                if (l.Mirror) part.FlipX();
                // The tint multiplies each pixel. White is skipped because it would change
                // nothing.
                if (l.Color != Godot.Colors.White)
                    for (int y = 0; y < part.GetHeight(); y++)
                        for (int x = 0; x < part.GetWidth(); x++)
                            part.SetPixel(x, y, part.GetPixel(x, y) * l.Color);
                img.BlendRect(part, new Godot.Rect2I(0, 0, part.GetWidth(), part.GetHeight()),
                    new Godot.Vector2I(l.X - w / 2 - left, l.Y - h / 2 - top));
            }

            // The origin's offset in the box is the click point. If left is -12 and top is -5, the
            // hotspot is (12, 5).
            Vector2 hot = new(-left, -top);
            // Scale is only applied to enlarge.
            if (Scale > 1.01f)
            {
                img.Resize(Mathf.RoundToInt(cw * Scale), Mathf.RoundToInt(ch * Scale), Godot.Image.Interpolation.Lanczos);
                hot *= Scale;
            }
            frames.Add(ImageTexture.CreateFromImage(img));
            spots.Add(hot);
        }

        if (frames.Count == 0) return null;
        // The 30 ms floor keeps Delay above zero, so the division in _Process never divides by
        // zero.
        return new Anim { Frames = frames.ToArray(), Hotspot = spots.ToArray(), Delay = Math.Max(0.03, action.DelayMs / 1000.0) };
    }

    public override void _Process(double delta)
    {
        if (!_ok) return;
        // States with no animation fall back to Default. Anims[want] cannot throw because _ok
        // means Default exists.
        var want = Anims.ContainsKey(Current) ? Current : Kind.Default;

        // A state change restarts the animation at frame 0. _frame at -1 makes sure the new state
        // is applied on this same call.
        if (want != _shown)
        {
            _shown = want;
            _time = 0;
            _frame = -1;
        }

        _time += delta;
        var anim = Anims[want];
        // Frame index is whole delays elapsed, wrapped by frame count. With Delay 0.1 and 4
        // frames, _time 0.35 gives 3 and _time 0.45 gives 0. The cursor is only set again when the
        // index changes.
        int i = (int)(_time / anim.Delay) % anim.Frames.Length;
        if (i == _frame) return;
        _frame = i;
        Input.SetCustomMouseCursor(anim.Frames[i], Input.CursorShape.Arrow, anim.Hotspot[i]);
    }

    /// <summary>Salva as imagens montadas: <c>dotnet run -- cursor &lt;dir&gt;</c>.</summary>
    public void Dump(string dir)
    {
        foreach (var (kind, anim) in Anims)
        {
            Log.Info($"[cursor] {kind}: {anim.Frames.Length} quadros, {anim.Delay * 1000:0} ms, hotspot {anim.Hotspot[0]}, tamanho {anim.Frames[0].GetSize()}");
            for (int i = 0; i < anim.Frames.Length; i++)
                anim.Frames[i].GetImage().SavePng($"{dir}/cursor_{(int)kind:00}_{kind}_{i}.png");
        }
    }
}
