/*
 * Declares no fields; the module names it as its session type.
 */
namespace Celeste.Mod.CelesteMod;

public class CelesteModModuleSession : EverestModuleSession
{
}
