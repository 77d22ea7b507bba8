using System;
using System.Collections.Generic;
using System.Linq;
using AdaptiveMiningTowerUi;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;

// The stand-in's windows, frame and the mod's settings are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdaptiveMiningTowerUi.Tests {
    /// <summary>A vehicle type of neither the excavator nor the truck category.</summary>
    internal sealed class LoaderProto : DrivingEntityProto {
        public LoaderProto(string id, string name, int uiOrder, FuelTankProto fuelTank) : base(id, name, uiOrder, fuelTank) {
        }
    }

    /// <summary>Does the host's part for the tests: loads the mod, opens inspectors, finds and clicks components.</summary>
    internal static class Host {
        private static int s_protoSet;

        /// <summary>
        /// Variants with ids of their own, so what one test hides stays out of the others: excavators
        /// "Excavator B" (UIOrder 2) and "Excavator A" (UIOrder 1, no fuel tank), truck "Truck",
        /// loader "Loader".
        /// </summary>
        internal static UiContext NewContext() {
            string set = "Set" + ++s_protoSet + "_";
            FuelTankProto diesel = new FuelTankProto(new ProductProto("Diesel", "Diesel"));
            ProtosDb protos = new ProtosDb();
            protos.Add(new ExcavatorProto(set + "ExcavatorB", "Excavator B", 2, diesel));
            protos.Add(new ExcavatorProto(set + "ExcavatorA", "Excavator A", 1, null));
            protos.Add(new TruckProto(set + "Truck", "Truck", 1, diesel));
            protos.Add(new LoaderProto(set + "Loader", "Loader", 1, diesel));
            return new UiContext(protos);
        }

        /// <summary>Loads the mod as the game does, closes what earlier tests left open and opens a tower inspector.</summary>
        internal static TowerInspector OpenInspector(UiContext context, params Type[] vehicleTypes) {
            new AdaptiveMiningTowerUiMod().Initialize();
            foreach (Window window in Window.OpenWindows.ToArray()) {
                window.Close();
            }

            TowerInspector inspector = new TowerInspector(context, vehicleTypes);
            inspector.Open();
            return inspector;
        }

        internal static IEnumerable<UiComponent> Tree(UiComponent root) => new[] { root }.Concat(root.AllChildren.SelectMany(Tree));

        internal static T Find<T>(UiComponent root, string text = null) where T : UiComponent =>
            Tree(root).OfType<T>().First(component => text == null || component.Text == text);

        internal static void Click(UiComponent component) {
            Engine.Click(component.RootElement);
            Engine.RunFrame();
        }
    }
}
