/*
 * Builds a draggable bar of item slots for a build guide inside the game's HUD, made from the
 * game's own text and tooltip components. NativeUi holds static helpers: CaptureStyle copies a
 * font from an existing HUD object so later text matches it, Rect, Panel and Text create child
 * objects, and ItemSlot combines them into an icon with a remaining-count badge, a tooltip and
 * optional click editing. BuildBar.Attach must run first to create the bar under a parent; Show
 * then rebuilds the slots only when a signature of the coach's state changes. Dragging moves the
 * bar, and ending a drag reports the new offsets through the callback given to Attach.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;

namespace RoR2BuildAssistant
{
    static class NativeUi
    {
        /// <summary>
        /// Shared by every Text call; both stay null until CaptureStyle finds a text component with
        /// a font, and Text then leaves the component's own defaults in place.
        /// </summary>
        public static TMPro.TMP_FontAsset Font;
        public static Material FontMaterial;
        private static readonly Color BorderColor = new Color(0.45f, 0.55f, 0.65f, 0.9f);
        public static void CaptureStyle(GameObject source)
        {
            // The first successful capture wins; later calls return at once, even with a different
            // source.
            if (Font != null) return;
            // The true argument makes the search include inactive children.
            var text = source.GetComponentsInChildren<HGTextMeshProUGUI>(true).FirstOrDefault(candidate => candidate.font != null);
            if (text != null)
            {
                Font = text.font;
                FontMaterial = text.fontSharedMaterial;
            }
        }
        public static RectTransform Rect(string name, Transform parent)
        {
            // Passing false to SetParent keeps the new rect's local values, so it is placed
            // relative to the parent rather than keeping a world position.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        /// <summary>
        /// Raycasting is off by default so decorative panels don't swallow pointer events; ItemSlot
        /// passes true so its slot receives clicks and tooltip hovers.
        /// </summary>
        public static Image Panel(GameObject target, Color color, bool raycast = false)
        {
            var image = target.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = raycast;
            var outline = target.AddComponent<Outline>();
            outline.effectColor = BorderColor;
            // An offset of (1, -1) draws the border shifted one unit right and one unit down.
            outline.effectDistance = new Vector2(1f, -1f);
            return image;
        }
        public static HGTextMeshProUGUI Text(Transform parent, string content, float size, TMPro.TextAlignmentOptions alignment = TMPro.TextAlignmentOptions.TopLeft)
        {
            var rect = Rect("Text", parent);
            var text = rect.gameObject.AddComponent<HGTextMeshProUGUI>();
            if (Font != null) text.font = Font;
            if (FontMaterial != null) text.fontSharedMaterial = FontMaterial;
            text.fontSize = size;
            text.richText = true;
            text.enableWordWrapping = true;
            // Text sits on top of slots, so it must not catch the pointer meant for the slot
            // beneath it.
            text.raycastTarget = false;
            text.color = Color.white;
            text.alignment = alignment;
            text.text = L.Tr(content);
            return text;
        }
        public static void SetTooltip(GameObject target, string title, Color titleColor, string body)
        {
            // Reusing an existing provider means a repeated call replaces the tooltip content
            // instead of adding a second provider.
            var provider = target.GetComponent<TooltipProvider>() ?? target.AddComponent<TooltipProvider>();
            provider.SetContent(new TooltipContent
            {
                overrideTitleText = L.Tr(title),
                overrideBodyText = L.Tr(body),
                titleColor = titleColor,
                bodyColor = Color.white
            });
        }
        /// <summary>
        /// Fills the slot with a 3-unit inset and loads the sprite through reflection: it finds a
        /// two-parameter SetAssetOrDirectReference method on AsyncRawImage and passes the
        /// definition's pickupIconSpriteReference and pickupIconSprite fields, using null for a
        /// field that doesn't exist.
        /// </summary>
        public static void Icon(RectTransform slot, ItemCard card, bool dim)
        {
            var rect = Rect("Icon", slot);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(3f, 3f);
            rect.offsetMax = new Vector2(-3f, -3f);
            var asyncType = typeof(AsyncRawImage);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            image.color = dim ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            var async = rect.gameObject.AddComponent(asyncType);
            var method = asyncType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(candidate => candidate.Name == "SetAssetOrDirectReference" && candidate.GetParameters().Length == 2);
            // Without the method or a definition the RawImage stays blank instead of failing.
            if (method == null || card.Definition == null) return;
            var reference = card.Definition.GetType().GetField("pickupIconSpriteReference", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var direct = card.Definition.GetType().GetField("pickupIconSprite", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // A failing load is logged as a warning with the item token and not rethrown, so one
            // bad icon doesn't stop the rest of the bar being built.
            try { method.Invoke(async, new[] { reference == null ? null : reference.GetValue(card.Definition), direct == null ? null : direct.GetValue(card.Definition) }); }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("[RoR2 Build Assistant] Ícone de " + card.Token + " não carregou: " + exception.Message); }
        }
        /// <summary>
        /// Setting min and preferred size to the same value keeps every slot a fixed square inside
        /// the layout row.
        /// </summary>
        public static void ItemSlot(Transform parent, BarEntry entry, BuildCoach coach, float size, bool editable = false)
        {
            var rect = Rect("Slot", parent);
            var layout = rect.gameObject.AddComponent<LayoutElement>(); layout.preferredWidth = layout.minWidth = size; layout.preferredHeight = layout.minHeight = size;
            var tier = TierColor(entry.Card.Tier);
            var done = entry.Remaining == 0;
            // A finished entry gets a green background; otherwise the tier color is darkened to
            // 35%, so Tier2 (0.47, 1.00, 0.09) becomes about (0.16, 0.35, 0.03).
            Panel(rect.gameObject, done ? new Color(0.1f, 0.3f, 0.1f, 0.85f) : new Color(tier.r * 0.35f, tier.g * 0.35f, tier.b * 0.35f, 0.85f), true);
            Icon(rect, entry.Card, done);
            // BuildBar passes 44, so its badges use size 18; slots smaller than 40 get 15.
            var badge = Text(rect, done ? "<style=cIsHealing>OK</style>" : entry.Remaining.ToString(), size >= 40f ? 18f : 15f, TMPro.TextAlignmentOptions.BottomRight);
            var badgeRect = (RectTransform)badge.transform; badgeRect.anchorMin = Vector2.zero; badgeRect.anchorMax = Vector2.one; badgeRect.offsetMin = Vector2.zero; badgeRect.offsetMax = new Vector2(-3f, 0f);
            SetTooltip(rect.gameObject, entry.Card.Name, tier, coach.TooltipForBarEntry(entry));
            if (editable)
            {
                // The token is copied to a local so the click handler keeps this item's token.
                var token = entry.Card.Token;
                rect.gameObject.AddComponent<ClickRelay>().Clicked = data =>
                {
                    // Left click adds one and right click removes one; other buttons are ignored.
                    if (data.button == PointerEventData.InputButton.Left) coach.Adjust(token, 1);
                    else if (data.button == PointerEventData.InputButton.Right) coach.Adjust(token, -1);
                };
            }
        }
        /// <summary>
        /// Forwards pointer clicks on its object to a delegate; a click with no delegate set does
        /// nothing.
        /// </summary>
        public sealed class ClickRelay : MonoBehaviour, IPointerClickHandler
        {
            public Action<PointerEventData> Clicked;
            public void OnPointerClick(PointerEventData eventData) { if (Clicked != null) Clicked(eventData); }
        }
        /// <summary>
        /// Unknown tier names fall through to the orange default.
        /// </summary>
        public static Color TierColor(string tier)
        {
            switch (tier)
            {
                case "Tier1": return new Color(0.86f, 0.88f, 0.90f);
                case "Tier2": return new Color(0.47f, 1.00f, 0.09f);
                case "Tier3": return new Color(0.91f, 0.33f, 0.23f);
                case "Boss": return new Color(1.00f, 0.92f, 0.02f);
                case "Lunar": case "LunarEquipment": return new Color(0.19f, 0.50f, 1.00f);
                case "VoidTier1": case "VoidTier2": case "VoidTier3": case "VoidBoss": return new Color(0.93f, 0.50f, 0.80f);
                case "Hex": return new Color(0.75f, 0.22f, 0.17f);
                case "Cursed": return new Color(0.25f, 0.53f, 0.05f);
                case "FoodTier": return new Color(0.91f, 0.69f, 0.29f);
                default: return new Color(1.00f, 0.50f, 0.00f);
            }
        }
    }
    sealed class BuildBar
    {
        private const float SlotSize = 44f;
        /// <summary>
        /// Seconds of unscaled time between forced re-checks in Show, so pausing or slowing the
        /// game doesn't stop updates.
        /// </summary>
        private const float CheckEvery = 0.25f;
        float nextCheck;
        bool seenEditable, seenAuto;
        /// <summary>
        /// Since nextCheck starts at zero and unscaled time is never negative, the first Show
        /// always passes the throttle regardless of this value.
        /// </summary>
        int seenRevision = -1;
        /// <summary>
        /// Last state the slots were built from; Attach clears it so a freshly attached bar always
        /// builds.
        /// </summary>
        string signature = "";
        GameObject root;
        RectTransform slots;
        HGTextMeshProUGUI title;
        /// <summary>
        /// offsetX is the horizontal offset from the top-center anchor and offsetTop the distance
        /// down from the top; ApplyPosition negates offsetTop because anchored y grows upward.
        /// </summary>
        float offsetX, offsetTop;
        Action<float, float> moved;
        Canvas canvas;
        public void Attach(Transform parent, float x, float top, Action<float, float> onMoved)
        {
            offsetX = x; offsetTop = top; moved = onMoved;
            root = NativeUi.Rect("RoR2BuildAssistantBar", parent).gameObject;
            // Used to divide drag deltas by the canvas scale so the bar follows the pointer; a
            // missing canvas or zero scale falls back to 1.
            canvas = root.GetComponentInParent<Canvas>();
            var rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f); rect.pivot = new Vector2(0.5f, 1f);
            ApplyPosition();
            // A fully transparent image with raycasting on gives the bar's empty area a surface
            // that receives drag events.
            var background = root.AddComponent<Image>(); background.color = new Color(0f, 0f, 0f, 0f); background.raycastTarget = true;
            var trigger = root.AddComponent<EventTrigger>();
            var drag = new EventTrigger.Entry { eventID = EventTriggerType.Drag };
            // Example: at scale 2 a pointer delta of (10, -6) becomes (5, -3) and calls MoveBy(5,
            // 3), moving the bar 5 right and 3 down.
            drag.callback.AddListener(data => { var d = (PointerEventData)data; float s = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f; Vector2 delta = d.delta / s; MoveBy(delta.x, -delta.y); });
            trigger.triggers.Add(drag);
            var end = new EventTrigger.Entry { eventID = EventTriggerType.EndDrag };
            // Offsets are reported only when the drag ends, not on every drag step.
            end.callback.AddListener(data => Persist()); trigger.triggers.Add(end);
            // Stacks the title above the slot row, and the fitter below sizes the bar to its
            // content.
            var column = root.AddComponent<VerticalLayoutGroup>(); column.childAlignment = TextAnchor.UpperCenter; column.childControlWidth = column.childControlHeight = true; column.childForceExpandWidth = column.childForceExpandHeight = false; column.spacing = 2f;
            var fitter = root.AddComponent<ContentSizeFitter>(); fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            title = NativeUi.Text(root.transform, "", 14f, TMPro.TextAlignmentOptions.Center); title.enableWordWrapping = false;
            slots = NativeUi.Rect("Slots", root.transform);
            var row = slots.gameObject.AddComponent<HorizontalLayoutGroup>(); row.childAlignment = TextAnchor.MiddleCenter; row.childControlWidth = row.childControlHeight = true; row.childForceExpandWidth = row.childForceExpandHeight = false; row.spacing = 4f;
            signature = "";
        }
        public bool Attached { get { return root != null; } }
        /// <summary>
        /// MoveBy ignores calls before Attach because ApplyPosition needs root.
        /// </summary>
        public void MoveBy(float dx, float dTop)
        {
            if (root == null) return;
            offsetX += dx; offsetTop += dTop;
            ApplyPosition();
        }
        public void Persist() { if (moved != null) moved(offsetX, offsetTop); }
        void ApplyPosition() { ((RectTransform)root.transform).anchoredPosition = new Vector2(offsetX, -offsetTop); }
        /// <summary>
        /// Hiding returns before any rebuild. Even with unchanged revision and flags, a new check
        /// runs after CheckEvery, catching changes such as phase text or remaining counts that the
        /// revision doesn't reflect; the signature comparison then skips the rebuild when nothing
        /// shown has changed.
        /// </summary>
        public void Show(bool visible, BuildCoach coach, bool editable, bool autoOn)
        {
            if (root == null) return;
            root.SetActive(visible);
            if (!visible) return;
            if (coach.Revision == seenRevision && editable == seenEditable && autoOn == seenAuto && Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckEvery;
            seenRevision = coach.Revision; seenEditable = editable; seenAuto = autoOn;
            var entries = coach.Bar();
            var nextSignature = coach.Revision + "|" + editable + "|" + autoOn + "|" + coach.PhaseText + "|" + string.Join(",", entries.Select(entry => entry.Card.Token + ":" + entry.Remaining).ToArray());
            if (nextSignature == signature) return;
            signature = nextSignature;
            // With no selected build the title is empty; otherwise optional tags for level above
            // 1, hit-kill mode, phase text and auto mode are appended in that order.
            title.text = L.Tr(coach.Selected == null ? "" : "<style=cIsUtility>" + L.Tr(coach.Selected.Name).ToUpperInvariant() + "</style>" + (coach.BuildLevel > 1 ? "  <style=cIsHealing>NÍVEL " + coach.BuildLevel + "</style>" : "") + "  <style=cStack>" + coach.SurvivorName + "</style>" + (coach.SurviveMode ? "  <style=cIsHealing>HIT KILL</style>" : "") + (coach.PhaseText.Length > 0 ? "  <style=cSub>" + coach.PhaseText + "</style>" : "") + (autoOn ? "  <style=cIsHealing>AUTO</style>" : ""));
            // Unity's Destroy is deferred to the end of the frame, so the old slots linger briefly
            // while the new ones are appended after them.
            for (int index = slots.childCount - 1; index >= 0; index--) UnityEngine.Object.Destroy(slots.GetChild(index).gameObject);
            foreach (var entry in entries) NativeUi.ItemSlot(slots, entry, coach, SlotSize, editable);
        }
    }
}
