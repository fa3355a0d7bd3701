/*
 * Runs a popup window that edits a screen position and, optionally, a toggle and a size, all
 * backed by the config entries of a Vector2ScreenOption. Awake locates named children and wires
 * Apply, Cancel, Default and escape. SetStartingValues must follow: it attaches the option, lays
 * out a preview rect with a dot inside it, and builds RooSliderInput2 sliders whose changes move
 * and resize that preview. Edits live only in the slider values and boxState until Apply writes
 * them to the entries. Cancel and escape destroy the window without saving.
 */
#nullable enable
using System;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace Lanrania.RoO
{
    internal partial class Vector2ScreenBehaviour : MonoBehaviour
    {
        /// <summary>
        /// These checkbox sprites are shared by every window and set by LoadImages from the game's
        /// on/off carousel. They stay null until that asynchronous load has completed.
        /// </summary>
        private static Sprite checkOn = null!;
        private static Sprite checkOff = null!;

        private RooSliderInput2 sliderX = null!;
        private RooSliderInput2 sliderY = null!;
        private RooSliderInput2 sliderSize = null!;
        private ChildLocator childLocator = null!;
        private RectTransform positionDot = null!;
        private RectTransform positionRect = null!;
        private Vector2ScreenOption option = null!;
        private Image checkBox = null!;

        private ConfigEntry<Vector2> positionEntry => option.positionEntry;
        private ConfigEntry<bool>? toggleEntry => option.toggleEntry;
        private ConfigEntry<int>? fontSizeEntry => option.fontSizeEntry;
        private ConfigEntry<float>? scaleEntry => option.scaleEntry;
        private Vector2ScreenOption.DotInfo dotinfo => option.dotInfo;

        /// <summary>
        /// Holds the pending toggle state, which is written to toggleEntry only by Apply.
        /// </summary>
        private bool boxState;

        internal static void LoadImages(AsyncOperationHandle<GameObject> handle)
        {
            CarouselController onOff = handle.Result.GetComponent<CarouselController>();
            checkOn = onOff.choices[1].customSprite;
            checkOff = onOff.choices[0].customSprite;
        }

        /// <summary>
        /// Uses children located in Awake. Slider listeners are attached before the initial values
        /// are assigned, so those assignments also move and size the preview.
        /// </summary>
        internal void SetStartingValues(Vector2ScreenOption option)
        {
            this.option = option;

            positionDot.anchorMin = dotinfo.dotAnchor;
            positionDot.anchorMax = dotinfo.dotAnchor;
            positionDot.pivot = dotinfo.dotAnchor;
            positionRect.anchorMin = dotinfo.rectAnchor;
            positionRect.anchorMax = dotinfo.rectAnchor;
            positionRect.pivot = dotinfo.rectPivot;
            positionRect.sizeDelta = dotinfo.rectSize;

            Vector2 minMaxX = CalcMinMax(1920f, index: 0);
            sliderX = BuildSlider("PositionX", minMaxX.x, minMaxX.y);
            sliderX.formatString = "F0";
            sliderX.onValueChanged.AddListener(XChanged);

            Vector2 minMaxY = CalcMinMax(1080f, index: 1);
            sliderY = BuildSlider("PositionY", minMaxY.x, minMaxY.y);
            sliderY.formatString = "F0";
            sliderY.onValueChanged.AddListener(YChanged);

            sliderX.value = positionEntry.Value.x;
            sliderY.value = positionEntry.Value.y;

            if (toggleEntry != null)
            {
                boxState = toggleEntry.Value;
                childLocator.FindChild("Toggle").GetComponent<HGButton>().onClick.AddListener(ToggleChanged);
                checkBox = childLocator.FindChild("ToggleBox").GetComponent<Image>();
                checkBox.sprite = boxState ? checkOn : checkOff;
            }
            else
            {
                childLocator.FindChild("ToggleParent")!.gameObject.SetActive(false);
                childLocator.FindChild("ToggleText")!.gameObject.SetActive(false);
                childLocator.FindChild("Size")!.GetComponent<RectTransform>().anchoredPosition += new Vector2(0, 66);
            }

            if (fontSizeEntry != null)
            {
                // Font size uses the integer format, so the slider shows and reports truncated
                // whole values between 5 and maxScale.
                sliderSize = BuildSlider("Size", 5f, option.maxScale);
                sliderSize.formatString = "0";
                sliderSize.onValueChanged.AddListener(FontSizeChanged);
                sliderSize.value = fontSizeEntry.Value;
            }
            else if (scaleEntry != null)
            {
                sliderSize = BuildSlider("Size", 0f, option.maxScale);
                sliderSize.formatString = "F1";
                sliderSize.onValueChanged.AddListener(ScaleChanged);
                // Scale needs fractions, so whole-number snapping is turned off for this slider
                // only.
                sliderSize.SetWholeNumbers(false);
                sliderSize.value = scaleEntry.Value;
            }
            else
            {
                childLocator.FindChild("Size")!.gameObject.SetActive(false);
                // Without a size entry, the dot stays a fixed square with maxScale per side, e.g.
                // 16 by 16.
                SetSize(option.maxScale * Vector2.one);
            }
        }

        private void Awake()
        {
            childLocator = this.GetComponent<ChildLocator>();
            positionDot = childLocator.FindChild("PositionDot").GetComponent<RectTransform>();
            positionRect = childLocator.FindChild("PositionRect").GetComponent<RectTransform>();
            childLocator.FindChild("Apply").GetComponent<HGButton>().onClick.AddListener(Apply);
            childLocator.FindChild("Cancel").GetComponent<HGButton>().onClick.AddListener(Close);
            childLocator.FindChild("Default").GetComponent<HGButton>().onClick.AddListener(SetToDefault);
            // Escape and Cancel both end in Close, so neither writes any entry.
            this.GetComponent<RooEscapeRouter>().escapePressed.AddListener(Close);
        }

        private RooSliderInput2 BuildSlider(string childName, float min, float max)
        {
            RooSliderInput2 slider = childLocator.FindChild(childName)!.gameObject.AddComponent<RooSliderInput2>();
            slider.Setup(min, max);
            return slider;
        }

        /// <summary>
        /// Returns the anchoredPosition range that keeps the dot's anchor point between 0 and
        /// length along one axis. With rectAnchor 0.5, rectSize 200, dotAnchor 0 and rectPivot 0.5,
        /// offset is -200*(0-0.5)=100, so the range is -960+100=-860 to 960+100=1060 for length
        /// 1920. With a zero rectSize and rectAnchor 0, the range is simply 0 to length.
        /// </summary>
        private Vector2 CalcMinMax(float length, int index)
        {
            float offset = -dotinfo.rectSize[index] * (dotinfo.dotAnchor[index] - dotinfo.rectPivot[index]);
            float min = -length * dotinfo.rectAnchor[index] + offset;
            float max = (length * (1 - dotinfo.rectAnchor[index])) + offset;
            return new Vector2(min, max);
        }

        private void XChanged(float newValue)
        {
            Vector2 pos = positionRect.anchoredPosition;
            pos.x = newValue;
            positionRect.anchoredPosition = pos;
        }
        private void YChanged(float newValue)
        {
            Vector2 pos = positionRect.anchoredPosition;
            pos.y = newValue;
            positionRect.anchoredPosition = pos;
        }

        private void ToggleChanged()
        {
            boxState = !boxState;
            checkBox.sprite = boxState ? checkOn : checkOff;
        }
        private void FontSizeChanged(float newValue) => SetSize(newValue * Vector2.one);
        /// <summary>
        /// Scale multiplies the rect's size, so a scale of 2 on a 200 by 100 rect gives a 400 by
        /// 200 dot.
        /// </summary>
        private void ScaleChanged(float newValue) => SetSize(newValue * dotinfo.rectSize);
        private void SetSize(Vector2 size)
        {
            // A size shorter than 4 units is stretched to length 4 along its own direction: (2,2)
            // becomes about (2.83,2.83). A zero size stays zero, because normalizing a zero vector
            // gives zero.
            if (size.sqrMagnitude < 16)
                positionDot.sizeDelta = size.normalized * 4;
            else
                positionDot.sizeDelta = size;
        }

        private void SetToDefault()
        {
            // DefaultValue is untyped, hence the casts. Defaults go only into the controls and are
            // saved only if Apply follows.
            Vector2 defaultPosition = (Vector2)positionEntry.DefaultValue;
            sliderX.value = defaultPosition.x;
            sliderY.value = defaultPosition.y;

            if (toggleEntry != null)
            {
                boxState = (bool)toggleEntry.DefaultValue;
                checkBox.sprite = boxState ? checkOn : checkOff;
            }
            if (fontSizeEntry != null)
                sliderSize.value = (int)fontSizeEntry.DefaultValue;
            else if (scaleEntry != null)
                sliderSize.value = (float)scaleEntry.DefaultValue;
        }

        private void Apply()
        {
            // Positions are stored rounded to two decimals, and font size is rounded to the
            // nearest whole number below.
            positionEntry.Value = new Vector2((float)Math.Round(sliderX.value, 2), (float)Math.Round(sliderY.value, 2));

            if (toggleEntry != null)
                toggleEntry.Value = boxState;
            if (fontSizeEntry != null)
                fontSizeEntry.Value = Mathf.RoundToInt(sliderSize.value);
            else if (scaleEntry != null)
                scaleEntry.Value = sliderSize.value;

            Close();
        }

        private void Close()
        {
            // DestroyImmediate removes the whole window at once. Pressing the option button again
            // builds a fresh one.
            DestroyImmediate(this.gameObject);
        }
    }
}
