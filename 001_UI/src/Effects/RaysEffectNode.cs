using System;
using Godot;

namespace EvneVik.Effects
{
    /// <summary>Efeito "rays" — feixes radiais: vários raios finos (12 por padrão, de 1 a 48)
    /// que saem do centro. Cada raio tem direção aleatória e dois triângulos em lados
    /// perpendiculares. Os triângulos vão do centro, com a cor cheia, até a ponta, onde a cor
    /// fica transparente. O comprimento cresce com o tempo. O alfa sobe até rampFrames e
    /// depois cai a fadeOut por quadro.</summary>
    public partial class RaysEffectNode : EffectNode
    {
        private readonly EffectDef _def;

        private struct Raio
        {
            public Vector3 Direcao;
            public Vector3 Lado1;
            public Vector3 Lado2;
            public float Abertura;
        }

        private Raio[] _raios;
        private bool _diag;
        private ImmediateMesh _malha;
        private MeshInstance3D _mi;
        private Color _cor;

        public RaysEffectNode()
        {
        }

        public RaysEffectNode(EffectDef d)
        {
            _def = d;
        }

        public override void Setup()
        {
            int c = Math.Clamp((int)_def.N("rays", 12.0), 1, 48);
            _raios = new Raio[c];
            for (int i = 0; i < c; i++)
            {
                // A direção é aleatória em volta do eixo vertical, com elevação de -15° a 65°.
                // A abertura é tan(spreadMin..spreadMax graus).
                float aimAngle = GD.Randf() * (float)Math.PI * 2.0f;
                float elev = Mathf.DegToRad(-15f + GD.Randf() * 80f);
                Vector3 aim = new Vector3(Mathf.Cos(elev) * Mathf.Cos(aimAngle), -Mathf.Sin(elev), Mathf.Cos(elev) * Mathf.Sin(aimAngle));
                // If aim is almost parallel to Up, its cross product is near zero, so Right is
                // used instead.
                Vector3 u = aim.Cross(Vector3.Up); if (u.LengthSquared() < 0.001f) u = aim.Cross(Vector3.Right); u = u.Normalized();
                this._raios[i] = new Raio { Direcao = aim, Lado1 = u, Lado2 = aim.Cross(u).Normalized(), Abertura = Mathf.Tan(Mathf.DegToRad((float)_def.N("spreadMin", 2.0) + GD.Randf() * (float)(_def.N("spreadMax", 5.0) - _def.N("spreadMin", 2.0)))) };
            }
            this._cor = new Color((float)_def.N("red", 1.0), (float)_def.N("green", 1.0), (float)_def.N("blue", 1.0), 1f);
            this._malha = new ImmediateMesh();
            StandardMaterial3D material3D = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                VertexColorUseAsAlbedo = true,
                DisableReceiveShadows = true
            };
            StandardMaterial3D standardMaterial3D = material3D;
            this._mi = new MeshInstance3D
            {
                Mesh = this._malha,
                MaterialOverride = standardMaterial3D,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            this._mi.Position = new Vector3(0f, -(float)this._def.N("posz", 1.2), 0f);
            base.AddChild(this._mi);
        }

        public override bool Tick(double now)
        {
            // A tick before Setup ends the effect.
            if (this._raios == null)
            {
                return false;
            }
            // 60 quadros de efeito por segundo, contados a partir do início.
            float u = (float)((now - this.StartMs) / 1000.0 * 60.0);
            // Cleared before the early returns, so a tick with negative time or zero alpha draws
            // nothing.
            this._malha.ClearSurfaces();
            if (u < 0f)
            {
                return true;
            }
            // O alfa sobe fadeIn por quadro até rampFrames e depois cai fadeOut por quadro.
            float ramp = (float)_def.N("rampFrames", 11.0);
            float ea = (float)_def.N("fadeIn", 6.0), ed = (float)_def.N("fadeOut", 1.0);
            // With defaults the peak is 11 * 6 / 255 ≈ 0.26; alphaBoost can push it above 1, which
            // Math.Min caps.
            float ia = (u <= ramp ? u * ea : ramp * ea - (u - ramp) * ed) / 255f * (float)_def.N("alphaBoost", 1.0);
            // Zero alpha before rampFrames (e.g. u = 0) keeps the node alive; after it the rays
            // have faded, so false ends the effect. With defaults (ramp 11, fadeIn 6, fadeOut 1)
            // that is at u = 77, about 1.28 s.
            if (ia <= 0f) return u < ramp;
            // With defaults the length is 0.8 at u = 0 and (4 + 3 * 60) / 5 = 36.8 after one
            // second.
            float length = (float)(_def.N("length", 4.0) + _def.N("growth", 3.0) * u) / 5f;
            Color cor = new Color(_cor.R, _cor.G, _cor.B, Math.Min(1f, ia));
            Color semTom = new Color(_cor.R, _cor.G, _cor.B, 0f);
            _malha.SurfaceBegin(Mesh.PrimitiveType.Triangles);
            foreach (var raio in _raios)
            {
                Vector3 ponta = raio.Direcao * length;
                // Two crossed triangles keep the ray visible from the side; culling is off, so
                // both faces draw.
                foreach (Vector3 lado in new[] { raio.Lado1, raio.Lado2 })
                {
                    // The half-width grows with length through tan(spread), so each ray keeps a
                    // fixed angle.
                    Vector3 off = lado * (length * raio.Abertura);
                    _malha.SurfaceSetColor(cor); _malha.SurfaceAddVertex(Vector3.Zero);
                    _malha.SurfaceSetColor(semTom); _malha.SurfaceAddVertex(ponta + off);
                    _malha.SurfaceSetColor(semTom); _malha.SurfaceAddVertex(ponta - off);
                }
            }
            _malha.SurfaceEnd();
            return true;
        }
    }
}
