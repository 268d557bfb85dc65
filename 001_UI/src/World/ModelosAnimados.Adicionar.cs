using System.Globalization;
using Godot;
using EvneVik.Formats;

namespace EvneVik.World;

public partial class ModelosAnimados
{
    /// <summary>Põe uma cópia no lote: um grupo por arquivo, tipo e velocidade da animação;
    /// caixa é a da cópia, para o recorte pela câmera.</summary>
    public void Adicionar(string arquivo, Rsm rsm, Rsw.Model m, Transform3D copia, Aabb caixa)
    {
        // Copies that differ in type or speed animate differently, so each combination gets its
        // own group. The invariant culture keeps the speed text the same on every system locale.
        string chave = arquivo + "|" + m.AnimType + "|" + m.AnimSpeed.ToString(CultureInfo.InvariantCulture);
        if (!_grupos.TryGetValue(chave, out var g))
        {
            g = new Grupo { Rsm = rsm, Tipo = m.AnimType, Fps = m.AnimSpeed };
            Preparar(g);
            _grupos[chave] = g;
            _lista.Add(g);
        }
        g.Copias.Add(copia);
        g.Caixas.Add(caixa);
    }
}
