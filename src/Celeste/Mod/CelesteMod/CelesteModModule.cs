using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteMod;

/// <summary>
/// Module entry point; the static Instance is set when the module is constructed.
/// </summary>
public class CelesteModModule : EverestModule
{
    public static CelesteModModule Instance { get; private set; }


    public CelesteModModule()
    {
        Instance = this;
    }

    public override void Load()
    {
    }


    public override void Unload()
    {
    }
}
