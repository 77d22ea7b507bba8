// Stand-in of the host game's inspectors (Mafi.Unity.Ui.Library.Inspectors): the vehicle assigner
// and the mining tower's inspector that holds one per vehicle type. Not the game's code.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Unity.Ui.Library.Inspectors {
    /// <summary>One card per vehicle variant of the type, in UIOrder, each a box of fixed height.</summary>
    public class VehicleAssignerUi : UiComponent {
        public const float CardHeight = 60f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VehicleAssignerUi(UiComponent owner, UiContext context, Type vehicleType, Func<IEntityAssignedWithVehicles> entityProvider) {
            foreach (DrivingEntityProto proto in context.ProtosDb.All(vehicleType).OfType<DrivingEntityProto>().OrderBy(proto => proto.UIOrder)) {
                UiComponent card = new UiComponent { Text = proto.Strings.Name.Value };
                card.RootElement.style.height = CardHeight;
                this.Add(card);
            }
        }

        /// <summary>How many times a refresh of the assigned vehicles was asked for.</summary>
        public int UpdaterInvalidations { get; private set; }

        public void InvalidateUpdater() => this.UpdaterInvalidations++;
    }

    /// <summary>The mining tower's inspector: a panel for each vehicle type, its body holding the type's assigner.</summary>
    public class TowerInspector : Window {
        public TowerInspector(UiContext context, params Type[] vehicleTypes) : base("Mining tower".AsLoc(), false) {
            foreach (Type vehicleType in vehicleTypes) {
                PanelWithHeader panel = new PanelWithHeader(vehicleType.Name.AsLoc());
                panel.Body.Add(new VehicleAssignerUi(this, context, vehicleType, () => null));
                this.Body.Add(panel);
            }
        }
    }
}
