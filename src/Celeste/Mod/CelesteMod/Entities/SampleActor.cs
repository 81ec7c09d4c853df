/*
 * Registers a map id that places a bare Actor at the data position plus the room offset.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteMod.Entities;

[CustomEntity("CelesteMod/SampleActor")]
public class SampleActor : Actor
{
    public SampleActor(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
    }
}
