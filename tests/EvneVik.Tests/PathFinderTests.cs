/*
 * Runs PathFinder.Find and PathFinder.FindOficial on small grids built from rows of text, where
 * '#' marks walls. The returned path leaves out the start and ends on the goal. FindOficial also
 * reports through its out flag whether it gave up.
 */
using EvneVik.Formats;
using EvneVik.Game;
using Godot;
using Xunit;

namespace EvneVik.Tests;

public class PathFinderTests
{
    [Fact]
    public void ContornaAParedeSemCortarQuina()
    {
        var gat = Gat.Load(Dados.Gat(".....", "####.", "....."));
        // The walk goes along row 0 to x = 4, which is the only gap in the wall, then back along
        // row 2. It takes no diagonal step past the wall's corner.
        var esperado = new[] { (1, 0), (2, 0), (3, 0), (4, 0), (4, 1), (4, 2), (3, 2), (2, 2), (1, 2), (0, 2) }
            .Select(p => new Vector2I(p.Item1, p.Item2));
        Assert.Equal(esperado, PathFinder.Find(gat, 0, 0, 0, 2));
        Assert.Equal(esperado, PathFinder.FindOficial(gat, 0, 0, 0, 2, out bool desistiu));
        Assert.False(desistiu);
    }

    [Theory, InlineData(0, 2), InlineData(1, 1)]   // atras da parede / alvo na parede
    public void SemCaminho(int x, int y)
    {
        var gat = Gat.Load(Dados.Gat("...", "###", "..."));
        Assert.Empty(PathFinder.Find(gat, 0, 0, x, y));
        Assert.Empty(PathFinder.FindOficial(gat, 0, 0, x, y, out bool desistiu));
        Assert.False(desistiu);
    }

    [Fact]
    public void RotaDoServidorDesisteQuandoAcabamOsNos()
    {
        // A full wall on row 9 shuts off row 10. Unlike SemCaminho, the larger open area makes
        // FindOficial give up, and it sets the flag.
        var linhas = Enumerable.Repeat(new string('.', 20), 9).Append(new string('#', 20)).Append(new string('.', 20));
        Assert.Empty(PathFinder.FindOficial(Gat.Load(Dados.Gat(linhas.ToArray())), 0, 0, 0, 10, out bool desistiu));
        Assert.True(desistiu);
    }
}
