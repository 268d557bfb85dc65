using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using static EvneVik.Core.ClientConfig;

namespace EvneVik.UI;

/// Imagens da barra de HP/SP (assets/hpbar/hp1..20 e sp1..20), carregadas sob demanda.
public static class BarTextures
{
	private static Texture2D[] cacheHp, cacheSp;
	private static Texture2D[] CarregarQuadros(string prefixo)
	{
		Texture2D[] quadros = new Texture2D[21];
		for (int nivel = 1; nivel <= 20; nivel++)
		{
			string caminho = Fora($"assets/hpbar/{prefixo}{nivel}.png");
			if (!System.IO.File.Exists(caminho)) continue;
			Image img = Image.LoadFromFile(caminho);
			if (img != null) quadros[nivel] = ImageTexture.CreateFromImage(img);
		}
		return quadros;
	}
	public static Texture2D[] Hp => cacheHp ?? (cacheHp = CarregarQuadros("hp"));
	public static Texture2D[] Sp => cacheSp ?? (cacheSp = CarregarQuadros("sp"));
	/// Desenha a barra levada pela proporcao (0..1) dentro de um retangulo de tela: recorta
	/// a regiao da imagem (coordenadas-fonte) e estica na area prevista (coordenadas-tela).
	public static bool DrawFill(CanvasItem ci, Rect2 dest, float ratio, bool sp)
	{
		Texture2D tex = (sp ? Sp : Hp)[20];
		if (tex == null) return false;
		ratio = Mathf.Clamp(ratio, 0f, 1f);
		if (ratio <= 0.002f) return true;
		Vector2 tam = tex.GetSize();
		ci.DrawTextureRectRegion(tex, new Rect2(dest.Position, new Vector2(dest.Size.X * ratio, dest.Size.Y)),
			new Rect2(0, 0, tam.X * ratio, tam.Y), null, false, true);
		return true;
	}
}

/// <summary>
/// Janela de Bonus de Equip (V3): lista os bonus calculados para as partes equipadas,
/// separados por categoria em abas ("Tudo" mostra todas).
/// </summary>
public partial class BonusEquipWindow : ThemedWindow
{
	private const float Largura = 404f;
	private const float Altura = 460f;
	private const float AlturaBotao = 26f;
	private const float AlturaLinha = 20f;

	private static BonusEquipWindow Atual;
	private int _aba;                      // 0 = tudo, n = categoria n
	private VBoxContainer _lista;
	private readonly List<Button> abas = new();
	private bool _sujo = true;             // recalcula ao abrir e quando o inventario muda
	private double _relogio = 2;

	public static void Alternar(Node perto)
	{
		if (Atual != null && Godot.GodotObject.IsInstanceValid(Atual)) { Atual.Close(); return; }
		if (perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control raiz) return;
		BonusEquipWindow janela = new() { V3 = true, Title = Lang.T("Bonus de Equip") };
		Atual = janela;
		raiz.AddChild(janela);
		janela.Montar();
	}

	private void Montar()
	{
		Size = new Vector2(404, 460);
		BonusEquip.Carregar();

		List<string> nomes = new() { Lang.T("Tudo") };
		foreach (BonusEquip.Categoria cat in BonusEquip.Categorias) nomes.Add(BonusEquip.Traducao(cat.Nome));
		// as abas refluem (HFlow) para caber na largura sem vazar do quadro
		HFlowContainer tabs = new() { Position = new Vector2(10, 34), Size = new Vector2(384, 56) };
		tabs.AddThemeConstantOverride("h_separation", 4);
		tabs.AddThemeConstantOverride("v_separation", 4);
		AddChild(tabs);
		for (int i = 0; i < nomes.Count; i++)
		{
			int idx = i;
			Button b = EstiloV3.BotaoV3(nomes[i], () => { _aba = idx; _sujo = true; });
			b.CustomMinimumSize = new Vector2(92, 26);
			// textos longos (alemao etc.) cortam no botao em vez de estourar o quadro/sobrepor
			b.ClipText = true;
			b.AddThemeFontSizeOverride("font_size", 11);
			tabs.AddChild(b);
			abas.Add(b);
		}

		float topo = 98;
		ScrollContainer scroll = new() { Position = new Vector2(10, topo),
			Size = new Vector2(384, 460 - topo - 12),
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		AddChild(scroll);
		_lista = new VBoxContainer { CustomMinimumSize = new Vector2(370, 0) };
		_lista.AddThemeConstantOverride("separation", 1);
		scroll.AddChild(_lista);

		Inventory.Changed += Sujar;       // item equipado/desequipado: recalcula na hora
		Open();
	}

	private void Sujar() => _sujo = true;

	public override void _Process(double delta)
	{
		base._Process(delta);
		// o resultado pode mudar sem tocar no inventario: revalida de vez em quando
		if ((_relogio -= delta) <= 0) { _relogio = 2; _sujo = true; }
		if (!_sujo || !Visible) return;
		_sujo = false;
		Encher();
	}

	private void Encher()
	{
		foreach (Node filho in _lista.GetChildren()) filho.QueueFree();
		for (int i = 0; i < abas.Count; i++)
			abas[i].Modulate = i == _aba ? new Color(1, 1, 1) : new Color(1, 1, 1, 0.55f);
		if (!BonusEquip.Pronto)
		{
			_lista.AddChild(MakeLabel(Lang.T("Os dados desta janela nao estao no jogo.")
				+ (BonusEquip.Problema != null ? " (" + BonusEquip.Problema + ")" : ""), 12,
				color: EstiloV3.Apagado));
			return;
		}
		List<BonusEquip.Resultado>[] por = BonusEquip.Calcular();
		int n = 0;
		for (int g = 0; g < por.Length; g++)
		{
			if (_aba != 0 && _aba != g + 1) continue;
			foreach (BonusEquip.Resultado r in por[g])
			{
				HBoxContainer linha = new() { CustomMinimumSize = new Vector2(0, 20) };
				linha.AddThemeConstantOverride("separation", 8);
				Label valor = MakeLabel(r.Valor, 12, bold: true, color: new Color("2f6fd6"));
				valor.CustomMinimumSize = new Vector2(64, 20);
				valor.HorizontalAlignment = HorizontalAlignment.Right;
				Label texto = MakeLabel(r.Texto, 12, color: EstiloV3.Tinta);
				texto.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				texto.AutowrapMode = TextServer.AutowrapMode.WordSmart;   // textos longos quebram
				linha.AddChild(valor);
				linha.AddChild(texto);
				if (n++ % 2 == 1)       // zebrada: linhas alternadas com uma camada de fundo
				{
					PanelContainer faixa = new();
					faixa.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(
						EstiloV3.C("dfd8d2"), EstiloV3.C("dfd8d2"), 0, 4));
					faixa.AddChild(linha);
					_lista.AddChild(faixa);
				}
				else
				{
					_lista.AddChild(linha);
				}
			}
		}
		if (n == 0)
			_lista.AddChild(MakeLabel(Lang.T("Nenhum bonus nesta aba."), 12, color: EstiloV3.Apagado));
	}

	public override void Close()
	{
		Inventory.Changed -= Sujar;
		base.Close();
		if (Atual == this) Atual = null;
		QueueFree();
	}
}
