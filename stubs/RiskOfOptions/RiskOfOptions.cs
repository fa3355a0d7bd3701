// Stand-in for the Risk of Options mod: the options page keeps the options and the icon that a
// mod adds; a button option runs its action when the player presses it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> options = new();
        public static Sprite icon;
        public static void AddOption(BaseOption option) => options.Add(option);
        public static void SetModIcon(Sprite iconSprite) => icon = iconSprite;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string name, category, description;
    }

    public class GenericButtonOption : BaseOption
    {
        public UnityAction onButtonPressed;
        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            this.name = name;
            this.category = category;
            this.description = description;
            this.onButtonPressed = onButtonPressed;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    internal class BaseOptionConfig { }
}

namespace RiskOfOptions.Components.Options
{
    /// <summary>Raises escapePressed when the player presses Escape over the window.</summary>
    public class RooEscapeRouter : MonoBehaviour
    {
        public UnityEvent escapePressed = new();
    }
}
