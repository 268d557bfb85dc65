/*
 * Shows a fish album window whose data lives in static fields filled by text messages parsed in
 * Mensagem. Alternar either closes the open window or sets aguarda and invokes Pedir, so the next
 * "<PXA>" reply opens the window even if its open flag is 0. Abrir places one instance under the
 * "HudRoot" node, Montar builds sprite previews and tooltip areas, and Atualizar tints them and
 * fills the tooltips. While the window is visible, _Process advances _t and requests a redraw each
 * frame, so _Draw repaints the bubbles, progress bars, rarity rows, cards and reward panel.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneVik.UI;

public partial class AlbumPeixesWindow : ThemedWindow
{
    private const int Colunas = 7;
    /// <summary>
    /// Layout constants in pixels, which the helpers below combine. GradeX = 12+96+8 = 116 and
    /// GradeY = 34+54+10 = 98. PainelX = 116 + 7*118 + 6*8 + 14 = 1004, so the window is
    /// 1004+230+12 = 1246 wide and 98 + 4*112 - 8 + 14 = 552 tall.
    /// </summary>
    private const float Gx = 12, Gy = 54, Lado = 96, Alt = 118, GapIlha = 104;
    private const float Mg = 8, Rt = 70, Rp = 230, Rt2 = 196;
    /// <summary>
    /// Bit index in spins that DesenharPremios reads to decide whether the completion reward was
    /// already received.
    /// </summary>
    private const int TRecompensa = 4;
    /// <summary>
    /// The single open window; Close resets it to null only when it still points to the closing
    /// instance.
    /// </summary>
    private static AlbumPeixesWindow inst;
    public static Action Pedir;
    public static Node Perto;
    private static bool aguarda;
    /// <summary>
    /// Bit i set means fish i has been caught; the 27 fish fit within the bits of an int.
    /// </summary>
    private static int mascara;
    private static int spins;
    private static int nivel = 1;
    /// <summary>
    /// Per-fish catch counts from the last "&lt;PXA&gt;" message, shown in the tooltips and as the
    /// "x" badge.
    /// </summary>
    private static readonly int[] bichos = new int[27];
    /// <summary>
    /// Indexes announced by "&lt;PXN&gt;" messages; their cards show a pulsing badge until Close
    /// clears the set.
    /// </summary>
    private static readonly HashSet<int> novidades = new();
    /// <summary>
    /// Indexed by Raridade; the card colours, and the first four entries also colour the rarity
    /// labels.
    /// </summary>
    internal static readonly Color[] cores = new[] { EstiloV3.C("9ad7ec"), EstiloV3.C("3bd17a"), EstiloV3.C("1f7ed0"), EstiloV3.C("ffa62b"), EstiloV3.C("ff6ec7") };
    private readonly SpritePreview[] _bichos = new SpritePreview[27];
    private readonly Control[] _dicas = new Control[27];
    private double _t;
    private static float Topo() => 34f;
    private static float GradeX() => Gx + Lado + Mg;
    private static float GradeY() => Topo() + Gy + 10f;
    private static float PainelX() => GradeX() + Colunas * Alt + (Colunas - 1) * Mg + 14f;
    private static float LarguraTotal() => PainelX() + Rp + Gx;
    private static float AltTotal() => GradeY() + 4 * (GapIlha + Mg) - Mg + 14f;
    public static bool Aberta => inst != null && GodotObject.IsInstanceValid(inst) && inst.Visible;
    /// <summary>
    /// Valid for i from 0 to 26; for example, a mask of 5 (binary 101) marks fish 0 and 2 as
    /// caught.
    /// </summary>
    public static bool Pescado(int i) => (mascara & (1 << i)) != 0;
    private static int QuantosPescados()
    {
        int n = 0;
        for (int i = 0; i < 27; i++)
        {
            if (Pescado(i))
            {
                n++;
            }
        }

        return n;
    }

    public static void Alternar()
    {
        if (Aberta)
        {
            inst.Close();
            return;
        }

        // Records that the player asked for the album, so Mensagem opens the window when the reply
        // arrives.
        aguarda = true;
        Pedir?.Invoke();
    }

    /// <summary>
    /// Returns true when the text was one of this window's messages, even if its contents were
    /// invalid, and false otherwise.
    /// </summary>
    public static bool Mensagem(string texto)
    {
        if (texto == null)
        {
            return false;
        }

        if (texto.StartsWith("<PXN>"))
        {
            // An index outside 0..26 or a number that does not parse is dropped, but the message
            // still counts as handled.
            if (int.TryParse(texto[5..].Trim(), out int n) && n is >= 0 and < 27)
            {
                novidades.Add(n);
                NovoPeixe.Mostrar(Perto, n);
            }

            return true;
        }

        if (!texto.StartsWith("<PXA>"))
        {
            return false;
        }

        // The payload has five colon-separated fields: open flag, caught mask, spins bits, level,
        // and comma-separated counts. For example, "1:5:0:3:2,1" opens the album with fish 0 and 2
        // caught at level 3, and sets the counts to 2 and 1 with all other counts at 0.
        string[] p = texto[5..].Split(':');
        if (p.Length < 5)
        {
            return true;
        }

        bool abrir = p[0].Trim() == "1";
        // When parsing fails, TryParse writes 0, so a bad field clears the mask and the spins
        // bits.
        int.TryParse(p[1], out mascara);
        int.TryParse(p[2], out spins);
        // An invalid or non-positive level keeps the previous value.
        if (int.TryParse(p[3], out int niv) && niv > 0)
        {
            nivel = niv;
        }

        string[] cts = p[4].Split(',');
        for (int i = 0; i < bichos.Length; i++)
        {
            bichos[i] = i < cts.Length && int.TryParse(cts[i].Trim(), out int v) ? v : 0;
        }

        // An open window is only refreshed. A closed one opens when the flag is set or a request
        // is pending, and the pending request is cleared either way.
        if (Aberta)
        {
            inst.Atualizar();
        }
        else if (abrir || aguarda)
        {
            Abrir();
        }

        aguarda = false;
        return true;
    }

    private static void Abrir()
    {
        // Perto supplies the scene tree. Without a valid node inside the tree, or without a
        // "HudRoot" node, nothing opens and no error is raised.
        if (Perto == null || !GodotObject.IsInstanceValid(Perto) || !Perto.IsInsideTree())
        {
            return;
        }

        Control hud = Perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        if (hud == null)
        {
            return;
        }

        AlbumPeixesWindow janela = new AlbumPeixesWindow { Title = Lang.T("Album de Peixes"), V3 = true };
        inst = janela;
        // The window is added to the HUD before Montar so that the children it creates belong to a
        // node in the tree. Atualizar must follow Montar because it fills the tooltip controls
        // that Montar creates.
        hud.AddChild(janela);
        janela.Montar();
        janela.Atualizar();
        janela.Open();
        // Deferred until after the window has been opened and laid out; the window is recentred,
        // clamped at 0, if any edge falls outside the viewport.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(janela))
            {
                return;
            }

            Vector2 vp = UiTheme.ViewSize(janela);
            Vector2 p = janela.Position;
            if (p.X + janela.Size.X > vp.X || p.Y + janela.Size.Y > vp.Y || p.X < 0 || p.Y < 0)
            {
                janela.Position = new Vector2(Mathf.Max(0, (vp.X - janela.Size.X) / 2), Mathf.Max(0, (vp.Y - janela.Size.Y) / 2));
            }
        }).CallDeferred();
    }

    public override void Close()
    {
        base.Close();
        novidades.Clear();
        QueueFree();
        if (inst == this)
        {
            inst = null;
        }
    }

    /// <summary>
    /// Index 26 is the special card at the top of the right panel, 230 by 196. Every other fish
    /// sits in its rarity's row, in the column given by its offset from the first index of that
    /// rarity. For example, column 2 of row 1 gives x = 116 + 2*126 = 368 and y = 98 + 112 = 210.
    /// </summary>
    private static Rect2 Cartao(int i)
    {
        if (i == 26)
        {
            return new Rect2(PainelX(), GradeY(), Rp, Rt2);
        }

        int rari = PeixesDoAlbum.Lista[i].Raridade;
        int col = i - PeixesDoAlbum.Inicio[rari];
        return new Rect2(GradeX() + col * (Alt + Mg), GradeY() + rari * (GapIlha + Mg), Alt, GapIlha);
    }

    private void Montar()
    {
        Size = new Vector2(LarguraTotal(), AltTotal());
        for (int i = 0; i < 27; i++)
        {
            int idx = i;
            Rect2 r = Cartao(i);
            bool especial = i == 26;
            // The sprite area is inset 6 pixels into the card and is 140 tall on the special card
            // and 70 tall elsewhere, which leaves room for the name underneath.
            Rect2 area = new(r.Position + new Vector2(6f, 6f), new Vector2(r.Size.X - 12f, especial ? 140f : 70f));
            string job = ClientData.JobSpriteName(PeixesDoAlbum.Lista[i].Job);
            if (job != null)
            {
                // idx is a copy made for this iteration, so each callback tints its own fish.
                // Tinting runs only when the callback reports true, because a fish whose job has
                // no sprite name gets no preview.
                _bichos[i] = EstiloV3.Bicho(this, job, area, b => { if (b) { Tingir(idx); } });
            }

            // An invisible control laid over the whole card carries the tooltip, and Pass lets
            // mouse input through to the controls underneath.
            Control dica = new() { Position = r.Position, Size = r.Size, MouseFilter = MouseFilterEnum.Pass };
            AddChild(dica);
            _dicas[i] = dica;
        }
    }

    private void Tingir(int i)
    {
        SpritePreview sp = _bichos[i];
        if (sp?.Sprite != null)
        {
            // Full light for caught fish; the dark tint leaves uncaught fish as silhouettes.
            sp.Sprite.LuzDoChao = Pescado(i) ? Vector3.One : new Vector3(0.03f, 0.07f, 0.13f);
        }
    }

    private void Atualizar()
    {
        for (int i = 0; i < 27; i++)
        {
            Tingir(i);
            PeixesDoAlbum.Peixe p = PeixesDoAlbum.Lista[i];
            if (_dicas[i] != null)
            {
                // A caught fish shows its name, rarity, description and catch count. An uncaught
                // one shows "???" and its hint, or a fixed default text when it has no hint.
                _dicas[i].TooltipText = Pescado(i)
                    ? Lang.T(p.Nome) + "  (" + Lang.T(PeixesDoAlbum.Raridades[p.Raridade]) + ")\n" + Lang.T(p.Descricao)
                        + "\n" + Lang.F("Pescados: {0}", bichos[i])
                    : "???\n" + Lang.T(p.Dica ?? "Pesque na Praia da Pescaria para descobrir este peixe.");
            }
        }

        QueueRedraw();
    }

    public override void _Input(InputEvent e)
    {
        // Escape closes the window and marks the event handled so that it does not reach other
        // handlers.
        if (Visible && e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Process(double delta)
    {
        if (!Visible)
        {
            return;
        }

        // _t drives the bubble, badge and border animations, which is why the window redraws every
        // frame while visible.
        _t += delta;
        QueueRedraw();
    }

    /// <summary>
    /// Appends the first point again so that DrawPolyline closes the outline.
    /// </summary>
    private static Vector2[] Fechado(Vector2[] pts)
    {
        Vector2[] o = new Vector2[pts.Length + 1];
        pts.CopyTo(o, 0);
        o[^1] = pts[0];
        return o;
    }

    public override void _Draw()
    {
        base._Draw();
        Rect2 area = new(12f, Topo(), LarguraTotal() - 24f, AltTotal() - Topo() - 12f);
        Vector2[] tela = EstiloV3.Cantos(area, 10f);
        DrawPolygon(tela, EstiloV3.Degrade(tela, area, EstiloV3.C("13507c"), EstiloV3.C("061a30")));

        for (int i = 0; i < 22; i++)
        {
            // 22 bubbles are spread across the width by (i*97)%100; for example, bubble 1 sits 97%
            // of the way across. Each rises at 14 to 38 pixels per second and wraps to the bottom
            // through the modulo of the area height.
            float px = area.Position.X + 10f + ((i * 97) % 100) / 100f * (area.Size.X - 20f);
            float vel = 14 + (i % 5) * 6;
            float py = area.End.Y - (float)((_t * vel + i * 53) % area.Size.Y);
            float r = 1.5f + i % 3;
            DrawCircle(new Vector2(px + Mathf.Sin((float)_t * 1.3f + i) * 3, py), r, new Color(0.75f, 0.92f, 1f, 0.10f + (i % 4) * 0.03f));
        }

        int pescados = QuantosPescados();
        float topo = Topo() + 22f;
        DrawString(EstiloV3.F(900), new Vector2(26, topo), Lang.T("Peixes pescados"), HorizontalAlignment.Left, -1, 13, EstiloV3.C("cfe8ff"));
        string frac = pescados + " / " + 27;
        DrawString(EstiloV3.F(900), new Vector2(26, topo + 22), frac, HorizontalAlignment.Left, -1, 18, Colors.White);
        Rect2 barra = new Rect2(162, topo - 6f, 520f, 14f);
        DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, 0.12f), new Color(1, 1, 1, 0.2f), 1, 7), barra);
        float n = pescados / 27f;
        if (n > 0)
        {
            // The fill is at least 14 pixels wide so that its 7-pixel rounded corners still fit.
            // Each vertex's colour is blended by its horizontal position, giving a left-to-right
            // gradient.
            Rect2 cheio = new(barra.Position, new Vector2(Mathf.Max(14f, barra.Size.X * n), barra.Size.Y));
            Vector2[] pts = EstiloV3.Cantos(cheio, 7f);
            Color[] cs = new Color[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                cs[i] = EstiloV3.C("7fd5ff").Lerp(EstiloV3.C("ffe066"), (pts[i].X - cheio.Position.X) / Mathf.Max(1, cheio.Size.X));
            }

            DrawPolygon(pts, cs);
        }

        DrawString(EstiloV3.F(700), new Vector2(162, topo + 24), Lang.T("Pesque na Praia da Pescaria: cada peixe novo aparece aqui com o desenho dele."), HorizontalAlignment.Left, 540, 10, EstiloV3.C("9ad7ec"));

        Rect2 negativo = new(LarguraTotal() - 12f - 196f, Topo() + 8f, 184f, 40f);
        DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, 0.08f), new Color(1, 1, 1, 0.22f), 1, 8), negativo);
        DrawString(EstiloV3.F(800), new Vector2(negativo.Position.X, negativo.Position.Y + 15f), Lang.T("Nivel de Pescador"), HorizontalAlignment.Center, negativo.Size.X, 10, EstiloV3.C("cfe8ff"));
        DrawString(EstiloV3.F(900), new Vector2(negativo.Position.X, negativo.Position.Y + 34f), nivel.ToString(), HorizontalAlignment.Center, negativo.Size.X, 17, EstiloV3.C("ffe066"));

        // One label per rarity row counts the caught fish in the range from Inicio[r] that is
        // Quantos[r] long, and turns the count gold when the row is complete.
        for (int r = 0; r < 4; r++)
        {
            int feitos = 0;
            int total = PeixesDoAlbum.Quantos[r];
            for (int i = 0; i < total; i++)
            {
                if (Pescado(PeixesDoAlbum.Inicio[r] + i))
                {
                    feitos++;
                }
            }

            Rect2 etiq = new(20f, GradeY() + r * (GapIlha + Mg) + 20f, 92f, 64f);
            Color c = cores[r];
            DrawStyleBox(EstiloV3.Caixa(new Color(c.R, c.G, c.B, 0.16f), c, 2, 10), etiq);
            DrawString(EstiloV3.F(900), new Vector2(etiq.Position.X, etiq.Position.Y + 26), Lang.T(PeixesDoAlbum.Raridades[r]), HorizontalAlignment.Center, etiq.Size.X, 13, c.Lightened(0.25f));
            DrawString(EstiloV3.F(900), new Vector2(etiq.Position.X, etiq.Position.Y + 48), feitos + "/" + total, HorizontalAlignment.Center, etiq.Size.X, 15, feitos == total ? EstiloV3.C("ffe066") : Colors.White);
        }

        for (int i = 0; i < 27; i++)
        {
            DesenharCartao(i);
        }

        // The reward panel starts 10 pixels below the special card. With the constants above, it
        // runs from y = 98+196+10 = 304 down to 552-12-6 = 534, a height of 230.
        DesenharPremios(new Rect2(PainelX(), GradeY() + Rt2 + 10f, Rp, AltTotal() - Gx - 6f - (GradeY() + Rt2 + 10f)));
    }

    private void DesenharCartao(int i)
    {
        PeixesDoAlbum.Peixe p = PeixesDoAlbum.Lista[i];
        Rect2 r = Cartao(i);
        bool feito = Pescado(i);
        bool especial = i == 26;
        Color c = cores[p.Raridade];
        Vector2[] card = EstiloV3.Cantos(r, 10f);
        // A caught card's top colour is its rarity colour at 35% strength plus a blue offset;
        // uncaught cards use a fixed dark colour and a faded outline.
        Color topo = feito ? new Color(c.R * 0.35f + 0.05f, c.G * 0.35f + 0.12f, c.B * 0.35f + 0.22f, 0.95f) : new Color(0.04f, 0.10f, 0.18f, 0.9f);
        DrawPolygon(card, EstiloV3.Degrade(card, r, topo, new Color(0.02f, 0.06f, 0.12f, 0.95f)));
        DrawPolyline(Fechado(card), feito ? c : new Color(c.R, c.G, c.B, 0.35f), feito ? 2f : 1.5f, true);
        float rodape = r.End.Y - (especial ? 30f : 12f);
        string nome = feito ? Lang.T(p.Nome) : "???";
        int tam = especial ? 16 : 12;

        List<string> tris = new() { nome };
        if (!especial && nome.Length > 15)
        {
            // Names over 15 characters on regular cards are split at the last space at or before
            // the middle plus 2. For a 20-character name, the search starts at index 12. When no
            // space is found, the name stays on one line.
            int corte = nome.LastIndexOf(' ', nome.Length / 2 + 2);
            if (corte > 0)
            {
                tris = new() { nome[..corte], nome[(corte + 1)..] };
            }
        }

        for (int k = 0; k < tris.Count; k++)
        {
            // Lines are stacked upward from the footer in 12-pixel steps, so the last line stays
            // on the footer line.
            Vector2 p5 = new(r.Position.X, rodape - (tris.Count - 1 - k) * 12);
            DrawStringOutline(EstiloV3.F(900), p5, tris[k], HorizontalAlignment.Center, r.Size.X, tam, 3, new Color(0, 0, 0, 0.6f));
            DrawString(EstiloV3.F(900), p5, tris[k], HorizontalAlignment.Center, r.Size.X, tam, feito ? Colors.White : EstiloV3.C("6f8fae"));
        }

        if (especial)
        {
            DrawString(EstiloV3.F(800), new Vector2(r.Position.X, r.End.Y - 12f), Lang.T(feito ? "Especial" : "Aparece 1 ou 2 vezes por dia"), HorizontalAlignment.Center, r.Size.X, 10, c);
        }

        // The count badge is placed at the top right and sized to the measured text plus 12 pixels
        // of padding.
        if (feito && bichos[i] > 0)
        {
            string txt = "x" + bichos[i];
            float w = EstiloV3.F(900).GetStringSize(txt, HorizontalAlignment.Left, -1, 10).X + 12f;
            Rect2 selo = new(r.End.X - w - 6f, r.Position.Y + 6f, w, 17f);
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0.45f), new Color(c.R, c.G, c.B, 0.8f), 1, 8), selo);
            DrawString(EstiloV3.F(900), new Vector2(selo.Position.X, selo.Position.Y + 13f), txt, HorizontalAlignment.Center, selo.Size.X, 10, Colors.White);
        }

        if (novidades.Contains(i))
        {
            // The alpha oscillates between 0.3 and 1.0, three times a second.
            float pulso = 0.65f + 0.35f * Mathf.Sin((float)_t * 6);
            Rect2 selo = new(r.Position.X + 6f, r.Position.Y + 6f, 48f, 17f);
            DrawStyleBox(EstiloV3.Caixa(new Color(1, 0.35f, 0.7f, pulso), new Color(1, 1, 1, pulso), 1, 8), selo);
            DrawString(EstiloV3.F(900), new Vector2(selo.Position.X, selo.Position.Y + 13f), Lang.T("NOVO!"), HorizontalAlignment.Center, selo.Size.X, 10, Colors.White);
        }
    }

    private void DesenharPremios(Rect2 r)
    {
        int pescados = QuantosPescados();
        int total = 27;
        // dada means the reward was received. While the album is complete but the reward is not
        // yet received, the panel background pulses.
        bool dada = (spins & (1 << TRecompensa)) != 0;
        bool completo = pescados >= total;
        Color ouro = EstiloV3.C("ffe066");
        float borda = completo && !dada ? 0.16f + 0.08f * Mathf.Sin((float)_t * 4) : 0.07f;
        DrawStyleBox(EstiloV3.Caixa(new Color(ouro.R, ouro.G, ouro.B, borda), new Color(ouro.R, ouro.G, ouro.B, completo ? 0.9f : 0.35f), 1, 10), r);
        float y = r.Position.Y + 22f;
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X, y), Lang.T("Album completo"), HorizontalAlignment.Center, r.Size.X, 13, ouro);
        y += 26f;
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X, y), pescados + " / " + total, HorizontalAlignment.Center, r.Size.X, 20, Colors.White);
        Rect2 barra = new Rect2(r.Position.X + 14f, y + 10f, r.Size.X - 28f, 10f);
        DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, 0.12f), new Color(1, 1, 1, 0.2f), 1, 5), barra);
        if (pescados > 0)
        {
            // The fill is at least 10 pixels wide so that a single caught fish still shows its
            // rounded end.
            DrawStyleBox(EstiloV3.Caixa(ouro, ouro, 0, 5), new Rect2(barra.Position, new Vector2(Mathf.Max(10f, barra.Size.X * pescados / total), barra.Size.Y)));
        }

        y += 46f;
        DrawMultilineString(EstiloV3.F(800), new Vector2(r.Position.X + 12f, y), Lang.T("Complete o album inteiro, com o Rei do Mar, e ganhe um premio especial para o seu personagem."), HorizontalAlignment.Center, r.Size.X - 24f, 11, 4, EstiloV3.C("cfe8ff"));
        string txt = dada ? Lang.T("Recebido") : Lang.T("Premio: em breve");
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.End.Y - 14f), txt, HorizontalAlignment.Center, r.Size.X, 12, dada ? EstiloV3.C("3bd17a") : ouro);
    }
}
