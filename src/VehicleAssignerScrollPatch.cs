/*
 * Patches the four-parameter VehicleAssignerUi constructor so each new assigner is registered with
 * VehicleVisibilityRegistry and later moved into a ScrollColumn placed where the assigner used to
 * sit in its parent. The move waits for a scheduled callback, because the assigner only has a
 * parent once it is attached. When an enclosing PanelWithHeader is found, header controls set how
 * many rows show, from one to eight. The choice is kept per vehicle type in a static dictionary
 * that every assigner of that type shares. The scroller's maximum height is recalculated from
 * measured child heights whenever the row count or the assigner's layout changes.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Localization;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using HarmonyLib;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace AdaptiveMiningTowerUi;

[HarmonyPatch]
internal static class VehicleAssignerScrollPatch
{
    /// <summary>
    /// Row count used when no count is saved for the vehicle type, and the fixed count used when no
    /// panel is found.
    /// </summary>
    private const int DefaultVisibleRows = 4;
    private const int MinimumVisibleRows = 1;
    private const int MaximumVisibleRows = 8;
    private const float RowSpacing = 2f;
    /// <summary>
    /// Marker class checked in WrapWhenAttached so an assigner that is already inside a scroller is
    /// not wrapped a second time.
    /// </summary>
    private const string AppliedClass = "adaptive-mining-tower-ui-vertical-vehicle-assigner";
    /// <summary>
    /// Keyed by the vehicle type's FullName with ordinal comparison, so every assigner of a type
    /// shares its count; a null type falls under the single "Unknown" key.
    /// </summary>
    private static readonly Dictionary<string, int> s_visibleRowsByVehicleType = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Harmony calls this to choose the patched method; the constructor is matched by exact
    /// parameter types, and throwing instead of returning null makes a signature mismatch fail at
    /// patch time.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod()
    {
        var constructor = AccessTools.Constructor(
            typeof(VehicleAssignerUi),
            new[]
            {
                typeof(UiComponent),
                typeof(UiContext),
                typeof(Type),
                typeof(Func<IEntityAssignedWithVehicles>)
            },
            false);

        if (constructor == null)
        {
            throw new MissingMethodException(
                "Adaptive Mining Tower UI could not find the four-parameter VehicleAssignerUi constructor.");
        }

        return constructor;
    }

    /// <summary>
    /// Harmony fills __instance, context and vehicleType by parameter name from the constructor
    /// call; the layout work is scheduled because the freshly built assigner is not yet in the
    /// tree.
    /// </summary>
    private static void Postfix(VehicleAssignerUi __instance, UiContext context, Type vehicleType)
    {
        VehicleVisibilityRegistry.Register(__instance, context, vehicleType);
        __instance.Schedule.Execute(() => { WrapWhenAttached(__instance, vehicleType); });
    }

    private static void WrapWhenAttached(VehicleAssignerUi assigner, Type vehicleType)
    {
        // Returns without wrapping when the assigner is still detached at this point or already
        // carries the marker class.
        if (!assigner.HasParent || assigner.RootElement.ClassListContains(AppliedClass))
        {
            return;
        }

        UiComponent parent = assigner.Parent.Value;
        // The index is taken before removal, so inserting the scroller at the same index puts it
        // exactly in the assigner's old slot.
        int index = FindChildIndex(parent, assigner);
        if (index < 0)
        {
            Log.Warning("Adaptive Mining Tower UI: vehicle assigner parent did not contain the expected child.");
            return;
        }

        assigner.RootElement.AddToClassList(AppliedClass);
        // Wrapping lets vehicle entries flow into several rows, and zero shrink on the assigner
        // and its children stops them from squeezing to fit the scroller's maximum height, so the
        // extra rows scroll instead.
        assigner.RootElement.style.flexWrap = Wrap.Wrap;
        assigner.RootElement.style.flexShrink = 0f;
        assigner.RootElement.style.width = Length.Percent(100f);
        assigner.RootElement.style.maxWidth = Length.Percent(100f);

        foreach (UiComponent child in assigner.AllChildren)
        {
            child.RootElement.style.flexShrink = 0f;
        }

        assigner.RemoveFromHierarchy();
        var scroller = new ScrollColumn();
        scroller.RootElement.name = "AdaptiveMiningTowerUiVehicleScroller_" + (vehicleType?.Name ?? "Unknown");
        scroller.RootElement.style.flexGrow = 0f;
        scroller.RootElement.style.flexShrink = 0f;
        scroller.RootElement.style.width = Length.Percent(100f);
        scroller.RootElement.style.maxWidth = Length.Percent(100f);
        // Hidden overflow clips whatever lies past the maxHeight set by ApplyVisibleRows.
        scroller.RootElement.style.overflow = Overflow.Hidden;
        scroller.AlignContentContainerStart();
        scroller.ScrollerAuto();
        scroller.Add(assigner);
        parent.InsertAt(index, scroller, false);

        // The search begins at the parent, the element that now holds the scroller.
        PanelWithHeader panel = FindAncestor<PanelWithHeader>(parent);
        if (panel != null)
        {
            PanelCollapseCompatibility.EnsureNativeCollapse(panel);
            AddRowControls(panel, assigner, scroller, vehicleType);
        }
        else
        {
            Log.Warning("Adaptive Mining Tower UI: vehicle assigner panel was not found; scrolling still applies.");
            // No controls or geometry callback are added here, so the height is set only once,
            // from whatever sizes are measured now, or from 78 px per row if nothing is measured
            // yet.
            ApplyVisibleRows(assigner, scroller, DefaultVisibleRows);
        }
    }

    private static void AddRowControls(
        PanelWithHeader panel,
        VehicleAssignerUi assigner,
        ScrollColumn scroller,
        Type vehicleType)
    {
        string settingsKey = vehicleType?.FullName ?? "Unknown";
        // For example, a saved value of 6 for this type makes a new assigner open showing six
        // rows.
        int visibleRows = s_visibleRowsByVehicleType.TryGetValue(settingsKey, out int savedRows)
            ? savedRows
            : DefaultVisibleRows;

        var rowDisplay = new Display().MinDigits(1);
        // Declared before refresh so the closure can capture them; they are assigned below, before
        // any refresh can run.
        ButtonIcon fewerButton = null;
        ButtonIcon moreButton = null;
        ButtonText minimumButton = null;
        ButtonText maximumButton = null;

        // The single update path: it saves the count, shows it, enables buttons by range and
        // resizes the scroller. At 1 row both "<" and minus are disabled; at 8 both plus and ">"
        // are.
        Action refresh = () =>
        {
            s_visibleRowsByVehicleType[settingsKey] = visibleRows;
            rowDisplay.Value(visibleRows);
            fewerButton?.Enabled(visibleRows > MinimumVisibleRows);
            moreButton?.Enabled(visibleRows < MaximumVisibleRows);
            minimumButton?.Enabled(visibleRows > MinimumVisibleRows);
            maximumButton?.Enabled(visibleRows < MaximumVisibleRows);
            ApplyVisibleRows(assigner, scroller, visibleRows);
        };

        minimumButton = new ButtonText(
                Button.General,
                "<".AsLoc(),
                () =>
                {
                    visibleRows = MinimumVisibleRows;
                    refresh();
                })
            .Compact()
            .MinWidth(24.px())
            .Tooltip("Show the minimum of one vehicle row.".AsLoc());

        fewerButton = new ButtonIcon(
                Button.General,
                "Assets/Unity/UserInterface/General/Minus128.png",
                () =>
                {
                    // The range check keeps the count within 1 to 8 even if a click arrives while
                    // the button should be disabled.
                    if (visibleRows > MinimumVisibleRows)
                    {
                        visibleRows--;
                        refresh();
                    }
                })
            .Compact()
            .IconSize(12.px())
            .Tooltip("Show fewer vehicle rows.".AsLoc());

        moreButton = new ButtonIcon(
                Button.General,
                "Assets/Unity/UserInterface/General/Plus128.png",
                () =>
                {
                    if (visibleRows < MaximumVisibleRows)
                    {
                        visibleRows++;
                        refresh();
                    }
                })
            .Compact()
            .IconSize(12.px())
            .Tooltip("Show more vehicle rows.".AsLoc());

        maximumButton = new ButtonText(
                Button.General,
                ">".AsLoc(),
                () =>
                {
                    visibleRows = MaximumVisibleRows;
                    refresh();
                })
            .Compact()
            .MinWidth(24.px())
            .Tooltip("Show the maximum of eight vehicle rows.".AsLoc());

        var controls = new Row(2.px())
            .AlignItemsCenter()
            .MarginRight(14.px())
            .FlexShrink(0f);
        controls.Add(new Label("Rows".AsLoc()));
        controls.Add(minimumButton);
        controls.Add(fewerButton);
        controls.Add(rowDisplay);
        controls.Add(moreButton);
        controls.Add(maximumButton);
        // The inspector that holds the panel is the window above it.
        controls.Add(new ButtonText(
                Button.General,
                "Filter".AsLoc(),
                () => VehicleVisibilityWindow.OpenForInspector(FindAncestor<Window>(panel)))
            .Compact()
            .Tooltip("Choose which vehicle variants are shown.".AsLoc()));

        // Pointer and click events on the controls stop here, so presses on these buttons do not
        // bubble up to the header and panel elements.
        controls.RootElement.RegisterCallback<PointerDownEvent>(
            evt => evt.StopPropagation(),
            TrickleDown.NoTrickleDown);
        controls.RootElement.RegisterCallback<PointerUpEvent>(
            evt => evt.StopPropagation(),
            TrickleDown.NoTrickleDown);
        controls.RootElement.RegisterCallback<ClickEvent>(
            evt => evt.StopPropagation(),
            TrickleDown.NoTrickleDown);
        // Once layout resolves, the two text buttons take the icon button's height so all buttons
        // in the row line up.
        controls.RootElement.RegisterCallback<GeometryChangedEvent>(
            _ => MatchEndpointButtonHeight(fewerButton, minimumButton, maximumButton),
            TrickleDown.NoTrickleDown);

        panel.TitleRow.MarginLeft(92.px());
        // A growing empty row pushes the controls to the right end of the header.
        panel.Header.Add(new Row().FlexGrow(1f));
        panel.Header.Add(controls);

        // Re-measures whenever the assigner's layout changes, for example when entries are added;
        // the closure reads the current visibleRows, so the latest choice applies.
        assigner.RootElement.RegisterCallback<GeometryChangedEvent>(
            _ => ApplyVisibleRows(assigner, scroller, visibleRows),
            TrickleDown.NoTrickleDown);
        // Deferred so the first sizing pass runs after layout has produced real heights.
        scroller.Schedule.Execute(refresh);
    }

    private static void MatchEndpointButtonHeight(
        ButtonIcon referenceButton,
        ButtonText minimumButton,
        ButtonText maximumButton)
    {
        float height = referenceButton.RootElement.resolvedStyle.height;
        // Before layout, the resolved height is NaN or near zero; copying that would pin the
        // buttons at an unusable height.
        if (float.IsNaN(height) || height <= 1f)
        {
            return;
        }

        SetFixedHeight(minimumButton.RootElement, height);
        SetFixedHeight(maximumButton.RootElement, height);
    }

    private static void SetFixedHeight(VisualElement element, float height)
    {
        // Skips writing styles when the height already matches within 0.25 px, so repeated
        // geometry events do not keep rewriting the same values.
        if (Math.Abs(element.resolvedStyle.height - height) < 0.25f)
        {
            return;
        }

        // Setting height, minHeight and maxHeight together pins the element to exactly this
        // height.
        element.style.height = height;
        element.style.minHeight = height;
        element.style.maxHeight = height;
    }

    private static void ApplyVisibleRows(
        VehicleAssignerUi assigner,
        ScrollColumn scroller,
        int visibleRows)
    {
        // Row height is the tallest visible child's outer height. For example, a 70 px child with
        // 2 px top and bottom margins gives 74, and 3 rows give (74 + 2) * 3 = 228 px.
        float rowHeight = 0f;
        foreach (UiComponent child in assigner.AllChildren)
        {
            IResolvedStyle style = child.RootElement.resolvedStyle;
            // Hidden children and children that have not been measured yet are left out of the
            // maximum.
            if (style.display == DisplayStyle.None || float.IsNaN(style.height) || style.height <= 1f)
            {
                continue;
            }

            float outerHeight = style.height + style.marginTop + style.marginBottom;
            if (outerHeight > rowHeight)
            {
                rowHeight = outerHeight;
            }
        }

        if (rowHeight <= 1f)
        {
            // Fallback when nothing is measurable: 78 px per row, so 4 rows give 312 px.
            scroller.RootElement.style.maxHeight = 78f * visibleRows;
            return;
        }

        scroller.RootElement.style.maxHeight = (rowHeight + RowSpacing) * visibleRows;
    }

    private static T FindAncestor<T>(UiComponent component) where T : UiComponent
    {
        UiComponent current = component;
        // The search starts at the component's parent and only returns an ancestor of type T,
        // or null when the root is reached.
        while (current != null && current.HasParent)
        {
            // Moves up before testing, so the starting component itself is never returned.
            current = current.Parent.Value;
            if (current is T ancestor)
            {
                return ancestor;
            }
        }

        return null;
    }

    /// <summary>
    /// Linear scan of the parent's children that returns the first position holding target, or -1
    /// when target is not a child.
    /// </summary>
    private static int FindChildIndex(UiComponent parent, UiComponent target)
    {
        for (int i = 0; i < parent.ChildrenCount; i++)
        {
            if (parent[i] == target)
            {
                return i;
            }
        }

        return -1;
    }
}
