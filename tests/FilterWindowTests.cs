using System.Linq;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace AdaptiveMiningTowerUi.Tests {
    /// <summary>The filter window, hiding variants, the SetVisible guard, Escape and closing.</summary>
    public class FilterWindowTests {
        private static Window OpenFilter(TowerInspector inspector) {
            // The frame runs the queued scheduler actions and sends geometry changes before the
            // click. Whatever the inspector set up through them is then in place.
            Engine.RunFrame();
            Host.Click(Host.Find<ButtonText>(inspector, "Filter"));
            return Window.OpenWindows.Last();
        }

        /// <summary>
        /// Finds the variant's name label, goes to its row, and takes the row's third child, the
        /// toggle. The row layout asserted below is fuel slot at index 1, toggle at 2 and name at
        /// 3.
        /// </summary>
        private static Toggle ToggleOf(Window filter, string variantName) => (Toggle)Host.Find<Label>(filter, variantName).Parent.Value[2];

        private static bool CardHidden(VehicleAssignerUi assigner, string variantName) =>
            Host.Find<UiComponent>(assigner, variantName).RootElement.resolvedStyle.display == DisplayStyle.None;

        [Fact]
        public void FilterWindow_ListsGroupsByCategoryAndRowsInUIOrder_OrSaysWhenThereAreNone() {
            // The types go in as loader, truck, excavator, yet the groups are expected excavators
            // first. The group order therefore comes from the filter window, not from the order of
            // the inspector's panels.
            TowerInspector inspector = Host.OpenInspector(Host.NewContext(), typeof(LoaderProto), typeof(TruckProto), typeof(ExcavatorProto));
            Window filter = OpenFilter(inspector);

            Assert.Equal("Tower vehicle filters", filter.Text);
            Assert.Equal(new[] { "Excavators", "Trucks & vehicles", "Loader" }, Host.Tree(filter).OfType<PanelWithHeader>().Select(group => group.TitleRow[0].Text));
            UiComponent excavators = Host.Tree(filter).OfType<PanelWithHeader>().First().Body;
            Assert.Equal(new[] { "Excavator A", "Excavator B" }, excavators.AllChildren.Select(row => row[3].Text));
            Assert.IsNotType<Icon>(excavators[0][1]);
            // The first row's fuel slot is a plain 22 px box, while the second row's is an icon
            // whose text is the product id.
            Assert.Equal(22f, excavators[0][1].RootElement.resolvedStyle.height);
            Assert.Equal("Diesel", excavators[1][1].Text);

            // An empty ProtosDb gives a filter window with a message in place of groups.
            Window empty = OpenFilter(Host.OpenInspector(new UiContext(new ProtosDb()), typeof(TruckProto)));
            Assert.NotNull(Host.Find<Label>(empty, "No tower vehicle variants were detected."));
        }

        [Fact]
        public void Hiding_FollowsTheTogglesShowAllAndNames_InEveryAssigner_AndInOneBuiltLater() {
            UiContext context = Host.NewContext();
            TowerInspector inspector = Host.OpenInspector(context, typeof(ExcavatorProto));
            VehicleAssignerUi shown = Host.Find<VehicleAssignerUi>(inspector);
            // This assigner has the inspector as owner but is never added to any window, so hiding
            // has to reach assigners outside the open tree.
            VehicleAssignerUi other = new VehicleAssignerUi(inspector, context, typeof(ExcavatorProto), () => null);
            Window filter = OpenFilter(inspector);
            Toggle showAll = Host.Find<Toggle>(filter, "Show all");
            // The baseline is taken before the click, so the next check shows that a toggle click
            // asks both assigners to refresh.
            int refreshes = other.UpdaterInvalidations;

            Host.Click(ToggleOf(filter, "Excavator A"));
            Assert.True(CardHidden(shown, "Excavator A") && CardHidden(other, "Excavator A"));
            Assert.False(CardHidden(other, "Excavator B") || showAll.GetValue());
            Assert.True(other.UpdaterInvalidations > refreshes && shown.UpdaterInvalidations > refreshes);
            Host.Click(ToggleOf(filter, "Excavator A"));
            Assert.False(CardHidden(shown, "Excavator A") || CardHidden(other, "Excavator A"));
            // "Show all" turns off as soon as one variant is hidden, and turns back on once every
            // variant is shown again.
            Assert.True(showAll.GetValue());

            // Clicking "Show all" while it is on turns it off, which hides every variant and
            // clears each row's toggle.
            Host.Click(showAll);
            Assert.True(CardHidden(other, "Excavator A") && CardHidden(other, "Excavator B"));
            Assert.False(ToggleOf(filter, "Excavator A").GetValue() || ToggleOf(filter, "Excavator B").GetValue());
            // A click on the variant's name label flips its toggle just as a click on the toggle
            // does.
            Host.Click(Host.Find<Label>(filter, "Excavator B"));
            Assert.True(ToggleOf(filter, "Excavator B").GetValue());
            Assert.False(CardHidden(shown, "Excavator B"));

            // An assigner built after the choices were made still starts with "Excavator A"
            // hidden, so the choices outlive the assigners that existed at the time.
            VehicleAssignerUi later = new VehicleAssignerUi(inspector, context, typeof(ExcavatorProto), () => null);
            Assert.True(CardHidden(later, "Excavator A"));
            Assert.False(CardHidden(later, "Excavator B"));
        }

        [Fact]
        public void Guard_KeepsAHiddenCardHiddenWhenItIsShownFromCode() {
            TowerInspector inspector = Host.OpenInspector(Host.NewContext(), typeof(TruckProto));
            Window filter = OpenFilter(inspector);
            Host.Click(ToggleOf(filter, "Truck"));
            VehicleAssignerUi assigner = Host.Find<VehicleAssignerUi>(inspector);

            // assigner[0] is the only card, "Truck". Setting it visible from code must not undo
            // the filter.
            assigner[0].SetVisible(true);
            Assert.True(CardHidden(assigner, "Truck"));
        }

        [Fact]
        public void Escape_ClosesTheFilterWindowFirst_ThenTheInspector() {
            TowerInspector inspector = Host.OpenInspector(Host.NewContext(), typeof(TruckProto));
            Window filter = OpenFilter(inspector);

            // In an Escape frame, each open window's InputUpdate runs in opening order, inspector
            // first. Only the filter closing while the inspector stays open shows that the filter
            // window alone took the key.
            Engine.RunFrame(KeyCode.Escape);
            Assert.False(filter.IsOpen);
            Assert.True(inspector.IsOpen);
            Engine.RunFrame(KeyCode.Escape);
            Assert.False(inspector.IsOpen);
        }

        [Fact]
        public void Close_TheInspectorsCloseButtonClosesItsFilterWindow_WhichOpensAgainAsTheSameWindow() {
            TowerInspector inspector = Host.OpenInspector(Host.NewContext(), typeof(TruckProto));
            Window filter = OpenFilter(inspector);

            // inspector[0][0] is the Close button the Window constructor puts first in the header
            // row. Closing the inspector must close its filter window as well.
            Host.Click(inspector[0][0]);
            Assert.False(inspector.IsOpen || filter.IsOpen);
            inspector.Open();
            // After the inspector reopens, Filter must return the very same window instance rather
            // than a new one.
            Assert.Same(filter, OpenFilter(inspector));
        }
    }
}
