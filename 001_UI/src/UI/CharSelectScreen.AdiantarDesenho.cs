/*
 * Two warm-up routines for the character select screen. The first waits, then calls MostrarVaga on
 * every slot in two passes and logs how long each call takes. The second applies each character's
 * look to a throwaway player sprite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public partial class CharSelectScreen : Control
{
    private async void adiantarDesenho()
    {
        // Waits 0.3 s when TestSemAdiantar is set, otherwise 3 s, before the first slot is shown.
        await ToSignal(GetTree().CreateTimer(TestSemAdiantar ? 0.3 : 3.0), SceneTreeTimer.SignalName.Timeout);
        var vagas = Session.Characters.Keys.OrderBy(s => s).ToList();
        // Two passes over the same sorted slots let the log compare each slot's first and second
        // timing.
        for (int passada = 1; passada <= 2; passada++)
        {
            foreach (var slot in vagas)
            {
                var sw = Stopwatch.StartNew();
                MostrarVaga(slot, false);
                Log.Info($"[teste trocar] volta {passada} vaga {slot} ({Session.Characters[slot].Name}): {sw.Elapsed.TotalMilliseconds:0.0} ms");
                await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
            }
        }
    }

    private void adiantarSprites(List<CharInfo> cs)
    {
        var pendentes = cs.Where(c => c != null).ToList();
        foreach (var c in pendentes)
        {
            // If one character's look throws, the error is logged with its name and the loop moves
            // on to the next character.
            try
            {
                var view = new EvneVik.Render.EntitySprite { IsPlayerType = true };
                SpritePreview.ApplyLook(view, c.JobVisual != 0 ? c.JobVisual : c.Job, c.Sex,
                    c.Hair, c.HairColor, c.ClothesColor,
                    c.HeadTop, c.HeadMid, c.HeadBottom, c.Weapon, c.Shield, c.Robe, 0, c.Body);
                // The sprite exists only so the look can be applied. It is freed right away and
                // never added to the tree.
                view.Free();
            }
            catch (Exception e) { Log.Warn("[personagens] adiantar desenho de " + c.Name + ": " + e.Message); }
        }
    }
}
