/*
 * Tracks which vehicle variant cards of tower vehicle assigners are hidden, keyed by prototype id,
 * and builds the panel used to change that. Register pairs each assigner's cards with their
 * prototypes and applies the current hidden set. CreateSettingsPanel later collects the entries of
 * the assigners found under an inspector and shows grouped toggles. Those toggles call SetHidden,
 * which updates the shared id set and restyles every registered card with that id, across all
 * assigners. Hidden cards carry a marker class so the SetVisible guard patch refuses later
 * attempts to show them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace AdaptiveMiningTowerUi {
    internal static class VehicleVisibilityRegistry {
        /// <summary>
        /// A card stays hidden exactly as long as its root element carries this class, because that
        /// is what the SetVisible guard checks.
        /// </summary>
        internal const string HiddenVehicleClass = "adaptive-mining-tower-ui-hidden-vehicle-proto";

        /// <summary>
        /// Only the first registration of an assigner counts; later calls for the same assigner, or
        /// calls with a null assigner or context, return without changing anything.
        /// </summary>
        internal static void Register(VehicleAssignerUi assigner, Mafi.Unity.Ui.UiContext context, Type vehicleType) {
            if (assigner == null || context == null || s_entriesByAssigner.ContainsKey(assigner)) {
                return;
            }

            // Cards are matched to prototypes by position, so this relies on the assigner listing
            // its children in the same UIOrder order used here. Only DrivingEntityProto instances
            // of the requested type take part.
            DrivingEntityProto[] protos = context.ProtosDb.All(vehicleType).OfType<DrivingEntityProto>().OrderBy(proto => proto.UIOrder).ToArray();
            UiComponent[] cards = assigner.AllChildren.ToArray();
            // Extra cards or prototypes stay unpaired; for example 5 prototypes and 4 cards give 4
            // entries, and the fifth prototype never appears in the panel.
            int count = Math.Min(protos.Length, cards.Length);
            List<VehicleEntry> entries = new List<VehicleEntry>(count);

            for (int i = 0; i < count; i++) {
                VehicleEntry entry = new VehicleEntry(assigner, cards[i], protos[i], vehicleType);
                entries.Add(entry);
                // New cards pick up the hidden set at once, so a variant hidden from one inspector
                // is already hidden in an assigner registered later.
                ApplyHiddenState(entry, s_hiddenProtoIds.Contains(entry.Proto.Id.Value));
            }

            s_entriesByAssigner.Add(assigner, entries);
        }

        /// <summary>
        /// Builds a new UI tree on each call; the window rebuilds it every time it opens, so the
        /// toggles show the current hidden set.
        /// </summary>
        internal static UiComponent CreateSettingsPanel(UiComponent inspector) {
            List<VehicleEntry> entries = GetEntriesForInspector(inspector);
            Column root = new Column(5.px()).Width(420.px()).AlignItemsStretch();
            Panel introPanel = new Panel(true);
            introPanel.AlignSelfStretch();
            introPanel.Body.PaddingLeftRight(8.px()).PaddingTopBottom(5.px());
            introPanel.BodyAdd(
                new Label("Tower vehicle visibility".AsLoc()).FontBold().Color(s_titleColor),
                new Label("Checked vehicle variants are shown in the assignment rows.".AsLoc()).TinyFontSize(),
                new Label("The second icon shows the vehicle's detected fuel product.".AsLoc()).TinyFontSize());
            root.Add(introPanel);

            // Assigners that were never registered contribute no entries, so an inspector with
            // only such assigners ends up here.
            if (entries.Count == 0) {
                Panel emptyPanel = new Panel(true);
                emptyPanel.AlignSelfStretch();
                emptyPanel.Body.PaddingLeftRight(8.px()).PaddingTopBottom(5.px());
                emptyPanel.BodyAdd(new Label("No tower vehicle variants were detected.".AsLoc()));
                root.Add(emptyPanel);
            } else {
                Column groups = new Column(6.px()).Width(390.px()).AlignItemsStretch();

                // GroupBy keeps groups in the order of their first element, so sorting first
                // yields excavators, then trucks, then other types, with each group's rows in
                // UIOrder.
                IEnumerable<IGrouping<Type, VehicleEntry>> vehicleGroups = entries
                    .OrderBy(entry => CategoryOrder(entry.VehicleType))
                    .ThenBy(entry => entry.Proto.UIOrder)
                    .GroupBy(entry => entry.VehicleType);

                foreach (IGrouping<Type, VehicleEntry> group in vehicleGroups) {
                    List<VehicleEntry> groupEntries = group.ToList();
                    PanelWithHeader groupPanel = new PanelWithHeader(CategoryTitle(group.Key).AsLoc());
                    groupPanel.Width(390.px()).AlignSelfStretch();
                    groupPanel.TitleRow.FlexGrow(1f).JustifyItemsCenter().MarginLeft(34.px()).Color(s_titleColor);
                    groupPanel.Body.Gap(2.px(), null).PaddingLeftRight(6.px()).PaddingTopBottom(4.px());

                    Row controls = new Row(2.px()).AlignItemsCenter();
                    // Show all starts checked only if no variant in the group is hidden.
                    bool initialShowAll = groupEntries.All(entry => !s_hiddenProtoIds.Contains(entry.Proto.Id.Value));
                    Toggle showAllToggle = new Toggle(true).Label("Show all".AsLoc()).Value(initialShowAll);

                    List<Toggle> variantToggles = new List<Toggle>(groupEntries.Count);
                    // Shared by every handler of this group. While it is set, handlers ignore
                    // value changes, so one programmatic update cannot cascade into per-variant
                    // SetHidden calls or back into Show all.
                    bool isSynchronizingToggles = false;
                    Action synchronizeShowAllToggle = () => {
                        // Requiring the full toggle count keeps a partly built list from counting
                        // as all visible.
                        bool groupIsVisible = variantToggles.Count == groupEntries.Count && variantToggles.All(toggle => toggle.GetValue());
                        if (showAllToggle.GetValue() != groupIsVisible) {
                            isSynchronizingToggles = true;
                            try {
                                showAllToggle.Value(groupIsVisible);
                            } finally {
                                isSynchronizingToggles = false;
                            }
                        }
                    };

                    showAllToggle.OnValueChanged(visible => {
                        if (isSynchronizingToggles) {
                            return;
                        }

                        isSynchronizingToggles = true;
                        try {
                            // A single SetHidden call covers the whole group. The row toggles are
                            // then set to match while the flag keeps their own handlers idle.
                            SetHidden(groupEntries.Select(entry => entry.Proto.Id.Value), !visible);
                            foreach (Toggle toggle in variantToggles) {
                                toggle.Value(visible);
                            }
                        } finally {
                            isSynchronizingToggles = false;
                        }
                    });

                    controls.MarginRight(8.px()).FlexShrink(0f).Add(showAllToggle);
                    // Stops pointer and click events in the toggle area from reaching the header
                    // it sits in, so using Show all does not also act on the panel header.
                    controls.RootElement.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
                    controls.RootElement.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
                    controls.RootElement.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
                    groupPanel.Header.Add(controls);

                    foreach (VehicleEntry entry in groupEntries) {
                        Row row = new Row(4.px()).AlignItemsCenter().AlignSelfStretch();
                        row.Add(new Icon(entry.Proto).Size(30.px()));
                        // The empty placeholder of the same size keeps checkboxes and names
                        // aligned for vehicles without a fuel tank.
                        if (entry.Proto.FuelTankProto.HasValue) {
                            row.Add(new Icon(entry.Proto.FuelTankProto.Value.Product, false).Size(22.px()));
                        } else {
                            row.Add(new UiComponent().Size(22.px()));
                        }

                        Toggle vehicleToggle = new Toggle(true).Value(!s_hiddenProtoIds.Contains(entry.Proto.Id.Value));
                        vehicleToggle.OnValueChanged(visible => {
                            if (isSynchronizingToggles) {
                                return;
                            }

                            // Hides or shows this prototype on every registered card, then
                            // rechecks whether Show all should change.
                            SetHidden(entry.Proto.Id.Value, !visible);
                            synchronizeShowAllToggle();
                        });
                        variantToggles.Add(vehicleToggle);
                        row.Add(vehicleToggle);

                        Label vehicleNameLabel = new Label(entry.Proto.Strings.Name).Color(s_vehicleNameColor).FlexGrow(1f);
                        // Clicking the name flips the checkbox, which then runs the handler above.
                        vehicleNameLabel.OnClick(() => vehicleToggle.Value(!vehicleToggle.GetValue()));
                        row.Add(vehicleNameLabel);
                        groupPanel.Body.Add(row);
                    }

                    PanelCollapseCompatibility.EnsureNativeCollapse(groupPanel);
                    groupPanel.Collapsed(false);
                    groups.Add(groupPanel);
                }

                // The fixed 420 px height makes long lists scroll inside the window.
                ScrollColumn scroll = new ScrollColumn().MinHeight(420.px()).MaxHeight(420.px()).AlignSelfStretch();
                scroll.AlignContentContainerStart().ScrollerAuto();
                scroll.Add(groups);
                root.Add(scroll);
            }

            return root;
        }

        /// <summary>
        /// Searches the whole subtree of the inspector, so nested assigners are found too. Entries
        /// follow the order in which their assigners are met.
        /// </summary>
        private static List<VehicleEntry> GetEntriesForInspector(UiComponent inspector) {
            List<VehicleEntry> entries = new List<VehicleEntry>();
            foreach (VehicleAssignerUi assigner in EnumerateDescendants(inspector).OfType<VehicleAssignerUi>()) {
                List<VehicleEntry> assignerEntries;
                if (s_entriesByAssigner.TryGetValue(assigner, out assignerEntries)) {
                    entries.AddRange(assignerEntries);
                }
            }

            return entries;
        }

        /// <summary>
        /// Depth-first, with each parent yielded before its children; a null parent yields nothing.
        /// </summary>
        private static IEnumerable<UiComponent> EnumerateDescendants(UiComponent parent) {
            if (parent == null) {
                yield break;
            }

            foreach (UiComponent child in parent.AllChildren) {
                yield return child;
                foreach (UiComponent descendant in EnumerateDescendants(child)) {
                    yield return descendant;
                }
            }
        }

        private static void SetHidden(string protoId, bool hidden) {
            SetHidden(new[] { protoId }, hidden);
        }

        /// <summary>
        /// Updates the shared set, then restyles every registered card whose prototype id is
        /// affected, in all assigners and not only the one being edited. Duplicate ids collapse in
        /// the set.
        /// </summary>
        private static void SetHidden(IEnumerable<string> protoIds, bool hidden) {
            HashSet<string> affectedIds = new HashSet<string>(protoIds, StringComparer.Ordinal);
            if (hidden) {
                s_hiddenProtoIds.UnionWith(affectedIds);
            } else {
                s_hiddenProtoIds.ExceptWith(affectedIds);
            }

            foreach (List<VehicleEntry> entries in s_entriesByAssigner.Values) {
                foreach (VehicleEntry entry in entries) {
                    if (affectedIds.Contains(entry.Proto.Id.Value)) {
                        ApplyHiddenState(entry, hidden);
                    }
                }
            }
        }

        /// <summary>
        /// The marker class changes before SetVisible is called. When showing, it must be removed
        /// first, or the guard prefix would turn SetVisible(true) into false.
        /// </summary>
        private static void ApplyHiddenState(VehicleEntry entry, bool hidden) {
            if (hidden) {
                entry.Card.RootElement.AddToClassList(HiddenVehicleClass);
                entry.Card.SetVisible(false);
            } else {
                entry.Card.RootElement.RemoveFromClassList(HiddenVehicleClass);
                entry.Card.SetVisible(true);
            }
            entry.Assigner.InvalidateUpdater();
        }

        /// <summary>
        /// Sort key taken from the type name: "Excavator" anywhere gives 0, "Truck" gives 1, and
        /// anything else or null gives 2. Excavator is tested first, so a name with both words
        /// gives 0.
        /// </summary>
        private static int CategoryOrder(Type vehicleType) {
            string name = vehicleType?.Name ?? string.Empty;
            if (name.IndexOf("Excavator", StringComparison.OrdinalIgnoreCase) >= 0) {
                return 0;
            }
            if (name.IndexOf("Truck", StringComparison.OrdinalIgnoreCase) >= 0) {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// Uses the same name tests as CategoryOrder. Otherwise a trailing "Proto" is cut off, e.g.
        /// "LoaderProto" becomes "Loader", and a null type yields "Vehicles".
        /// </summary>
        private static string CategoryTitle(Type vehicleType) {
            string name = vehicleType?.Name ?? "Vehicles";
            if (name.IndexOf("Excavator", StringComparison.OrdinalIgnoreCase) >= 0) {
                return "Excavators";
            }
            if (name.IndexOf("Truck", StringComparison.OrdinalIgnoreCase) >= 0) {
                return "Trucks & vehicles";
            }
            if (name.EndsWith("Proto", StringComparison.Ordinal)) {
                return name.Substring(0, name.Length - 5);
            }
            return name;
        }

        private static readonly ColorRgba s_titleColor = ColorRgba.FromHex("#E5CA5F");
        private static readonly ColorRgba s_vehicleNameColor = ColorRgba.FromHex("#F2F2F2");
        /// <summary>
        /// One entry list per registered assigner; having a key here is also what marks an assigner
        /// as registered.
        /// </summary>
        private static readonly Dictionary<VehicleAssignerUi, List<VehicleEntry>> s_entriesByAssigner = new Dictionary<VehicleAssignerUi, List<VehicleEntry>>();
        /// <summary>
        /// Prototype ids the user has hidden, compared ordinally and shared by all assigners and
        /// inspectors.
        /// </summary>
        private static readonly HashSet<string> s_hiddenProtoIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Ties one card of one assigner to the prototype it shows and the vehicle type it was
        /// registered under.
        /// </summary>
        private sealed class VehicleEntry {
            internal readonly VehicleAssignerUi Assigner;
            internal readonly UiComponent Card;
            internal readonly DrivingEntityProto Proto;
            internal readonly Type VehicleType;

            internal VehicleEntry(VehicleAssignerUi assigner, UiComponent card, DrivingEntityProto proto, Type vehicleType) {
                this.Assigner = assigner;
                this.Card = card;
                this.Proto = proto;
                this.VehicleType = vehicleType;
            }
        }
    }
}
