using Godot;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow
	{
		/// <summary>Miniatura do mapa (bmp da pasta de interface), pelo código do mapa.</summary>
		private static Texture2D Minimapa(string codigo)
		{
			return EvneVik.Resources.ResourceCache.GetTexture(LoginScreen.UiDir + "map\\" + codigo + ".bmp", false);
		}

		/// <summary>Ícone do item de teletransporte, carregado uma única vez.</summary>
		private static Texture2D IconeWarp => _iconeWarp ?? (_iconeWarp = EvneVik.Resources.ResourceCache.GetTexture(LoginScreen.UiDir + "item\\al_warp.bmp", false));
	}
}
