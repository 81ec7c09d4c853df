/*
 * Hooks the player update so that, after the original runs, the hair turns lime green while
 * dash-attacking and purple otherwise. Because it runs after the original, this colour replaces
 * whatever the game's update set that frame.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

public class GreenHairMod : EverestModule
{
    public override void Load()
    {
        On.Celeste.Player.Update += Player_Update;
    }

    public override void Unload()
    {
        On.Celeste.Player.Update -= Player_Update;
    }

    private void Player_Update(On.Celeste.Player.orig_Update orig, Celeste.Player self)
    {
        orig(self); // sempre chamar o original primeiro

        if (self?.Hair == null)
            return;

        if (self.DashAttacking)
        {
            self.Hair.Color = Color.LimeGreen;
        }
        else
        {
            self.Hair.Color = Color.Purple;
        }
    }

}
