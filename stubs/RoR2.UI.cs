// Stand-in for the game's UI (namespace RoR2.UI): its text and button types, tooltips, the HUD,
// character select and the selection screen (PickupPickerPanel), whose buttons submit the
// chosen pickup to the local user's inventory.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    /// <summary>
    /// The selection screen pairs a panel with a controller. The panel builds one button per option
    /// and wires each click to SubmitChoice with that button's index. The controller applies the
    /// choice and then queues both objects for destruction.
    /// </summary>
    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    public class MPButton : Button { public bool allowAllEventSystems; }

    public struct TooltipContent
    {
        public string overrideTitleText, overrideBodyText;
        public Color titleColor, bodyColor;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string overrideTitleText, overrideBodyText;
        public Color titleColor, bodyColor;

        public void SetContent(TooltipContent content)
        {
            overrideTitleText = content.overrideTitleText;
            overrideBodyText = content.overrideBodyText;
            titleColor = content.titleColor;
            bodyColor = content.bodyColor;
        }
    }

    /// <summary>Loads an icon from an asset reference or a direct texture; there is no art here, so it shows nothing.</summary>
    public class AsyncRawImage : MonoBehaviour
    {
        public void SetAssetOrDirectReference(object assetReference, object directReference) { }
    }

    /// <summary>While active, the game frees the cursor.</summary>
    public class CursorOpener : MonoBehaviour { }
    public class MPEventSystemLocator : MonoBehaviour { }

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static ReadOnlyCollection<HUD> readOnlyInstanceList { get { return instancesList.AsReadOnly(); } }
        public GameObject mainContainer;
        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void OnDestroy() { instancesList.Remove(this); }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public SurvivorDef currentSurvivorDef;
    }

    public class UIElementAllocator<T> where T : Component
    {
        readonly RectTransform container;
        readonly List<T> list = new List<T>();
        public ReadOnlyCollection<T> elements { get { return list.AsReadOnly(); } }
        public UIElementAllocator(RectTransform container) { this.container = container; }

        /// <summary>
        /// Unlike the game's allocator, which reuses its elements and clones new ones from a
        /// prefab, every call here destroys all old buttons and makes new bare ones. The old
        /// buttons linger until the frame ends.
        /// </summary>
        public void AllocateElements(int count)
        {
            foreach (T old in list) Object.Destroy(old.gameObject);
            list.Clear();
            for (int i = 0; i < count; i++)
            {
                var button = new GameObject("PickupButton", typeof(RectTransform));
                button.transform.SetParent(container, false);
                button.AddComponent<Image>();
                list.Add(button.AddComponent<T>());
            }
        }
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public PickupIndex pickupIndex;
            public bool available;
        }
        public Option[] options = new Option[0];
        public PickupPickerPanel panel;

        /// <summary>A selection gives the pickup; a scrapper takes one of the item and gives the scrap of its tier. The screen then closes.</summary>
        public void SubmitChoice(int index)
        {
            if (index < 0 || index >= options.Length || !options[index].available) return;
            CharacterBody body = LocalUserManager.localUsers.Select(user => user.cachedBody).FirstOrDefault();
            PickupDef pickup = PickupCatalog.GetPickupDef(options[index].pickupIndex);
            if (body != null && body.inventory != null && pickup != null)
            {
                if (pickup.equipmentIndex != EquipmentIndex.None) body.inventory.SetEquipmentIndex(pickup.equipmentIndex);
                else if (GetComponent<ScrapperController>() == null) body.inventory.GiveItem(pickup.itemIndex);
                else
                {
                    body.inventory.RemoveItem(pickup.itemIndex);
                    string scrap = Scrap(ItemCatalog.GetItemDef(pickup.itemIndex).tier);
                    ItemDef scrapDef = GameData.Items.FirstOrDefault(item => item.name == scrap);
                    if (scrapDef != null) body.inventory.GiveItem(scrapDef.itemIndex);
                }
            }
            if (panel != null) Object.Destroy(panel.gameObject);
            Object.Destroy(gameObject);
        }

        static string Scrap(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier2: return "ScrapGreen";
                case ItemTier.Tier3: return "ScrapRed";
                case ItemTier.Boss: return "ScrapYellow";
                default: return "ScrapWhite";
            }
        }
    }

    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;
        public UIElementAllocator<MPButton> buttonAllocator;

        void Awake() { buttonAllocator = new UIElementAllocator<MPButton>((RectTransform)transform); }

        /// <summary>One button per option, each refreshed by UpdateButtonUI, as the game does; both stay patchable.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPickupOptions(PickupPickerController.Option[] options)
        {
            buttonAllocator.AllocateElements(options.Length);
            for (int i = 0; i < options.Length; i++)
            {
                int index = i;
                buttonAllocator.elements[i].onClick.AddListener(() => pickerController.SubmitChoice(index));
                UpdateButtonUI(i);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateButtonUI(int index)
        {
            buttonAllocator.elements[index].interactable = pickerController.options[index].available;
        }
    }
}
