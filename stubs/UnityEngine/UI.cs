// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMesh Pro: controls hold
// their values and raise their events; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>
    /// Events call a copy of their listener list, so one added during Invoke waits for the next
    /// call; controls only store values and raise events.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color;
        public float fillAmount = 1f;
    }

    public class Button : Behaviour
    {
        public UnityEvent onClick = new();
    }

    public class Slider : Behaviour
    {
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new();
        float _value;
        /// <summary>Clamped to the range, rounded when whole numbers; a change raises onValueChanged.</summary>
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = MathF.Round(v);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TextMeshProUGUI : Behaviour
    {
        public string text;
        public float fontSize = 36f, fontSizeMin;
        public Color outlineColor;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment;
        /// <summary>
        /// syncTextInputBox is never read.
        /// </summary>
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
    }

    public class TMP_InputField : Behaviour
    {
        public string text;
        public UnityEvent<string> onEndEdit = new(), onSubmit = new();
    }
}
