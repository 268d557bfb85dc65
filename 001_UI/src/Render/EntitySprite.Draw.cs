/*
 * Eyebrows and ears are drawn as separate quads over the head sprite, and their shader parameters
 * are set again on every draw. MeshDoRosto creates a face mesh on first use and writes it back
 * through the ref, so later draws reuse the same node. Each drawing method measures a point on the
 * head frame from the frame's middle, mirrors it with the layer, and moves it into head scale
 * through NaCabecaPx.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Formats;

namespace EvneVik.Render
{
    // Pecas do rosto desenhadas a parte sobre a cabeca: a malha de cada uma, as sobrancelhas e as orelhas.
    public partial class EntitySprite
    {
        /// <summary>
        /// A node is created only while the field passed by ref is still null; the new node is
        /// stored back into that field (_browL, _earR and the others), and later calls return it
        /// unchanged for the caller to overwrite its material.
        /// </summary>
        MeshInstance3D MeshDoRosto(ref MeshInstance3D mesh, string nome)
        {
            if (mesh == null)
            {
                mesh = new MeshInstance3D { Mesh = Quad };
                mesh.MaterialOverride = new ShaderMaterial { Shader = _shaderNormal };
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                mesh.CustomAabb = new Aabb(new Vector3(-4, -8, -4), new Vector3(8, 12, 8));
                mesh.Name = nome;
                AddChild(mesh);
            }

            return mesh;
        }

        void DesenharSobrancelha(MeshInstance3D mesh, float centroX, bool direita, Act.Layer layer, Spr.Frame frame,
            float alturaPx, float graus, Texture2D textura, Color cor, Vector2I deslocamento, Vector2I encaixeFora)
        {
            // The brow anchor is measured from the middle of the head frame and scaled by the
            // layer: centroX 10 on a 24 px wide frame with ScaleX 1 gives defX = 10 - 12 = -2.
            var defX = (centroX - frame.Width / 2f) * layer.ScaleX;
            var defY = (alturaPx - frame.Height / 2f) * layer.ScaleY;
            // The right brow tilts the opposite way so the pair stays symmetric; a mirrored layer
            // flips both the horizontal offset and the angle once more.
            var angulo = direita ? -graus : graus;
            if (layer.Mirror)
            {
                defX = -defX;
                angulo = -angulo;
            }
            var mat = (ShaderMaterial)mesh.MaterialOverride;
            mat.SetShaderParameter(SN.De("tex"), textura);
            // Only the alpha of the head layer's colour reaches the brow, so the brow texture
            // keeps its own colours.
            mat.SetShaderParameter(SN.De("tint"), new Color(1, 1, 1, cor.A));
            // Size and offset use _escalaDaCabeca, which the head layer sets in DesenharPeca
            // before calling the face methods.
            mat.SetShaderParameter(SN.De("size_px"), FaceBrow.SizePx * new Vector2(layer.ScaleX, layer.ScaleY) * _escalaDaCabeca);
            mat.SetShaderParameter(SN.De("offset_px"), NaCabecaPx(new Vector2(layer.X + deslocamento.X + defX, layer.Y + deslocamento.Y + defY), encaixeFora));
            mat.SetShaderParameter(SN.De("angle_deg"), angulo);
            mat.SetShaderParameter(SN.De("depth_bias"), 0.79920006f);
            mat.SetShaderParameter(SN.De("alpha_cut"), 0.3f);
            mat.SetShaderParameter(SN.De("shade"), Shade);
            mat.SetShaderParameter(SN.De("luz_chao"), LuzDoChao);
            mesh.Visible = true;
        }

        void DesenharOrelha(MeshInstance3D mesh, float centroX, bool direita, Act.Layer layer, Spr.Frame frame,
            float subir, Texture2D textura, Color cor, Vector2I deslocamento, Vector2I encaixeFora)
        {
            var larg = (centroX - frame.Width / 2f) * layer.ScaleX;
            // The ear is pushed outward from its anchor: the right ear by +(ForaPx - SizePx.X / 2)
            // * ScaleX, the left ear by the same amount with the sign reversed.
            larg += (direita ? 1 : -1) * (FaceEar.ForaPx - FaceEar.SizePx.X / 2f) * layer.ScaleX;
            // The caller has already scaled the vertical offset by the layer.
            var alt = subir;

            if (layer.Mirror) larg = -larg;
            var mat = (ShaderMaterial)mesh.MaterialOverride;
            mat.SetShaderParameter(SN.De("tex"), textura);
            mat.SetShaderParameter(SN.De("tint"), new Color(1, 1, 1, cor.A));
            // The width is positive only when exactly one of direita and layer.Mirror is true, so
            // one ear is drawn as the horizontal mirror of the other, and mirroring the layer
            // swaps which ear is flipped.
            var tamanho = FaceEar.SizePx * new Vector2(layer.ScaleX * (direita != layer.Mirror ? 1 : -1), layer.ScaleY);
            mat.SetShaderParameter(SN.De("size_px"), tamanho * _escalaDaCabeca);
            mat.SetShaderParameter(SN.De("offset_px"), NaCabecaPx(new Vector2(layer.X + deslocamento.X + larg, layer.Y + deslocamento.Y + alt), encaixeFora));
            mat.SetShaderParameter(SN.De("angle_deg"), 0f);
            mat.SetShaderParameter(SN.De("depth_bias"), 0.795f);
            mat.SetShaderParameter(SN.De("alpha_cut"), 0.35f);
            mat.SetShaderParameter(SN.De("shade"), Shade);
            mat.SetShaderParameter(SN.De("luz_chao"), LuzDoChao);
            mesh.Visible = true;
        }
    }
}
