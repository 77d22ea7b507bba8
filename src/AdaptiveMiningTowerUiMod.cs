using HarmonyLib;
using Mafi.Core.Mods;

namespace AdaptiveMiningTowerUi {
    /// <summary>
    /// The mod's entry class, which the game creates and initializes.
    /// </summary>
    public sealed class AdaptiveMiningTowerUiMod : IMod {
        internal const string HarmonyId = "AdaptiveMiningTowerUi";

        /// <summary>
        /// Applies every Harmony patch of this assembly under one id; once they are applied, a
        /// later call changes nothing.
        /// </summary>
        public void Initialize() {
            if (Harmony.HasAnyPatches(HarmonyId)) {
                return;
            }

            new Harmony(HarmonyId).PatchAll(typeof(AdaptiveMiningTowerUiMod).Assembly);
        }
    }
}
