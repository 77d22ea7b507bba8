using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace AdaptiveMiningTowerUi {
    /// <summary>
    /// Lets a click on a panel's header collapse or expand the panel.
    /// </summary>
    internal static class PanelCollapseCompatibility {
        private const string AppliedClass = "adaptive-mining-tower-ui-collapsible-panel";

        /// <summary>
        /// The class marker on the header keeps a second call on the same panel from adding another
        /// click handler, which would undo the first one on every click.
        /// </summary>
        internal static void EnsureNativeCollapse(PanelWithHeader panel) {
            if (panel.Header.RootElement.ClassListContains(AppliedClass)) {
                return;
            }

            panel.Header.RootElement.AddToClassList(AppliedClass);
            panel.Header.RootElement.RegisterCallback<ClickEvent>(_ => panel.Collapsed(!panel.IsCollapsed));
        }
    }
}
