/*
 * Paints a character sheet for one CharInfo: name, job and levels, HP/SP bars, a six-stat grid,
 * zeny and location. Only when Session.ExtrasDaSelecao holds an entry for the character's id does
 * it add a rate title pill, clan, last access and experience bars. A null Info draws an empty-slot
 * message instead. Barra and BarraFina paint the two kinds of bar, and QuandoFoi turns a Unix
 * timestamp into relative text. All rows sit at fixed y offsets reaching about y 414, so the
 * control must be tall enough for them.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using System;

namespace EvneVik.UI;

/// <summary>Ficha do personagem: nome, classe, barras de HP/SP, niveis e stats.</summary>
public partial class FichaDoPersonagem : Control
{
    /// <summary>
    /// Character to show; null makes _Draw render the empty-slot text and stop.
    /// </summary>
    public CharInfo Info;

    public override void _Draw()
    {
        float w = this.Size.X;
        ThemeArt.Shield(this, new Vector2(20, 24), 19f, ThemeArt.StrongOrange, Colors.White);

        if (this.Info == null)
        {
            ThemeArt.DrawText(this, ThemeArt.TitleFont, new Vector2(50, 34),
                Lang.T("Slot vazio"), 26, ThemeArt.TitleLetter);
            ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(50, 58),
                Lang.T("Crie um personagem para comecar"), 14, ThemeArt.GoldStripe);
            return;
        }

        ThemeArt.DrawText(this, ThemeArt.TitleFont, new Vector2(50, 32),
            Enc.ToDisplay(this.Info.Name), 27, ThemeArt.TitleLetter, width: w - 50);

        string subtitulo = Lang.F("{0}   ·   Base {1}  /  Classe {2}",
            JobNames.Get(this.Info.Job), this.Info.BaseLevel, this.Info.JobLevel);
        int fontSizeSubtitulo = 14;
        // Lowers the subtitle size one point at a time until its width fits in w - 50, never going
        // below 10, so a very long line can still overflow at size 10.
        while (fontSizeSubtitulo > 10
               && HudStyle.Bold.GetStringSize(subtitulo, fontSize: fontSizeSubtitulo).X > w - 50f)
        {
            fontSizeSubtitulo--;
        }

        ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(50, 56),
            subtitulo, fontSizeSubtitulo, ThemeArt.GoldStripe, width: w - 50);

        this.DrawLine(new Vector2(0, 72), new Vector2(w, 72), new Color(ThemeArt.SlotBorder, 0.9f), 1f);
        ThemeArt.Diamond(this, new Vector2(w / 2f, 72), 3f, ThemeArt.SlotBorder, false);

        this.Barra(92f, "HP", this.Info.Hp, this.Info.MaxHp,
            UiTheme.HpB, UiTheme.HpA);
        this.Barra(122f, "SP", this.Info.Sp, this.Info.MaxSp,
            UiTheme.SpB, UiTheme.SpA);

        var quadro = new Rect2(0, 146, w, 92);
        ThemeArt.FillCard(this, quadro, 10f, UiTheme.CampoBg,
            UiTheme.PanelInner);
        ThemeArt.OutlineCard(this, quadro, 10f, ThemeArt.SlotBorder, 1.4f);

        string[] statNomes = { "STR", "AGI", "VIT", "INT", "DEX", "LUK" };
        int[] statValores = { this.Info.Str, this.Info.Agi, this.Info.Vit,
            this.Info.Int, this.Info.Dex, this.Info.Luk };
        // Two rows of three columns: for i = 4, cx = col + 16 and cy = 146 + 42 + 30 = 218.
        float col = w / 3f;
        for (int i = 0; i < 6; i++)
        {
            float cx = (i % 3) * col + 16f;
            float cy = 146 + (i / 3) * 42 + 30;

            ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(cx, cy), statNomes[i], 15, ThemeArt.GoldStripe);
            // Values are right-aligned in a box col - 32 wide starting at cx, so each ends 16 px
            // before the next column starts.
            ThemeArt.DrawText(this, ThemeArt.TitleFont, new Vector2(cx, cy + 1),
                statValores[i].ToString(), 20, ThemeArt.TitleLetter,
                HorizontalAlignment.Right, (float)(col - 32));
        }

        ThemeArt.Coin(this, new Vector2(10, 266));
        ThemeArt.DrawText(this, HudStyle.Font, new Vector2(26, 271),
            $"Zeny: {this.Info.Zeny:N0}", 15, ThemeArt.TitleLetter);

        ThemeArt.Pin(this, new Vector2(10, 294), ThemeArt.GoldStripe);
        ThemeArt.DrawText(this, HudStyle.Font, new Vector2(26, 299),
            Lang.F("Local: {0}", MapNames.Display(this.Info.MapName)), 15, ThemeArt.TitleLetter,
            width: (float)(w - 26));

        // Without an extras entry the sheet ends after the location line.
        if (!Session.ExtrasDaSelecao.TryGetValue(this.Info.CharId, out (uint ultimoAcesso, int rate, int expBaseTotal, int expJobTotal, string cla) extras))
        {
            return;
        }

        this.DrawLine(new Vector2(0, 314), new Vector2(w, 314), new Color(ThemeArt.SlotBorder, 0.6f), 1f);

        // A positive rate is passed as 900000 + rate, anything else as 0; an empty title skips the
        // pill and leaves larguraPillTitulo at 0.
        string titulo = Entity.TituloDaRate(extras.rate > 0 ? 900000 + extras.rate : 0);
        float larguraPillTitulo = 0f;
        if (titulo.Length > 0)
        {
            // The pill is the text width plus 18 px of padding, pinned to the right edge; the clan
            // line below is narrowed by that width plus 8 px so the two do not overlap.
            larguraPillTitulo = HudStyle.Bold.GetStringSize(titulo, fontSize: 12).X + 18;
            var pill = new Rect2((float)(w - larguraPillTitulo), 322f, larguraPillTitulo, 20f);
            ThemeArt.FillCard(this, pill, 10f, ThemeArt.StrongOrange.Lightened(0.15f),
                ThemeArt.StrongOrange);
            ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(pill.Position.X, 336.5f),
                titulo, 12, Colors.White, HorizontalAlignment.Center, larguraPillTitulo);
        }

        ThemeArt.DrawText(this, HudStyle.Font, new Vector2(0, 338),
            Lang.F("Cla: {0}", extras.cla.Length > 0 ? extras.cla : Lang.T("nenhum")), 15,
            ThemeArt.TitleLetter, width: (float)(w - larguraPillTitulo - 8f));

        ThemeArt.DrawText(this, HudStyle.Font, new Vector2(0, 362),
            Lang.F("Ultimo acesso: {0}", QuandoFoi(extras.ultimoAcesso)), 15, ThemeArt.TitleLetter,
            width: (float)w);

        // A negative total hides that experience bar.
        if (extras.expBaseTotal >= 0)
        {
            this.BarraFina(380f, Lang.T("Exp. base"), extras.expBaseTotal);
        }

        if (extras.expJobTotal >= 0)
        {
            this.BarraFina(404f, Lang.T("Exp. classe"), extras.expJobTotal);
        }
    }

    /// <summary>
    /// Turns a Unix timestamp into relative text, where 0 means never. Days are counted between
    /// local calendar dates, so a time late yesterday gives 1 ("ontem"). Zero or negative counts,
    /// including future timestamps, read as today. Counts from 2 to 29 read as "ha N dias", and 30
    /// or more show the full date.
    /// </summary>
    private static string QuandoFoi(uint unix)
    {
        if (unix == 0)
        {
            return Lang.T("nunca");
        }

        DateTime dt = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        int dias = (int)(DateTime.Today - dt.Date).TotalDays;
        return dias switch
        {
            <= 0 => Lang.F("hoje, {0}", dt.ToString("HH:mm")),
            1 => Lang.F("ontem, {0}", dt.ToString("HH:mm")),
            < 30 => Lang.F("ha {0} dias", dias),
            _ => dt.ToString("dd/MM/yyyy"),
        };
    }
    /// <summary>
    /// Thin progress bar whose value is in thousandths: 375 gives 0.375 and the label "37.5%".
    /// Values are clamped to 0..1. The fill is skipped below 0.5% and is at least 8 px wide so that
    /// small progress stays visible.
    /// </summary>
    private void BarraFina(float y, string rotulo, int milesimos)
    {
        float percentual = Mathf.Clamp(milesimos / 1000f, 0f, 1f);
        ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(0, y + 5), rotulo, 12, ThemeArt.GoldStripe);
        float x = 84f;
        float w = this.Size.X - x - 56f;
        var caixa = new Rect2(x, y - 4, w, 10f);
        ThemeArt.FillCard(this, caixa, 5f, new Color("26314d"), new Color("3a4766"));
        if (percentual > 0.005f)
        {
            var enchimento = new Rect2(caixa.Position + new Vector2(1, 1),
                new Vector2(Mathf.Max(8f, (caixa.Size.X - 2f) * percentual), caixa.Size.Y - 2f));

            ThemeArt.FillCard(this, enchimento, 4f,
                new Color("ffd36b"), new Color("e8a326"));
        }

        ThemeArt.OutlineCard(this, caixa, 5f, new Color("0f1a33"), 1f);
        ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(caixa.End.X + 6, y + 5),
            $"{percentual * 100f:0.0}%", 12, ThemeArt.TitleLetter);
    }

    /// <summary>
    /// HP/SP bar filled by valor / max; a max of zero or less draws an empty bar. For example, 450
    /// / 900 fills half of the inner width (caixa width - 4). Above 1% the fill is at least 14 px
    /// wide, and a translucent white line near its top adds shine. The "valor / max" text is
    /// centred over the whole box.
    /// </summary>
    private void Barra(float y, string rotulo, int valor, int max, Color a, Color b)
    {
        ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(0, y + 5), rotulo, 15, ThemeArt.TitleLetter);
        var caixa = new Rect2(34, y - 9, this.Size.X - 34, 18);
        ThemeArt.FillCard(this, caixa, 9f, new Color("26314d"), new Color("3a4766"));
        float percentual = max > 0 ? Mathf.Clamp(valor / (float)max, 0f, 1f) : 0f;
        if (percentual > 0.01f)
        {
            var enchimento = new Rect2(caixa.Position + new Vector2(2, 2),
                new Vector2(Mathf.Max(14f, (caixa.Size.X - 4) * percentual), caixa.Size.Y - 4));

            ThemeArt.FillCard(this, enchimento, 7f, a.Lightened(0.15f), b);
            this.DrawLine(enchimento.Position + new Vector2(6, 3),
                new Vector2(enchimento.End.X - 6, enchimento.Position.Y + 3),
                new Color(1, 1, 1, 0.35f), 1.5f);
        }

        ThemeArt.OutlineCard(this, caixa, 9f, new Color("0f1a33"), 1f);
        ThemeArt.DrawText(this, HudStyle.Bold, new Vector2(caixa.Position.X, y + 4.5f),
            $"{valor:N0} / {max:N0}", 12, Colors.White, HorizontalAlignment.Center, caixa.Size.X,
            3);
    }
}
