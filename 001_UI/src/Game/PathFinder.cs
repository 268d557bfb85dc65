/*
 * Grid route search on a Gat map in two forms. Find is a budgeted A* over .NET's PriorityQueue.
 * FindOficial reproduces the server's search with its own binary heap, a 149-node pool and a fixed
 * neighbour order, so ties resolve the same way. ServidorAceita decides whether a path of a given
 * length passes, using LinhaReta for the straight-line test. DirStep, ServerDir and ActDir convert
 * between step offsets and direction indices. Each search keeps its state in a struct passed by
 * ref to its helpers, so calls share nothing.
 */
using System.Collections.Generic;
using Godot;
using EvneVik.Formats;

namespace EvneVik.Game;

/// <summary>A* em grade. Um passo por celula; diagonal exige as adjacentes
/// livres (sem cortar esquina).</summary>
public static class PathFinder
{
    public const int MaxWalkPath = 32;

    // Quem decide é o SERVIDOR: caminho <= 14 sempre passa; acima disso passa
    // se for <= 17 e a linha reta entre origem e destino for caminhável.
    public static bool ServidorAceita(Gat gat, int x0, int y0,
        List<Vector2I> caminho, bool voando = false)
    {
        // An empty path is rejected and 1 to 14 cells always pass. For 15 to 17 cells, every cell
        // on the straight line from the origin to the last cell must be walkable, or only in
        // bounds when flying. Example: a 16-cell path to (10,2) passes only if all of
        // LinhaReta(x0,y0,10,2) is free.
        if (caminho == null || caminho.Count == 0) return false;
        if (caminho.Count <= 14) return true;
        if (caminho.Count > 17) return false;
        var final = caminho[^1];
        foreach (var c in LinhaReta(x0, y0, final.X, final.Y))
            if (voando ? !gat.InBounds(c.X, c.Y) : !gat.IsWalkable(c.X, c.Y))
                return false;
        return true;
    }

    /// <summary>Linha (exclui origem, inclui destino), limitada a 64 células.</summary>
    public static List<Vector2I> LinhaReta(int x0, int y0, int x1, int y1)
    {
        var r = new List<Vector2I>();
        int x = x0, y = y0;
        // The line stops after 64 cells even if the target is not reached.
        while ((x != x1 || y != y1) && r.Count < 64)
        {
            // Each axis moves one step toward the target independently, so the line runs
            // diagonally first and then straight. Example: (0,0) to (3,1) yields (1,1), (2,1),
            // (3,1).
            x += System.Math.Sign(x1 - x);
            y += System.Math.Sign(y1 - y);
            r.Add(new Vector2I(x, y));
        }
        return r;
    }

    // (x0,y0) exclusivo; retorna células até (x1,y1) inclusivo.
    public static List<Vector2I> Find(Gat gat, int x0, int y0, int x1, int y1,
        int maxLen = 64, int maxExpand = 20000, bool voando = false)
    {
        var s = new __Grade { voando = voando, gat = gat, ex = x1, ey = y1 };
        List<Vector2I> path = new();
        // The result is an empty list here, and the same empty list comes back for an unreachable
        // target or an exhausted budget.
        if (x0 == s.ex && y0 == s.ey) return path;

        // Não alcançável: não busca outro alvo nem desvia — desiste.
        if (!InGat(s.ex, s.ey, ref s)) return path;

        // Costs are scaled by 10: 10 for an orthogonal step and 14 for a diagonal one. best holds
        // the lowest known g per cell key, and came holds each cell's parent key.
        var open = new PriorityQueue<(int x, int y), int>();
        var best = new Dictionary<int, int>();
        var came = new Dictionary<int, int>();
        best[Key(x0, y0)] = 0;
        open.Enqueue((x0, y0), H(x0, y0, ref s));
        int expandidos = 0;
        // The counter also counts stale queue entries, so maxExpand limits dequeues, not distinct
        // cells.
        while (open.Count > 0 && expandidos++ < maxExpand)
        {
            var cur = open.Dequeue();
            int cx = cur.x, cy = cur.y;
            int ckey = Key(cx, cy);
            // The goal is tested on dequeue, not on enqueue.
            if (cx == s.ex && cy == s.ey)
            {
                int k = ckey;
                // Walks parent keys back to the start and unpacks x from the low 16 bits and y
                // from the high bits. The start cell itself is never added.
                while (k != Key(x0, y0))
                {
                    path.Add(new Vector2I(k & 0xFFFF, k >> 16));
                    k = came[k];
                }
                path.Reverse();
                return path;
            }
            // Reads the current best g, which may be lower than the g the entry was queued with.
            int g = best[ckey];
            // Length is measured in tenths. Example: with maxLen 64, g = 650 gives 65 > 64, and
            // the cell is not expanded. A diagonal step counts as 1.4 cells.
            if (g / 10 > maxLen) continue;
            for (int dy2 = -1; dy2 <= 1; dy2++)
            for (int dx2 = -1; dx2 <= 1; dx2++)
            {
                if (dx2 == 0 && dy2 == 0) continue;
                int nx = cx + dx2, ny = cy + dy2;
                if (!InGat(nx, ny, ref s)) continue;
                // A diagonal step needs both orthogonally adjacent cells passable, so the route
                // never cuts a corner.
                if (dx2 != 0 && dy2 != 0
                    && (!InGat(cx + dx2, cy, ref s) || !InGat(cx, cy + dy2, ref s)))
                    continue;
                int ng = g + (dx2 != 0 && dy2 != 0 ? 14 : 10);
                int nkey = Key(nx, ny);
                // Only a strictly cheaper g replaces a known cell; ties keep the first parent.
                if (best.TryGetValue(nkey, out int prev) && prev <= ng) continue;
                best[nkey] = ng;
                came[nkey] = ckey;
                open.Enqueue((nx, ny), ng + H(nx, ny, ref s));
            }
        }
        return path;
    }

    /// <summary>Chave da célula.</summary>
    internal static int Key(int x, int y) => x | (y << 16);
    /// <summary>
    /// Walkability on foot; flying only needs the cell to be inside the map.
    /// </summary>
    static bool InGat(int x, int y, ref __Grade s)
        => !s.voando ? s.gat.IsWalkable(x, y) : s.gat.InBounds(x, y);
    /// <summary>
    /// Manhattan distance times 10. For an offset of (1,1) it gives 20, while one diagonal step
    /// costs 14, so the search leans toward the target rather than strictly minimizing cost.
    /// </summary>
    static int H(int x, int y, ref __Grade s) => 10 * (System.Math.Abs(s.ex - x) + System.Math.Abs(s.ey - y));

    // ----- Rota igual a do servidor -----
    //
    // Heap próprio com "f > f" (retorna false no empate), na ordem exata de inserção
    // quando as chaves são iguais. O PriorityQueue do .NET não garante desempate estável.
    static readonly (int dx, int dy, int g)[] __Vizinho =
        { (1,-1,14),(1,0,10),(1,1,14),(0,1,10),(-1,1,14),(-1,0,10),(-1,-1,14),(0,-1,10) };

    /// <summary>
    /// Maps a cell to its node index through the memo keyed by y*Width+x, creating the node with
    /// parent -1 on first use. Returns -1 once 149 nodes exist, which makes Insere fail.
    /// </summary>
    static int _Calc(int x, int y, ref __Search s)
    {
        int k = y * s.gat.Width + x;
        if (s.memo.TryGetValue(k, out var i)) return i;
        if (s.nos.Count >= 149) return -1;
        s.nos.Add(new __No { x = x, y = y, parent = -1 });
        return s.memo[k] = s.nos.Count - 1;
    }

    /// <summary>
    /// True only when a's f is strictly greater, so equal f never swaps and the earlier-inserted
    /// node stays closer to the top.
    /// </summary>
    static bool Best(int a, int b, ref __Search s) => s.nos[a].f > s.nos[b].f;

    /// <summary>
    /// Sifts up: parents with larger f move down into the hole, then item is written at the final
    /// slot.
    /// </summary>
    static void Up(int pos, int item, ref __Search s)
    {
        while (pos > 0)
        {
            int parent = (pos - 1) >> 1;
            if (!Best(s.open[parent], item, ref s)) break;
            s.open[pos] = s.open[parent];
            pos = parent;
        }
        s.open[pos] = item;
    }

    static void Push(int item, ref __Search s)
    {
        s.open.Add(item);
        // A single element is already a valid heap.
        if (s.open.Count >= 2) Up(s.open.Count - 1, item, ref s);
    }

    /// <summary>
    /// Pops the smallest f. The hole left at the root is pushed down to a leaf, always taking the
    /// child with the smaller f; on equal f the right child wins. The last item is then placed
    /// there and sifted up.
    /// </summary>
    static int Best0(ref __Search s)
    {
        int best = s.open[0];
        int last = s.open.Count - 1;
        if (last >= 1)
        {
            int item = s.open[last];
            // The popped root is parked in the last slot, which RemoveAt drops at the end.
            s.open[last] = best;
            int pos = 0, leaf = 0;
            int half = (last - 1) >> 1;
            while (leaf < half)
            {
                leaf = 2 * leaf + 2;
                if (Best(s.open[leaf], s.open[leaf - 1], ref s)) leaf--;
                s.open[pos] = s.open[leaf];
                pos = leaf;
            }
            // When the hole reaches the node whose only child is the left one at last-1, that
            // child moves up and the hole goes to last-1.
            if (leaf == half && last % 2 == 0) { s.open[pos] = s.open[last - 1]; pos = last - 1; }
            Up(pos, item, ref s);
        }
        s.open.RemoveAt(s.open.Count - 1);
        return best;
    }

    static int F2(int x, int y, ref __Search s) => 10 * (System.Math.Abs(s.stepX - x) + System.Math.Abs(s.stepY - y));

    /// <summary>
    /// Relaxes one neighbour of atual. Returns false only when the node pool is exhausted; a
    /// neighbour that is not improved still returns true.
    /// </summary>
    static bool Insere(int atual, int custo, int x, int y, ref __Search s)
    {
        int g = s.nos[atual].g + custo;
        int n = _Calc(x, y, ref s);
        if (n < 0) return false;                 // nós esgotados: a busca falha
        var no = s.nos[n];
        if (no.open != 0)
        {
            // The known route is as cheap or cheaper, so it is kept.
            if (no.g <= g) return true;
            no.parent = atual;
            no.g = g;
            no.f = g + F2(x, y, ref s);
            s.nos[n] = no;
            if (no.open == 1)                    // já está no heap
            {
                int idx = s.open.IndexOf(n);
                // IndexOf is a linear scan. The root needs no sift, so only idx >= 1 moves.
                if (idx >= 1) Up(idx, n, ref s);
            }
            else if (no.open == 2)
            {
                no.open = 1; s.nos[n] = no;
                Push(n, ref s);
            }
            return true;
        }
        no.parent = atual;
        no.g = g;
        no.f = g + F2(x, y, ref s);
        no.open = 1;
        s.nos[n] = no;
        Push(n, ref s);
        return true;
    }

    /// <summary>
    /// desistiu becomes true only when the 149-node pool runs out. A heap that empties without
    /// reaching the target returns an empty path with desistiu false.
    /// </summary>
    public static System.Collections.Generic.List<Godot.Vector2I> FindOficial(
        Gat gat, int x0, int y0, int x1, int y1, out bool desistiu, bool voando = false)
    {
        var s = new __Search { gat = gat, voando = voando, stepX = x1, stepY = y1 };
        desistiu = false;
        System.Collections.Generic.List<Godot.Vector2I> path = new();
        if (x0 == s.stepX && y0 == s.stepY) return path;
        s.nos = new System.Collections.Generic.List<__No>(150);
        s.memo = new System.Collections.Generic.Dictionary<int, int>();
        s.open = new System.Collections.Generic.List<int>();
        int start = _Calc(x0, y0, ref s);
        var n = s.nos[start];
        n.open = 1;
        n.g = 0;
        // The start has g 0, so f equals the Manhattan estimate times 10.
        n.f = 10 * (System.Math.Abs(x0 - x1) + System.Math.Abs(y0 - y1));
        s.nos[start] = n;
        Push(start, ref s);

        while (s.open.Count > 0)
        {
            int atual = Best0(ref s);
            var cur = s.nos[atual];
            if (cur.x == x1 && cur.y == y1)
            {
                // Follows parent indices back to the start, excluding the start cell.
                for (int k = atual; k != start && k >= 0; k = s.nos[k].parent)
                    path.Add(new Godot.Vector2I(s.nos[k].x, s.nos[k].y));
                path.Reverse();
                return path;
            }
            // Neighbours are tried in the __Vizinho order. Because equal f keeps insertion order
            // in the heap, this order decides among equally cheap routes.
            for (int i = 0; i < 8; i++)
            {
                int nx = cur.x + __Vizinho[i].dx, ny = cur.y + __Vizinho[i].dy;
                // Insere runs only when LinhaLivre accepts the step, thanks to short-circuit
                // evaluation.
                if (LinhaLivre(cur.x, cur.y, nx, ny, ref s) && !Insere(atual, __Vizinho[i].g, nx, ny, ref s))
                { desistiu = true; return new List<Vector2I>(); }
            }
            // Nodes are structs copied out of the list, so the node is read again and written back
            // to mark it closed (open = 2).
            cur = s.nos[atual];
            cur.open = 2;
            s.nos[atual] = cur;
        }
        return path;
    }

    // Ordem: N=(0,1) NW=(-1,1) W=(-1,0) SW=(-1,-1) S=(0,-1) SE=(1,-1) E=(1,0) NE=(1,1).
    public static (int x, int y) DirStep(int dir) => ((dir % 8 + 8) % 8) switch
    {
        0 => (0, 1),
        1 => (-1, 1),
        2 => (-1, 0),
        3 => (-1, -1),
        4 => (0, -1),
        5 => (1, -1),
        6 => (1, 0),
        _ => (1, 1),
    };

    /// <summary>
    /// Reduces any offset to its signs and returns the index DirStep uses for that step, so
    /// ServerDir(DirStep(d)) == d for 0 to 7. Example: (3,-5) becomes (1,-1), which gives 5. A zero
    /// offset gives 4.
    /// </summary>
    public static int ServerDir(int dx, int dy)
    {
        dx = System.Math.Sign(dx);
        dy = System.Math.Sign(dy);
        return (dx, dy) switch
        {
            (0, 1) => 0,
            (-1, 1) => 1,
            (-1, 0) => 2,
            (-1, -1) => 3,
            (0, -1) => 4,
            (1, -1) => 5,
            (1, 0) => 6,
            (1, 1) => 7,
            _ => 4,
        };
    }

    /// <summary>
    /// Mirrors the index around 4, modulo 8. Example: 0 becomes 4, 1 becomes 3, and 6 stays 6.
    /// </summary>
    public static int ActDir(int serverDir) => (4 - serverDir + 8) % 8;

    /// <summary>
    /// Parameters for Find: the mode, the map and the target cell.
    /// </summary>
    private struct __Grade
    {
        public bool voando;
        public EvneVik.Formats.Gat gat;
        public int ex, ey;
    }
    /// <summary>
    /// State for FindOficial: memo maps cell index to node index, nos is the node pool, open is the
    /// heap of node indices, and stepX/stepY is the target.
    /// </summary>
    private struct __Search
    {
        public EvneVik.Formats.Gat gat;
        public bool voando;
        public System.Collections.Generic.Dictionary<int, int> memo;
        public System.Collections.Generic.List<__No> nos;
        public System.Collections.Generic.List<int> open;
        public int stepX, stepY;
    }
    /// <summary>
    /// g and f use the same tenths scale as Find, and parent is a node index or -1.
    /// </summary>
    private struct __No
    {
        public int x, y, g, f, open, parent;   // open: 0 nunca na open_list, 1 no heap, 2 já visitado
    }

    /// <summary>
    /// Reads the raw cell type instead of IsWalkable. The top bit is masked off, and types 1 and 5
    /// block walking.
    /// </summary>
    static bool Chao(int x, int y, ref __Search s)
    {
        if (!s.gat.InBounds(x, y)) return false;
        if (s.voando) return true;
        int tipo = s.gat.Types[x + y * s.gat.Width] & int.MaxValue;
        return tipo != 1 && tipo != 5;
    }

    /// <summary>
    /// The destination must be floor. A diagonal step also needs both side cells free, the same
    /// no-corner rule as Find.
    /// </summary>
    static bool LinhaLivre(int x0, int y0, int x1, int y1, ref __Search s)
    {
        if (!Chao(x1, y1, ref s)) return false;
        if (x0 == x1 || y0 == y1) return true;       // ortogonal
        return Chao(x0, y1, ref s) && Chao(x1, y0, ref s);
    }
}
