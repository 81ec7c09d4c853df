/*
 * Map trigger that passes its data to the base Trigger and adds no behaviour.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteMod.Triggers;

[CustomEntity("CelesteMod/SampleTrigger")]
public class SampleTrigger : Trigger
{
    public SampleTrigger(EntityData data, Vector2 offset)
        : base(data, offset) { }
}
