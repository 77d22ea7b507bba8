// Stand-in of the host game's engine (UnityEngine and UnityEngine.UIElements): input, frame count,
// elements with an inline style, class list and events, and the engine's frame. No layout engine
// and no renderer: resolvedStyle reports the inline style. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace UnityEngine {
    public enum KeyCode {
        None,
        Escape,
    }

    public static class Input {
        internal static HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

        /// <summary>True when the key was pressed for the current frame.</summary>
        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
    }

    public static class Time {
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's frame loop and pointer.</summary>
    public static class Engine {
        /// <summary>
        /// Runs one frame: input to each open window in opening order, the scheduled actions, then
        /// a geometry change to every element of the open windows.
        /// </summary>
        public static void RunFrame(params KeyCode[] keysDown) {
            Time.frameCount++;
            Input.s_keysDown = new HashSet<KeyCode>(keysDown);
            foreach (Window window in Window.OpenWindows.ToArray()) {
                if (window.IsOpen) {
                    window.InputUpdate();
                }
            }

            Scheduler.RunQueued();
            foreach (Window window in Window.OpenWindows.ToArray()) {
                SendGeometryChanged(window);
            }
        }

        /// <summary>Sends a pointer down, a pointer up and a click to the element.</summary>
        public static void Click(VisualElement element) {
            element.SendEvent(new PointerDownEvent(), true);
            element.SendEvent(new PointerUpEvent(), true);
            element.SendEvent(new ClickEvent(), true);
        }

        private static void SendGeometryChanged(UiComponent component) {
            component.RootElement.SendEvent(new GeometryChangedEvent(), false);
            foreach (UiComponent child in component.AllChildren.ToArray()) {
                SendGeometryChanged(child);
            }
        }
    }
}

namespace UnityEngine.UIElements {
    public enum DisplayStyle {
        Flex,
        None,
    }

    public enum Wrap {
        NoWrap,
        Wrap,
    }

    public enum Overflow {
        Visible,
        Hidden,
    }

    public enum TrickleDown {
        NoTrickleDown,
        TrickleDown,
    }

    public readonly record struct Length(float Value, bool IsPercent) {
        public static Length Percent(float value) => new Length(value, true);
    }

    public interface IResolvedStyle {
        float height { get; }
        float marginTop { get; }
        float marginBottom { get; }
        DisplayStyle display { get; }
    }

    /// <summary>An element's inline style; unset heights are NaN.</summary>
    public sealed class InlineStyle : IResolvedStyle {
        public float height { get; set; } = float.NaN;
        public float minHeight { get; set; } = float.NaN;
        public float maxHeight { get; set; } = float.NaN;
        public float marginTop { get; set; }
        public float marginBottom { get; set; }
        public Length width { get; set; }
        public Length maxWidth { get; set; }
        public float flexGrow { get; set; }
        public float flexShrink { get; set; } = 1f;
        public Wrap flexWrap { get; set; }
        public Overflow overflow { get; set; }
        public DisplayStyle display { get; set; }
    }

    public abstract class EventBase {
        internal bool m_propagationStopped;

        public void StopPropagation() => this.m_propagationStopped = true;
    }

    public sealed class PointerDownEvent : EventBase {
    }

    public sealed class PointerUpEvent : EventBase {
    }

    public sealed class ClickEvent : EventBase {
    }

    public sealed class GeometryChangedEvent : EventBase {
    }

    public delegate void EventCallback<in T>(T evt);

    public class VisualElement {
        private readonly HashSet<string> m_classes = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<(Type EventType, Action<EventBase> Callback)> m_callbacks = new List<(Type, Action<EventBase>)>();

        public string name { get; set; }
        public VisualElement parent { get; internal set; }
        public InlineStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => this.style;

        public void AddToClassList(string className) => this.m_classes.Add(className);

        public void RemoveFromClassList(string className) => this.m_classes.Remove(className);

        public bool ClassListContains(string className) => this.m_classes.Contains(className);

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase {
            this.m_callbacks.Add((typeof(T), evt => callback((T)evt)));
        }

        /// <summary>True when a callback for this event type is registered here, as for a clickable element.</summary>
        public bool HasCallback<T>() where T : EventBase => this.m_callbacks.Any(entry => entry.EventType == typeof(T));

        /// <summary>
        /// Runs the element's callbacks for the event, then, when it bubbles, its parents' in turn
        /// until a callback stops the propagation.
        /// </summary>
        public void SendEvent(EventBase evt, bool bubbles) {
            for (VisualElement element = this; element != null && !evt.m_propagationStopped; element = bubbles ? element.parent : null) {
                foreach ((Type eventType, Action<EventBase> callback) in element.m_callbacks.ToArray()) {
                    if (eventType == evt.GetType()) {
                        callback(evt);
                    }
                }
            }
        }
    }
}
