/*
 * Builds a draggable build list panel under a parent canvas and refills its children from a
 * BuildCoach. Attach must run first: it creates the root with drag handlers, a vertical layout and
 * a height fitter. Show is then called repeatedly, returns early while nothing relevant changed,
 * and otherwise destroys every child and rebuilds either the list view or the editor view. Header,
 * edit and tab buttons change Collapsed, Editing or CatalogTier and clear signature so the next
 * Show rebuilds at once; coach callbacks instead rely on the signature changing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventSystems = UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2BuildAssistant
{
    // Lista de builds numa janela sem borda que se arrasta; a edição dos itens da build fica aqui também.
    internal sealed class BuildListPanel
    {
        /// <summary>
        /// Width is the panel width in canvas units; ButtonGap is the spacing inside editor grids;
        /// CheckEvery is the number of seconds between signature checks while the revision and auto
        /// state stay the same.
        /// </summary>
        const float Width = 430f, ButtonGap = 6f, CheckEvery = 0.25f;
        /// <summary>
        /// Unscaled time after which Show recomputes the signature even if the revision and auto
        /// state are unchanged.
        /// </summary>
        float nextCheck;
        /// <summary>
        /// Auto state seen by the last Show that got past the early return, compared on the next
        /// call.
        /// </summary>
        bool seenAuto;
        GameObject root;
        // O que vai no corpo. O estado ligado/desligado do automático é consultado quando monta.
        public System.Action ToggleAuto, ToggleSurvive;
        /// <summary>
        /// Read on each Show; a null delegate counts as off.
        /// </summary>
        public Func<bool> AutoState;
        public bool Collapsed;
        /// <summary>
        /// Called with the new value after the header button flips Collapsed, so the caller can
        /// keep it.
        /// </summary>
        public Action<bool> CollapsedChanged;
        public bool Editing;            // tela de adicionar/remover itens, substitui a lista
        /// <summary>
        /// Clamped to 0..2 when it picks the catalog, so an out-of-range value shows the nearest
        /// tier's items, but no tab is highlighted.
        /// </summary>
        public int CatalogTier;         // 0 comum, 1 incomum, 2 lendário
        /// <summary>
        /// Used only in label text; this class does not read these keys.
        /// </summary>
        public string HideKey = "F8", SwitchKey = "F9", AutoKey = "F10";
        // Escala máxima; o painel encolhe se não couber.
        public float Scale = 1.30f;
        /// <summary>
        /// True between Attach and Destroy.
        /// </summary>
        public bool Attached { get { return root != null; } }

        /// <summary>
        /// Creates the root under parent at anchor and pivot, placed by offset; moved receives the
        /// anchored position when a drag ends, so the caller can save it.
        /// </summary>
        public void Attach(Transform parent, Vector2 anchor, Vector2 pivot, Vector2 offset, Action<Vector2> moved)
        {
            root = NativeUi.Rect("RoR2BuildAssistantList", parent).gameObject;
            var rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = offset;
            // Height starts at zero because the ContentSizeFitter below sets it from the
            // children's preferred height.
            rect.sizeDelta = new Vector2(Width, 0f);
            NativeUi.Panel(root, new Color(0.04f, 0.05f, 0.08f, 0.94f), true);
            var canvas = root.GetComponentInParent<Canvas>();
            var drag = root.AddComponent<EventSystems.EventTrigger>();
            var entry = new EventSystems.EventTrigger.Entry { eventID = EventSystems.EventTriggerType.Drag };
            entry.callback.AddListener(data =>
            {
                // Converts the pointer delta from screen pixels to canvas units: with scaleFactor
                // 2, a 10-pixel drag moves the panel 5 units. The canvas is looked up once, at
                // attach time.
                float factor = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                rect.anchoredPosition += ((EventSystems.PointerEventData)data).delta / factor;
            });
            drag.triggers.Add(entry);
            var release = new EventSystems.EventTrigger.Entry { eventID = EventSystems.EventTriggerType.EndDrag };
            release.callback.AddListener(_ => { if (moved != null) moved(rect.anchoredPosition); });
            drag.triggers.Add(release);
            var layout = root.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 10, 10);
            layout.spacing = 4f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            root.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // An empty signature skips the early return in Show, so the first Show after attaching
            // always builds the contents.
            signature = "";
        }

        public void Destroy()
        {
            // Unity destroys the object at the end of the frame, but root is cleared now, so
            // Attached is false and Show does nothing at once.
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
        }

        /// <summary>
        /// Reused corner buffers for GetWorldCorners; index 0 is the bottom-left corner and index 2
        /// the top-right.
        /// </summary>
        readonly Vector3[] own = new Vector3[4], area = new Vector3[4];

        // Encolhe o painel para caber na altura do pai e o empurra de volta para dentro se sair dos limites.
        void FitOnScreen()
        {
            var rect = (RectTransform)root.transform;
            var parentRect = rect.parent as RectTransform;
            if (parentRect == null) return;
            // O painel inteiro encolhe o suficiente para caber na altura do pai.
            float fit = Mathf.Min(Scale, parentRect.rect.height * 0.96f / Mathf.Max(rect.rect.height, 1f));
            // Sets the scale only when it differs, so repeated calls leave it untouched.
            if (!Mathf.Approximately(rect.localScale.x, fit)) rect.localScale = new Vector3(fit, fit, 1f);
            rect.GetWorldCorners(own);
            parentRect.GetWorldCorners(area);
            Vector3 push = Vector3.zero;
            // Horizontally the left edge is checked first, so a panel wider than its parent stays
            // aligned to the left; vertically the top edge wins. The push is in world units and is
            // added to the world position.
            if (own[0].x < area[0].x) push.x = area[0].x - own[0].x;
            else if (own[2].x > area[2].x) push.x = area[2].x - own[2].x;
            if (own[2].y > area[2].y) push.y = area[2].y - own[2].y;
            else if (own[0].y < area[0].y) push.y = area[0].y - own[0].y;
            if (push != Vector3.zero) rect.position += push;
        }

        /// <summary>
        /// Revision and signature of the contents now on screen; they are compared in Show to avoid
        /// rebuilding.
        /// </summary>
        int seenRevision = -1;
        string signature = "";

        public void Show(bool visible, BuildCoach coach, bool inRun)
        {
            if (root == null) return;
            root.SetActive(visible);
            if (!visible) return;
            FitOnScreen();
            bool autoOn = AutoState != null && AutoState();
            // Skips everything while contents exist, the revision and auto state match, and the
            // throttle has not expired. A change in either value forces the check at once;
            // otherwise it runs at most every CheckEvery seconds.
            if (signature.Length != 0 && coach.Revision == seenRevision && autoOn == seenAuto && Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckEvery;
            seenRevision = coach.Revision;
            seenAuto = autoOn;
            // In a run the entries come from the coach's bar; otherwise from the selected build.
            var entries = inRun ? coach.Bar() : coach.EntriesFor(coach.Selected, false);
            // When collapsed the stats are not requested, so an empty array flows into the
            // signature and the body checks.
            string[] stats = Collapsed ? new string[0] : coach.StatsLines(inRun);
            // The signature joins every value the view shows: revision, editor state and tier,
            // collapse, auto, stats, survivor, archetype, entry counts and, only in a run, each
            // build's match percent and the hex count. If the text equals the last one, nothing is
            // rebuilt.
            string next = coach.Revision + "|" + Editing + CatalogTier + "|" + Collapsed + "|" + autoOn + "|" + string.Join("/", stats) + "|"
                          + coach.SurvivorName + "|" + (coach.Selected == null ? "" : coach.Selected.Archetype.Key) + "|"
                          + string.Join(",", entries.Select(entry => entry.Card.Token + ":" + entry.Remaining)) + "|"
                          + (inRun ? string.Join(",", coach.Builds.Select(build => coach.MatchPercent(build))) + "|" + coach.HexCount : "");
            if (next == signature) return;
            signature = next;
            // Removes every old child from the last index down; the new children are added after
            // them in the same call.
            for (int i = root.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(root.transform.GetChild(i).gameObject);
            // A cabeça sempre aparece; o corpo é o que recolhe.
            AddAction(root.transform, "BUILDS  " + (coach.HasSurvivor ? coach.SurvivorName : "") + "   " + (Collapsed ? "(abrir)" : "(recolher)"), () =>
            {
                // Clearing the signature makes the next Show rebuild right away instead of waiting
                // for the throttle.
                Collapsed = !Collapsed;
                if (CollapsedChanged != null) CollapsedChanged(Collapsed);
                signature = "";
            }, new Color(0.08f, 0.12f, 0.18f, 0.95f));
            if (Collapsed) return;
            // Editing only takes effect when a build is selected; without one the list view is
            // shown even while Editing is true.
            if (Editing && coach.Selected != null)
            {
                BuildEditor(coach, stats);
                return;
            }
            if (!string.IsNullOrEmpty(coach.Focus)) NativeUi.Text(root.transform, "<style=cSub>" + coach.Focus + "</style>", 13f, TMPro.TextAlignmentOptions.TopLeft);
            NativeUi.Text(root.transform, "<style=cStack>" + (inRun ? "% = quanto combina com o que já pegou  •  " + SwitchKey + " troca  •  " : "") + "Arraste para mover  •  " + HideKey + " esconde  •  </style><style=cIsUtility>GalbeRen</style>", 12f, TMPro.TextAlignmentOptions.TopLeft);
            // Two columns of 200 plus a 6 gap give 406, which is the panel width of 430 minus 12
            // padding on each side.
            var buildsGrid = NativeUi.Rect("Builds", root.transform).gameObject.AddComponent<GridLayoutGroup>();
            buildsGrid.cellSize = new Vector2(200f, 30f);
            buildsGrid.spacing = new Vector2(6f, 4f);
            buildsGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            buildsGrid.constraintCount = 2;
            // In a run, builds are sorted by match percent, highest first, so their order can
            // change between rebuilds; outside a run the coach's order is kept.
            foreach (var build in inRun
                ? coach.Builds.OrderByDescending(build => coach.MatchPercent(build)).ToList()
                : (IList<GeneratedBuild>)coach.Builds)
                AddButton(buildsGrid.transform, build, coach, inRun);
            AddAction(root.transform, "EDITAR BUILD: escolher quantos itens", () =>
            {
                Editing = true;
                signature = "";
            }, new Color(0.10f, 0.33f, 0.50f, 0.98f));
            if (coach.Selected != null && entries.Count > 0)
            {
                NativeUi.Text(root.transform, "<style=cIsUtility>ITENS</style>  " + coach.Selected.Name + "  <style=cStack>(esquerdo +1, direito −1)</style>", 14f, TMPro.TextAlignmentOptions.TopLeft);
                var items = NativeUi.Rect("Itens", root.transform).gameObject.AddComponent<GridLayoutGroup>();
                items.cellSize = new Vector2(36f, 36f);
                items.spacing = new Vector2(4f, 4f);
                items.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                // Ten 36-wide cells with a 4 gap take 396 of the 406 available.
                items.constraintCount = 10;
                foreach (var entry in entries) NativeUi.ItemSlot(items.transform, entry, coach, 36f, true);
            }
            if (stats.Length > 0)
            {
                NativeUi.Text(root.transform, "<style=cIsUtility>STATUS COM A BUILD</style>  <style=cStack>(estimativa do mod)</style>", 14f, TMPro.TextAlignmentOptions.TopLeft);
                foreach (string line in stats) NativeUi.Text(root.transform, line, 13f, TMPro.TextAlignmentOptions.TopLeft);
            }
            if (coach.HasEdits) AddAction(root.transform, "Restaurar a build original", coach.ResetEdits, new Color(0.35f, 0.15f, 0.12f, 0.95f));
            // These toggles appear only when the caller has set the callbacks; their label and
            // color show the state read during this Show.
            if (ToggleAuto != null)
                AddAction(root.transform, autoOn ? "Seletor automático: LIGADO (" + AutoKey + ")" : "Seletor automático: desligado (" + AutoKey + ")",
                    ToggleAuto, autoOn ? new Color(0.13f, 0.42f, 0.20f, 0.95f) : new Color(0.12f, 0.14f, 0.18f, 0.95f));
            if (ToggleSurvive != null)
                AddAction(root.transform, coach.SurviveMode ? "Sobreviver a hit kill: LIGADO" : "Sobreviver a hit kill: desligado",
                    ToggleSurvive, coach.SurviveMode ? new Color(0.13f, 0.42f, 0.20f, 0.95f) : new Color(0.12f, 0.14f, 0.18f, 0.95f));
            // The synergy, swap and curse lines are shown only in a run; null or empty lines are
            // skipped.
            if (!inRun) return;
            foreach (string line in new[] { coach.SynergyLine(), coach.SwapLine(), coach.HexCount > 0 ? "<style=cDeath>Maldições:</style> " + coach.HexAdvice() : null })
                if (!string.IsNullOrEmpty(line)) NativeUi.Text(root.transform, line, 13f, TMPro.TextAlignmentOptions.TopLeft);
        }

        // Monta a tela de editar: os itens da build com + e −, as abas de raridade e a grade de
        // adicionar, e por fim os números da build montada.
        void BuildEditor(BuildCoach coach, string[] stats)
        {
            NativeUi.Text(root.transform, "<style=cIsUtility>EDITANDO</style>  " + coach.Selected.Name + "  <style=cStack>— + e − mudam quantos itens você quer</style>", 14f, TMPro.TextAlignmentOptions.TopLeft);
            // Asks for the selected build's entries with the flag set, unlike the list view, which
            // passes false.
            var current = coach.EntriesFor(coach.Selected, true);
            // Grade de 4 por fileira.
            if (current.Count == 0)
                NativeUi.Text(root.transform, "<style=cStack>Esta build está vazia. Toque em um item abaixo para adicionar.</style>", 13f, TMPro.TextAlignmentOptions.TopLeft);
            else
            {
                var ownGrid = NativeUi.Rect("Itens", root.transform).gameObject.AddComponent<GridLayoutGroup>();
                // Four 97-wide cells with three 6 gaps fill exactly 406.
                ownGrid.cellSize = new Vector2(97f, 46f);
                ownGrid.spacing = new Vector2(ButtonGap, ButtonGap);
                ownGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                ownGrid.constraintCount = 4;
                foreach (var entry in current) EditCell(ownGrid.transform, entry, coach);
            }
            NativeUi.Text(root.transform, "<style=cIsUtility>ADICIONAR ITEM</style>  <style=cStack>(os melhores para " + coach.SurvivorName + " primeiro; o número é quantos já estão na build)</style>", 13f, TMPro.TextAlignmentOptions.TopLeft);
            var tiersGrid = NativeUi.Rect("Raridades", root.transform).gameObject.AddComponent<GridLayoutGroup>();
            // Três abas dividindo a largura do painel.
            tiersGrid.cellSize = new Vector2(131.33333f, 28f);
            tiersGrid.spacing = new Vector2(ButtonGap, ButtonGap);
            tiersGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            tiersGrid.constraintCount = 3;
            string[] tierLabels = { "Comuns", "Incomuns", "Lendários" };
            string[] tierKeys = { "Tier1", "Tier2", "Tier3" };
            for (int t = 0; t < 3; t++)
            {
                // Copies the loop variable so each closure keeps its own tier; capturing t would
                // give every tab the value 3 after the loop ends.
                int index = t;
                AddAction(tiersGrid.transform, tierLabels[t], () =>
                {
                    CatalogTier = index;
                    signature = "";
                }, CatalogTier == t ? new Color(0.13f, 0.42f, 0.55f, 0.95f) : new Color(0.12f, 0.14f, 0.18f, 0.95f), 28f);
            }
            // Grade de 9 por fileira.
            var catalogGrid = NativeUi.Rect("Catalogo", root.transform).gameObject.AddComponent<GridLayoutGroup>();
            // Nine 38-wide cells with eight 4 gaps take 374, narrower than the panel.
            catalogGrid.cellSize = new Vector2(38f, 38f);
            catalogGrid.spacing = new Vector2(4f, 4f);
            catalogGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            catalogGrid.constraintCount = 9;
            foreach (var card in coach.Catalog(tierKeys[Mathf.Clamp(CatalogTier, 0, 2)])) CatalogTile(catalogGrid.transform, card, coach);
            // The summary needs at least 8 stat lines because it reads fixed indices 0, 1, 6 and
            // 7; with fewer lines it is left out.
            if (stats.Length >= 8)
            {
                NativeUi.Text(root.transform, "<style=cIsUtility>COMO FICA</style>  <style=cStack>(estimativa do mod)</style>", 13f, TMPro.TextAlignmentOptions.TopLeft);
                foreach (int index in new[] { 0, 1, 6, 7 })
                    NativeUi.Text(root.transform, stats[index], 13f, TMPro.TextAlignmentOptions.TopLeft);
            }
            AddAction(root.transform, "CONCLUIR EDIÇÃO", () =>
            {
                Editing = false;
                signature = "";
            }, new Color(0.13f, 0.42f, 0.20f, 0.98f));
            // Coach callbacks do not clear signature; the view updates when a later Show computes
            // a different signature.
            AddAction(root.transform, "＋  Nova build minha (começa com esta)", coach.NewCustomBuild, new Color(0.12f, 0.14f, 0.18f, 0.95f));
            // A custom build offers deletion; any other build offers a reset only if it has edits.
            // The two buttons never appear together.
            if (coach.IsCustom) AddAction(root.transform, "Apagar minha build", coach.DeleteCustomBuild, new Color(0.35f, 0.15f, 0.12f, 0.95f));
            else if (coach.HasEdits) AddAction(root.transform, "Restaurar a build original", coach.ResetEdits, new Color(0.35f, 0.15f, 0.12f, 0.95f));
        }

        // Um item da build montada, com + e − para mudar a quantidade.
        static void EditCell(Transform parent, BarEntry entry, BuildCoach coach)
        {
            var color = NativeUi.TierColor(entry.Card.Tier);
            var cell = NativeUi.Rect("Celula", parent);
            NativeUi.Panel(cell.gameObject, new Color(color.r * 0.3f, color.g * 0.3f, color.b * 0.3f, 0.9f), false);
            var iconRect = NativeUi.Rect("Icone", cell);
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(4f, 0f);
            iconRect.sizeDelta = new Vector2(38f, 38f);
            var iconPanel = iconRect.gameObject.AddComponent<Image>();
            // A transparent image gives the icon area a raycast target, so the tooltip can react
            // to the pointer.
            iconPanel.color = new Color(0f, 0f, 0f, 0f);
            iconPanel.raycastTarget = true;
            NativeUi.Icon(iconRect, entry.Card, false);
            NativeUi.SetTooltip(iconRect.gameObject, entry.Card.Name, color, coach.TooltipForBarEntry(entry));
            var label = NativeUi.Text(cell, "x" + entry.Target, 20f, TMPro.TextAlignmentOptions.MidlineLeft);
            label.enableWordWrapping = false;
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(46f, 0f);
            labelRect.offsetMax = new Vector2(-34f, 0f);
            // The token is copied into a local so both closures use this entry's token.
            string token = entry.Card.Token;
            // Plus fills the upper half of the right edge and minus the lower half; each changes
            // the target by one through the coach.
            MiniButton(cell, "+", new Vector2(1f, 0.5f), new Vector2(1f, 1f), () => coach.Adjust(token, 1), new Color(0.13f, 0.42f, 0.20f, 0.98f));
            MiniButton(cell, "−", new Vector2(1f, 0f), new Vector2(1f, 0.5f), () => coach.Adjust(token, -1), new Color(0.45f, 0.17f, 0.14f, 0.98f));
        }

        /// <summary>
        /// Anchored to the right edge of parent, the offsets give a box 29 wide that ends 3 from
        /// the edge, with a 2 margin above and below.
        /// </summary>
        static void MiniButton(RectTransform parent, string label, Vector2 anchorMin, Vector2 anchorMax, Action onClick, Color color)
        {
            var rect = NativeUi.Rect("Botao", parent);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = new Vector2(-32f, 2f);
            rect.offsetMax = new Vector2(-3f, -2f);
            var image = NativeUi.Panel(rect.gameObject, color, true);
            var button = rect.gameObject.AddComponent<RoR2.UI.MPButton>();
            button.targetGraphic = image;
            button.allowAllEventSystems = true;
            button.onClick.AddListener(() => onClick());
            var text = NativeUi.Text(rect, label, 18f, TMPro.TextAlignmentOptions.Center);
            text.enableWordWrapping = false;
            var textRect = (RectTransform)text.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        }

        // Um item do catálogo. No modo de adicionar, tocar no ícone soma mais um dele na build.
        static void CatalogTile(Transform parent, ItemCard card, BuildCoach coach)
        {
            // The tile is a button: each tap adds one of this item to the build through
            // coach.Adjust.
            var color = NativeUi.TierColor(card.Tier);
            var cell = NativeUi.Rect("Item", parent);
            var image = NativeUi.Panel(cell.gameObject, new Color(color.r * 0.3f, color.g * 0.3f, color.b * 0.3f, 0.9f), true);
            var button = cell.gameObject.AddComponent<RoR2.UI.MPButton>();
            button.targetGraphic = image;
            button.allowAllEventSystems = true;
            string token = card.Token;
            button.onClick.AddListener(() => coach.Adjust(token, 1));
            NativeUi.Icon(cell, card, false);
            // The count already in the build is drawn in the bottom-right corner only when it is
            // above zero.
            int inBuild = coach.TargetOf(token);
            if (inBuild > 0)
            {
                var number = NativeUi.Text(cell, "<style=cIsHealing>" + inBuild + "</style>", 15f, TMPro.TextAlignmentOptions.BottomRight);
                var numberRect = (RectTransform)number.transform;
                numberRect.anchorMin = Vector2.zero;
                numberRect.anchorMax = Vector2.one;
                numberRect.offsetMin = Vector2.zero;
                numberRect.offsetMax = new Vector2(-2f, 0f);
            }
            // Falls back to fixed text when the card has no description, then appends the coach's
            // reason and the tap hint.
            NativeUi.SetTooltip(cell.gameObject, card.Name, color, (string.IsNullOrEmpty(card.NativeDescription) ? "Descrição indisponível." : card.NativeDescription)
                                                                      + "\n\n" + coach.OptionReason(card) + "\n\n<style=cIsHealing>Toque para adicionar à build.</style>");
        }

        /// <summary>
        /// The LayoutElement fixes the height for the vertical layout (30 by default, 28 for tabs);
        /// inside a grid, the cell size governs instead.
        /// </summary>
        static void AddAction(Transform parent, string label, Action onClick, Color color, float height = 30f)
        {
            var actionRect = NativeUi.Rect("Acao", parent);
            var image = NativeUi.Panel(actionRect.gameObject, color, true);
            var button = actionRect.gameObject.AddComponent<RoR2.UI.MPButton>();
            button.targetGraphic = image;
            button.allowAllEventSystems = true;
            button.onClick.AddListener(() => onClick());
            var cell = actionRect.gameObject.AddComponent<LayoutElement>();
            cell.minHeight = cell.preferredHeight = height;
            var text = NativeUi.Text(actionRect, label, 14f, TMPro.TextAlignmentOptions.MidlineLeft);
            text.enableWordWrapping = false;
            var textRect = (RectTransform)text.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(8f, 0f);
            textRect.offsetMax = new Vector2(-4f, 0f);
        }

        // Botão de uma build: na partida mostra o percentual, fora dela a nota.
        static void AddButton(Transform parent, GeneratedBuild build, BuildCoach coach, bool inRun)
        {
            var buttonRect = NativeUi.Rect("Build", parent);
            // Selection is matched by reference, so only the instance held by the coach is
            // highlighted.
            bool selected = coach.Selected == build;
            var image = NativeUi.Panel(buttonRect.gameObject, selected ? new Color(0.13f, 0.42f, 0.55f, 0.95f) : new Color(0.12f, 0.14f, 0.18f, 0.95f), true);
            var button = buttonRect.gameObject.AddComponent<RoR2.UI.MPButton>();
            button.targetGraphic = image;
            button.allowAllEventSystems = true;
            button.onClick.AddListener(() => coach.Select(build));
            // No encontro cada build tem o percentual de quanto ela combina com o que já foi pego.
            string score = "<style=cStack>" + (inRun ? coach.MatchPercent(build) + "%"
                                                     : build.Archetype.Key == BuildCoach.CustomKey ? "sua" : Mathf.RoundToInt((float)build.Rating).ToString()) + "</style>";
            var text = NativeUi.Text(buttonRect, (selected ? "<style=cIsHealing>" + build.Name + "</style>" : build.Name) + "  " + score, 14f, TMPro.TextAlignmentOptions.MidlineLeft);
            text.enableWordWrapping = false;
            var textRect = (RectTransform)text.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(8f, 0f);
            textRect.offsetMax = new Vector2(-4f, 0f);
            NativeUi.SetTooltip(buttonRect.gameObject, build.Name, new Color(0.43f, 0.82f, 1f), coach.DescribeBuild(build));
        }
    }
}
