/*
 * Plays one action of an emote sprite above the head: Setup loads the body, selects the action and
 * sizes the lifetime from its frames, then Tick keeps the node alive until that time passes.
 */
using System;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Render;
using EvneVik.Resources;

namespace EvneVik.Effects;

/// <summary>
/// StateEffect (balão com expressão): toca uma ação do SPR 이팩트/emotion.spr
/// em cima da cabeça, para sozinho ao fim da ação.
/// </summary>
public partial class EmoteSpriteNode : EffectNode
{
    private readonly int acao;
    private EntitySprite sprite;
    private double duracao = 2200;

    public EmoteSpriteNode()
    {
    }

    public EmoteSpriteNode(int acao)
    {
        this.acao = acao;
    }

    public override void Setup()
    {
        sprite = new EntitySprite();
        AddChild(sprite);
        string baseSpr = "data\\sprite\\" + Enc.Ko("이팩트") + "\\emotion";
        sprite.SetPart(SpritePartKind.Body, baseSpr, null, false, false, false);
        if (!sprite.HasBody)
        {
            // Without a body there is nothing to show, so the node frees itself.
            QueueFree();
            return;
        }

        sprite.RawActionIndex = acao;
        sprite.SetAction(acao, false, true);
        Act act = ResourceCache.GetAct(baseSpr + ".act");
        if (act != null && acao < act.Actions.Count)
        {
            // Example: 8 frames at 100 ms gives 1100, raised to the 1500 floor; delays under 10 ms
            // count as 10. Without a matching action, 2200 stays.
            duracao = Math.Max(1500, act.Actions[acao].Frames.Length * Math.Max(10, act.Actions[acao].DelayMs) + 300);
        }

        sprite.Position = new Vector3(0, -3.6f, 0);
    }

    public override bool Tick(double now)
    {
        return sprite != null && now - StartMs <= duracao;
    }
}
