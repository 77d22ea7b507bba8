/*
 * Hosts the vehicle filter panel in a movable window, one per inspector, and ties it to Escape and
 * to closing. The constructor fills the static map from inspector to window, and OpenForInspector
 * reuses that window and rebuilds its content on each open. Two Harmony patches on Window route
 * Escape so the filter window closes before its inspector, and close the filter window when its
 * inspector closes.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace AdaptiveMiningTowerUi {
    internal sealed class VehicleVisibilityWindow : Window {
        /// <summary>
        /// One window per inspector, added by the constructor and not removed in this class.
        /// </summary>
        private static readonly Dictionary<UiComponent, VehicleVisibilityWindow> s_windowsByInspector = new Dictionary<UiComponent, VehicleVisibilityWindow>();
        /// <summary>
        /// Frame in which Escape last closed a filter window; the initial -1 matches no frame.
        /// </summary>
        private static int s_escapeHandledFrame = -1;

        private readonly UiComponent m_inspector;

        internal VehicleVisibilityWindow(UiComponent inspector) : base("Tower vehicle filters".AsLoc(), false) {
            this.m_inspector = inspector;
            s_windowsByInspector[inspector] = this;
            this.WindowSize(480.px(), 570.px());
            this.MakeMovableAndEnablePositionSaving();
        }

        internal void RefreshContent() {
            this.Body.Clear();
            this.Body.Add(VehicleVisibilityRegistry.CreateSettingsPanel(this.m_inspector));
        }

        /// <summary>
        /// Runs from each window's input update. If this window is an open filter window, or an
        /// inspector whose filter window is open, that filter window closes and the frame is
        /// recorded. Windows checked later in the same frame then get true, so that Escape press
        /// counts as used and does not also close the inspector.
        /// </summary>
        internal static bool TryHandleEscape(Window inputWindow) {
            if (!Input.GetKeyDown(KeyCode.Escape)) {
                return false;
            }

            int frame = Time.frameCount;
            VehicleVisibilityWindow window = inputWindow as VehicleVisibilityWindow;
            if (window != null && window.IsOpen) {
                window.Close();
                s_escapeHandledFrame = frame;
                return true;
            }

            VehicleVisibilityWindow inspectorWindow;
            if (!s_windowsByInspector.TryGetValue(inputWindow, out inspectorWindow)) {
                return false;
            }

            if (inspectorWindow.IsOpen) {
                inspectorWindow.Close();
                s_escapeHandledFrame = frame;
                return true;
            }

            return s_escapeHandledFrame == frame;
        }

        /// <summary>
        /// Opens the inspector's filter window, created on first use, with its content rebuilt.
        /// </summary>
        internal static void OpenForInspector(UiComponent inspector) {
            VehicleVisibilityWindow window;
            if (!s_windowsByInspector.TryGetValue(inspector, out window)) {
                window = new VehicleVisibilityWindow(inspector);
            }

            window.RefreshContent();
            window.Open();
        }

        internal static void CloseForInspector(UiComponent inspector) {
            VehicleVisibilityWindow window;
            if (s_windowsByInspector.TryGetValue(inspector, out window) && window.IsOpen) {
                window.Close();
            }
        }
    }

    /// <summary>
    /// Lets Escape close the vehicle filter window before the inspector that owns it.
    /// </summary>
    [HarmonyPatch(typeof(Window), "InputUpdate")]
    internal static class VehicleVisibilityWindowEscapePatch {
        /// <summary>
        /// Returning false skips the original InputUpdate and reports the input as handled;
        /// returning true lets the original run.
        /// </summary>
        private static bool Prefix(Window __instance, ref bool __result) {
            if (!VehicleVisibilityWindow.TryHandleEscape(__instance)) {
                return true;
            }

            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Closes an inspector's filter window when the inspector closes.
    /// </summary>
    [HarmonyPatch(typeof(Window), nameof(Window.Close))]
    internal static class VehicleVisibilityWindowClosePatch {
        /// <summary>
        /// Runs after every Window closes; only windows in the inspector map have a filter window
        /// to close.
        /// </summary>
        private static void Postfix(Window __instance) {
            VehicleVisibilityWindow.CloseForInspector(__instance);
        }
    }
}
