/*
 * Shows a named text label on the game HUD, with optional config entries for position, visibility
 * and font size. Callers queue text through UpdateText. A static handler on the game's late update
 * drains that queue once per frame and creates the label lazily on its first enabled update, so
 * several updates in one frame only show the last text. Config changes reach an existing label
 * through SettingChanged handlers. HUD target changes reparent a detached label and may clear it.
 * AddRoOVector2Option exposes the position in the options menu.
 */
#nullable enable
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using RoR2.UI;

namespace Lanrania
{
    internal class TextHud
    {
        /// <summary>
        /// Shared by all instances; the Contains check in UpdateText keeps each instance in it at
        /// most once per frame.
        /// </summary>
        private static readonly Queue<TextHud> hudsToUpdate = new Queue<TextHud>();

        internal readonly ConfigEntry<bool>? toggleEntry;
        private readonly ConfigEntry<int>? fontsizeEntry;
        private readonly ConfigEntry<Vector2>? positionEntry;

        private readonly string hudName;
        private GameObject? objhud;
        private HGTextMeshProUGUI textMesh = null!;
        private string? textToUpdate;

        internal static HUD? hud => HUD.instancesList.Count > 0 ? HUD.instancesList[0] : null;

        internal bool enabled => toggleEntry == null || toggleEntry.Value;
        internal int fontSize => fontsizeEntry == null ? -1 : fontsizeEntry.Value;
        /// <summary>
        /// The fixed fallback applies only when no position entry was bound.
        /// </summary>
        internal Vector2 position => positionEntry == null ? new Vector2(1776.5f, 173) : positionEntry.Value;
        internal bool resetOnTargetChanged = true;

        internal TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;


        /// <summary>
        /// Subscribes the single shared drain once, when the type is first used.
        /// </summary>
        static TextHud()
        {
            RoR2.RoR2Application.onLateUpdate += LateUpdate;
        }

        /// <summary>
        /// Each non-null default binds an entry under a section named after the HUD; missing ones
        /// stay null, so the getters fall back.
        /// </summary>
        private TextHud(ConfigFile configFile, string name, Vector2? defaultPosition, bool? defaultToggle, int? defaultFontSize)
        {
            hudName = name;

            if (defaultPosition != null)
                positionEntry = configFile.Bind(name, "Position", (Vector2)defaultPosition, $"Position of {name}, starting from bottom left corner");
            if (defaultToggle != null)
                toggleEntry = configFile.Bind(name, "Toggle", (bool)defaultToggle, $"Toggles {name}");
            if (defaultFontSize != null)
                fontsizeEntry = configFile.Bind(name, "Font size", (int)defaultFontSize, $"Font size of {name}");

            DoHooks();
        }
        internal TextHud(ConfigFile configFile, string name) : this(configFile, name, null, null, null) { }
        internal TextHud(ConfigFile configFile, string name, Vector2 defaultPosition) : this(configFile, name, defaultPosition, null, null) { }
        internal TextHud(ConfigFile configFile, string name, Vector2 defaultPosition, bool defaultToggle) : this(configFile, name, defaultPosition, defaultToggle, null) { }
        internal TextHud(ConfigFile configFile, string name, Vector2 defaultPosition, int defaultFontSize) : this(configFile, name, defaultPosition, null, defaultFontSize) { }
        internal TextHud(ConfigFile configFile, string name, Vector2 defaultPosition, bool defaultToggle, int defaultFontSize) : this(configFile, name, (Vector2?)defaultPosition, (bool?)defaultToggle, (int?)defaultFontSize) { }

        internal void UpdateText(string text)
        {
            if (!hudsToUpdate.Contains(this))
                hudsToUpdate.Enqueue(this);
            // Replaces any text queued earlier in the frame; the last call wins.
            textToUpdate = text;
        }
        internal void ClearText()
        {
            // Before InitHud, textMesh is unset, so the objhud check must come first. Clearing
            // queues work only when text is actually shown.
            if (objhud && !string.IsNullOrEmpty(textMesh.text))
                UpdateText(string.Empty);
        }

        private static void LateUpdate()
        {
            while (hudsToUpdate.Count > 0)
            {
                TextHud textHud = hudsToUpdate.Dequeue();
                // A disabled HUD gets no label created, and its queued text is dropped by the
                // reset below.
                if (textHud.enabled)
                {
                    // Unity's == treats a destroyed label as null, so a label removed by
                    // Toggle_Changed or DestroyHUD is rebuilt on the next enabled update.
                    if (textHud.objhud == null)
                        textHud.InitHud();
                    textHud.textMesh.SetText(textHud.textToUpdate, true);
                }
                textHud.textToUpdate = null;
            }
        }
        internal void DestroyHUD() => GameObject.Destroy(objhud);

        private void InitHud()
        {
            objhud = new GameObject(hudName);
            
            var textRect = objhud.AddComponent<RectTransform>();
            // With no HUD yet, the label stays unparented until Reset_OnHudTargetChanged attaches
            // it.
            if (hud)
                SetTransform(textRect, hud);

            // A zero-size rect with a centered pivot makes position a single point, and alignment
            // then decides which way the text extends from it.
            textRect.sizeDelta = Vector2.zero;
            textRect.pivot = new Vector2(.5f, .5f);
            textRect.anchoredPosition = position;

            textMesh = objhud.AddComponent<HGTextMeshProUGUI>();
            textMesh.fontSizeMin = 6;
            // 0, like the -1 of a missing entry, keeps the component's own size, as FontSize_Changed
            // does.
            if (fontSize > 0)
                textMesh.fontSize = fontSize;
            textMesh.outlineColor = Color.black;
            textMesh.enableWordWrapping = false;
            textMesh.alignment = alignment;
        }
        private void SetTransform(RectTransform textRect, HUD hud)
        {
            var mainPanelRect = hud.mainUIPanel.transform as RectTransform;
            textRect.SetParent(hud.mainUIPanel.transform, false);
            textRect.anchoredPosition3D = new Vector3(position.x, position.y, -mainPanelRect.anchoredPosition3D.z);
            // Converts the panel's anchors so the label anchors at the parent's corner. A panel
            // spanning 0.1 to 0.9 gives -0.1/0.8 = -0.125, which maps back to the parent's 0.
            Vector2 anchors = -mainPanelRect.anchorMin / (mainPanelRect.anchorMax - mainPanelRect.anchorMin); // put it back to 0
            textRect.anchorMin = anchors;
            textRect.anchorMax = anchors;
        }

        private void DoHooks()
        {
            HUD.onHudTargetChangedGlobal += Reset_OnHudTargetChanged;
            if (toggleEntry != null)
                toggleEntry.SettingChanged += Toggle_Changed;
            if (positionEntry != null)
                positionEntry.SettingChanged += Position_Changed;
            if (fontsizeEntry != null)
                fontsizeEntry.SettingChanged += FontSize_Changed;
        }

        private void Reset_OnHudTargetChanged(HUD obj)
        {
            if (objhud) // check if parent when not destroyed
            {
                // Uses the first HUD instance, not the one passed in.
                if (!objhud!.transform.parent)
                    SetTransform(objhud.transform as RectTransform, hud!);
                if (resetOnTargetChanged)
                    ClearText();
            }
        }
        private void Toggle_Changed(object? sender, EventArgs e)
        {
            // Re-enabling does not rebuild the label by itself; the next UpdateText does.
            if (objhud && !enabled)
                GameObject.Destroy(objhud);
        }
        private void Position_Changed(object? sender, EventArgs e)
        {
            if (objhud)
                objhud!.GetComponent<RectTransform>().anchoredPosition = position;
        }
        private void FontSize_Changed(object? sender, EventArgs e)
        {
            if (objhud && fontSize > 0)
                textMesh.fontSize = fontSize;
        }

        internal void AddRoOVector2Option() => AddRoOVector2Option(hudName);
        internal void AddRoOVector2Option(string category)
        {
            if (RiskofOptions.enabled)
            {
                // A TopLeft label puts the dot at the rect's top-left, otherwise at its center.
                // The rect sits at the window's bottom-left with zero size, so CalcMinMax yields 0
                // to 1920 and 0 to 1080. positionEntry must have been bound by a constructor
                // taking a default position.
                new RoO.Vector2ScreenOption(
                    positionEntry!,
                    hudName + " text",
                    category,
                    new RoO.Vector2ScreenOption.DotInfo(
                        alignment == TextAlignmentOptions.TopLeft ? new Vector2(0, 1) : new Vector2(.5f, .5f),
                        new Vector2(0, 0),
                        new Vector2(.5f, .5f),
                        Vector3.zero
                        ),
                    toggleEntry,
                    fontsizeEntry
                );
            }
        }
    }
}
