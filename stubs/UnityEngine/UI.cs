// Stand-in for Unity's UI: UnityEngine.Events (UnityEvent), UnityEngine.UI (Graphic, Text, Image,
// Selectable, Button, Toggle, Slider, layout components) and UnityEngine.EventSystems. Widgets fire
// their events on a user change (a host calls Button.Press, or sets Toggle.isOn or Slider.value),
// never on SetIsOnWithoutNotify/SetValueWithoutNotify.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners are runtime-only: a cloned widget starts with none.
    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveAllListeners() => m_calls.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveAllListeners() => m_calls.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;

        /// <summary>
        /// Unity's Graphic requires a RectTransform, so one always exists. Here one is added on
        /// first access when the object has only a plain Transform.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public class Text : Graphic
    {
        [field: SerializeField] public string text { get; set; } = "";
        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public int fontSize { get; set; } = 14;
        [field: SerializeField] public FontStyle fontStyle { get; set; }
        [field: SerializeField] public TextAnchor alignment { get; set; }
        [field: SerializeField] public bool resizeTextForBestFit { get; set; }
        [field: SerializeField] public HorizontalWrapMode horizontalOverflow { get; set; }
        [field: SerializeField] public VerticalWrapMode verticalOverflow { get; set; }
        [field: SerializeField] public float lineSpacing { get; set; } = 1f;
        [field: SerializeField] public bool supportRichText { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }
        [field: SerializeField] public Type type { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // The host's click: fires onClick when the button is shown and interactable.
        public bool Press()
        {
            if (!interactable || !isActiveAndEnabled) return false;
            onClick.Invoke();
            return true;
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_isOn;
        [field: SerializeField] public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_minValue, m_maxValue = 1f, m_value;
        [field: SerializeField] public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        // Changing the range re-clamps the value, and a value it changes notifies as a user change does.
        public float minValue { get => m_minValue; set { m_minValue = value; Set(m_value, true); } }
        public float maxValue { get => m_maxValue; set { m_maxValue = value; Set(m_value, true); } }
        public float value { get => m_value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Clamp(input);
            if (v == m_value) return;
            m_value = v;
            if (notify) onValueChanged.Invoke(v);
        }

        private float Clamp(float v) => Mathf.Clamp(v, m_minValue, m_maxValue);
    }

    /// <summary>
    /// These, like Unity's layout components, exist only as types. They arrange and size nothing
    /// and hold no settings.
    /// </summary>
    public abstract class LayoutGroup : MonoBehaviour { }
    public class ContentSizeFitter : MonoBehaviour { }
    public class LayoutElement : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unity's EventSystem routes pointer and keyboard input to UI. This one is empty, so clicks
    /// arrive only through Button.Press.
    /// </summary>
    public class EventSystem : MonoBehaviour { }
}
