/*
 * Registers the mod's settings, session and save-data types with Everest and keeps the constructed
 * module in the static Instance, which Settings casts to the concrete settings class. Load
 * subscribes to level loading and Unload removes that same handler. When a level loads with
 * isFromLoader set, a name-tag entity is added to it.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteMod;

public class CelesteModModule : EverestModule
{
    public static CelesteModModule Instance { get; private set; }

    public override Type SettingsType => typeof(CelesteModModuleSettings);
    public static CelesteModModuleSettings Settings => (CelesteModModuleSettings)Instance._Settings;

    public override Type SessionType => typeof(CelesteModModuleSession);
    public override Type SaveDataType => typeof(CelesteModModuleSaveData);


    public CelesteModModule()
    {
        Instance = this;
    }

    public override void Load()
    {
        Everest.Events.Level.OnLoadLevel += OnLoadLevel;
    }


    public override void Unload()
    {
        Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
    }

    private static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        if (isFromLoader)
        {
            level.Add(new PlayerNameTagEntity());
        }
    }
}
