using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.Render;

/// O modelo 3D que gira sobre a cabeca de quem faz um emote, sempre virado pra camera.
public partial class EmoteVisual : Node3D
{
    /// <summary>
    /// Seconds of fade-out at the end of the emote's life.
    /// </summary>
    private const float Fade = 0.35f;

    public static bool Mostrar(Node3D dono, int numero)
    {
        var emote = Emotes.De(numero);
        // An unknown number creates nothing.
        if (emote == null) return false;

        // So um por vez: o de um emote que nao acaba atrapalha o do proximo.
        var velho = dono.GetNodeOrNull<EmoteVisual>("Emote");
        // QueueFree only frees at the end of the frame. Without the rename, the new sibling could
        // not take the name "Emote", and later lookups would find the old node.
        if (velho != null) { velho.Name = "EmoteVelho"; velho.QueueFree(); }

        var visual = new EmoteVisual { Name = "Emote", _emote = emote };
        dono.AddChild(visual);
        return visual.Montar();
    }

    private Emotes.Emote _emote;
    private Node3D _giro, _modelo;
    private double _vivo;
    private float _alturaBase;

    private bool Montar()
    {
        var visual = Render.Visual3D.Ler(_emote.Caminho);
        if (visual == null) { Log.Warn($"emote {_emote.Numero}: nao consegui ler {_emote.Arquivo}"); QueueFree(); return false; }

        // Dois nos de proposito. A rotacao inicial do modelo (GirarX/Y/Z) mora num no por baixo,
        // e o giro do emote no de cima: um jogaria fora o outro. Cada um pensa so no seu trabalho.
        _giro = new Node3D { Name = "Giro" };
        AddChild(_giro);

        // The copy is what gets rotated, scaled and repainted, not the node returned by Ler.
        _modelo = (Node3D)visual.Duplicate();
        _giro.AddChild(_modelo);
        _modelo.RotationDegrees = new Vector3(_emote.GirarX, _emote.GirarY, _emote.GirarZ);
        _modelo.Scale = Vector3.One * _emote.Tamanho;
        if (!PintarSemSombra(_modelo)) { Log.Warn($"emote {_emote.Numero}: {_emote.Arquivo} nao tem malha"); QueueFree(); return false; }

        // Sobe da altura do sprite do dono; sem sprite, 1.6.
        _alturaBase = ((GetParent() as Entity)?.Sprite?.AlturaCelulas ?? 1.6f) + _emote.Altura;
        // Placed right away, so the first frame does not show the emote at the owner's origin.
        Colocar(GetViewport()?.GetCamera3D());

        // Animacao embutida do modelo, quando o emote pede uma por nome.
        if (_emote.Animacao != null)
        {
            var animacao = _modelo.FindChildren("*", "AnimationPlayer", true, false)
                .OfType<AnimationPlayer>().FirstOrDefault();
            if (animacao != null && animacao.HasAnimation(_emote.Animacao)) animacao.Play(_emote.Animacao);
        }
        return true;
    }

    /// Posicao sobre a cabeca do dono, subindo pelo eixo de cima da camera. O balanco soma na altura.
    private void Colocar(Camera3D cam, float balanco = 0f)
    {
        float alto = _alturaBase + balanco;
        var dono = GetParent() as Node3D;
        if (dono == null) return;

        // With no camera, the emote rises along world up.
        GlobalPosition = cam == null
            ? dono.GlobalPosition + Vector3.Up * alto
            : dono.GlobalPosition + cam.GlobalTransform.Basis.Y * alto;
    }

    public override void _Process(double delta)
    {
        _vivo += delta;
        // The lifetime check comes first, so the node is freed even if Montar failed to build the
        // model.
        if (_vivo >= _emote.Duracao) { QueueFree(); return; }
        if (_modelo == null || _giro == null) return;

        var cam = GetViewport()?.GetCamera3D();

        // Balanco pra cima e pra baixo, quando o emote tem.
        Colocar(cam, _emote.Balancar == 0f ? 0f : Mathf.Sin((float)_vivo * 3.4f) * _emote.Balancar);

        // Virado pra camera. Sem camera, rumo zero.
        float rumo = 0f;
        if (cam != null)
        {
            var a = cam.GlobalPosition - GlobalPosition;
            a.Y = 0f;
            // When the camera is almost straight overhead, the horizontal direction is
            // meaningless, so the heading stays zero.
            if (a.LengthSquared() > 0.0001f) rumo = Mathf.Atan2(a.X, a.Z);
        }

        // Giro do emote em torno do eixo vertical, em graus por segundo.
        float girando = _emote.Girar == 0f ? 0f : Mathf.DegToRad(_emote.Girar) * (float)_vivo;
        // Only the outer node turns here, which leaves the model's own starting rotation intact in
        // the child.
        _giro.GlobalRotation = new Vector3(0f, rumo + girando, 0f);

        // Desaparece aos poucos no fim, em vez de sumir duro.
        float falta = (float)(_emote.Duracao - _vivo);
        // Alpha drops in a straight line. With 0.175 seconds left, it is 0.5.
        if (falta < Fade) Opacidade(falta / Fade);
    }

    /// Sombra desligada e material sem luz, com alfa, em cada superficie. Falso quando nao ha malha.
    private static bool PintarSemSombra(Node3D raiz)
    {
        bool viu = false;
        foreach (var malha in raiz.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            malha.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // This bitmask puts the meshes on render layers 1 and 2.
            malha.Layers = 3u;

            if (malha.Mesh != null)
            {
                for (int i = 0; i < malha.Mesh.GetSurfaceCount(); i++)
                {
                    // Each surface gets its own material, so Opacidade only fades this emote.
                    var mat = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                        AlbedoColor = Colors.White,
                    };
                    // Color and texture are kept from a BaseMaterial3D. Any other material type
                    // leaves plain white.
                    if (malha.Mesh.SurfaceGetMaterial(i) is BaseMaterial3D m)
                    {
                        mat.AlbedoColor = m.AlbedoColor;
                        if (m.AlbedoTexture != null) mat.AlbedoTexture = m.AlbedoTexture;
                    }
                    malha.SetSurfaceOverrideMaterial(i, mat);
                }
                // Counts as a mesh even when it has no surfaces.
                viu = true;
            }
        }
        return viu;
    }

    private void Opacidade(float alfa)
    {
        foreach (var malha in _modelo.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
            for (int i = 0; i < malha.GetSurfaceOverrideMaterialCount(); i++)
                if (malha.GetSurfaceOverrideMaterial(i) is StandardMaterial3D mat)
                {
                    var c = mat.AlbedoColor;
                    // The alpha is replaced, not multiplied, so the original color's alpha is
                    // lost.
                    mat.AlbedoColor = new Color(c.R, c.G, c.B, alfa);
                }
    }
}
