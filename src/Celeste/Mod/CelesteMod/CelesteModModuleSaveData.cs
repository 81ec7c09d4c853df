/*
 * Declares no fields; the module names it as its save-data type.
 */
namespace Celeste.Mod.CelesteMod;

public class CelesteModModuleSaveData : EverestModuleSaveData
{
}
