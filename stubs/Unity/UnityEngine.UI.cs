// Stand-in for Unity's UI (UnityEngine.UI) and events (UnityEngine.Events): a click is Button.onClick.Invoke().
// UnityAction takes a System.Action implicitly, as the IL2CPP interop layer lets the mod write it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    /// <summary>
    /// Unity's Button is a Selectable that fires onClick only while active and interactable; this
    /// one has no such check.
    /// </summary>
    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick { get; } = new Events.UnityEvent();
        public Graphic targetGraphic { get; set; }
    }
}

namespace UnityEngine.Events
{
    public class UnityAction
    {
        private readonly Action _action;

        private UnityAction(Action action) => _action = action;

        public static implicit operator UnityAction(Action action) => new UnityAction(action);

        internal void Invoke() => _action();
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke() => _listeners.ToList().ForEach(listener => listener.Invoke());
    }
}
