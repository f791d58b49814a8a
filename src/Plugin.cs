/*
 * Turns the game's item catalog and the current survivor into build advice and draws it on the run
 * HUD, the character-select lobby and item selection screens. Awake binds the config entries and
 * applies the Harmony patches. From then on, Update runs Tick once per frame, which reads keys,
 * polls the catalog, coach and telemetry, and then refreshes lobby, coach, HUD and picker in that
 * order. Selection screens come in through SetSelectionOptions and SetPickerButtonTooltip, which
 * fill activeOptions and activeAvailable; both lists line up by index with the panel's button
 * list. Marks, frames, "+" badges and tooltips are child objects found by name, so each is built
 * once per button and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2BuildAssistant
{
    /// <summary>
    /// The GUID given here is also the Harmony id used in Awake.
    /// </summary>
    [BepInPlugin("local.ror2buildassistant", "GalbeRen Build Assistant", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in OnEnable, so it is null until the plugin has been enabled once.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// The coach and the telemetry are given the same config subfolder, so their data sits next
        /// to the exported catalog.
        /// </summary>
        void Awake()
        {
            Logger.LogInfo("Carregado de " + Info.Location);
            // CreateDirectory does nothing when the folder already exists, so this is safe on
            // every start.
            string folder = System.IO.Path.Combine(Paths.ConfigPath, "RoR2BuildAssistant");
            System.IO.Directory.CreateDirectory(folder);
            // Only the path is set here; the file is written once, in Tick, after the catalog
            // first reports ready.
            exportPath = System.IO.Path.Combine(folder, "catalogo_do_jogo.tsv");
            coach = new BuildCoach(folder);
            telemetry = new CombatTelemetry(folder);
            // Config.Bind returns the value already stored in the config file when there is one;
            // the default given here only applies the first time the entry is created.
            toggleKey = Config.Bind("Teclas", "Ligar e desligar", KeyCode.F8,
                "Turns the whole assistant on or off: lobby list, run bar and selection marks. / Liga ou desliga o assistente: lista do lobby, barra da partida e marcas nas seleções.");
            // The on/off key writes this entry, so the assistant's state carries over between
            // sessions.
            assistantOn = Config.Bind("Tela", "Ligado", true,
                "Assistant state. The on/off key also changes this. / Estado do assistente. A tecla de ligar e desligar também altera este valor.");
            lockKey = Config.Bind("Teclas", "Travar tela", KeyCode.F7,
                "Frees the mouse to read tooltips and switch builds. / Libera o mouse para ver as dicas e trocar de build.");
            barTop = Config.Bind("Tela", "Distancia do topo", 86f,
                "Distance from the bar to the top of the screen. Dragging the bar or using the arrows while the screen is locked changes it. / Distância da barra até o topo da tela. Arrastar a barra ou usar as setas com a tela travada muda este valor.");
            barX = Config.Bind("Tela", "Distancia do centro", 0f,
                "Horizontal offset of the bar from the screen center. Changes when you drag the bar. / Deslocamento horizontal da barra a partir do centro da tela. Muda ao arrastar a barra.");
            lobbyX = Config.Bind("Tela", "Lista do lobby X", 0f,
                "Horizontal position of the lobby list. Changes when you drag the panel. / Posição horizontal da lista no lobby. Muda ao arrastar o painel.");
            lobbyY = Config.Bind("Tela", "Lista do lobby Y", 0f,
                "Vertical position of the lobby list. Changes when you drag the panel. / Posição vertical da lista no lobby. Muda ao arrastar o painel.");
            lobbyCollapsed = Config.Bind("Tela", "Lista do lobby recolhida", false,
                "Keeps the lobby list collapsed to one line. Changes when you click the title. / Deixa a lista do lobby recolhida em uma linha. Muda ao clicar no título.");
            runListX = Config.Bind("Tela", "Lista da partida X", 0f,
                "Horizontal position of the list that opens with the screen locked. Changes when you drag the panel. / Posição horizontal da lista que abre com a tela travada. Muda ao arrastar o painel.");
            runListY = Config.Bind("Tela", "Lista da partida Y", -162f,
                "Vertical position of the list that opens with the screen locked. Changes when you drag the panel. / Posição vertical da lista que abre com a tela travada. Muda ao arrastar o painel.");
            listScale = Config.Bind("Tela", "Tamanho da lista", 1.3f,
                "Size of the build list, text and icons together. 1 is the old size, 1.3 is 30% bigger. / Tamanho da lista de builds, letras e ícones juntos. 1 é o tamanho antigo, 1.3 é 30% maior.");
            surviveMode = Config.Bind("Seletor", "Sobreviver a hit kill", false,
                "Adds items that let you survive a boss one-shot to the builds. There is also a button in the build list. / Coloca nas builds os itens que seguram um golpe fatal de chefe. Também há um botão na lista de builds.");
            measure = Config.Bind("Diagnostico", "Medir desempenho", false,
                "Every 10 seconds, writes to LogOutput.log how long the mod takes per frame. / Escreve no LogOutput.log, a cada 10 segundos, quanto tempo o mod gasta por quadro.");
            switchKey = Config.Bind("Teclas", "Trocar de build", KeyCode.F9,
                "Goes to the next build; with Shift, back to the previous one. / Passa para a próxima build; com Shift, volta para a anterior.");
            autoKey = Config.Bind("Teclas", "Seletor automatico", KeyCode.F10,
                "Turns automatic picking of the best item on selection screens on or off. / Liga ou desliga a escolha automática do melhor item nas telas de seleção.");
            autoPick = Config.Bind("Seletor", "Ligado", false,
                "When on, picks the best item on each selection screen by itself, following the build. Starts off. / Quando ligado, escolhe sozinho o melhor item de cada tela de seleção, conforme a build. Começa desligado.");
            openAtStart = Config.Bind("Tela", "Abrir a lista ao iniciar", true,
                "Opens the build list for 20 seconds at the start of the first stage, to switch or adjust the build. / Abre a lista de builds por 20 segundos no começo da primeira fase, para trocar ou ajustar a build.");
            // PatchAll with no arguments patches the calling assembly, under this plugin's GUID.
            new Harmony(Info.Metadata.GUID).PatchAll();
        }

        /// <summary>
        /// Unity calls OnEnable after Awake, so Instance is assigned only once every field above is
        /// ready.
        /// </summary>
        void OnEnable() => Instance = this;

        /// <summary>
        /// Telemetry is saved when the plugin object is destroyed.
        /// </summary>
        void OnDestroy() => telemetry.Save();

        /// <summary>
        /// Entry point for a newly opened selection screen. It refreshes run state and remembers
        /// the panel. It then resolves each raw option into an ItemCard by position, with null for
        /// options that do not resolve, and reads availability in the same order. After that it
        /// re-plans the coach and redraws the marks.
        /// </summary>
        internal void SetSelectionOptions(System.Collections.IEnumerable options, Component sourcePanel)
        {
            catalog.RefreshRunState();
            selectionPanel = sourcePanel;
            // Clearing autoPanel makes AutoPick treat the screen as new, so it empties its clicked
            // set and waits 0.7 s before the first pick.
            autoPanel = null;
            activeOptions.Clear();
            activeOptions.AddRange(catalog.ResolveSelectionOptions(options, sourcePanel));
            // Availability is read in the same enumeration order as the options, so
            // activeAvailable[i] belongs to activeOptions[i].
            ReadAvailability(options);
            RefreshCoach();
            UpdatePickerMarks();
            // Logs resolved options against total positions, for example "3/4" when one option
            // could not be matched to a card.
            Logger.LogInfo("[RoR2 Build Assistant] Opções da seleção capturadas: " + activeOptions.Count(item => item != null) + "/" + activeOptions.Count);
        }

        /// <summary>
        /// Adds one flag per raw option. A null options list leaves the list empty, so OptionIsOpen
        /// treats every index as open.
        /// </summary>
        void ReadAvailability(System.Collections.IEnumerable options)
        {
            activeAvailable.Clear();
            if (options == null) return;
            foreach (object raw in options)
                activeAvailable.Add(catalog.IsOptionAvailable(raw));
        }

        /// <summary>
        /// An index past the end of the availability list counts as open. For example, with two
        /// flags recorded, index 3 is open; this covers options added later by
        /// SetPickerButtonTooltip.
        /// </summary>
        bool OptionIsOpen(int index) { return index >= activeAvailable.Count || activeAvailable[index]; }
        /// <summary>
        /// Without measuring, Update only calls Tick. With measuring on, it times each Tick and
        /// keeps the running total, the worst frame and the frame count, then logs and resets them
        /// every 10 s of unscaled time.
        /// </summary>
        void Update()
        {
            if (!measure.Value)
            {
                Tick();
                return;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Tick();
            double elapsed = watch.Elapsed.TotalMilliseconds;
            measuredTotal += elapsed;
            measuredWorst = System.Math.Max(measuredWorst, elapsed);
            measuredFrames++;
            // nextMeasureLog starts at 0, so the first measured frame logs at once and then starts
            // the 10 s cycle.
            if (Time.unscaledTime < nextMeasureLog) return;
            nextMeasureLog = Time.unscaledTime + 10f;
            // Gen-0 collection count; the log shows the difference from the last report. The first
            // report counts from process start, because measuredCollections starts at 0.
            int collections = System.GC.CollectionCount(0);
            // Example: 600 frames totalling 300 ms log "media 0.500 ms". The Max(1, …) only guards
            // against dividing by zero.
            Logger.LogInfo("[Desempenho] " + measuredFrames + " quadros, mod: media "
                + (measuredTotal / System.Math.Max(1, measuredFrames)).ToString("0.000") + " ms, pior "
                + measuredWorst.ToString("0.0") + " ms, limpezas de memoria "
                + (collections - measuredCollections) + ", em partida " + (catalog.CurrentBody != null));
            measuredCollections = collections;
            measuredWorst = measuredTotal = 0;
            measuredFrames = 0;
        }

        /// <summary>
        /// The order matters. UpdateLobby runs before the timed RefreshCoach, so a lobby found this
        /// frame, which zeroes nextCoachRefresh, is planned in the same Tick. UpdateHud follows
        /// RefreshCoach, so the bar draws the fresh plan, and UpdatePicker runs last.
        /// </summary>
        void Tick()
        {
            if (Input.GetKeyDown(toggleKey.Value))
            {
                assistantOn.Value = !assistantOn.Value;
                // Turning the assistant off also unlocks the screen, so the run list and cursor
                // close with it.
                if (!assistantOn.Value) screenLocked = false;
                // With the assistant off, every mark gets empty text and hides, so the picker
                // buttons are cleared at once.
                UpdatePickerMarks();
                Say(assistantOn.Value ? "Assistente de build LIGADO" : "Assistente de build desligado");
            }
            if (assistantOn.Value && Input.GetKeyDown(lockKey.Value))
            {
                screenLocked = !screenLocked;
                // A manual lock clears lockedAuto, so the 20-second auto-close only applies to the
                // lock opened at spawn.
                lockedAuto = false;
            }
            if (assistantOn.Value && Input.GetKeyDown(autoKey.Value)) ToggleAutoPick();
            // The list opened automatically at the first stage closes itself 20 s after it opened,
            // measured in unscaled time.
            if (screenLocked && lockedAuto && Time.unscaledTime - lockedAt > 20f) screenLocked = false;
            // Shift held cycles backwards (-1); otherwise forwards (+1).
            if (assistantOn.Value && Input.GetKeyDown(switchKey.Value)) coach.CycleBuild(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1);
            NudgeBar();
            catalog.RefreshIfReady();
            coach.Poll();
            // The loadout key is rebuilt when the body changes, or else every 5 s, so skill swaps
            // are noticed without building the string every frame.
            if (catalog.CurrentBody != loadoutBody || Time.unscaledTime >= nextLoadoutRead)
            {
                loadoutBody = catalog.CurrentBody;
                nextLoadoutRead = Time.unscaledTime + 5f;
                loadoutKey = LoadoutKey(loadoutBody);
            }
            telemetry.Track(catalog.CurrentBody, loadoutKey);
            // exported is set before the attempt, so a failed export is logged once and not
            // retried every frame.
            if (catalog.IsReady && !exported)
            {
                exported = true;
                try { catalog.ExportTo(exportPath); } catch (Exception ex) { Logger.LogWarning("Catálogo não exportado: " + ex.Message); }
            }
            UpdateLobby();
            // The coach is re-planned at most once a second, unless something zeroes
            // nextCoachRefresh, as lobby attach and ToggleSurvive do.
            if (Time.unscaledTime >= nextCoachRefresh)
            {
                nextCoachRefresh = Time.unscaledTime + 1f;
                RefreshCoach();
            }
            UpdateHud();
            UpdatePicker();
        }
        /// <summary>
        /// Moves the bar with the arrow keys while the screen is locked, at 220 units per second,
        /// or 700 with Shift. It scales by unscaledDeltaTime, so speed does not depend on frame
        /// rate or time scale; at 60 fps with Shift that is about 11.7 per frame.
        /// </summary>
        void NudgeBar()
        {
            if (!screenLocked || !assistantOn.Value) { nudging = false; return; }
            float step = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 700f : 220f) * Time.unscaledDeltaTime;
            float dx = (Input.GetKey(KeyCode.RightArrow) ? step : 0f) - (Input.GetKey(KeyCode.LeftArrow) ? step : 0f);
            // The down arrow gives a positive dy, the up arrow a negative one; pressing both
            // cancels out.
            float dy = (Input.GetKey(KeyCode.DownArrow) ? step : 0f) - (Input.GetKey(KeyCode.UpArrow) ? step : 0f);
            // Persist is called once, on the first frame after the keys are released, not on every
            // frame of movement.
            if (dx != 0f || dy != 0f)
            {
                bar.MoveBy(dx, dy);
                nudging = true;
            }
            else if (nudging)
            {
                nudging = false;
                bar.Persist();
            }
        }

        /// <summary>
        /// Builds a file-name-safe key from the survivor's profile key and its primary, secondary
        /// and special skill names, joined by "_". Any character invalid in a file name becomes
        /// '-'. A null body, or one without a skill locator, gives an empty string.
        /// </summary>
        static string LoadoutKey(CharacterBody body)
        {
            if (body == null || body.skillLocator == null) return string.Empty;
            SkillLocator skills = body.skillLocator;
            string key = BuildCoach.ProfileKey(body.baseNameToken) + "_" + SkillName(skills.primary) + "_" + SkillName(skills.secondary) + "_" + SkillName(skills.special);
            foreach (char invalid in System.IO.Path.GetInvalidFileNameChars()) key = key.Replace(invalid, '-');
            return key;
        }

        static string SkillName(GenericSkill skill)
        {
            // "x" stands in for a missing slot or skill, so the key keeps four parts.
            return skill == null || skill.baseSkill == null ? "x" : skill.baseSkill.skillName;
        }

        /// <summary>
        /// Scales stats linearly: base + perLevel × (level − 1), with levels never below 0.
        /// Example: base damage 12, per-level 2.4 and level 3 give 12 + 2.4 × 2 = 16.8. Move speed
        /// is not scaled. Crit is divided by 100, so 1 becomes 0.01.
        /// </summary>
        static BaseStats StatsFrom(CharacterBody body)
        {
            float levels = Mathf.Max(0f, body.level - 1f);
            return new BaseStats
            {
                Damage = body.baseDamage + body.levelDamage * levels,
                Health = body.baseMaxHealth + body.levelMaxHealth * levels,
                Regen = body.baseRegen + body.levelRegen * levels,
                Armor = body.baseArmor + body.levelArmor * levels,
                Speed = body.baseMoveSpeed,
                Crit = (body.baseCrit + body.levelCrit * levels) / 100d
            };
        }

        /// <summary>
        /// Chooses one of three inputs for the coach. A non-survivor body reuses the last
        /// survivor's data. A survivor body supplies its live stats. With no body, the lobby's
        /// selected survivor is read from its prefab. Each path calls coach.Update only when
        /// CoachInputChanged reports a new input.
        /// </summary>
        void RefreshCoach()
        {
            if (!catalog.IsReady || coach == null) return;
            coach.SurviveMode = surviveMode.Value;
            RunArtifactManager artifacts = RunArtifactManager.instance;
            // FastKill is on when Swarms or Sacrifice is enabled; GlassRun when Glass is. Both are
            // false outside a run.
            coach.FastKill = artifacts != null && (artifacts.IsArtifactEnabled(RoR2Content.Artifacts.Swarms) || artifacts.IsArtifactEnabled(RoR2Content.Artifacts.Sacrifice));
            coach.GlassRun = artifacts != null && artifacts.IsArtifactEnabled(RoR2Content.Artifacts.Glass);
            List<ItemCard> items = catalog.Items;
            CharacterBody body = catalog.CurrentBody;
            if (body != null)
            {
                // A body that is not a survivor (a drone being controlled, for example) keeps the last survivor's plan.
                if (SurvivorCatalog.GetSurvivorIndexFromBodyIndex(body.bodyIndex) == SurvivorIndex.None)
                {
                    // With no survivor seen yet there is nothing to reuse. The "|drone" suffix
                    // keeps this input apart from the survivor's own, so going back to the
                    // survivor counts as a change.
                    if (survivorToken == null || !CoachInputChanged(survivorToken + "|drone")) return;
                    coach.Update(survivorToken, Language.GetString(survivorToken), survivorStats, survivorCombat, telemetry.DangerPerSecond,
                        Run.instance != null ? Run.instance.difficultyCoefficient : 1f, items);
                    return;
                }
                string token = body.baseNameToken;
                bool flurry = HasFlurry(body);
                coach.PlanVariant = flurry ? "|flurry" : "";
                // The input holds the whole level, so the plan updates on each level-up and not on
                // fractional XP, e.g. "<token>|3|flurry|<catalog version>".
                if (!CoachInputChanged(token + "|" + Mathf.FloorToInt(body.level) + coach.PlanVariant)) return;
                // Starts from the survivor's base combat profile with this run's telemetry
                // applied.
                CombatProfile combat = telemetry.Apply(SurvivorCombat.For(BuildCoach.ProfileKey(token)));
                if (flurry)
                {
                    // The crit change is made on a clone, so only this copy carries CritValue 3.
                    combat = combat.Clone();
                    combat.CritValue = 3d;
                }
                float difficulty = Run.instance != null ? Run.instance.difficultyCoefficient : 1f;
                survivorToken = token;
                survivorStats = StatsFrom(body);
                survivorCombat = combat;
                coach.Update(token, Language.GetString(token), survivorStats, combat, telemetry.DangerPerSecond, difficulty, items);
                return;
            }
            // The lobby controller's currentSurvivorDef is read by reflection; when it is missing
            // or of another type, nothing is planned.
            SurvivorDef survivor = attachedLobby == null ? null : ReadUiMember(attachedLobby, "currentSurvivorDef") as SurvivorDef;
            if (survivor == null || survivor.bodyPrefab == null) return;
            CharacterBody prefabBody = survivor.bodyPrefab.GetComponent<CharacterBody>();
            if (prefabBody == null) return;
            string lobbyToken = prefabBody.baseNameToken;
            if (!CoachInputChanged(lobbyToken)) return;
            // In the lobby there is no run yet, so danger is 0 and difficulty is 1.
            coach.Update(lobbyToken, Language.GetString(lobbyToken), StatsFrom(prefabBody), SurvivorCombat.For(BuildCoach.ProfileKey(lobbyToken)), 0d, 1d, items);
        }

        /// <summary>
        /// True only when the primary skill's name token equals the Huntress alternate primary
        /// token.
        /// </summary>
        static bool HasFlurry(CharacterBody body)
        {
            GenericSkill primary = body.skillLocator == null ? null : body.skillLocator.primary;
            return primary != null && primary.baseSkill != null && primary.baseSkill.skillNameToken == "HUNTRESS_PRIMARY_ALT_NAME";
        }

        /// <summary>
        /// Flips survive mode in config and in the coach, and zeroes nextCoachRefresh so the next
        /// Tick re-plans.
        /// </summary>
        void ToggleSurvive()
        {
            surviveMode.Value = !surviveMode.Value;
            coach.SurviveMode = surviveMode.Value;
            nextCoachRefresh = 0f;
        }

        /// <summary>
        /// Combines the caller's input with the catalog version. It reports no change only when
        /// that string matches the last one and the coach does not ask for an update. The three
        /// paths of RefreshCoach share this one string, so moving from one path to another always
        /// counts as a change.
        /// </summary>
        bool CoachInputChanged(string who)
        {
            string input = who + "|" + catalog.Version;
            if (input == coachInput && !coach.NeedsUpdate) return false;
            coachInput = input;
            return true;
        }

        /// <summary>
        /// Uses the first HUD. With none, it forgets the HUD and unlocks the screen. On a new HUD
        /// it builds the bar, the run list and a hidden cursor anchor, each once. Every frame after
        /// that it applies the spawn auto-open and shows or hides each piece.
        /// </summary>
        void UpdateHud()
        {
            HUD hud = HUD.readOnlyInstanceList.Count > 0 ? HUD.readOnlyInstanceList[0] : null;
            if (hud == null || hud.mainContainer == null) { attachedHud = null; screenLocked = false; return; }
            if (hud != attachedHud)
            {
                attachedHud = hud;
                NativeUi.CaptureStyle(hud.gameObject);
                Transform root = hud.mainContainer.transform;
                EnsureRaycaster(hud);
                // Dragging calls back with the new x and top, which are written straight to
                // config.
                bar.Attach(root, barX.Value, barTop.Value, (x, top) => { barX.Value = x; barTop.Value = top; });
                runList.Scale = listScale.Value;
                runList.Attach(root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(runListX.Value, runListY.Value), p => { runListX.Value = p.x; runListY.Value = p.y; });
                runList.ToggleAuto = ToggleAutoPick;
                runList.ToggleSurvive = ToggleSurvive;
                runList.AutoState = () => autoPick.Value;
                // The list opens at spawn only when that option is on and no stage has been
                // cleared yet, which means the first stage.
                pendingSpawnOpen = openAtStart.Value && Run.instance != null && Run.instance.stageClearCount == 0;
                GameObject anchor = NativeUi.Rect("RoR2BuildAssistantCursor", root).gameObject;
                // The anchor stays inactive, and so does its CursorOpener, until the screen is
                // locked in a run.
                anchor.SetActive(false);
                anchor.AddComponent<MPEventSystemLocator>();
                cursorOpener = anchor.AddComponent<CursorOpener>();
            }
            bool inRun = catalog.CurrentBody != null;
            // Waits until a body exists, so the automatic lock starts when the player spawns and
            // not when the HUD appears.
            if (pendingSpawnOpen && inRun && assistantOn.Value)
            {
                pendingSpawnOpen = false;
                screenLocked = true;
                lockedAuto = true;
                lockedAt = Time.unscaledTime;
            }
            bar.Show(assistantOn.Value && inRun, coach, screenLocked, autoPick.Value);
            runList.Show(screenLocked && inRun, coach, true);
            // The cursor object is active only while the run list is open in a run.
            if (cursorOpener != null) cursorOpener.gameObject.SetActive(screenLocked && inRun);
        }
        // We only receive events if some ancestor has a GraphicRaycaster. HUD usually has one; if not, we borrow the type of one found below the HUD.
        void EnsureRaycaster(HUD hud)
        {
            if (hud.mainContainer.GetComponentInParent<GraphicRaycaster>() != null) return;
            GraphicRaycaster borrowed = hud.GetComponentInChildren<GraphicRaycaster>(true);
            // Using GetType keeps the game's own raycaster subclass when one exists below the HUD;
            // the plain GraphicRaycaster is the fallback.
            hud.mainContainer.AddComponent(borrowed != null ? borrowed.GetType() : typeof(GraphicRaycaster));
        }

        /// <summary>
        /// Finds the character-select controller at most once a second, since FindObjectOfType
        /// scans the scene. It attaches the lobby list near the top-right, offset by config. While
        /// the lobby exists, it pushes key names to both lists and shows the lobby list only when
        /// the coach has builds.
        /// </summary>
        void UpdateLobby()
        {
            // Unity's == makes a destroyed controller compare equal to null, so the list is torn
            // down when the lobby goes away.
            if (attachedLobby == null && lobbyList.Attached) lobbyList.Destroy();
            if (attachedLobby == null && Time.unscaledTime >= nextLobbySearch)
            {
                nextLobbySearch = Time.unscaledTime + 1f;
                attachedLobby = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
                if (attachedLobby != null)
                {
                    NativeUi.CaptureStyle(attachedLobby.gameObject);
                    lobbyList.Scale = listScale.Value;
                    lobbyList.Attach(attachedLobby.transform, new Vector2(0.77f, 0.945f), Vector2.one, new Vector2(lobbyX.Value, lobbyY.Value),
                        position => { lobbyX.Value = position.x; lobbyY.Value = position.y; });
                    // Collapsed state is restored from config, and every change is written back
                    // through the callback.
                    lobbyList.Collapsed = lobbyCollapsed.Value;
                    lobbyList.CollapsedChanged = value => lobbyCollapsed.Value = value;
                    lobbyList.ToggleAuto = ToggleAutoPick;
                    lobbyList.ToggleSurvive = ToggleSurvive;
                    lobbyList.AutoState = () => autoPick.Value;
                    nextCoachRefresh = 0f;
                }
            }
            if (attachedLobby != null)
            {
                // Key names are pushed every frame, so a key rebound in config shows up at once in
                // the labels.
                lobbyList.HideKey = runList.HideKey = toggleKey.Value.ToString();
                runList.SwitchKey = switchKey.Value.ToString();
                lobbyList.AutoKey = runList.AutoKey = autoKey.Value.ToString();
                lobbyList.Show(assistantOn.Value && coach.Builds.Count > 0, coach, false);
            }
        }

        /// <summary>
        /// Drops all picker state once the panel is gone or inactive. While no option has resolved,
        /// it retries every 0.25 s by reading the options from the panel itself. It redraws marks
        /// only on success, and runs AutoPick every frame.
        /// </summary>
        void UpdatePicker()
        {
            if (selectionPanel == null || !selectionPanel.gameObject.activeInHierarchy)
            {
                selectionPanel = null;
                activeOptions.Clear();
                activeAvailable.Clear();
                return;
            }
            if (!activeOptions.Any(item => item != null) && Time.unscaledTime >= nextPickerResolve)
            {
                nextPickerResolve = Time.unscaledTime + 0.25f;
                var refreshed = catalog.ResolveSelectionOptions(null, selectionPanel);
                if (refreshed.Any(item => item != null))
                {
                    activeOptions.Clear(); activeOptions.AddRange(refreshed);
                    UpdatePickerMarks();
                }
            }
            AutoPick();
        }
        // Checks availability at the moment of choosing, since it may have changed after the screen opened.
        bool OptionIsOpenLive(int index)
        {
            // Unlike OptionIsOpen, an option the panel no longer returns counts as closed.
            object option = catalog.GetPickerOption(selectionPanel, index);
            return option != null && catalog.IsOptionAvailable(option);
        }

        /// <summary>
        /// Flips auto-pick in config and announces the new state in chat.
        /// </summary>
        void ToggleAutoPick()
        {
            autoPick.Value = !autoPick.Value;
            Say("Seletor automático " + (autoPick.Value ? "LIGADO (segue a build)" : "desligado"));
        }

        /// <summary>
        /// The message is wrapped in the game's utility style; any exception from the chat call is
        /// ignored, so a failed message never stops the caller.
        /// </summary>
        static void Say(string text)
        {
            try { Chat.AddMessage("<style=cIsUtility>" + L.Tr(text) + "</style>"); }
            catch (Exception) { }
        }

        // Picks the best option on the current screen and clicks it, following the build.
        // On a scrapper screen, only an item the build has no room for is melted.
        void AutoPick()
        {
            if (!autoPick.Value || !assistantOn.Value || selectionPanel == null || !activeOptions.Any(item => item != null)) return;
            // Build-based picking needs a selected build to score against.
            if (coach.Selected == null) return; // Without a chosen build, there is no criterion; do not pick at random.
            if (Time.unscaledTime < nextAutoClick) return;
            // The first frame on a new panel only records it, clears the clicked set and waits 0.7
            // s.
            if (autoPanel != selectionPanel) { autoPanel = selectionPanel; autoClicked.Clear(); nextAutoClick = Time.unscaledTime + 0.7f; return; }
            bool scrapper = IsScrapper(selectionPanel);
            // Caps clicks per panel: one on a scrapper, at most 16 elsewhere.
            if (autoClicked.Count >= (scrapper ? 1 : 16)) return;
            int best = -1;
            double bestScore = scrapper ? 0d : 0.5; // Below this threshold nothing is worth picking: refrain from choosing at random.
            // Skips unresolved, already-clicked and closed options. The comparison is strict, so
            // ties keep the earlier index: scores 0.4, 1200 and 1200 pick index 1.
            for (int index = 0; index < activeOptions.Count; index++)
            {
                if (activeOptions[index] == null || autoClicked.Contains(index) || !OptionIsOpenLive(index)) continue;
                double score = scrapper ? coach.ScrapValue(activeOptions[index]) : coach.OptionValue(activeOptions[index]);
                if (score > bestScore) { bestScore = score; best = index; }
            }
            if (best < 0) return;
            // The index is recorded before the button check, so a missing or disabled button is
            // not tried again on this panel.
            autoClicked.Add(best);
            nextAutoClick = Time.unscaledTime + 0.8f;
            MPButton button = GetPickerButton(selectionPanel, best) as MPButton;
            // A missing or disabled button is not a clickable option.
            if (button == null || !button.interactable) return;
            // The log text treats a score of 1000 or more as an item from the build.
            Logger.LogInfo("[RoR2 Build Assistant] Seletor automático escolheu: " + activeOptions[best].Name + (scrapper ? " (sucata: sobra ou fora da build)" : bestScore >= 1000 ? " (da build)" : " (fora da build: nenhum item da build na tela)"));
            button.onClick.Invoke();
        }

        /// <summary>
        /// True only for a PickupPickerPanel whose controller object carries a ScrapperController.
        /// </summary>
        static bool IsScrapper(Component panel)
        {
            PickupPickerPanel picker = panel as PickupPickerPanel;
            return picker != null && picker.pickerController != null && picker.pickerController.GetComponent<ScrapperController>() != null;
        }

        // Marks every screen option with the assistant's judgement: green if it is wanted, red if it is not, and the number of units still missing.
        void UpdatePickerMarks()
        {
            if (selectionPanel == null) return;
            if (IsScrapper(selectionPanel))
            {
                // Scrapping melts an item into something better: green is the item whose build has no room left. Item green says "can melt"; red says it is in the build.
                for (int index = 0; index < activeOptions.Count; index++)
                {
                    if (activeOptions[index] == null) continue;
                    // A positive ScrapValue means the build has no room for the item.
                    bool noRoom = coach.ScrapValue(activeOptions[index]) > 0;
                    string text = !assistantOn.Value ? "" : noRoom ? "<style=cStack>pode sucatear</style>" : "<style=cDeath>É DA BUILD</style>";
                    MarkButton(selectionPanel, index, text, false);
                }
                return;
            }
            // Scores only resolved, open options, and also writes the rounded score onto the card.
            // Math.Round rounds halves to even, so 2.6 becomes 3 and 2.5 becomes 2.
            var scores = new Dictionary<int, double>();
            for (int index = 0; index < activeOptions.Count; index++)
            {
                if (activeOptions[index] == null || !OptionIsOpen(index)) continue;
                scores[index] = coach.OptionValue(activeOptions[index]);
                activeOptions[index].Score = (int)System.Math.Round(scores[index]);
            }
            // Ranks what the build wants (most points first), so each demanding option can carry its real position instead of a generic mark.
            var ranked = scores.OrderByDescending(pair => pair.Value).Select(pair => pair.Key).ToList();
            // Example: scores {0: 5, 2: 9, 3: 1} rank as [2, 0, 3], so option 0 is 2nd.
            // OrderByDescending is stable, so equal scores keep index order.
            for (int index = 0; index < activeOptions.Count; index++)
            {
                string text = ""; bool actionable = false;
                double score;
                if (assistantOn.Value && scores.TryGetValue(index, out score))
                {
                    int rank = ranked.IndexOf(index) + 1;
                    // Order of checks: units still missing ("falta N", with a rank prefix for the
                    // top three only), then a score of −1 or less ("EVITE"), then a target already
                    // met, then bare ranks 1–3; anything else stays blank. Example: two missing
                    // and rank 1 shows "1º  falta 2".
                    int left = coach.LeftFor(activeOptions[index].Token);
                    actionable = left > 0;
                    if (actionable) text = "<style=cIsHealing>" + (rank <= 3 ? rank + "º  " : "") + "falta " + left + "</style>";
                    else if (score <= -1) text = "<style=cDeath>EVITE</style>";
                    else if (coach.TargetOf(activeOptions[index].Token) > 0) text = "<style=cStack>meta ok</style>";
                    else if (rank == 1) text = "<style=cIsHealing>1º  MELHOR</style>";
                    else if (rank == 2) text = "<style=cIsUtility>2º</style>";
                    else if (rank == 3) text = "<style=cStack>3º</style>";
                }
                // Every index is marked, unscored ones with empty text, so marks left from an
                // earlier state are hidden.
                MarkButton(selectionPanel, index, text, actionable);
            }
        }

        // Border around what the build needs: green, showing at once what still has to be picked. No Harmony, only a frame around the button.
        static void FrameButton(MPButton button, bool visible)
        {
            // The frame is built only the first time it is needed; after that it is only shown or
            // hidden.
            Transform existing = button.transform.Find("RoR2BuildAssistantFrame");
            if (existing == null)
            {
                if (!visible) return;
                RectTransform frame = NativeUi.Rect("RoR2BuildAssistantFrame", button.transform);
                frame.anchorMin = Vector2.zero; frame.anchorMax = Vector2.one;
                frame.offsetMin = frame.offsetMax = Vector2.zero;
                // ignoreLayout keeps the button's layout group from moving or sizing the frame.
                frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                // Four edges, each 3 units thick and set just inside one side: top, bottom, left,
                // right.
                FrameEdge(frame, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -3), Vector2.zero);
                FrameEdge(frame, new Vector2(0, 0), new Vector2(1, 0), Vector2.zero, new Vector2(0, 3));
                FrameEdge(frame, new Vector2(0, 0), new Vector2(0, 1), Vector2.zero, new Vector2(3, 0));
                FrameEdge(frame, new Vector2(1, 0), new Vector2(1, 1), new Vector2(-3, 0), Vector2.zero);
            }
            else existing.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Stretches an edge between two anchors, using the offsets as thickness. raycastTarget is
        /// off so clicks pass through to the button.
        /// </summary>
        static void FrameEdge(RectTransform frame, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform edge = NativeUi.Rect("Edge", frame);
            edge.anchorMin = anchorMin; edge.anchorMax = anchorMax;
            edge.offsetMin = offsetMin; edge.offsetMax = offsetMax;
            Image image = edge.gameObject.AddComponent<Image>();
            image.color = new Color(0.3f, 0.95f, 0.45f, 1f);
            image.raycastTarget = false;
        }

        /// <summary>
        /// Looks up the button at this option's index. Native MPButtons also get the frame and the
        /// "+" badge. The label child is built once, over the bottom 28% of the button, with a dark
        /// backing and text that auto-sizes between 8 and 14; later calls only change its text and
        /// visibility. Empty text hides it.
        /// </summary>
        void MarkButton(Component panel, int index, string text, bool needed)
        {
            Component button = GetPickerButton(panel, index);
            if (button == null) return;
            MPButton native = button as MPButton;
            if (native != null) { FrameButton(native, needed); AddToBuildButton(native, index); }
            Transform existing = button.transform.Find("RoR2BuildAssistantMark");
            if (existing != null)
            {
                existing.GetComponentInChildren<TMP_Text>(true).text = L.Tr(text);
                existing.gameObject.SetActive(!string.IsNullOrEmpty(text));
                return;
            }
            // The style is captured from the panel before the label is built, so the new text
            // matches the screen.
            NativeUi.CaptureStyle(panel.gameObject);
            RectTransform mark = NativeUi.Rect("RoR2BuildAssistantMark", button.transform);
            mark.anchorMin = Vector2.zero;
            mark.anchorMax = new Vector2(1, 0.28f);
            mark.offsetMin = mark.offsetMax = Vector2.zero;
            mark.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Image background = mark.gameObject.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.82f);
            background.raycastTarget = false;
            HGTextMeshProUGUI label = NativeUi.Text(mark, text, 14f, TextAlignmentOptions.Center);
            label.enableWordWrapping = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = 8;
            label.fontSizeMax = 14;
            label.raycastTarget = false;
            RectTransform labelTransform = (RectTransform)label.transform;
            labelTransform.anchorMin = Vector2.zero;
            labelTransform.anchorMax = Vector2.one;
            labelTransform.offsetMin = labelTransform.offsetMax = Vector2.zero;
            mark.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        // Adds items to the build with one click on the screen: left-click +1, right-click -1 — the same as on the build list.
        void AddToBuildButton(MPButton button, int index)
        {
            bool visible = assistantOn.Value && index < activeOptions.Count && activeOptions[index] != null && activeOptions[index].Category == "Item";
            Transform existing = button.transform.Find("RoR2BuildAssistantAdd");
            if (existing == null)
            {
                if (!visible) return;
                RectTransform badge = NativeUi.Rect("RoR2BuildAssistantAdd", button.transform);
                badge.anchorMin = badge.anchorMax = badge.pivot = Vector2.one;
                badge.anchoredPosition = Vector2.zero;
                badge.sizeDelta = new Vector2(24f, 24f);
                badge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                Image background = badge.gameObject.AddComponent<Image>();
                background.color = new Color(0.12f, 0.45f, 0.2f, 0.95f);
                background.raycastTarget = true;
                HGTextMeshProUGUI text = NativeUi.Text(badge, "+", 20f, TextAlignmentOptions.Center);
                text.raycastTarget = false;
                RectTransform label = (RectTransform)text.transform;
                label.anchorMin = Vector2.zero;
                label.anchorMax = Vector2.one;
                label.offsetMin = label.offsetMax = Vector2.zero;
                NativeUi.SetTooltip(badge.gameObject, "Adicionar à build", new Color(0.3f, 0.95f, 0.45f),
                    "Botão esquerdo: +1 na build escolhida.\nBotão direito: -1.");
                badge.gameObject.AddComponent<NativeUi.ClickRelay>();
                existing = badge;
            }
            existing.gameObject.SetActive(visible);
            existing.SetAsLastSibling();
            // The click handler is replaced on each call, so only one handler stays and it uses
            // this call's index.
            existing.GetComponent<NativeUi.ClickRelay>().Clicked = data =>
            {
                // The option list may have shrunk or been cleared since the badge was made.
                if (index >= activeOptions.Count || activeOptions[index] == null) return;
                coach.Adjust(activeOptions[index].Token, data.button == PointerEventData.InputButton.Right ? -1 : 1);
                UpdatePickerMarks();
            };
        }
        /// <summary>
        /// Resolves the option at one index and stores it at that position, then re-plans the
        /// coach. It then sets the coach's tooltip text on the button through the game's tooltip
        /// types. Those are looked up by name and filled by reflection, on the button and on each
        /// child graphic that takes raycasts. If the provider type is not found, nothing is shown.
        /// </summary>
        internal void SetPickerButtonTooltip(Component pickerPanel, int index)
        {
            object pickerOption = catalog.GetPickerOption(pickerPanel, index);
            ItemCard item = catalog.ResolveSelectionOption(pickerOption);
            if (item == null) return;
            // Keeps the option at its position, so the assistant can judge the choice, not just describe it.
            while (activeOptions.Count <= index) activeOptions.Add(null);
            activeOptions[index] = item;
            RefreshCoach();
            Component button = GetPickerButton(pickerPanel, index);
            if (button == null) return;
            Type providerType = FindRuntimeType("RoR2.UI.TooltipProvider");
            if (providerType == null) return;
            GameObject target = button.gameObject;
            string content = L.Tr(coach.TooltipForOption(item));
            Type contentType = FindRuntimeType("RoR2.UI.TooltipContent");
            // When the content type is missing, providerContent stays null and only the direct
            // member writes on the provider take place.
            object providerContent = contentType == null ? null : Activator.CreateInstance(contentType);
            if (providerContent != null)
            {
                WriteUiMember(providerContent, "overrideTitleText", item.Name);
                WriteUiMember(providerContent, "overrideBodyText", content);
                WriteUiMember(providerContent, "titleColor", NativeUi.TierColor(item.Tier));
                WriteUiMember(providerContent, "bodyColor", Color.white);
            }
            // The lookup asks for the exact parameter type, so it returns null when no SetContent
            // overload takes this content type.
            MethodInfo setContent = contentType == null ? null : providerType.GetMethod("SetContent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { contentType }, null);
            Type graphicType = FindRuntimeType("UnityEngine.UI.Graphic");
            // Inactive children are included, so graphics that are hidden now still get a
            // provider.
            Component[] graphics = graphicType == null ? new Component[0] : target.GetComponentsInChildren(graphicType, true);
            // The game may register tooltips on the button itself or on its content; we write the data directly to both sides.
            ApplyTooltipProvider(target, providerType, setContent, providerContent, item, content);
            foreach (Component graphic in graphics)
            {
                Graphic view = graphic as Graphic;
                if (view == null || !view.raycastTarget) continue;
                ApplyTooltipProvider(view.gameObject, providerType, setContent, providerContent, item, content);
            }
        }

        /// <summary>
        /// Reads the panel's buttonAllocator and its elements by reflection. It returns null when
        /// either is missing, when the index is out of range, or when the element is not a
        /// Component.
        /// </summary>
        static Component GetPickerButton(object pickerPanel, int index)
        {
            object allocator = ReadUiMember(pickerPanel, "buttonAllocator");
            var items = ReadUiMember(allocator, "elements") as System.Collections.IList;
            if (items == null || index < 0 || index >= items.Count) return null;
            return items[index] as Component;
        }

        // Writes the title, body and colour into the native tooltip provider.
        static void ApplyTooltipProvider(GameObject target, Type providerType, MethodInfo setter, object content, ItemCard item, string body)
        {
            // Reuses the object's existing provider, or adds one.
            Component provider = target.GetComponent(providerType) ?? target.AddComponent(providerType);
            if (provider == null) return;
            // Errors from SetContent are ignored; the member writes below run either way.
            if (setter != null && content != null) try { setter.Invoke(provider, new object[] { content }); } catch { }
            WriteUiMember(provider, "overrideTitleText", item.Name);
            WriteUiMember(provider, "overrideBodyText", body);
            WriteUiMember(provider, "titleColor", NativeUi.TierColor(item.Tier));
        }

        /// <summary>
        /// Looks for an instance field by name first, then a property, public or not. Any
        /// reflection error gives null, the same as a missing member.
        /// </summary>
        static object ReadUiMember(object target, string name)
        {
            if (target == null) return null;
            try
            {
                Type type = target.GetType();
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return field.GetValue(target);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return property == null ? null : property.GetValue(target, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the same lookup as ReadUiMember, but writes a property only when it has a setter.
        /// Any error, such as a type mismatch, leaves the target unchanged.
        /// </summary>
        static void WriteUiMember(object target, string name, object value)
        {
            if (target == null) return;
            try
            {
                Type type = target.GetType();
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) { field.SetValue(target, value); return; }
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (property != null && property.CanWrite) property.SetValue(target, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Scans every loaded assembly in load order and returns the first match, or null when none
        /// has the type.
        /// </summary>
        static Type FindRuntimeType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = assembly.GetType(fullName, false);
                if (found != null) return found;
            }
            return null;
        }

        BuildCoach coach;
        CombatTelemetry telemetry;
        ConfigEntry<KeyCode> toggleKey;
        ConfigEntry<KeyCode> lockKey;
        ConfigEntry<float> barTop;
        ConfigEntry<float> barX;
        ConfigEntry<KeyCode> switchKey;
        bool nudging;
        ConfigEntry<float> lobbyX;
        ConfigEntry<float> lobbyY;
        ConfigEntry<bool> lobbyCollapsed;
        ConfigEntry<float> runListX;
        ConfigEntry<float> runListY;
        ConfigEntry<float> listScale;
        /// <summary>
        /// The body and time used to decide when loadoutKey has to be rebuilt.
        /// </summary>
        CharacterBody loadoutBody;
        float nextLoadoutRead;
        /// <summary>
        /// The last survivor's token, stats and combat profile, reused while a non-survivor body is
        /// controlled.
        /// </summary>
        string survivorToken;
        BaseStats survivorStats;
        CombatProfile survivorCombat;
        ConfigEntry<bool> surviveMode;
        ConfigEntry<bool> measure;
        /// <summary>
        /// Measuring counters: total and worst milliseconds, frame count and the last gen-0
        /// collection count, reset after each log.
        /// </summary>
        double measuredTotal;
        double measuredWorst;
        int measuredFrames;
        int measuredCollections;
        float nextMeasureLog;
        ConfigEntry<bool> autoPick;
        ConfigEntry<KeyCode> autoKey;
        ConfigEntry<bool> openAtStart;
        /// <summary>
        /// Set when a first-stage HUD attaches; used once, at spawn, to lock the screen
        /// automatically.
        /// </summary>
        bool pendingSpawnOpen;
        /// <summary>
        /// lockedAuto marks a lock opened at spawn; lockedAt is when it opened, for the 20-second
        /// auto-close.
        /// </summary>
        bool lockedAuto;
        float lockedAt;
        /// <summary>
        /// The panel AutoPick last armed on; a different panel resets its clicked set and delay.
        /// </summary>
        Component autoPanel;
        float nextAutoClick;
        /// <summary>
        /// The currently open selection panel; null when none is open or it has gone inactive.
        /// </summary>
        Component selectionPanel;
        float nextPickerResolve;
        float nextCoachRefresh;
        ConfigEntry<bool> assistantOn;
        bool screenLocked;
        /// <summary>
        /// Ensures the catalog export is tried only once per session.
        /// </summary>
        bool exported;
        string exportPath;
        HUD attachedHud;
        CursorOpener cursorOpener;
        CharacterSelectController attachedLobby;
        float nextLobbySearch;

        readonly ItemCatalogReader catalog = new ItemCatalogReader();
        readonly BuildBar bar = new BuildBar();
        readonly BuildListPanel runList = new BuildListPanel();
        readonly BuildListPanel lobbyList = new BuildListPanel();
        string loadoutKey = string.Empty;
        /// <summary>
        /// The last input passed to the coach, shared by every path in RefreshCoach.
        /// </summary>
        string coachInput = string.Empty;
        /// <summary>
        /// Option indexes already clicked on the current panel, so AutoPick never clicks the same
        /// one twice.
        /// </summary>
        readonly HashSet<int> autoClicked = new HashSet<int>();
        /// <summary>
        /// Resolved cards by option position; null marks a position that did not resolve.
        /// </summary>
        readonly List<ItemCard> activeOptions = new List<ItemCard>();
        readonly List<bool> activeAvailable = new List<bool>();

    }
}
