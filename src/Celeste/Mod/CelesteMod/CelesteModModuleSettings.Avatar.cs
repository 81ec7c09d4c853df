using System;
using System.IO;
using Monocle;

namespace Celeste.Mod.CelesteMod;

internal static class IDDisplayAvatar {
    private static IDDisplayGifAnimation? animation;
    private static string? loadedPath;

    /// <summary>
    /// The current frame of IDDisplay/avatar.gif in the game's folder, loaded on first use and
    /// again when that folder changes. A missing or broken file is logged and gives null; a later
    /// call tries again.
    /// </summary>
    public static MTexture? EnsureLoaded() {
        string path = Path.Combine(Everest.PathGame, "IDDisplay", "avatar.gif");
        if (animation == null || loadedPath != path) {
            animation?.Dispose();
            animation = null;
            try {
                animation = IDDisplayGifAnimation.Load(path);
                loadedPath = path;
            } catch (Exception e) {
                Logger.Log("CelesteMod", $"Could not load the avatar {path}: {e.Message}");
                return null;
            }
        }
        return animation.CurrentTexture;
    }

    public static void Update(float deltaTime)
        => animation?.Update(deltaTime);
}
