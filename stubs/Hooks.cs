// Stand-in for the host: MonoMod's generated hook on Player.Update (MMHOOK_Celeste's On.Celeste).
using System.Collections.Generic;

namespace On.Celeste
{
    public static class Player
    {
        public delegate void orig_Update(global::Celeste.Player self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.Player self);

        private static readonly List<hook_Update> updateHooks = new();

        public static event hook_Update Update
        {
            add => updateHooks.Add(value);
            remove
            {
                int index = updateHooks.LastIndexOf(value);
                if (index >= 0)
                    updateHooks.RemoveAt(index);
            }
        }

        // The last hook added runs outermost; the innermost orig is the player's own update.
        internal static void RunUpdate(global::Celeste.Player self)
        {
            orig_Update next = player => player.OrigUpdate();
            foreach (hook_Update hook in updateHooks)
            {
                orig_Update inner = next;
                next = player => hook(inner, player);
            }
            next(self);
        }
    }
}
