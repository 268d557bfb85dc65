/*
 * Rebuilds the map list from the current filter and wires each row's click to select it and
 * refresh the monster frames, scroll page and buttons.
 */
using Godot;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow
	{
		/// <summary>Lista de mapas (lado esquerdo do pergaminho): faixa atual, busca ou favoritos.</summary>
		private void MontarLista()
		{
			foreach (var n in _lista.GetChildren(false)) n.QueueFree();
			var lista = Filtrados();
			for (int k = 0; k < lista.Count; k++)
			{
				var row = new Linha(this, lista[k]) { CustomMinimumSize = new Vector2(_rolagem.Size.X - 10, 46), Escolhida = k == _sel };
				// The loop counter is shared by every lambda, so each row captures its own copy;
				// the click marks as chosen only the row holding that entry.
				int ki = k;
				row.AoClicar = () => { _sel = ki; foreach (Node n in _lista.GetChildren(false)) if (n is Linha r) { r.Escolhida = r.Item == lista[ki]; r.QueueRedraw(); } MontarBichos(); _livro.QueueRedraw(); _viajar.QueueRedraw(); _marcar.QueueRedraw(); };
				_lista.AddChild(row);
			}
			_rolagem.ScrollVertical = 0;
		}
	}
}
