// The host's part: loads the mod, opens a mining tower's inspector in the stand-in of the game, and
// prints the open windows as text. Typed lines: "click N" clicks the element numbered N, "escape"
// presses Escape; each runs a frame and prints again. End of input quits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

// Excavators are added T2 before T1, but the assigner orders its cards by UIOrder, so "Excavator"
// prints above "Large excavator". The electric truck passes null, which gives its FuelTankProto
// option no value.
FuelTankProto diesel = new FuelTankProto(new ProductProto("Diesel", "Diesel"));
ProtosDb protos = new ProtosDb();
protos.Add(new ExcavatorProto("ExcavatorT2", "Large excavator", 2, diesel));
protos.Add(new ExcavatorProto("ExcavatorT1", "Excavator", 1, diesel));
protos.Add(new TruckProto("TruckT1", "Pickup", 1, diesel));
protos.Add(new TruckProto("TruckT2", "Haul truck", 2, diesel));
protos.Add(new TruckProto("TruckT3E", "Electric truck", 3, null));

// Each type in the mod assembly that implements IMod is created and initialized the way the game
// would do it. This applies the Harmony patches before any window exists, so the inspector built
// below already runs the patched code.
foreach (Type type in Assembly.Load("AdaptiveMiningTowerUi").GetTypes().Where(type => typeof(IMod).IsAssignableFrom(type))) {
    ((IMod)Activator.CreateInstance(type)).Initialize();
}

new TowerInspector(new UiContext(protos), typeof(ExcavatorProto), typeof(TruckProto)).Open();
// The first frame runs any scheduler actions queued while the inspector was built, and sends its
// geometry changes, before anything is printed.
Engine.RunFrame();
// Each Print refills this list, so N in "click N" always refers to the numbering of the most
// recent printout.
List<VisualElement> clickable = new List<VisualElement>();
Print();
string input;
while ((input = Console.ReadLine()) != null) {
    string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // N is 1-based and must be within the last printout's count. Any other input prints the help
    // line and skips the reprint through continue.
    if (words.Length == 2 && words[0] == "click" && int.TryParse(words[1], out int number) && number >= 1 && number <= clickable.Count) {
        Engine.Click(clickable[number - 1]);
        Engine.RunFrame();
    } else if (words.Length == 1 && words[0] == "escape") {
        Engine.RunFrame(KeyCode.Escape);
    } else {
        Console.WriteLine("Type 'click N' or 'escape'.");
        continue;
    }
    Print();
}

void Print() {
    clickable.Clear();
    Console.WriteLine("--- frame " + Time.frameCount);
    // Windows print in the order they were opened, so a window opened by a click appears after the
    // inspector.
    foreach (Window window in Window.OpenWindows) {
        PrintTree(window, 0);
    }
}

// A hidden element is printed without its children.
void PrintTree(UiComponent component, int depth) {
    string line = new string(' ', 2 * depth);
    // An element counts as clickable when it has its own ClickEvent callback. Numbers are given
    // depth-first, so a parent gets its number before its children.
    if (component.RootElement.HasCallback<ClickEvent>()) {
        clickable.Add(component.RootElement);
        line += "[" + clickable.Count + "] ";
    }
    line += component.GetType().Name + (component.Text == null ? "" : " \"" + component.Text + "\"");
    if (component is Toggle toggle) {
        line += toggle.GetValue() ? " [x]" : " [ ]";
    }
    if (component is Button { IsEnabled: false }) {
        line += " disabled";
    }
    if (component is PanelWithHeader { IsCollapsed: true }) {
        line += " collapsed";
    }
    if (!float.IsNaN(component.RootElement.style.maxHeight)) {
        line += " max-height " + component.RootElement.style.maxHeight + "px";
    }
    bool hidden = component.RootElement.resolvedStyle.display == DisplayStyle.None;
    Console.WriteLine(line + (hidden ? " hidden" : ""));
    if (!hidden) {
        foreach (UiComponent child in component.AllChildren) {
            PrintTree(child, depth + 1);
        }
    }
}
