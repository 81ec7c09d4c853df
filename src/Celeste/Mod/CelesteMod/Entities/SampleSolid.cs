/*
 * Map solid sized by the entity's width and height, placed at its position plus the room offset.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteMod.Entities;

[CustomEntity("CelesteMod/SampleSolid")]
public class SampleSolid : Solid
{
    public SampleSolid(EntityData data, Vector2 offset)
        : base(data.Position + offset, data.Width, data.Height, true) { }
}
