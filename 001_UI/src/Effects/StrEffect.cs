using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.Effects
{
    /// <summary>
    /// Efeito .str com todas as camadas do arquivo. Cada camada tem suas texturas e sua
    /// trilha de quadros-chave. blend_src_alpha/blend_dest_alpha decidem como cada uma
    /// se funde com o que está atrás.
    ///
    /// Cada camada vira um MeshInstance próprio com o shader certo: aditivo, mistura de
    /// imagens, a versão escura, a sombra ou a luz.
    /// </summary>
    public partial class StrEffectNode : EffectNode
    {
        private static Shader _strAdd;
        private static Shader _strMix;
        private static Shader _strDark;
        private static Shader _sombra, _luz;

        private readonly string _file;
        private readonly string _texturePath;
        private Str _str;
        private Texture2D[][] _textures;
        private readonly List<MeshInstance3D> _layerMeshes = new List<MeshInstance3D>();
        private readonly Str.Sample _sample = new Str.Sample();
        private int _depurados;

        /// <summary>Opacidade posta por cima de cada camada.</summary>
        public float Forca = 1;

        /// <summary>Troca o shader aditivo pelo de luz.</summary>
        public bool MisturaComum;
        public Vector2 Desloca;
        /// <summary>Não acaba ao esgotar os quadros: repete até <see cref="EffectNode.EndMs"/>.</summary>
        public bool RepeteAteOFim;
        /// <summary>Vira para o segundo ponto do efeito.</summary>
        public bool MiraNoAlvo;
        /// <summary>Sinal com que o giro entra no ângulo de cada camada.</summary>
        public static float SinalDoGiro = 1f;
        /// <summary>Giro na tela do ponto atual para o outro lado, medido uma vez.</summary>
        private float _giroTela;
        private bool _giroPronto;

        public StrEffectNode() { }

        public StrEffectNode(string file, string texturePath)
        {
            _file = file;
            _texturePath = texturePath ?? "";
        }

        public override void Setup()
        {
            _strAdd ??= GD.Load<Shader>("res://shaders/effect_str_add.gdshader");
            _strMix ??= GD.Load<Shader>("res://shaders/effect_str_mix.gdshader");
            _strDark ??= GD.Load<Shader>("res://shaders/effect_str_dark.gdshader");

            // Work on copies so the constructor's file and texture path stay available for the
            // fallback below.
            string file = _file, texo = _texturePath;
            if (EffectManager.EfeitosMinimos)
                EfeitosMinimos.Trocar(ref file, ref texo);

            _str = StrCache.Get("data\\texture\\effect\\" + file + ".str");
            // If the minimal-effects substitute fails to load, go back to the requested file and
            // its own texture path.
            if (_str == null && file != _file)
            {
                file = _file; texo = _texturePath;
                _str = StrCache.Get("data\\texture\\effect\\" + _file + ".str");
            }

            if (EffectManager.Depurar)
                Log.Info("[fx] str " + _file + ": " + (_str == null ? "NAO ABRIU"
                    : $"fps {_str.Fps} quadros {_str.MaxKey} camadas {_str.Layers.Length}"));

            if (_str == null) return;

            _textures = new Texture2D[_str.Layers.Length][];
            for (int li = 0; li < _str.Layers.Length; li++)
            {
                Str.Layer l = _str.Layers[li];
                _textures[li] = new Texture2D[l.Textures.Length];
                for (int i = 0; i < l.Textures.Length; i++)
                    _textures[li][i] = EffectTexture("data\\texture\\effect\\" + texo + l.Textures[i]);

                // Every layer gets a mesh, even one with no textures, so mesh index matches layer
                // index in Tick.
                var mesh = NewInstance(CornerQuad, _strAdd);
                mesh.Visible = false;
                AddChild(mesh);
                _layerMeshes.Add(mesh);
            }
        }

        private void CalcularGiro()
        {
            // Marked done before the checks, so a missing camera or target is tried only once and
            // the turn stays zero.
            _giroPronto = true;
            Camera3D cam = GetViewport()?.GetCamera3D();
            if (cam == null || Manager == null || OutroLado is not EffPos outro)
                return;
            Vector2 origem = cam.UnprojectPosition(Manager.ToGlobal(Manager.ToRo(CurrentPos)));
            Vector2 dir = cam.UnprojectPosition(Manager.ToGlobal(Manager.ToRo(outro))) - origem;
            // Under 2 pixels apart on screen the direction is too unstable to use.
            if (dir.LengthSquared() < 4f)
                return;
            // Subtracting pi makes the turn zero when the other point lies straight to the left on
            // screen.
            _giroTela = Mathf.Atan2(dir.Y, dir.X) - 3.1415927f;
        }

        public override bool Tick(double now)
        {
            // A zero or negative fps would break the frame math, so such an effect ends at once.
            if (_str == null || _str.Fps <= 0) return false;
            // For example, 500 ms after start at 30 fps gives frame 15.
            float frame = (float)((now - StartMs) / 1000.0 * _str.Fps);
            // Loops only when the timeline is over 50 ms shorter than the span; 60 keys at 30 fps
            // last 2000 ms, so the span must exceed 2050 ms.
            if (RepeteAteOFim && _str.MaxKey > 0 && EndMs > 0
                && _str.MaxKey * 1000.0 / _str.Fps < EndMs - StartMs - 50)
            {
                // Repete os quadros enquanto dura o canto inteiro, em vez de sumir ao
                // acabar a linha do tempo.
                if (EndMs > 0 && now > EndMs) return false;
                frame %= _str.MaxKey;
            }
            else if (RepeteAteOFim && EndMs > 0 && now > EndMs + 250
                     && _str.MaxKey * 1000.0 / _str.Fps > EndMs - StartMs + 600)
                return false;
            else if (Persistent && _str.MaxKey > 0)
                frame %= _str.MaxKey;      // dura o efeito todo: repete os quadros
            else if (frame >= _str.MaxKey) return false;

            for (int li = 0; li < _str.Layers.Length; li++)
            {
                MeshInstance3D mesh = _layerMeshes[li];
                Texture2D[] texs = _textures[li];
                if (texs.Length == 0 || !Str.Evaluate(_str.Layers[li], frame, _sample))
                {
                    mesh.Visible = false;
                    continue;
                }
                // AniFrame is clamped so an out-of-range key still picks a valid texture.
                int t = Math.Clamp((int)_sample.AniFrame, 0, texs.Length - 1);
                Texture2D tex = texs[t];
                if (tex == null)
                {
                    mesh.Visible = false;
                    continue;
                }

                // Only the first 12 drawn layers of each node are logged.
                if (EffectManager.Depurar && _depurados++ < 12)
                    Log.Info($"[fx] str {_file} quadro {frame:0.0} camada {li}: tex {tex.GetWidth()}x{tex.GetHeight()} cor {_sample.R:0.00},{_sample.G:0.00},{_sample.B:0.00},{_sample.A:0.00} mistura {_sample.SrcAlpha}/{_sample.DestAlpha} cantos {_sample.Xy[0]:0},{_sample.Xy[4]:0} {_sample.Xy[3]:0},{_sample.Xy[7]:0} centro {_sample.PosX:0},{_sample.PosY:0}");

                var mat = (ShaderMaterial)mesh.MaterialOverride;
                // The order matters: the shadow and hidden pairs override this choice, and light
                // replaces only what is still additive.
                Shader shader = _sample.DestAlpha == 6
                    ? (_sample.SrcAlpha == 6 ? _strDark : _strMix)
                    : _strAdd;
                // SRC=1, DEST=6: a máscara escura, no shader de sombra.
                if (_sample.SrcAlpha == 1 && _sample.DestAlpha == 6)
                    shader = _sombra ??= GD.Load<Shader>("res://shaders/effect_str_sombra.gdshader");
                // SRC=1, DEST=7 não é desenhado.
                if (_sample.SrcAlpha == 1 && _sample.DestAlpha == 7) { mesh.Visible = false; continue; }
                // MisturaComum troca o aditivo pelo shader de luz.
                if (MisturaComum && shader == _strAdd)
                    shader = _luz ??= GD.Load<Shader>("res://shaders/effect_str_luz.gdshader");
                // The shader is assigned only when it changes.
                if (mat.Shader != shader) mat.Shader = shader;
                float[] xy = _sample.Xy;
                mat.SetShaderParameter(SN.De("tex"), tex);
                mat.SetShaderParameter(SN.De("tint"), new Color(_sample.R, _sample.G, _sample.B, _sample.A * Forca));
                // Xy holds four x values and then four y values; the last two corners are taken in
                // swapped order.
                mat.SetShaderParameter(SN.De("c0"), new Vector2(xy[0], xy[4]));
                mat.SetShaderParameter(SN.De("c1"), new Vector2(xy[1], xy[5]));
                mat.SetShaderParameter(SN.De("c2"), new Vector2(xy[3], xy[7]));
                mat.SetShaderParameter(SN.De("c3"), new Vector2(xy[2], xy[6]));
                mat.SetShaderParameter(SN.De("uv_rect"), new Vector4(_sample.U, _sample.V, _sample.Us, _sample.Vs));
                // O centro do str é (320, 240) na tela do cliente, com a base
                // deslocada 80 pixels em Y.
                const float cx = 320f, cy = 240f, baseY = -80f;
                // For example, a centre of (400, 300) gives an offset of (80, -20).
                Vector2 offset = new Vector2(_sample.PosX - cx, _sample.PosY - cy + baseY);
                offset += Desloca;
                float angle = _sample.Angle;
                if (MiraNoAlvo)
                {
                    if (!_giroPronto) CalcularGiro();
                    // The offset and the layer angle are turned by the same screen angle.
                    offset = offset.Rotated(_giroTela);
                    angle += Mathf.RadToDeg(_giroTela) * SinalDoGiro;
                }
                mat.SetShaderParameter(SN.De("offset_px"), offset);
                mat.SetShaderParameter(SN.De("angle_deg"), angle);
                // Anexo ao personagem a base é 0; solto, 0.5.
                mat.SetShaderParameter(SN.De("vertical_base"), Attached != null ? 0f : 0.5f);
                mesh.Visible = true;
            }
            return true;
        }
    }
}
