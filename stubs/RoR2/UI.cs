// Stand-in for the game's HUD (RoR2.UI, RoR2.HudOverlay): the HUD with its target body and main
// panel, HUD overlays instantiated under a HUD child, crosshair override requests, and the UI
// controls that the mod reads. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using UnityEngine;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }
    public class HGButton : UnityEngine.UI.Button { }

    public class CarouselController : MonoBehaviour
    {
        public struct Choice { public Sprite customSprite; }
        public Choice[] choices = new Choice[0];
    }

    /// <summary>The game's HUD; its child locator names "CrosshairExtras" among its parts.</summary>
    public class HUD : MonoBehaviour
    {
        public static readonly List<HUD> instancesList = new();
        public static event Action<HUD> onHudTargetChangedGlobal;
        public GameObject mainUIPanel;
        GameObject _targetBodyObject;

        public GameObject targetBodyObject
        {
            get => _targetBodyObject;
            set
            {
                _targetBodyObject = value;
                onHudTargetChangedGlobal?.Invoke(this);
            }
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }

    public static class CrosshairUtils
    {
        public enum OverridePriority { Skill }

        public class OverrideRequest : IDisposable
        {
            public CharacterBody body;
            public GameObject prefab;
            public void Dispose() => requests.Remove(this);
        }

        public static readonly List<OverrideRequest> requests = new();

        /// <summary>
        /// The priority is ignored and the request is only kept in the list until it is disposed;
        /// no crosshair changes, unlike the game, which shows the highest-priority request.
        /// </summary>
        public static OverrideRequest RequestOverrideForBody(CharacterBody body, GameObject crosshairPrefab, OverridePriority priority)
        {
            var request = new OverrideRequest { body = body, prefab = crosshairPrefab };
            requests.Add(request);
            return request;
        }
    }
}

namespace RoR2.HudOverlay
{
    public struct OverlayCreationParams
    {
        public GameObject prefab;
        public string childLocatorEntry;
    }

    public class OverlayController
    {
        public GameObject owner;
        public OverlayCreationParams creationParams;
        public readonly List<GameObject> instancesList = new();
        public event Action<OverlayController, GameObject> onInstanceAdded;
        internal void AddInstance(GameObject instance)
        {
            instancesList.Add(instance);
            onInstanceAdded?.Invoke(this, instance);
        }
    }

    /// <summary>Each late update, a HUD that targets an overlay's owner gets an instance of the
    /// overlay prefab under the named child.</summary>
    public static class HudOverlayManager
    {
        static readonly List<OverlayController> controllers = new();

        static HudOverlayManager() => RoR2Application.onLateUpdate += Refresh;

        public static OverlayController AddOverlay(GameObject owner, OverlayCreationParams overlayCreationParams)
        {
            var controller = new OverlayController { owner = owner, creationParams = overlayCreationParams };
            controllers.Add(controller);
            return controller;
        }

        public static void RemoveOverlay(OverlayController controller)
        {
            controllers.Remove(controller);
            foreach (var instance in controller.instancesList) UnityEngine.Object.Destroy(instance);
            controller.instancesList.Clear();
        }

        static void Refresh()
        {
            foreach (var hud in HUD.instancesList.ToList())
                foreach (var controller in controllers.Where(c => c.owner == hud.targetBodyObject && c.instancesList.Count == 0).ToList())
                {
                    var parent = hud.GetComponent<ChildLocator>().FindChild(controller.creationParams.childLocatorEntry);
                    controller.AddInstance(UnityEngine.Object.Instantiate(controller.creationParams.prefab, parent, false));
                }
        }
    }
}
