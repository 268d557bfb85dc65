/*
 * Builds a textured cylinder effect from an EffectDef. Setup loads two shaders once, takes a
 * cached cylinder mesh matching the definition's geometry, and picks the additive shader when
 * blendMode is 2. It then sets color, rotation angles, texture frames and an optional wave step.
 * Shaders and meshes are static, so every instance shares them. Setup reads _def, so it only works
 * on an instance built with the four-argument constructor.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.Effects
{
    public partial class CylinderEffectNode : EffectNode
    {
        /// <summary>
        /// Keyed by (total, sides, repx, quads), so effects with equal geometry settings reuse one
        /// mesh.
        /// </summary>
        static readonly Dictionary<(int, int, float, int), ArrayMesh> _cyl = new();
        static Shader _shAdd, _shMix;

        readonly EffectDef _def;
        readonly EffPos _pos;
        readonly Entity _source;
        MeshInstance3D _mi;
        float _angleX, _angleY, _angleZ;
        Color _color;
        Texture2D[] _quadros;
        double[] _onda;

        public CylinderEffectNode() { }
        /// <summary>
        /// The second position goes to _pos and serves as the target for rotateToTarget, while pos
        /// becomes BasePos.
        /// </summary>
        public CylinderEffectNode(EffectDef d, EffPos pos, EffPos other, Entity source)
        { _def = d; _pos = other; _source = source; BasePos = pos; }

        public override void Setup()
        {
            _shAdd ??= GD.Load<Shader>("res://shaders/effect_cylinder_add.gdshader");
            _shMix ??= GD.Load<Shader>("res://shaders/effect_cylinder_mix.gdshader");
            // circleSides defaults to totalCircleSides.
            int total = (int)_def.N("totalCircleSides", 20), sides = (int)_def.N("circleSides", total);
            float repx = (float)_def.N("repeatTextureX", 1);
            _mi = NewInstance(CylinderMesh(total, sides, repx, (int)_def.N("quads", -1)),
                _def.N("blendMode", 0) == 2 ? _shAdd : _shMix);
            AddChild(_mi);

            _color = new Color((float)_def.N("red", 1), (float)_def.N("green", 1), (float)_def.N("blue", 1), 1);
            // The random part is floored to whole degrees, so angleX 10 with angleXRandom 30 adds
            // floor(Rand(0, 30)) to 10.
            _angleX = (float)_def.N("angleX", 0) + (_def.Has("angleXRandom") ? (float)Math.Floor(EffectManager.Rand(0, _def.N("angleXRandom", 0))) : 0);
            _angleY = (float)_def.N("angleY", 0) + (_def.Has("angleYRandom") ? (float)Math.Floor(EffectManager.Rand(0, _def.N("angleYRandom", 0))) : 0);
            _angleZ = (float)_def.N("angleZ", 0) + (_def.Has("angleZRandom") ? (float)Math.Floor(EffectManager.Rand(0, _def.N("angleZRandom", 0))) : 0);
            if (_def.Truthy("rotateToTarget"))
                _angleY += 90 - Mathf.RadToDeg(Mathf.Atan2(_pos.Y - BasePos.Y, _pos.X - BasePos.X));
            if (_def.Truthy("rotateWithSource") && _source != null)
                _angleY += 180 - PathFinder.ActDir(_source.ServerDir) * 45;

            var mat = (ShaderMaterial)_mi.MaterialOverride;
            int frames = (int)_def.N("textureFrames", 0);
            if (frames > 0)
            {
                _quadros = new Texture2D[frames];
                for (int i = 0; i < frames; i++)
                    _quadros[i] = EffectTexture("data\\texture\\effect\\" + _def.S("textureName").Replace("%02d", (i + 1).ToString("00")) + ".tga");
            }
            Texture2D tex = _quadros != null ? _quadros[0]
                : EffectTexture("data\\texture\\effect\\" + _def.S("textureName") + ".tga");
            if (tex != null) mat.SetShaderParameter(SN.De("tex"), tex);
            _onda = _def.Arr("wave");
            // A wave array is kept only with exactly four entries, and only the fourth goes to the
            // shader.
            if (_onda != null && _onda.Length == 4) mat.SetShaderParameter(SN.De("wave_step"), (float)_onda[3]);
            else _onda = null;
        }

        static ArrayMesh CylinderMesh(int total, int sides, float repx, int quads = -1)
        {
            var key = (total, sides, repx, quads);
            if (_cyl.TryGetValue(key, out var cached)) return cached;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var uv2 = new List<Vector2>();
            void Ring(int i, bool top)
            {
                // When i equals total, the angle reaches Tau and closes the ring.
                float a = (float)i / total * Mathf.Tau;
                v.Add(new Vector3(Mathf.Sin(a), top ? 1 : 0, Mathf.Cos(a)));
                // This reduces to i / sides * repx; with sides 20 and repx 1, U runs from 0 to 1
                // over 20 columns. V is 1 at the bottom and 0 at the top.
                uv.Add(new Vector2((float)i / total * ((float)total / Math.Max(1, sides)) * repx, top ? 0 : 1));
                uv2.Add(new Vector2(i, 0));
            }
            // The loop is inclusive, so quads > 0 gives exactly quads segments.
            int steps = quads > 0 ? quads - 1 : sides;
            for (int s = 0; s <= steps; s++)
            {
                // Each segment adds two unindexed triangles, six vertices in all.
                Ring(s, false); Ring(s, true); Ring(s + 1, false);
                Ring(s, true); Ring(s + 1, false); Ring(s + 1, true);
            }
            var arr = new Godot.Collections.Array();
            arr.Resize((int)Mesh.ArrayType.Max);
            arr[(int)Mesh.ArrayType.Vertex] = v.ToArray();
            arr[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
            arr[(int)Mesh.ArrayType.TexUV2] = uv2.ToArray();
            var m = new ArrayMesh();
            m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
            return _cyl[key] = m;
        }

        /// <summary>
        /// Evaluates a0 + a1*t + a2*t(t+1)/2, divides by 5 and clamps at 0; [10,2,1] at t=3 gives
        /// 4.4. It falls back to d when fewer than three entries exist.
        /// </summary>
        float P(string k, float d, float t)
        {
            var a = _def.Arr(k);
            return a != null && a.Length >= 3 ? Math.Max(0, (float)(a[0] + a[1] * t + a[2] * t * (t + 1) / 2) / 5f) : d;
        }
    }
}
