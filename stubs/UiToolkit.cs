// Stand-in of the host game's UI toolkit (Mafi.Unity.UiToolkit): components over the stand-in's
// VisualElement. Setters for layout that the stand-in does not model return the component as it is.
// Not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component {
    public readonly record struct Px(float Value);

    public static class PxExtensions {
        public static Px px(this int value) => new Px(value);
    }

    /// <summary>Queues actions for the next engine frame.</summary>
    public sealed class Scheduler {
        internal static readonly Scheduler Instance = new Scheduler();
        private static List<Action> s_queued = new List<Action>();

        public void Execute(Action action) => s_queued.Add(action);

        /// <summary>Runs what was queued before this call; what those actions queue waits for the next frame.</summary>
        internal static void RunQueued() {
            List<Action> actions = s_queued;
            s_queued = new List<Action>();
            foreach (Action action in actions) {
                action();
            }
        }
    }

    public class UiComponent {
        private readonly List<UiComponent> m_children = new List<UiComponent>();

        public VisualElement RootElement { get; } = new VisualElement();
        /// <summary>The text the component shows, if any.</summary>
        public string Text { get; internal set; }
        public Scheduler Schedule => Scheduler.Instance;
        public Option<UiComponent> Parent { get; private set; }
        public bool HasParent => this.Parent.HasValue;
        public IEnumerable<UiComponent> AllChildren => this.m_children;
        public int ChildrenCount => this.m_children.Count;
        public UiComponent this[int index] => this.m_children[index];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisible(bool isVisible) {
            this.RootElement.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void Add(UiComponent child) => this.InsertAt(this.m_children.Count, child, true);

        public void InsertAt(int index, UiComponent child, bool updateLayout) {
            child.RemoveFromHierarchy();
            this.m_children.Insert(index, child);
            child.Parent = this;
            child.RootElement.parent = this.RootElement;
        }

        public void RemoveFromHierarchy() {
            if (this.HasParent) {
                this.Parent.Value.m_children.Remove(this);
                this.Parent = default;
                this.RootElement.parent = null;
            }
        }

        public void Clear() {
            foreach (UiComponent child in this.m_children.ToArray()) {
                child.RemoveFromHierarchy();
            }
        }
    }

    public static class UiComponentExtensions {
        public static T Width<T>(this T component, Px width) where T : UiComponent {
            component.RootElement.style.width = new Length(width.Value, false);
            return component;
        }

        public static T Size<T>(this T component, Px size) where T : UiComponent {
            component.RootElement.style.height = size.Value;
            return component.Width(size);
        }

        public static T MinHeight<T>(this T component, Px height) where T : UiComponent {
            component.RootElement.style.minHeight = height.Value;
            return component;
        }

        public static T MaxHeight<T>(this T component, Px height) where T : UiComponent {
            component.RootElement.style.maxHeight = height.Value;
            return component;
        }

        public static T FlexGrow<T>(this T component, float grow) where T : UiComponent {
            component.RootElement.style.flexGrow = grow;
            return component;
        }

        public static T FlexShrink<T>(this T component, float shrink) where T : UiComponent {
            component.RootElement.style.flexShrink = shrink;
            return component;
        }

        public static T MinWidth<T>(this T component, Px width) where T : UiComponent => component;

        public static T MarginLeft<T>(this T component, Px margin) where T : UiComponent => component;

        public static T MarginRight<T>(this T component, Px margin) where T : UiComponent => component;

        public static T PaddingLeftRight<T>(this T component, Px padding) where T : UiComponent => component;

        public static T PaddingTopBottom<T>(this T component, Px padding) where T : UiComponent => component;

        public static T Gap<T>(this T component, Px? rowGap, Px? columnGap) where T : UiComponent => component;

        public static T AlignItemsCenter<T>(this T component) where T : UiComponent => component;

        public static T AlignItemsStretch<T>(this T component) where T : UiComponent => component;

        public static T AlignSelfStretch<T>(this T component) where T : UiComponent => component;

        public static T JustifyItemsCenter<T>(this T component) where T : UiComponent => component;

        public static T FontBold<T>(this T component) where T : UiComponent => component;

        public static T TinyFontSize<T>(this T component) where T : UiComponent => component;

        public static T Color<T>(this T component, ColorRgba color) where T : UiComponent => component;

        public static T Tooltip<T>(this T component, LocStr tooltip) where T : UiComponent => component;
    }
}

namespace Mafi.Unity.UiToolkit.Library {
    public class Row : UiComponent {
        public Row(Px? gap = null) {
        }
    }

    public class Column : UiComponent {
        public Column(Px? gap = null) {
        }
    }

    public class Label : UiComponent {
        public Label(LocStr text) {
            this.Text = text.Value;
        }

        public Label OnClick(Action onClick) {
            this.RootElement.RegisterCallback<ClickEvent>(_ => onClick());
            return this;
        }
    }

    /// <summary>Shows a number, padded with zeros to its minimum digits.</summary>
    public class Display : UiComponent {
        private int m_minDigits = 1;

        public Display MinDigits(int minDigits) {
            this.m_minDigits = minDigits;
            return this;
        }

        public Display Value(int value) {
            this.Text = value.ToString("D" + this.m_minDigits, CultureInfo.InvariantCulture);
            return this;
        }
    }

    /// <summary>A check box: a click flips it, and every change of value, by click or code, is reported.</summary>
    public class Toggle : UiComponent {
        private bool m_value;
        private Action<bool> m_onValueChanged;

        public Toggle(bool compact) {
            this.RootElement.RegisterCallback<ClickEvent>(_ => this.Value(!this.m_value));
        }

        public Toggle Label(LocStr label) {
            this.Text = label.Value;
            return this;
        }

        public bool GetValue() => this.m_value;

        public Toggle Value(bool value) {
            if (value != this.m_value) {
                this.m_value = value;
                this.m_onValueChanged?.Invoke(value);
            }
            return this;
        }

        public Toggle OnValueChanged(Action<bool> onValueChanged) {
            this.m_onValueChanged += onValueChanged;
            return this;
        }
    }

    public class Icon : UiComponent {
        public Icon(Proto proto, bool withTooltip = true) {
            this.Text = proto.Id.Value;
        }
    }

    /// <summary>Runs its action on a click while it is enabled.</summary>
    public abstract class Button : UiComponent {
        public const string General = "button-general";

        protected Button(string styleClass, Action onClick) {
            this.RootElement.AddToClassList(styleClass);
            this.RootElement.RegisterCallback<ClickEvent>(_ => {
                if (this.IsEnabled) {
                    onClick();
                }
            });
        }

        public bool IsEnabled { get; internal set; } = true;
    }

    public static class ButtonExtensions {
        public static T Compact<T>(this T button) where T : Button => button;

        public static T Enabled<T>(this T button, bool enabled) where T : Button {
            button.IsEnabled = enabled;
            return button;
        }
    }

    public class ButtonText : Button {
        public ButtonText(string styleClass, LocStr text, Action onClick) : base(styleClass, onClick) {
            this.Text = text.Value;
        }
    }

    /// <summary>Shows its icon's file name as text.</summary>
    public class ButtonIcon : Button {
        public ButtonIcon(string styleClass, string iconPath, Action onClick) : base(styleClass, onClick) {
            this.Text = Path.GetFileNameWithoutExtension(iconPath);
        }

        public ButtonIcon IconSize(Px size) => this;
    }

    public class Panel : UiComponent {
        public Column Body { get; } = new Column();

        public Panel(bool withBackground) {
            this.Add(this.Body);
        }

        public void BodyAdd(params UiComponent[] children) {
            foreach (UiComponent child in children) {
                this.Body.Add(child);
            }
        }
    }

    /// <summary>A panel with a header row that holds the title; a collapsed panel hides its body.</summary>
    public class PanelWithHeader : UiComponent {
        public Row Header { get; } = new Row();
        public Row TitleRow { get; } = new Row();
        public Column Body { get; } = new Column();
        public bool IsCollapsed { get; private set; }

        public PanelWithHeader(LocStr title) {
            this.TitleRow.Add(new Label(title));
            this.Header.Add(this.TitleRow);
            this.Add(this.Header);
            this.Add(this.Body);
        }

        public PanelWithHeader Collapsed(bool collapsed) {
            this.IsCollapsed = collapsed;
            this.Body.SetVisible(!collapsed);
            return this;
        }
    }

    public class ScrollColumn : UiComponent {
        public ScrollColumn AlignContentContainerStart() => this;

        public ScrollColumn ScrollerAuto() => this;
    }

    /// <summary>
    /// A window with a close button in its header. Open windows are kept in opening order for the
    /// engine's frame.
    /// </summary>
    public class Window : UiComponent {
        private static readonly List<Window> s_openWindows = new List<Window>();

        public static IReadOnlyList<Window> OpenWindows => s_openWindows;

        public Column Body { get; } = new Column();
        public bool IsOpen { get; private set; }

        public Window(LocStr title, bool modal) {
            this.Text = title.Value;
            Row header = new Row();
            header.Add(new ButtonText(Button.General, "Close".AsLoc(), this.Close));
            this.Add(header);
            this.Add(this.Body);
        }

        public void WindowSize(Px width, Px height) {
            this.RootElement.style.height = height.Value;
            this.Width(width);
        }

        /// <summary>The stand-in has no pointer dragging and no saved positions.</summary>
        public void MakeMovableAndEnablePositionSaving() {
        }

        public void Open() {
            if (!this.IsOpen) {
                this.IsOpen = true;
                s_openWindows.Add(this);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() {
            this.IsOpen = false;
            s_openWindows.Remove(this);
        }

        /// <summary>Closes the window on Escape; returns true when it used the input.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InputUpdate() {
            if (!Input.GetKeyDown(KeyCode.Escape)) {
                return false;
            }

            this.Close();
            return true;
        }
    }
}
