/*
 * Builds the form used to register a new party listing on the board or to edit the current one.
 * The form has a level range, an objective list, four role checkboxes and a short message. Its
 * fields are prefilled from the existing listing when one is given, and otherwise get defaults
 * based on the session's base level. The controls live only as locals that the nested functions
 * capture. On confirm, OkClicado reads those locals into a new Anuncio, passes it to the board
 * window's Publicar and closes. Cancel only closes. The window is added beside the board window
 * and placed centred over it.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using System.Linq;

namespace EvneVik.UI;

// Janela de registrar/editar o proprio grupo no mural.
public partial class AgenciaRegistro : ThemedWindow
{
    private const float Largura = 330f;
    private const float Altura = 292f;

    internal static AgenciaRegistro? Mostrar(AgenciaWindow janela, AgenciaWindow.Anuncio? atual)
    {
        var win = new AgenciaRegistro { Title = Lang.T("Registro de grupo"), V3 = true };
        janela.GetParent().AddChild(win);
        win.Construir(janela, atual);
        // The form is opened horizontally centred on the board window and 70 px below its top
        // edge.
        win.Open(janela.Position + new Vector2(janela.Size.X / 2f - Largura / 2f, 70f));
        return win;
    }

    private void Construir(AgenciaWindow janela, AgenciaWindow.Anuncio? atual)
    {
        Size = new Vector2(Largura, Altura);
        float y = 40f;
        // With no session the level defaults to 1.
        int nivel = Session.Current?.BaseLevel ?? 1;

        // Faixa de nivel (de ate) que o grupo procura.
        Campo("Nivel");
        // A new listing defaults to 15 levels either side of the player's level, kept within
        // 1..999; for example, level 10 gives a range of 1 to 25.
        var spinMin = MakeSpin(999, atual?.NivelMin ?? Mathf.Max(1, nivel - 15), 70);
        spinMin.MinValue = 1;
        spinMin.Position = new Vector2(100, y);
        AddChild(spinMin);
        var ate = MakeLabel("~", 12, true); ate.Position = new Vector2(188, y + 5);
        AddChild(ate);
        var spinMax = MakeSpin(999, atual?.NivelMax ?? Mathf.Min(999, nivel + 15), 70);
        spinMax.MinValue = 1;
        spinMax.Position = new Vector2(204, y);
        AddChild(spinMax);
        y += 36;

        Campo("Objetivo");
        var obj = AgenciaWindow.ListaDeObjetivos(170, false);
        obj.Position = new Vector2(100, y + 1);
        AddChild(obj);
        // The stored objective, or 3 by default, is clamped to 1..Objetivos.Length-1, so entry 0
        // is never selected. It is treated as an item id and turned into a row index with
        // GetItemIndex.
        obj.Select(obj.GetItemIndex(Mathf.Clamp(atual?.Objetivo ?? 3, 1, AgenciaWindow.Objetivos.Length - 1)));
        y += 36;

        // Funcoes que o grupo quer preencher: 2 linhas de 2 caixas.
        Campo("Procuro");
        var fun = new CheckBox[4];
        for (int i = 0; i < 4; i++)
        {
            // Column i % 2 and row i / 2 place boxes 0 and 1 on the first row at x 100 and 208,
            // and boxes 2 and 3 on the second row, 28 px lower.
            var cb = new CheckBox
            {
                Text = Lang.T(AgenciaWindow.Funcoes[i].Item2),
                FocusMode = Control.FocusModeEnum.None,
                ButtonPressed = atual?.Funcoes[i] ?? false,
                Icon = AgenciaWindow.IconeFuncao(i, true),
                ExpandIcon = true,
                Position = new Vector2(100 + (i % 2) * 108, y + (i / 2) * 28),
                Size = new Vector2(104, 26)
            };
            cb.AddThemeConstantOverride("icon_max_width", 16);
            cb.AddThemeFontOverride("font", HudStyle.Font);
            cb.AddThemeFontSizeOverride("font_size", 12);
            foreach (var cor in new[] { "font_color", "font_hover_color", "font_pressed_color",
                                        "font_hover_pressed_color" })
            {
                cb.AddThemeColorOverride(cor, UiTheme.Text);
            }
            AddChild(cb);
            fun[i] = cb;
        }
        // The two checkbox rows take 28 + 26 px, plus a small gap.
        y += 62;

        Campo("Recado");
        // The message is capped at 80 characters, and OkClicado trims it before publishing.
        var txt = new LineEdit
        {
            Text = atual?.Recado ?? "",
            PlaceholderText = Lang.T("Escreva o recado do grupo"),
            MaxLength = 80
        };
        txt.Position = new Vector2(100, y);
        txt.Size = new Vector2(214, 28);
        EstiloV3.Campo(txt, 12);
        AddChild(txt);
        y += 38;

        var nota = new Panel { Position = new Vector2(1, y), Size = new Vector2(Largura - 2, 30) };
        nota.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(EstiloV3.C("eef6ff"), EstiloV3.C("b9c9e6"), 1, 0));
        AddChild(nota);
        var dica = MakeLabel(Lang.T("So o lider do grupo pode registrar."), 11, true, EstiloV3.Azul);
        dica.Position = new Vector2(0, 6);
        dica.Size = new Vector2(Largura - 2, 18);
        dica.HorizontalAlignment = HorizontalAlignment.Center;
        nota.AddChild(dica);
        y += 40;

        var ok = UiTheme.Button(atual == null ? "Registrar" : "Salvar", OkClicado, true);
        EstiloV3.Botao(ok, true, 12);
        ok.Position = new Vector2(Largura / 2f - 100 - 4, y);
        ok.Size = new Vector2(100, 28);
        AddChild(ok);
        var cancelar = UiTheme.Button("Cancelar", Close, false);
        EstiloV3.Botao(cancelar, false, 12);
        cancelar.Position = new Vector2(Largura / 2f + 4, y);
        cancelar.Size = new Vector2(100, 28);
        AddChild(cancelar);

        // Campo reads y when it is called, so each label lines up with the row being built at that
        // moment.
        void Campo(string rotulo)
        {
            var l = MakeLabel(Lang.T(rotulo), 12, true);
            l.Position = new Vector2(16, y + 5);
            AddChild(l);
        }

        // Confirma o registro: monta o que saiu das caixas e devolve pra janela do mural.
        void OkClicado()
        {
            // If the board window has been freed while the form was open, nothing is published and
            // the form just closes.
            if (!GodotObject.IsInstanceValid(janela)) { Close(); return; }
            var reg = new AgenciaWindow.Anuncio
            {
                NivelMin = (int)System.Math.Min(spinMin.Value, spinMax.Value),
                NivelMax = (int)System.Math.Max(spinMin.Value, spinMax.Value),
                Objetivo = obj.GetSelectedId(),
                Funcoes = fun.Select(cb => cb.ButtonPressed).ToArray(),
                Recado = txt.Text.Trim()
            };
            janela.Publicar(reg);
            Close();
        }
    }

    /// <summary>
    /// Only acts while the window is visible, and frees the node after closing, so the Cancel and
    /// Registrar paths both release the form.
    /// </summary>
    public override void Close()
    {
        if (!Visible) return;
        base.Close();
        QueueFree();
    }
}
