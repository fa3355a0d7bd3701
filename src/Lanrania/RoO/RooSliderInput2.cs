/*
 * Keeps one float value in step between a child Slider and a child TMP_InputField. Awake finds
 * both children and routes slider moves and finished text edits into the value setter, so Setup
 * and SetWholeNumbers only work after Awake has run. Setting the value raises onValueChanged only
 * when it differs from the old one, and it always writes the value back to both controls.
 */
#nullable enable
using System;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using TMPro;
using RoR2.UI;

namespace Lanrania.RoO
{
    internal class RooSliderInput2 : MonoBehaviour
    {
        private Slider slider = null!;
        private TMP_InputField inputField = null!;

        internal UnityEvent<float> onValueChanged = new UnityEvent<float>();

        internal string formatString = "F0";

        private float _value;
        internal float value
        {
            get => _value;
            set
            {
                // Listeners hear only real changes, but UpdateControls runs on every set.
                // Assigning the same value still rewrites the text, and OnTextEdited relies on
                // that to restore rejected input.
                if (_value != value)
                {
                    _value = value;
                    onValueChanged.Invoke(_value);
                }
                UpdateControls();
            }
        }

        private void Awake()
        {
            slider = GetComponentInChildren<Slider>();
            inputField = GetComponentInChildren<TMP_InputField>();
            slider.onValueChanged.AddListener(SliderChanged);
            inputField.onEndEdit.AddListener(OnTextEdited);
            inputField.onSubmit.AddListener(OnTextEdited);
        }

        internal void Setup(float min, float max)
        {
            slider.minValue = min;
            slider.maxValue = max;
        }

        internal void SetWholeNumbers(bool wholeNumbers)
        {
            slider.wholeNumbers = wholeNumbers;
        }

        private void UpdateControls()
        {
            // Formats starting with F keep fractions. Any other format truncates toward zero: 12.7
            // shows as 12 and the slider is set to 12, and the slider's own change event can then
            // feed 12 back through SliderChanged.
            if (formatString.StartsWith("F"))
            {
                slider.value = value;
                inputField.text = value.ToString(formatString, CultureInfo.InvariantCulture);
            }
            else
            {
                int intCast = (int)value;
                slider.value = intCast;
                inputField.text = intCast.ToString(formatString, CultureInfo.InvariantCulture);
            }
        }

        private void SliderChanged(float newValue) => value = newValue;
        private void OnTextEdited(string newText)
        {
            // Parsing uses the invariant culture, so "1,5" is rejected. Accepted input is clamped
            // to the slider range: 5000 with a maximum of 1920 becomes 1920. Rejected text falls
            // back to the current value.
            if (float.TryParse(newText, NumberStyles.Float, CultureInfo.InvariantCulture, out float newValue))
                value = Mathf.Clamp(newValue, slider.minValue, slider.maxValue);
            else
                value = _value;
        }
    }
}
