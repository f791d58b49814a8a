// Stand-in host, not part of the plugin: plays BepInEx, Unity's frame loop and the game over the
// stand-ins in stubs/, one typed command at a time, so every job of the plugin can be run and its
// result read as text. Program.cs feeds it stdin; the tests drive it with the same command lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using RoR2;
using RoR2.UI;
using RoR2BuildAssistant;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Owns Console.Out from construction until Dispose, keeps the loaded plugin and the game
    /// objects it creates, and turns each command line into game state changes plus a number of
    /// simulated frames. Dispose must run so that the console, the static game state and the
    /// Harmony patches are restored.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// One frame at 60 frames per second. Frame sets Time.time to frames * Step, so after 90
        /// frames Time.time is 1.5. Frames() converts seconds with the same rate of 60.
        /// </summary>
        const float Step = 1f / 60f;
        /// <summary>
        /// Used by PendingPlan to read the private instance fields coach and pendingPlan.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Read from the Plugin's BepInPlugin attribute so that Clean can remove the Harmony
        /// patches registered under the plugin's own id.
        /// </summary>
        static readonly string Guid = ((BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin))).GUID;

        /// <summary>
        /// The writer that was Console.Out before this Host; Dispose puts it back.
        /// </summary>
        readonly TextWriter console;
        /// <summary>
        /// Installed as Console.Out, so all output is recorded; Run empties it after each command.
        /// </summary>
        readonly Recorder output;
        /// <summary>
        /// The object the plugin component lives on; Quit destroys it.
        /// </summary>
        readonly GameObject loader;
        /// <summary>
        /// PendingPlan treats a null plugin as having no pending plan.
        /// </summary>
        Plugin plugin;
        /// <summary>
        /// One RuleBook shared by the lobby's PreGameController and by every run, so expansion
        /// switches reach both.
        /// </summary>
        readonly RuleBook rules = new RuleBook();
        /// <summary>
        /// Artifacts switched on; each new run copies them into its RunArtifactManager.
        /// </summary>
        readonly HashSet<ArtifactDef> artifacts = new HashSet<ArtifactDef>();
        /// <summary>What the last show numbered; element n is elements[n - 1].</summary>
        readonly List<GameObject> elements = new List<GameObject>();
        /// <summary>
        /// Each is null while not on screen. panel carries the PickupPickerPanel, and controller
        /// carries the PickupPickerController (plus a ScrapperController for the scrapper).
        /// </summary>
        GameObject lobby, hud, panel, controller;
        /// <summary>
        /// survivor is the run's player body and drone is the optional second body;
        /// localUsers[0].cachedBody points at whichever one is active.
        /// </summary>
        CharacterBody survivor, drone;
        /// <summary>
        /// Frames since construction; the only source of Time.time.
        /// </summary>
        int frames;
        /// <summary>
        /// Lets Dispose run only once.
        /// </summary>
        bool disposed;

        /// <summary>Starts from a clean world and loads the plugin as BepInEx does. What it prints is returned by the first Run.</summary>
        public Host(string configPath)
        {
            // Clearing first means objects, patches or statics left by an earlier Host cannot leak
            // into this one. Its output still goes to the old console, unrecorded.
            Clean();
            console = Console.Out;
            output = new Recorder(console);
            // From here everything written, including what the plugin prints while loading, is
            // recorded, so the first Run returns it.
            Console.SetOut(output);
            // The config folder must exist and be set before the plugin component is added, so the
            // plugin's config is read from and written to it.
            Directory.CreateDirectory(configPath);
            Paths.ConfigPath = configPath;
            loader = new GameObject("BepInEx_Manager");
            // Guarded so that a failure during plugin start is printed as an [Error] line instead
            // of ending the constructor.
            Guard(() => loader.AddComponent<Plugin>());
            plugin = loader.GetComponent<Plugin>();
        }

        /// <summary>Runs one command line and returns everything printed since the previous Run.</summary>
        public string Run(string commandLine)
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so "give
            // X   2" yields three words.
            string[] words = commandLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // A blank line runs nothing but still returns pending output. Only the four listed
            // exception types become one "error:" line; an IndexOutOfRangeException comes from
            // reading args past their end, so it reads "missing argument". Any other exception
            // leaves Run.
            if (words.Length > 0)
                try { Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray()); }
                catch (Exception error) when (error is ArgumentException || error is FormatException || error is IndexOutOfRangeException || error is InvalidOperationException)
                { Console.WriteLine("error: " + (error is IndexOutOfRangeException ? "missing argument" : error.Message)); }
            // Take returns and clears the record, so each Run returns only its own output.
            return output.Take();
        }

        public void Dispose()
        {
            // A second Dispose returns here and does nothing.
            if (disposed) return;
            disposed = true;
            // The plugin object is destroyed first, while the run and screens still exist; Clean
            // then removes everything else. The console is restored last, so output from both
            // steps still goes through the Recorder.
            Quit();
            Clean();
            Console.SetOut(console);
        }

        void Execute(string command, string[] args)
        {
            // The number of frames run after the command. It defaults to 1, so every state change
            // gets one frame in which the plugin can react.
            int count = 1;
            switch (command)
            {
                case "key":
                case "hold":
                    // A key goes into both Pressed and Held. Frame clears Pressed after one frame,
                    // so the key counts as pressed only in the first frame but stays held for all
                    // frames. The word shift adds LeftShift to Held only.
                    Input.Pressed.Add(Key(args[0]));
                    Input.Held.Add(Key(args[0]));
                    if (args.Contains("shift")) Input.Held.Add(KeyCode.LeftShift);
                    // hold takes seconds in args[1]; for example, "hold F2 0.5" runs 30 frames
                    // with F2 held.
                    count = command == "key" ? 1 : Frames(args[1]);
                    for (int i = 0; i < count; i++) Frame();
                    // The frame after them sees the keys go up.
                    Input.Held.Clear();
                    // Reset so that the shared loop below runs one more frame with no keys held.
                    count = 1;
                    break;
                // "wait 2" runs 120 frames; "wait 0" still runs 1, because of the floor in Frames.
                case "wait": count = Frames(args[0]); break;
                // show, tip and quit return before the frame loop, so reading the screen never
                // advances time.
                case "show": Show(); return;
                case "tip": Tip(Element(args[0])); return;
                case "click": Click(Element(args[0]), PointerEventData.InputButton.Left); break;
                case "rclick": Click(Element(args[0]), PointerEventData.InputButton.Right); break;
                case "drag": Drag(Element(args[0]), new Vector2(Number(args[1]), Number(args[2]))); break;
                case "quit": Quit(); return;
                case "lobby": Lobby(Survivor(args[0])); break;
                case "run": StartRun(Survivor(args[0])); break;
                case "stage":
                    // Needs a running run; otherwise the command reports "no run".
                    if (RoR2.Run.instance == null) throw new InvalidOperationException("no run");
                    // A cleared stage closes any open screen and replaces the HUD with a fresh
                    // one, so the plugin meets a new HUD instance just as it would after a stage
                    // change.
                    RoR2.Run.instance.stageClearCount++;
                    ClosePicker();
                    Object.Destroy(hud);
                    hud = NewHud();
                    break;
                case "give":
                // "give X 3" adds 3, "take X 2" passes -2, and without a count one copy is given
                // or taken.
                case "take": Give(args[0], (command == "give" ? 1 : -1) * (args.Length > 1 ? int.Parse(args[1]) : 1)); break;
                case "level":
                    // The level changes first; then health and full health are both set to the
                    // maxHealth the body reports afterwards.
                    Body().level = Number(args[0]);
                    Body().healthComponent.fullHealth = Body().healthComponent.health = Body().maxHealth;
                    break;
                case "skill": Skill(args[0], args[1], args.Length > 2 ? args[2] : ""); break;
                // No argument, or any word other than off, switches the drone on.
                case "drone": Drone(args.Length == 0 || args[0] != "off"); break;
                case "artifact":
                    // Only these three artifacts are known, matched by cachedName ignoring case.
                    ArtifactDef artifact = new[] { RoR2Content.Artifacts.Swarms, RoR2Content.Artifacts.Sacrifice, RoR2Content.Artifacts.Glass }
                        .FirstOrDefault(def => string.Equals(def.cachedName, args[0], StringComparison.OrdinalIgnoreCase));
                    if (artifact == null) throw new ArgumentException("unknown artifact: " + args[0]);
                    // The switch is remembered for later runs and also applied at once to the
                    // running run's manager, if there is one.
                    Switch(artifacts, artifact, On(args[1]));
                    if (RunArtifactManager.instance != null) Switch(RunArtifactManager.instance.enabled, artifact, On(args[1]));
                    break;
                case "expansion":
                    ExpansionDef expansion;
                    if (!GameData.Expansions.TryGetValue(args[0], out expansion)) throw new ArgumentException("unknown expansion: " + args[0]);
                    // "on" removes the expansion's enabledChoice from rules.inactive and "off"
                    // adds it. Because rules is shared, the lobby and the run both see the change.
                    Switch(rules.inactive, expansion.enabledChoice, !On(args[1]));
                    break;
                // The name is taken as given, without any check.
                case "language": Language.currentLanguageName = args[0]; break;
                case "picker":
                case "scrapper": OpenScreen(args, command == "scrapper"); break;
                case "close": ClosePicker(); break;
                // Hit runs its own frame after each hit, so no frame follows here.
                case "hit": Hit(int.Parse(args[0]), args.Skip(1).ToList()); count = 0; break;
                case "hurt":
                    // One plain hit first gives the plugin a damage event and a frame. Health then
                    // drops by a fraction of full health: "hurt 0.3" with 200 full health leaves
                    // 140, and the result never falls below 0.
                    Hit(1, new List<string>());
                    HealthComponent health = Body().healthComponent;
                    health.health = Math.Max(0f, health.health - Number(args[0]) * health.fullHealth);
                    break;
                // An unknown command prints a line and runs no frame.
                default: Console.WriteLine("unknown command: " + command); return;
            }
            // The frames counted by the command above, with keys released, then up to 10 more
            // while a plan is pending.
            for (int i = 0; i < count; i++) Frame();
            // A plan started during the last frame is waited for and installed, so the next command sees it.
            for (int i = 0; i < 10 && PendingPlan() != null; i++) Frame();
        }

        // ---- Unity: the frame loop ----

        void Frame()
        {
            // Waiting makes the background plan finish before the frame. A faulted plan is
            // swallowed, so the frame still runs.
            Task plan = PendingPlan();
            if (plan != null) try { plan.Wait(); } catch (AggregateException) { }
            frames++;
            // For example, frame 90 gives Time.time 1.5, and every frame lasts exactly Step.
            Time.time = Time.unscaledTime = frames * Step;
            Time.deltaTime = Time.unscaledDeltaTime = Step;
            // The roots are copied with ToList first, so objects created or destroyed during
            // Update do not disturb the loop. Each enabled behaviour on an active object gets
            // Update in its own Guard, so one failure does not skip the rest.
            foreach (GameObject root in GameObject.Roots.ToList())
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>())
                    if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) Guard(() => behaviour.Send("Update"));
            // The end-of-frame step runs after all updates, guarded like them.
            Guard(Object.EndOfFrame);
            // Pressed keys last exactly one frame.
            Input.Pressed.Clear();
        }

        /// <summary>BuildCoach plans on a background task; the host waits for it before each frame so runs repeat exactly.</summary>
        Task PendingPlan()
        {
            // Both fields are read by name through reflection. The result is null when there is no
            // plugin, no coach yet, or no pending task.
            object coach = plugin == null ? null : typeof(Plugin).GetField("coach", Hidden).GetValue(plugin);
            return coach == null ? null : (Task)typeof(BuildCoach).GetField("pendingPlan", Hidden).GetValue(coach);
        }

        /// <summary>Like Unity, an exception in a message or an event handler is logged and the game goes on.</summary>
        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception error)
            {
                // Messages and handlers invoked through reflection wrap their exception in
                // TargetInvocationException, so the inner one is reported.
                Exception inner = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                // Only the first stack line is kept; it is omitted when there is no stack trace.
                string at = (inner.StackTrace ?? "").Split('\n')[0].Trim();
                Console.WriteLine("[Error] " + inner.GetType().Name + ": " + inner.Message + (at.Length > 0 ? " (" + at + ")" : ""));
            }
        }

        void Quit()
        {
            if (loader == null) return;
            // The end-of-frame step runs at once instead of waiting for the next frame, so the
            // plugin is gone before the next command.
            Object.Destroy(loader);
            Guard(Object.EndOfFrame);
        }

        /// <summary>Undoes the static state of the stand-ins and the plugin's Harmony patches.</summary>
        void Clean()
        {
            // Every root is destroyed and the end-of-frame step runs; then the root list is
            // emptied in case anything stayed listed.
            foreach (GameObject root in GameObject.Roots.ToList()) Object.Destroy(root);
            Guard(Object.EndOfFrame);
            GameObject.Roots.Clear();
            // Removes every patch under the plugin's id, so a new Host patches from scratch
            // instead of stacking patches.
            new HarmonyLib.Harmony(Guid).UnpatchAll(Guid);
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Input.Pressed.Clear();
            Input.Held.Clear();
            LocalUserManager.localUsers.Clear();
            RoR2.Run.instance = null;
            PreGameController.instance = null;
            RunArtifactManager.instance = null;
            // Every Host starts in the same language.
            Language.currentLanguageName = "pt-BR";
            ((IList)typeof(HUD).GetField("instancesList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // Along with the line above, the HUD's private static instance list and this static
            // event are emptied. Otherwise HUDs and damage handlers from an earlier plugin would
            // still be seen by the next one.
            typeof(GlobalEventManager).GetField("onClientDamageNotified", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        // ---- the screen: show, tip, click, drag ----

        void Show()
        {
            // Numbers restart on every show, so a number from an earlier show may now name a
            // different element.
            elements.Clear();
            var text = new StringBuilder();
            // The cursor counts as free exactly while some CursorOpener exists.
            text.AppendLine("cursor: " + (Object.FindObjectOfType<CursorOpener>() != null ? "free" : "held by the game"));
            if (hud != null)
            {
                text.AppendLine("HUD:");
                // The open screen is skipped in the HUD walk because ShowScreen lists it in option
                // order.
                Transform main = hud.GetComponent<HUD>().mainContainer.transform;
                for (int i = 0; i < main.childCount; i++)
                    if (main.GetChild(i).gameObject != panel) Walk(main.GetChild(i), 1, false, text);
            }
            if (lobby != null)
            {
                SurvivorDef shown = lobby.GetComponent<CharacterSelectController>().currentSurvivorDef;
                // The header names the shown survivor through its body's name token, in the
                // current language.
                text.AppendLine("character select (" + Language.GetString(shown.bodyPrefab.GetComponent<CharacterBody>().baseNameToken) + "):");
                for (int i = 0; i < lobby.transform.childCount; i++) Walk(lobby.transform.GetChild(i), 1, false, text);
            }
            // The screen comes last, so its buttons are numbered after the HUD and lobby elements.
            if (panel != null) ShowScreen(text);
            Console.Write(text.ToString());
        }

        /// <summary>
        /// Prints active texts and numbers what a click, drag or tooltip reaches. A clickable element
        /// carries the texts inside it on its own line; a drag-only panel lists them below it.
        /// </summary>
        void Walk(Transform at, int depth, bool folded, StringBuilder text)
        {
            GameObject target = at.gameObject;
            // An inactive object hides its whole subtree, and nothing in that subtree gets a
            // number.
            if (!target.activeInHierarchy) return;
            string kinds = Kinds(target);
            if (kinds.Length > 0)
            {
                elements.Add(target);
                // A clickable or tooltip element takes the texts inside it into its label, and
                // folded stops them from printing again below it. A drag-only element leaves
                // folded as it was, so texts under it are listed below. Nested elements are
                // numbered either way.
                folded = kinds != "drag";
                string label = folded ? Label(at, true) : "";
                TooltipProvider tip = target.GetComponent<TooltipProvider>();
                // The tooltip title is added in parentheses unless the label already contains it.
                if (tip != null && !string.IsNullOrEmpty(tip.overrideTitleText) && !label.Contains(tip.overrideTitleText)) kinds += " (" + tip.overrideTitleText + ")";
                // At depth 2 this prints a line such as "    [4] button tip: Reset".
                text.Append(' ', depth * 2).Append("[" + elements.Count + "] " + kinds + (label.Length > 0 ? ": " + label : "")).AppendLine();
                // Anything under an element is indented one level deeper.
                depth++;
            }
            else if (!folded)
            {
                TMP_Text own = target.GetComponent<TMP_Text>();
                if (own != null && own.enabled && !string.IsNullOrEmpty(own.text)) text.Append(' ', depth * 2).AppendLine(OneLine(own.text));
            }
            for (int i = 0; i < at.childCount; i++) Walk(at.GetChild(i), depth, folded, text);
        }

        static string Kinds(GameObject target)
        {
            var kinds = new List<string>();
            MPButton button = target.GetComponent<MPButton>();
            // An MPButton takes the place of a generic click handler, and a non-interactable
            // button shows as button(off).
            if (button != null) kinds.Add(button.interactable ? "button" : "button(off)");
            else if (target.GetComponent<IPointerClickHandler>() != null) kinds.Add("click");
            EventTrigger trigger = target.GetComponent<EventTrigger>();
            // An EventTrigger with no entries does not count as draggable.
            if (trigger != null && trigger.triggers.Count > 0) kinds.Add("drag");
            if (target.GetComponent<TooltipProvider>() != null) kinds.Add("tip");
            // Examples are "button tip" or "drag". The result is empty for an object that takes no
            // input.
            return string.Join(" ", kinds);
        }

        /// <summary>The active texts under an element, stopping at nested elements.</summary>
        static string Label(Transform at, bool top)
        {
            // top lets the element itself through even though it has kinds. A nested element
            // returns "", so its texts stay on its own numbered line.
            if (!at.gameObject.activeInHierarchy || (!top && Kinds(at.gameObject).Length > 0)) return "";
            var parts = new List<string>();
            TMP_Text own = at.GetComponent<TMP_Text>();
            if (own != null && own.enabled && !string.IsNullOrEmpty(own.text)) parts.Add(OneLine(own.text));
            for (int i = 0; i < at.childCount; i++) parts.Add(Label(at.GetChild(i), false));
            // Empty parts are dropped, so hidden or empty texts add no extra spaces.
            return string.Join(" ", parts.Where(part => part.Length > 0));
        }

        /// <summary>
        /// "a\r\nb" becomes "a / b", keeping each entry on one printed line.
        /// </summary>
        static string OneLine(string text) { return text.Replace("\r", "").Replace("\n", " / "); }

        /// <summary>Each option: item name, availability, the plugin's mark and frame, then what else the plugin put on its button.</summary>
        void ShowScreen(StringBuilder text)
        {
            PickupPickerPanel picker = panel.GetComponent<PickupPickerPanel>();
            // The title depends only on whether the controller carries a ScrapperController.
            bool scrapper = controller.GetComponent<ScrapperController>() != null;
            text.AppendLine(scrapper ? "scrapper screen:" : "selection screen:");
            PickupPickerController.Option[] options = picker.pickerController.options;
            // Button i shows option i; the loop stops at the shorter of the two lists.
            for (int i = 0; i < picker.buttonAllocator.elements.Count && i < options.Length; i++)
            {
                GameObject button = picker.buttonAllocator.elements[i].gameObject;
                // Hidden buttons get no number.
                if (!button.activeInHierarchy) continue;
                elements.Add(button);
                // Children the plugin added under these names carry its mark and its frame.
                Transform mark = button.transform.Find("RoR2BuildAssistantMark"), frame = button.transform.Find("RoR2BuildAssistantFrame");
                text.Append("  [" + elements.Count + "] " + Kinds(button) + ": " + PickupName(options[i].pickupIndex) + (options[i].available ? "" : " — not available"));
                // The mark counts only while it is active itself. Its text is read with
                // includeInactive, so it is found even if the text's own object is inactive.
                if (mark != null && mark.gameObject.activeSelf) text.Append(" — mark: " + OneLine(mark.GetComponentInChildren<TMP_Text>(true).text));
                if (frame != null && frame.gameObject.activeSelf) text.Append(" — green frame");
                text.AppendLine();
                // Other children are walked folded at depth 2, so elements inside the button still
                // get numbers. The mark is excluded because its text was already printed.
                for (int c = 0; c < button.transform.childCount; c++)
                    if (button.transform.GetChild(c) != mark) Walk(button.transform.GetChild(c), 2, true, text);
            }
        }

        void Tip(GameObject target)
        {
            TooltipProvider tip = target.GetComponent<TooltipProvider>();
            // Reported through Run as an error line.
            if (tip == null) throw new ArgumentException("that element has no tooltip");
            Console.WriteLine(tip.overrideTitleText);
            // Each body line is printed indented. A null body prints one empty indented line.
            foreach (string line in (tip.overrideBodyText ?? "").Replace("\r", "").Split('\n')) Console.WriteLine("  " + line);
        }

        void Click(GameObject target, PointerEventData.InputButton which)
        {
            MPButton button = target.GetComponent<MPButton>();
            IPointerClickHandler handler = target.GetComponent<IPointerClickHandler>();
            // A left click on an MPButton goes through onClick. A right click, or any click on a
            // non-button, needs an IPointerClickHandler, so rclick on an MPButton without a
            // handler is refused.
            if (which == PointerEventData.InputButton.Left && button != null)
            {
                // Clicking a button that is off is reported as an error instead of being ignored.
                if (!button.interactable) throw new InvalidOperationException("that button is not interactable");
                Guard(button.onClick.Invoke);
            }
            else if (handler != null) Guard(() => handler.OnPointerClick(new PointerEventData { button = which }));
            else throw new ArgumentException("nothing there takes that click");
        }

        void Drag(GameObject target, Vector2 delta)
        {
            EventTrigger trigger = target.GetComponent<EventTrigger>();
            if (trigger == null) throw new ArgumentException("that element does not drag");
            // One event carries the delta to every Drag entry and then to every EndDrag entry. For
            // example, "drag 5 100 -20" moves element 5 by (100, -20) once and then ends the drag.
            var data = new PointerEventData { delta = delta };
            // Entries are copied per phase, so callbacks that change the trigger list do not break
            // the loop.
            foreach (EventTriggerType phase in new[] { EventTriggerType.Drag, EventTriggerType.EndDrag })
                foreach (EventTrigger.Entry entry in trigger.triggers.Where(entry => entry.eventID == phase).ToList())
                    Guard(() => entry.callback.Invoke(data));
        }

        GameObject Element(string number)
        {
            int index = int.Parse(number);
            // Numbers are 1-based. An element that is null or inactive since the last show is
            // refused.
            if (index < 1 || index > elements.Count || elements[index - 1] == null || !elements[index - 1].activeInHierarchy)
                throw new ArgumentException("no element " + number + " on screen (show numbers them)");
            return elements[index - 1];
        }

        // ---- the game: lobby, run, body, inventory, screens, combat ----

        void Lobby(SurvivorDef survivorDef)
        {
            // Entering the lobby ends any run and closes any screen.
            EndRun();
            // A fresh PreGameController each time, reading the shared rules.
            PreGameController.instance = new PreGameController { readOnlyRuleBook = rules };
            // The lobby canvas is built once and reused; later lobby commands change only the
            // survivor.
            if (lobby == null)
            {
                lobby = new GameObject("CharacterSelect", typeof(RectTransform), typeof(Canvas));
                Screen((RectTransform)lobby.transform);
                lobby.AddComponent<CharacterSelectController>();
            }
            lobby.GetComponent<CharacterSelectController>().currentSurvivorDef = survivorDef;
        }

        void StartRun(SurvivorDef survivorDef)
        {
            EndRun();
            // A run leaves the lobby: the controller is cleared and the lobby canvas destroyed.
            PreGameController.instance = null;
            if (lobby != null) Object.Destroy(lobby);
            lobby = null;
            RoR2.Run.instance = new RoR2.Run { ruleBook = rules };
            RunArtifactManager.instance = new RunArtifactManager();
            // A copy of the remembered artifacts; later artifact commands update both.
            RunArtifactManager.instance.enabled.UnionWith(artifacts);
            survivor = Spawn(survivorDef.bodyPrefab.GetComponent<CharacterBody>());
            // Body() and the plugin find the player through this first local user.
            LocalUserManager.localUsers.Add(new LocalUser { cachedBody = survivor });
            hud = NewHud();
        }

        void EndRun()
        {
            ClosePicker();
            // Whichever of the HUD, survivor and drone exist are destroyed; nulls are skipped.
            foreach (Object gone in new Object[] { hud, survivor == null ? null : survivor.gameObject, drone == null ? null : drone.gameObject })
                if (gone != null) Object.Destroy(gone);
            hud = null;
            survivor = drone = null;
            RoR2.Run.instance = null;
            RunArtifactManager.instance = null;
            LocalUserManager.localUsers.Clear();
        }

        static GameObject NewHud()
        {
            // A HUD root on its own canvas, whose main container has the screen's size and
            // position.
            var root = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
            var main = new GameObject("MainContainer", typeof(RectTransform));
            main.transform.SetParent(root.transform, false);
            Screen((RectTransform)main.transform);
            root.AddComponent<HUD>().mainContainer = main;
            return root;
        }

        /// <summary>A 1920x1080 screen whose bottom-left corner is at the origin.</summary>
        static void Screen(RectTransform rect)
        {
            // A centre at (960, 540) with size 1920 by 1080 puts the corners at (0, 0) and (1920,
            // 1080).
            rect.sizeDelta = new Vector2(1920f, 1080f);
            rect.position = new Vector3(960f, 540f, 0f);
        }

        /// <summary>A body in the scene copied from the prefab, at level 1 with full health.</summary>
        static CharacterBody Spawn(CharacterBody prefab)
        {
            var target = new GameObject(prefab.gameObject.name);
            var body = target.AddComponent<CharacterBody>();
            // Copies only public fields declared on CharacterBody itself, not properties or
            // inherited fields.
            foreach (FieldInfo field in typeof(CharacterBody).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                field.SetValue(body, field.GetValue(prefab));
            // A new locator means skill commands on the spawned body leave the prefab's locator
            // alone; a prefab without one gives empty slots.
            SkillLocator skills = prefab.skillLocator ?? new SkillLocator();
            body.skillLocator = new SkillLocator { primary = skills.primary, secondary = skills.secondary, utility = skills.utility, special = skills.special };
            body.level = 1f;
            body.healthComponent = target.AddComponent<HealthComponent>();
            // Set after the level is 1, so health equals maxHealth at level 1.
            body.healthComponent.fullHealth = body.healthComponent.health = body.maxHealth;
            body.characterMotor = target.AddComponent<CharacterMotor>();
            body.inventory = target.AddComponent<Inventory>();
            return body;
        }

        static CharacterBody Body()
        {
            // The first local user's body, which is the survivor or, while the drone is on, the
            // drone.
            CharacterBody body = LocalUserManager.localUsers.Select(user => user.cachedBody).FirstOrDefault();
            if (body == null) throw new InvalidOperationException("no run (run SURVIVOR starts one)");
            return body;
        }

        void Drone(bool on)
        {
            if (survivor == null) throw new InvalidOperationException("no run (run SURVIVOR starts one)");
            if (on && drone == null)
                drone = Spawn(GameData.Bodies.Values.First(body => GameData.Survivors.All(def => def.bodyPrefab != body.gameObject)));
            // Off destroys the drone and points the local user back at the survivor, so later
            // commands act on the active body.
            if (!on && drone != null) Object.Destroy(drone.gameObject);
            if (!on) drone = null;
            LocalUserManager.localUsers[0].cachedBody = on ? drone : survivor;
        }

        static void Give(string token, int count)
        {
            Inventory inventory = Body().inventory;
            PickupDef pickup = PickupCatalog.GetPickupDef(Pickup(token));
            // Items change by count, and a negative count takes copies away. Equipment is set on a
            // positive count. Taking equipment clears it only when it is the held one; otherwise
            // nothing happens.
            if (pickup.itemIndex != ItemIndex.None) inventory.GiveItem(pickup.itemIndex, count);
            else if (count > 0) inventory.SetEquipmentIndex(pickup.equipmentIndex);
            else if (inventory.currentEquipmentIndex == pickup.equipmentIndex) inventory.SetEquipmentIndex(EquipmentIndex.None);
        }

        static void Skill(string slot, string name, string token)
        {
            SkillLocator skills = Body().skillLocator;
            // A new skill replaces the slot; with no third word its token is "".
            var skill = new GenericSkill { baseSkill = new SkillDef { skillName = name, skillNameToken = token } };
            switch (slot.ToLowerInvariant())
            {
                case "primary": skills.primary = skill; break;
                case "secondary": skills.secondary = skill; break;
                case "utility": skills.utility = skill; break;
                case "special": skills.special = skill; break;
                default: throw new ArgumentException("slot is primary, secondary, utility or special");
            }
        }

        /// <summary>A selection screen under the HUD (or on its own canvas) whose options TOKEN! marks as not available.</summary>
        void OpenScreen(string[] tokens, bool scrapper)
        {
            // At least one option is needed.
            if (tokens.Length == 0) throw new ArgumentException("missing argument");
            // A trailing ! marks an option as not available: "X!" gives the same pickup as "X"
            // with available false.
            PickupPickerController.Option[] options = tokens.Select(token => new PickupPickerController.Option
            {
                pickupIndex = Pickup(token.TrimEnd('!')),
                available = !token.EndsWith("!")
            }).ToArray();
            // Only one screen can be open; opening another replaces it.
            ClosePicker();
            panel = new GameObject("PickupPickerPanel", typeof(RectTransform));
            // Inside a run the screen sits under the HUD's main container, otherwise on its own
            // canvas.
            if (hud != null) panel.transform.SetParent(hud.GetComponent<HUD>().mainContainer.transform, false);
            else panel.AddComponent<Canvas>();
            controller = new GameObject(scrapper ? "Scrapper" : "CommandCube");
            PickupPickerController pickerController = controller.AddComponent<PickupPickerController>();
            if (scrapper) controller.AddComponent<ScrapperController>();
            PickupPickerPanel picker = panel.AddComponent<PickupPickerPanel>();
            picker.pickerController = pickerController;
            // The panel and the controller point at each other, and the options are in place
            // before SetPickupOptions builds the buttons.
            pickerController.panel = picker;
            pickerController.options = options;
            Guard(() => picker.SetPickupOptions(options));
        }

        void ClosePicker()
        {
            // Destroying what is open and nulling both fields is what makes Show and ShowScreen
            // skip the screen.
            if (panel != null) Object.Destroy(panel);
            if (controller != null) Object.Destroy(controller);
            panel = controller = null;
        }

        static PickupIndex Pickup(string token)
        {
            // A token X matches the name token ITEM_X_NAME or EQUIPMENT_X_NAME, ignoring case.
            // Items are searched first, so a token that names both resolves to the item.
            ItemDef item = GameData.Items.FirstOrDefault(def => Is(def.nameToken, "ITEM_" + token + "_NAME"));
            if (item != null) return PickupCatalog.FindPickupIndex(item.itemIndex);
            EquipmentDef equipment = GameData.Equipment.FirstOrDefault(def => Is(def.nameToken, "EQUIPMENT_" + token + "_NAME"));
            if (equipment != null) return PickupCatalog.FindPickupIndex(equipment.equipmentIndex);
            throw new ArgumentException("unknown item or equipment: " + token);
        }

        static string PickupName(PickupIndex index)
        {
            PickupDef pickup = PickupCatalog.GetPickupDef(index);
            // The pickup's name in the current language.
            return Language.GetString(pickup.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(pickup.itemIndex).nameToken : EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex).nameToken);
        }

        /// <summary>One hit per frame by the player's body on one enemy of 1000 health (dead after each hit with kill).</summary>
        void Hit(int count, List<string> flags)
        {
            foreach (string flag in flags)
                if (!new[] { "boss", "crit", "near", "kill", "big" }.Contains(flag)) throw new ArgumentException("unknown hit flag: " + flag);
            CharacterBody body = Body();
            var enemy = new GameObject("Enemy");
            CharacterBody enemyBody = enemy.AddComponent<CharacterBody>();
            enemyBody.isBoss = flags.Contains("boss");
            HealthComponent health = enemyBody.healthComponent = enemy.AddComponent<HealthComponent>();
            health.fullHealth = health.health = 1000f;
            bool crit = flags.Contains("crit");
            // For example, body damage 12 with big and crit gives 12 * 5 * 2 = 120.
            float damage = body.damage * (flags.Contains("big") ? 5f : 1f) * (crit ? 2f : 1f);
            // The enemy stands 5 units away with near and 50 without, along x from the body's core
            // position.
            enemy.transform.position = body.corePosition + new Vector3(flags.Contains("near") ? 5f : 50f, 0f, 0f);
            for (int i = 0; i < count; i++)
            {
                // Without kill, health falls by the damage but never below 1: 1000 health with 120
                // damage goes 880, 760 and so on. With kill it is 0 at every hit.
                health.health = flags.Contains("kill") ? 0f : Math.Max(1f, health.health - damage);
                var message = new DamageDealtMessage { attacker = body.gameObject, victim = enemy, damage = damage, crit = crit, position = enemy.transform.position, damageColorIndex = DamageColorIndex.Default };
                // The plugin's damage handlers receive the message; the frame after it lets them
                // react before the next hit.
                Guard(() => GlobalEventManager.ClientDamageNotified(message));
                Frame();
            }
            // The enemy is removed after the last hit.
            Object.Destroy(enemy);
        }

        // ---- parsing ----

        static SurvivorDef Survivor(string name)
        {
            // X matches a cachedName of X or of XBody, ignoring case.
            SurvivorDef found = GameData.Survivors.FirstOrDefault(def => Is(def.cachedName, name) || Is(def.cachedName, name + "Body"));
            if (found == null) throw new ArgumentException("unknown survivor: " + name);
            return found;
        }

        static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }
        static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
        /// <summary>
        /// "0.25" gives 15 frames, and "0.001" rounds to 0 and becomes 1.
        /// </summary>
        static int Frames(string seconds) { return Math.Max(1, (int)Math.Round(Number(seconds) * 60f)); }

        static bool On(string word)
        {
            // Only lowercase on or off are accepted.
            if (word != "on" && word != "off") throw new ArgumentException("expected on or off");
            return word == "on";
        }

        /// <summary>
        /// Adds the value when present is true and removes it otherwise; either way repeating it
        /// changes nothing.
        /// </summary>
        static void Switch<T>(HashSet<T> set, T value, bool present) { if (present) set.Add(value); else set.Remove(value); }

        /// <summary>Console.Out while a Host lives: forwards everything and keeps it for Run to return.</summary>
        sealed class Recorder : TextWriter
        {
            /// <summary>
            /// Everything is written through to the real console as well as kept.
            /// </summary>
            readonly TextWriter forward;
            readonly StringBuilder kept = new StringBuilder();
            public Recorder(TextWriter forward) { this.forward = forward; }
            /// <summary>
            /// Reports the encoding of the console it forwards to.
            /// </summary>
            public override Encoding Encoding { get { return forward.Encoding; } }
            /// <summary>
            /// Locked because the background plan may write while the host is taking output.
            /// </summary>
            public override void Write(char value) { lock (kept) { kept.Append(value); forward.Write(value); } }
            public override void Write(string value) { lock (kept) { kept.Append(value); forward.Write(value); } }
            /// <summary>
            /// Reads and clears under the same lock, so no write falls between the two.
            /// </summary>
            public string Take() { lock (kept) { string text = kept.ToString(); kept.Clear(); return text; } }
        }
    }
}
