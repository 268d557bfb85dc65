/*
 * Draws a textured band that rings its target and animates it on a fixed 60 Hz step grid. Setup
 * builds the mesh and material and seeds a random starting alpha and rotation, then Tick runs
 * however many Passo steps are due and rebuilds the band from the radius, tilt and alpha that
 * Passo leaves behind. Setup must run before Tick, which otherwise ends the effect at once.
 */
using Godot;

namespace EvneVik.Effects
{
    /// <summary>Efeito "wreath" — coroa: uma faixa curva de 10 segmentos em volta do alvo,
    /// com a textura configurada. O raio cresce, a inclinação diminui e o alfa sobe e depois
    /// some. A animação avança em passos fixos de 60 Hz, no estilo da grade de quadros antiga.</summary>
    public partial class WreathEffectNode : EffectNode
    {
        private readonly EffectDef _def;
        private float _escala = 1f;
        private const int Segmentos = 10;
        private float _raio = 2.6f, _alfa;
        /// <summary>
        /// Tilt is in whole degrees: at 80 the band hangs almost straight down, and at 10 it
        /// spreads almost flat outward.
        /// </summary>
        private int _inclinacao = 80, _quadro;
        private float _giro;
        private double _feitos;
        private ImmediateMesh _malha;

        public WreathEffectNode()
        {
        }

        public WreathEffectNode(EffectDef d)
        {
            this._def = d;
        }

        public override void Setup()
        {
            this._escala = (float)this._def.N("scale", 1.0);
            // Alpha lives on a 0–255 scale, so the band starts at a random strength no higher than
            // 99.
            this._alfa = (int)EffectManager.Rand(0.0, 99.99);
            this._giro = Mathf.DegToRad((int)EffectManager.Rand(0.0, 359.99));
            this._malha = new ImmediateMesh();
            StandardMaterial3D material3D = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = ((this._def.N("blendMode", 0.0) == 2.0) ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix),
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                VertexColorUseAsAlbedo = true,
                DisableReceiveShadows = true,
                AlbedoTexture = EffectNode.EffectTexture("data\\texture\\effect\\"+this._def.S("textureName")+".tga")
            };
            StandardMaterial3D standardMaterial3D = material3D;
            MeshInstance3D meshInstance3D = new MeshInstance3D
            {
                Mesh = this._malha,
                MaterialOverride = standardMaterial3D,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            base.AddChild(meshInstance3D);
        }

        // Avança um passo da grade de 60 Hz (ver Tick).
        private void Passo()
        {
            this._quadro++;
            this._raio += 0.04f;
            // Each step lowers tilt by one degree. Once it would go below 10, it stays at 10 and
            // alpha is set to zero.
            if (--this._inclinacao < 10)
            {
                this._inclinacao = 10;
                this._alfa = 0f;
            }
            // The radius starts at 2.6, already past 2.5, so the band first fades by 2 per step.
            // At zero it restarts at radius 2.14 and tilt 74, and brightens by 20 per step for
            // roughly nine steps (about 180) until the radius passes 2.5 again.
            if (this._raio >= 2.5f)
            {
                this._alfa -= 2f;
                if (this._alfa <= 0f)
                {
                    this._alfa = 0f;
                    this._raio = 2.14f;
                    this._inclinacao = 80 - 6;
                }
            }
            else
            {
                this._alfa += 20f;
            }
        }

        public override bool Tick(double now)
        {
            if (this._malha == null)
            {
                return false;
            }
            // Persistent effects, or ones with no EndMs, are drawn until removed elsewhere.
            if (!this.Persistent && this.EndMs > 0.0 && now > this.EndMs)
            {
                return false;
            }
            double quadrosDevidos = (now - this.StartMs) / 1000.0 * 60.0;
            int passosDados = 0;
            // Catch-up is capped at 240 steps per call. After a 10-second stall, 600 steps are
            // due, 240 run, and the rest are dropped by the jump below rather than replayed on
            // later calls.
            while (this._feitos < quadrosDevidos && passosDados++ < 240)
            {
                this.Passo();
                this._feitos += 1.0;
            }
            if (this._feitos < quadrosDevidos)
            {
                this._feitos = quadrosDevidos;
            }
            this._malha.ClearSurfaces();
            float alfa = Mathf.Clamp(this._alfa / 255f, 0f, 1f) * (float)this._def.N("alphaBoost", 1.0);
            // Nothing is drawn while invisible, but the effect stays alive because the cycle will
            // brighten it again.
            if (alfa <= 0.004f)
            {
                return true;
            }
            float inclinacao = Mathf.DegToRad(_inclinacao);
            // The sway repeats every 360 steps and changes each segment's width by up to ±4.5
            // around the base width of 15.
            float balanco = Mathf.Sin(Mathf.DegToRad(this._quadro % 360));
            Color color = new Color((float)this._def.N("red", 1.0), (float)this._def.N("green", 1.0), (float)this._def.N("blue", 1.0), Mathf.Min(1f, alfa));
            this._malha.SurfaceBegin(Mesh.PrimitiveType.Triangles);
            Vector3 pontoDentroAnterior = default(Vector3);
            Vector3 pontoForaAnterior = default(Vector3);
            // The 11 points at 36° spacing give 10 segments, and point 10 lands back on the angle
            // of point 0.
            for (int i = 0; i <= 10; i++)
            {
                float angulo = this._giro + Mathf.DegToRad(i * 36f);
                Vector3 direcao = new Vector3(Mathf.Cos(angulo), 0f, Mathf.Sin(angulo));
                float largura = 15f + 4.5f * Mathf.Sin(Mathf.DegToRad(i * 9f)) * balanco;
                Vector3 pontoDentro = direcao * (this._raio / 5f * this._escala);
                // Width is split by tilt into an outward part (cos) and a downward part (sin),
                // then divided by 5 to match the radius units.
                Vector3 pontoFora = pontoDentro + (direcao * (largura * Mathf.Cos(inclinacao) / 5f) + new Vector3(0f, -largura * Mathf.Sin(inclinacao) / 5f, 0f)) * this._escala;
                if (i > 0)
                {
                    float u = (i - 1) / 10f;
                    float u2 = i / 10f;
                    // Each segment is two triangles. U runs 0 to 1 around the ring, V is 1 on the
                    // inner edge and 0 on the outer edge.
                    this.Ponto(pontoDentroAnterior, u, 1f, color);
                    this.Ponto(pontoForaAnterior, u, 0f, color);
                    this.Ponto(pontoDentro, u2, 1f, color);
                    this.Ponto(pontoDentro, u2, 1f, color);
                    this.Ponto(pontoForaAnterior, u, 0f, color);
                    this.Ponto(pontoFora, u2, 0f, color);
                }
                pontoDentroAnterior = pontoDentro;
                pontoForaAnterior = pontoFora;
            }
            this._malha.SurfaceEnd();
            return true;
        }

        private void Ponto(Vector3 v, float u, float w, Color cor)
        {
            // The color and UV must be set before SurfaceAddVertex, because ImmediateMesh attaches
            // them to the next vertex added.
            this._malha.SurfaceSetColor(cor);
            this._malha.SurfaceSetUV(new Vector2(u, w));
            this._malha.SurfaceAddVertex(v);
        }
    }
}
