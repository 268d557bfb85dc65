/*
 * Paints the board's empty state on its own: a faint circle with three figures, then a title and a
 * hint line centred beneath it. The wording depends on Filtro. Mouse input is ignored so clicks
 * reach whatever lies behind. Everything is drawn in _Draw, so a change to Filtro shows only once
 * the control is redrawn.
 */
using Godot;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.UI;

// Desenho do estado vazio do mural de grupos.
internal sealed partial class AgenciaVazio : Control
{
    // Se o filtro de nivel/objetivo esta ativo - adapta o texto.
    public bool Filtro;

    public AgenciaVazio()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        // The centre is raised 26 px above the middle to leave room for the two text lines at +48
        // and +68.
        var c = new Vector2(Size.X / 2f, Size.Y / 2f - 26f);
        var azul = EstiloV3.Azul;

        DrawCircle(c, 26f, new Color(azul, 0.10f));
        DrawArc(c, 26f, 0f, Mathf.Pi * 2f, 48, new Color(azul, 0.35f), 1.5f);
        var corpo = new Color(azul, 0.75f);
        // The two side figures at ±10 are scaled to 0.8, raised 3 px and given alpha 0.55 instead
        // of 0.75. The full-size middle figure comes last, so it is drawn on top.
        foreach (var p in new List<(float dx, float escala)>
        {
            (-10f, 0.8f), (10f, 0.8f), (0f, 1.0f)
        })
        {
            var base_ = c + new Vector2(p.dx, 2f - (p.escala < 1f ? 3f : 0f));
            DrawCircle(base_ + new Vector2(0f, -8f * p.escala), 4.5f * p.escala,
                p.escala < 1f ? new Color(corpo, 0.55f) : corpo);
            // Each body is a trapezoid whose shoulders sit at ±6 just below the base point and
            // whose feet sit at ±8 ten px down, scaled with the figure.
            DrawColoredPolygon(new[]
            {
                base_ + new Vector2(-8f, 10f) * p.escala,
                base_ + new Vector2(-6f, 1f) * p.escala,
                base_ + new Vector2(6f, 1f) * p.escala,
                base_ + new Vector2(8f, 10f) * p.escala
            }, p.escala < 1f ? new Color(corpo, 0.55f) : corpo);
        }

        var titulo = Lang.T(Filtro ? "Nenhum grupo com esse filtro." : "Nenhum grupo recrutando agora.");
        var sub = Lang.T(Filtro
            ? "Tente outro nivel, objetivo ou funcao, ou clique em Limpar."
            : "Registre o seu grupo e ele aparece aqui para todos.");
        DrawString(EstiloV3.F(900), new Vector2(0f, c.Y + 48f), titulo,
            HorizontalAlignment.Center, Size.X, 14, EstiloV3.Marinho);
        DrawString(EstiloV3.F(700), new Vector2(0f, c.Y + 68f), sub,
            HorizontalAlignment.Center, Size.X, 12, EstiloV3.Apagado);
    }
}
