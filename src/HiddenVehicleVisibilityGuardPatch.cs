using HarmonyLib;
using Mafi.Unity.UiToolkit.Component;

namespace AdaptiveMiningTowerUi {
    /// <summary>
    /// Keeps cards marked as hidden vehicle variants hidden whenever something tries to show them again.
    /// </summary>
    [HarmonyPatch(typeof(UiComponent), nameof(UiComponent.SetVisible))]
    internal static class HiddenVehicleVisibilityGuardPatch {
        /// <summary>
        /// Only calls that would show a card are changed; hiding calls and unmarked components go
        /// through as they are.
        /// </summary>
        private static void Prefix(UiComponent __instance, ref bool isVisible) {
            if (isVisible && __instance.RootElement.ClassListContains(VehicleVisibilityRegistry.HiddenVehicleClass)) {
                isVisible = false;
            }
        }
    }
}
