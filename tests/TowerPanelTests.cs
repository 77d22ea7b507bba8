/*
 * Each test loads the mod and opens a tower inspector through Host, runs frames so the mod's
 * deferred work takes effect, then checks the resulting component tree. The checks cover the mod's
 * Harmony patches, the ScrollColumn that wraps each VehicleAssignerUi, the Rows controls and
 * header-click collapse. The scroller's maxHeight is the row count times a per-row height. The
 * Rows count is kept for each vehicle type, so it carries over to the next inspector opened for
 * that type.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Entities.Dynamic;
using Mafi.Localization;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace AdaptiveMiningTowerUi.Tests {
    /// <summary>The mod's load, the scroller, the Rows controls and the panel's collapse.</summary>
    public class TowerPanelTests {
        [Fact]
        public void Load_AppliesEveryPatchOnce_ThenWrapsAndRegistersTheInspectorsAssigner() {
            // The mod is initialized here and again inside OpenInspector, so the checks below show
            // that a second load adds no patches.
            new AdaptiveMiningTowerUiMod().Initialize();
            TowerInspector inspector = Host.OpenInspector(Host.NewContext(), typeof(ExcavatorProto));

            MethodBase[] patched = Harmony.GetAllPatchedMethods().ToArray();
            Assert.Equal(4, patched.Length);
            // Prefixes and postfixes are counted together, so a method patched twice in any
            // combination fails.
            Assert.All(patched, method => Assert.Single(Harmony.GetPatchInfo(method).Prefixes.Concat(Harmony.GetPatchInfo(method).Postfixes)));
            // Wrapping happens during a frame, so the assigner's parent is only checked after one
            // has run.
            Engine.RunFrame();
            VehicleAssignerUi assigner = Host.Find<VehicleAssignerUi>(inspector);
            Assert.IsType<ScrollColumn>(assigner.Parent.Value);
            Assert.Equal(2, assigner.UpdaterInvalidations);
        }

        [Fact]
        public void Scroller_TakesTheAssignersIndex_AndItsHeightFollowsTheTallestVisibleCard() {
            UiContext context = Host.NewContext();
            Window window = Host.OpenInspector(context);
            PanelWithHeader panel = new PanelWithHeader("Excavators".AsLoc());
            window.Body.Add(panel);
            panel.Body.Add(new Label("before".AsLoc()));
            VehicleAssignerUi assigner = new VehicleAssignerUi(window, context, typeof(ExcavatorProto), () => null);
            panel.Body.Add(assigner);
            panel.Body.Add(new Label("after".AsLoc()));
            Engine.RunFrame();
            // The assertions below expect both the wrap and the height to be in place after two
            // frames.
            Engine.RunFrame();

            // The scroller takes index 1, the slot the assigner held between the labels, so the
            // body still has three children.
            ScrollColumn scroller = Assert.IsType<ScrollColumn>(panel.Body[1]);
            Assert.Same(assigner, scroller[0]);
            Assert.Equal(3, panel.Body.ChildrenCount);
            // No card has an explicit height yet, so the default of four rows at CardHeight plus a
            // 2-pixel gap applies.
            Assert.Equal(4 * (VehicleAssignerUi.CardHeight + 2), scroller.RootElement.style.maxHeight);

            assigner[0].RootElement.style.height = 40;
            assigner[0].RootElement.style.marginTop = 2;
            assigner[0].RootElement.style.marginBottom = 2;
            assigner[1].RootElement.style.height = 90;
            assigner[1].SetVisible(false);
            Engine.RunFrame();
            // Card 0 spans 40 + 2 + 2 = 44 with its margins, and hidden card 1 is ignored despite
            // its 90. Four rows give 4 × (44 + 2) = 184.
            Assert.Equal(184f, scroller.RootElement.style.maxHeight);

            assigner[0].RootElement.style.height = float.NaN;
            Engine.RunFrame();
            // Once card 0's height is unset, each row falls back to 78.
            Assert.Equal(4 * 78f, scroller.RootElement.style.maxHeight);
        }

        [Fact]
        public void Scroller_WithNoPanelAbove_WarnsAndShowsFourRows() {
            UiContext context = Host.NewContext();
            Window window = Host.OpenInspector(context);
            window.Body.Add(new VehicleAssignerUi(window, context, typeof(ExcavatorProto), () => null));
            TextWriter standardError = Console.Error;
            StringWriter warnings = new StringWriter();
            // Standard error is captured to read the warning and restored in finally, so later
            // tests write to the real stream.
            Console.SetError(warnings);
            try {
                Engine.RunFrame();
            } finally {
                Console.SetError(standardError);
            }

            Assert.Contains("panel was not found", warnings.ToString());
            // Even without a panel, the assigner is still wrapped and shows the default four rows.
            Assert.Equal(4 * (VehicleAssignerUi.CardHeight + 2), Host.Find<ScrollColumn>(window).RootElement.style.maxHeight);
        }

        [Fact]
        public void Rows_StepFromOneToEight_AndTheNextAssignerOfTheTypeStartsWithTheKeptCount() {
            TowerInspector inspector = Host.OpenInspector(Host.NewContext(), typeof(LoaderProto));
            Engine.RunFrame();
            Engine.RunFrame();
            Display rows = Host.Find<Display>(inspector);
            ScrollColumn scroller = Host.Find<ScrollColumn>(inspector);
            ButtonText minimum = Host.Find<ButtonText>(inspector, "<");
            ButtonIcon fewer = Host.Find<ButtonIcon>(inspector, "Minus128");
            ButtonIcon more = Host.Find<ButtonIcon>(inspector, "Plus128");
            ButtonText maximum = Host.Find<ButtonText>(inspector, ">");
            // Four is the starting count when the type has no kept count.
            Assert.Equal("4", rows.Text);

            Host.Click(fewer);
            Assert.Equal("3", rows.Text);
            Assert.Equal(3 * (VehicleAssignerUi.CardHeight + 2), scroller.RootElement.style.maxHeight);
            Host.Click(minimum);
            // This second step down stays at 1, showing that one is the floor.
            Host.Click(fewer);
            Assert.Equal("1", rows.Text);
            Assert.False(minimum.IsEnabled || fewer.IsEnabled);
            Host.Click(more);
            Assert.Equal("2", rows.Text);
            Assert.True(minimum.IsEnabled && fewer.IsEnabled);
            Host.Click(maximum);
            // Eight is the ceiling, so this step up stays at 8.
            Host.Click(more);
            Assert.Equal("8", rows.Text);
            Assert.False(maximum.IsEnabled || more.IsEnabled);

            // The text buttons "<" and ">" follow the height of the icon buttons.
            fewer.RootElement.style.height = 20;
            Engine.RunFrame();
            Assert.Equal(20, minimum.RootElement.resolvedStyle.height);
            Assert.Equal(20, maximum.RootElement.resolvedStyle.height);

            // A fresh context gives new proto ids for the same type, yet the count of 8 persists,
            // so it is kept for each type.
            TowerInspector next = Host.OpenInspector(Host.NewContext(), typeof(LoaderProto));
            Engine.RunFrame();
            Engine.RunFrame();
            Assert.Equal("8", Host.Find<Display>(next).Text);
        }

        [Fact]
        public void Collapse_AHeaderClickCollapsesAndExpands_AClickOnTheRowsControlsDoesNot() {
            TowerInspector inspector = Host.OpenInspector(Host.NewContext(), typeof(TruckProto));
            Engine.RunFrame();
            PanelWithHeader panel = Host.Find<PanelWithHeader>(inspector);
            PanelCollapseCompatibility.EnsureNativeCollapse(panel);

            // A click on the Rows "+" inside the header must not collapse the panel.
            Host.Click(Host.Find<ButtonIcon>(panel, "Plus128"));
            Assert.False(panel.IsCollapsed);
            Host.Click(panel.Header);
            Assert.True(panel.IsCollapsed);
            Assert.Equal(DisplayStyle.None, panel.Body.RootElement.resolvedStyle.display);
            Host.Click(Host.Find<Label>(panel, "Rows"));
            // If the earlier click on the Rows label had toggled the panel, this header click
            // would collapse it again and the next assertion would fail.
            Host.Click(panel.Header);
            Assert.False(panel.IsCollapsed);
        }
    }
}
