/*
 * Refreshes everything after a band, search or selection change: tab states, list, monster frames
 * and buttons, which show only with a selection.
 */
using Godot;
using EvneVik.Resources;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow
	{
		private void AtualizarTudo()
		{
			for (int i = 0; i < _botoesLivro.Count; i++)
			{
				_botoesLivro[i].Ligada = i == _cap && _busca.Length == 0;
				_botoesLivro[i].DoNivel = i == FaixaDoNivel(_nivel);
				_botoesLivro[i].QueueRedraw();
			}
			MontarLista();
			MontarBichos();
			_livro.QueueRedraw();
			_viajar.QueueRedraw();
			_marcar.QueueRedraw();
			_viajar.Visible = _marcar.Visible = Sel() != null;
		}
	}
}
