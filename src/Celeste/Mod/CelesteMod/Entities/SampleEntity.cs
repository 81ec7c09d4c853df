/*
 * Map entity at its position plus the room offset, with the sampleEntity sprite and a 16x16 hitbox
 * centred on that position.
 */
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteMod.Entities;

[CustomEntity("CelesteMod/SampleEntity")]
public class SampleEntity : Entity
{
    public SampleEntity(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        Add(GFX.SpriteBank.Create("sampleEntity"));
        Collider = new Hitbox(16f, 16f, -8f, -8f);
    }
}
