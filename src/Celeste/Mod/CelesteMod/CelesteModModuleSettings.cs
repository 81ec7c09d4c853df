namespace Celeste.Mod.CelesteMod;

// note: to create a setting of type button for the options menu, use ButtonBinding
public class CelesteModModuleSettings : EverestModuleSettings
{
}
