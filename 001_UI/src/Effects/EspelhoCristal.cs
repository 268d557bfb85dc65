using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.World;

namespace EvneVik.Effects;

/// <summary>
/// O efeito do Espelho de Cristal: uma cúpula de cristal desenhada num quadro voltado para a
/// câmera, com os quadros PNG de assets/efeitos/espelho/. O cliente mostra os quadros de
/// abertura, repete o miolo até a hora de quebrar e termina com o desfecho.
/// </summary>
public partial class EspelhoCristal : Node3D
{
	private const int Repete0 = 20;    // início do miolo da dança, em repetição
	private const int Quebra0 = 33;    // gota, fissuras, queda
	private const int Quebra1 = 40;    // restam pedaços voando e centelhas
	private const double Intervalo = 0.055;    // ~18 quadros por segundo

	/// <summary>
	/// Frames are loaded once and shared by every mirror; a missing PNG leaves a null slot, and
	/// that frame keeps the previous texture.
	/// </summary>
	private static Texture2D[] _quadros;

	private MeshInstance3D _tela;
	private StandardMaterial3D _mat;
	private int _mostrado = -1;
	private double _tempo;
	private bool _quebrando;

	private static Texture2D[] Quadros()
	{
		if (_quadros != null)
			return _quadros;
		// Slot i holds quadro_(i+1).png, so frames 0 to 39 map to files 01 to 40.
		var vetor = new Texture2D[Quebra1];
		string dir = ClientConfig.Fora("assets/efeitos/espelho");
		for (int i = 0; i < Quebra1; i++)
		{
			string arq = Path.Combine(dir, $"quadro_{i + 1:00}.png");
			if (File.Exists(arq))
				vetor[i] = ImageTexture.CreateFromImage(Image.LoadFromFile(arq));
		}
		return _quadros = vetor;
	}

	/// <summary>Abre o espelho na célula do mapa. Ele só quebra e some depois de Fechar.</summary>
	public static EspelhoCristal Abrir(MapView mapa, float cellX, float cellY, float largura = 17f)
	{
		// Without a map nothing is created and callers get null.
		if (mapa == null)
			return null;
		var disco = new EspelhoCristal();
		mapa.Root.AddChild(disco);
		disco.Position = mapa.RoPosition(cellX, cellY);
		disco.Montar(largura);
		return disco;
	}

	private void Montar(float largura)
	{
		// Keeps a 240:256 ratio before shrinking: width 17 gives height about 18.13, then 14.14
		// after the 0.78 factor.
		float alt = largura * (256f / 240f);
		// a altura é encolhida; a largura fica a pedida
		const float encolhe = 0.78f;
		alt *= encolhe;
		_mat = new StandardMaterial3D
		{
			AlbedoTexture = Quadros()[0],
			AlbedoColor = new Color(1, 1, 1, 0.5f),     // a cúpula é translúcida, não é chapada
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
			BillboardKeepScale = true,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
			NoDepthTest = false,
			DisableReceiveShadows = true
		};
		_tela = new MeshInstance3D
		{
			Mesh = new QuadMesh { Size = new Vector2(largura, alt) },
			MaterialOverride = _mat,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			Position = new Vector3(0, -alt * 0.45f, 0),     // ancorado abaixo do ponto da célula
			Name = "Cupula"
		};
		AddChild(_tela);
	}

	/// <summary>Recomeça a animação do início.</summary>
	public void ReiniciarTempo() => _tempo = 0;

	/// <summary>Encerra a dança; a cúpula quebra e some em seguida.</summary>
	public void Fechar()
	{
		if (_quebrando)
			return;
		_quebrando = true;
		_tempo = 0;
	}

	public override void _Process(double delta)
	{
		_tempo += delta;
		int quadro;
		if (_quebrando)
		{
			// Breaking restarts the clock at frame 33 and frees the node once frame 40 is reached,
			// about 0.39 s later.
			quadro = Quebra0 + (int)(_tempo / Intervalo);
			if (quadro >= Quebra1)
			{
				QueueFree();
				return;
			}
		}
		else
		{
			quadro = (int)(_tempo / Intervalo);
			// Past the opening, frames 20 to 32 loop: frame 33 shows 20 again and 34 shows 21.
			if (quadro >= Quebra0)
				quadro = Repete0 + (quadro - Repete0) % (Quebra0 - Repete0);   // mantém dançando
		}
		// The material changes only when the frame changes; _Process runs every render frame but
		// frames advance every 55 ms.
		if (quadro == _mostrado)
			return;
		_mostrado = quadro;
		var tex = Quadros()[Mathf.Clamp(quadro, 0, Quebra1 - 1)];
		if (tex != null)
			_mat.AlbedoTexture = tex;
	}
}
