using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.World;

namespace EvneVik.Render;

// Visual do Olhar de Gavião: o modelo do falcão anexado como filho, com o voo (altura, balanço
// e giro) num nó próprio e uma sombra macia no chão.
public partial class GaviaoEspiritual : Node3D
{
    public static string Caminho => Path.Combine(ClientConfig.Fora("models/habilidades"), "gaviao.glb");

    private Visual3D _corpo;
    private Node3D _voo;
    private MeshInstance3D _sombra;
    private MapView _mapa;
    private int _versao = -1;
    private double _tempo;

    private bool NaAgua()
    {
        // With no map or no water level, the shadow always stays visible.
        if (_mapa?.WaterY is not float c)
        {
            return false;
        }
        if (GetParent() is not Node3D d)
        {
            return false;
        }
        return d.Position.Y > -c + 0.1f;
    }

    // Cria o gavião sob "onde"; o voo (bater de asa e respiro) anima num filho (_voo) para não
    // brigar com a transform do nó raiz. Retorna null se o modelo não carregar.
    public static GaviaoEspiritual Criar(Node3D onde, MapView mapa = null)
    {
        GaviaoEspiritual g = new GaviaoEspiritual { Name = "Gaviao", _mapa = mapa };
        onde.AddChild(g);

        Node3D voo = new Node3D { Name = "Voo" };
        g.AddChild(voo);
        g._voo = voo;
        Visual3D corpo = new Visual3D();
        voo.AddChild(corpo);
        if (!corpo.Montar(Caminho, 1f))
        {
            Log.Warn("Olhar de Gaviao: modelo nao carregou (" + Caminho + ")");
            // The node is already under "onde", so it has to be freed here and not just dropped.
            g.QueueFree();
            return null;
        }

        g._corpo = corpo;
        g._sombra = Sombra();
        g.AddChild(g._sombra);
        corpo.PrenderNoLugar();
        corpo.TocarUnica(AjustesGaviao.VelocidadeAsa);
        return g;
    }

    // Disco macio de sombra sob o gavião.
    private static MeshInstance3D Sombra()
    {
        MeshInstance3D m = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(2f, 2f) },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 2,
            MaterialOverride = new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://shaders/shadow_blob.gdshader"),
            },
        };
        return m;
    }

    // Loga para onde o bico aponta (leste/norte) para a direção pedida.
    public void Diagnostico(int direcaoPedida)
    {
        if (_voo == null || _corpo == null)
        {
            return;
        }
        Vector3 r = _voo.Basis * _corpo.Basis * Vector3.Right;
        Log.Info($"[gaviao] dir={direcaoPedida} bico leste={r.X:0.00} norte={r.Z:0.00}");
    }

    // Gira o corpo (não o nó do voo) para a direção plana do servidor.
    public void Apontar(int direcaoServidor, double delta)
    {
        // The direction is wrapped into 0..7 first, so negatives work, then mirrored, with the
        // outer %8 keeping 0 at 0. For example, 3 gives 5, -1 gives 1 and 0 gives 0.
        _corpo?.Virar((8 - (direcaoServidor % 8 + 8) % 8) % 8, delta);
    }

    public override void _Process(double delta)
    {
        _tempo += delta;
        AjustesGaviao.Conferir();
        // _versao starts at -1, so the first frame always applies the wing speed.
        if (_versao != AjustesGaviao.Versao)
        {
            _versao = AjustesGaviao.Versao;
            _corpo?.Velocidade(AjustesGaviao.VelocidadeAsa);
        }

        float mult = AjustesGaviao.Tamanho;
        if (_corpo != null && !Mathf.IsEqualApprox(_corpo.Scale.X, mult))
        {
            _corpo.Scale = Vector3.One * mult;
        }

        float y = AjustesGaviao.Altura + Mathf.Sin((float)_tempo * AjustesGaviao.Ritmo) * AjustesGaviao.Balanco;
        if (_voo != null)
        {
            // Height goes in as negative Y, the same sign convention NaAgua uses for the water
            // level.
            _voo.Position = new Vector3(0f, -y, 0f);
            _voo.Rotation = new Vector3(0f, Mathf.DegToRad(AjustesGaviao.Giro), 0f);
        }

        if (_sombra != null)
        {
            // A sombra fica debaixo do gavião, cresce e clareia conforme ele sobe.
            _sombra.Position = Vector3.Zero;
            // With Tamanho 1 and y 2 this gives 0.45 * 1.1 = 0.495, so the 2x2 plane is about 0.99
            // wide.
            float r = mult * 0.45f * (0.9f + y * 0.1f);
            _sombra.Scale = new Vector3(r, 1f, r);
            // At y 0 the strength is 0.4, and from y 5.2 up it stays at the 0.14 floor.
            _sombra.SetInstanceShaderParameter(SN.De("strength"), Mathf.Clamp(0.4f - y * 0.05f, 0.14f, 0.4f));
            _sombra.Visible = !NaAgua();
        }
    }
}
