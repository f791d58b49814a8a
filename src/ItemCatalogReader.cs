/*
 * Loads the game's item and equipment catalogs by reflection into ItemCard entries, then keeps
 * each card's eligibility and owned count current. RefreshIfReady is the throttled entry point: it
 * retries the catalog read until cards exist, then calls RefreshRunState, which updates
 * availability and either recounts the local player's inventory or clears everything outside a
 * run. Version goes up whenever a card's eligibility or count changes, and on each recounted
 * inventory snapshot. Selection-menu options are resolved through the pickup catalog, which adds
 * cards not seen before. Type and method lookups are cached statically and shared by all
 * instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;

namespace RoR2BuildAssistant
{
    internal sealed class ItemCatalogReader
    {
        /// <summary>
        /// Only successful lookups are stored, so a type from an assembly that is not loaded yet is
        /// searched for again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Keyed by declaring type full name plus method name, and null results are stored too, so
        /// a method that is missing is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> MethodCache = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Unscaled time before which RefreshIfReady returns at once; each pass moves it two
        /// seconds ahead.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Earliest unscaled time at which a failed catalog read may be tried again.
        /// </summary>
        private float nextCatalogRetry;
        /// <summary>
        /// Becomes true once a read leaves at least one card, after which the catalog is not read
        /// again.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Catalog and run-state failures share this flag, so only the first warning of either kind
        /// is logged.
        /// </summary>
        private bool refreshErrorLogged;
        /// <summary>
        /// The inventory whose onInventoryChanged event is currently subscribed; WatchInventory
        /// swaps it.
        /// </summary>
        private RoR2.Inventory watchedInventory;
        /// <summary>
        /// Equipment index from the previous inventory read; a different value forces a recount
        /// even when no inventory event fired.
        /// </summary>
        private object lastEquipment;

        /// <summary>
        /// Only ever incremented, so a consumer can compare it with a value it saved earlier.
        /// </summary>
        public int Version { get; private set; }
        public bool IsReady { get { return ready; } }
        /// <summary>
        /// Includes cards added later by ResolvePickupDefinition, not only those from the catalog
        /// read.
        /// </summary>
        public int ItemCount { get { return items.Count; } }
        public string CurrentBodyToken { get; private set; }
        public string CurrentBodyName { get; private set; }
        public float CurrentCrit { get; private set; }
        public RoR2.CharacterBody CurrentBody { get; private set; }
        /// <summary>
        /// Anything other than a bool, including a null option or a missing member, counts as
        /// available.
        /// </summary>
        public bool IsOptionAvailable(object option)
        {
            object value = ReadMember(option, "available");
            return !(value is bool) || (bool)value;
        }
        /// <summary>
        /// Writes a tab-separated header row, then one row per card sorted by category, tier and
        /// name. The last column asks BuildEngine whether the token is modeled and passes an empty
        /// string for a null token. An existing file at the path is overwritten.
        /// </summary>
        public void ExportTo(string path)
        {
            List<string> lines = new List<string>{"categoria\ttoken\tnome\tnivel\toculto\texpansao\tmodelado"};
            foreach(ItemCard card in items.Values.OrderBy(card => card.Category).ThenBy(card => card.Tier).ThenBy(card => card.Name)) lines.Add(string.Join("\t",new string[]{card.Category,card.Token,card.Name,card.Tier,card.Hidden.ToString(),card.Expansion,BuildEngine.IsModeled(card.Token??string.Empty).ToString()}));
            System.IO.File.WriteAllLines(path,lines.ToArray());
        }

        /// <summary>
        /// Any exception during the lookup yields false instead of propagating.
        /// </summary>
        public bool IsInRun { get { try { Type t=FindType("RoR2.Run"); return t!=null && ReadStaticMember(t,"instance")!=null; } catch { return false; } } }
        /// <summary>
        /// Starts true so that the first inventory read recounts every card.
        /// </summary>
        private bool inventoryChanged=true;
        /// <summary>
        /// A new list on each call, so callers can sort it without touching the dictionary; the
        /// cards inside are shared and change on later refreshes.
        /// </summary>
        public List<ItemCard> Items { get { return new List<ItemCard>(items.Values); } }

        /// <summary>
        /// When the given sequence is null or empty, falls back to the panel's pickupOptions and
        /// then to its pickerController's options. An option that cannot be resolved adds a null
        /// card, so the result stays aligned index for index with the options.
        /// </summary>
        public List<ItemCard> ResolveSelectionOptions(IEnumerable options, object sourcePanel)
        {
            List<ItemCard> cards = new List<ItemCard>();
            if (IsEmpty(options))
            {
                options = ReadMember(sourcePanel, "pickupOptions") as IEnumerable;
                if (IsEmpty(options))
                {
                    object controller = ReadMember(sourcePanel, "pickerController");
                    options = ReadMember(controller, "options") as IEnumerable;
                }
            }
            if (options == null) return cards;
            foreach (object option in options) cards.Add(ResolveSelectionOption(option));
            return cards;
        }

        /// <summary>
        /// Reads at most one element to test for emptiness, and a null sequence counts as empty;
        /// the caller then enumerates again from the start.
        /// </summary>
        private static bool IsEmpty(IEnumerable values)
        {
            if (values == null) return true;
            IEnumerator enumerator = values.GetEnumerator();
            try { return !enumerator.MoveNext(); }
            finally { (enumerator as IDisposable)?.Dispose(); }
        }

        /// <summary>
        /// Matches a static one-parameter method by name whose parameter type equals the argument's
        /// runtime type exactly, so a boxed enum index needs that enum parameter type. A missing
        /// method or an exception gives null.
        /// </summary>
        private static object InvokeCatalogLookup(Type catalog,string methodName,object argument)
        {
            if (catalog==null || argument==null) return null;
            MethodInfo method=catalog.GetMethods(BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)
                .FirstOrDefault(candidate => candidate.Name==methodName && candidate.GetParameters().Length==1 && candidate.GetParameters()[0].ParameterType==argument.GetType());
            try { return method==null ? null : method.Invoke(null,new[]{argument}); }
            catch { return null; }
        }

        // Public, reflection-only adapter for the card shown in a native selection menu. It does not choose/apply rewards.
        public ItemCard ResolveSelectionOption(object option)
        {
            if (option == null) return null;
            object pickup = ReadMember(option, "pickup");
            // A nested pickup's index is preferred, and the option's own pickupIndex is used only
            // when that is null.
            object pickupIndex = ReadMember(pickup, "pickupIndex") ?? ReadMember(option, "pickupIndex");
            object pickupDef = ReadMember(option, "pickupDef");
            // A definition on the option wins; the index goes through PickupCatalog only when the
            // option has no definition.
            if (pickupDef != null) return ResolvePickupDefinition(pickupDef);
            return ResolvePickupIndex(pickupIndex);
        }

        /// <summary>
        /// Unlike ResolveSelectionOptions, this falls back to the controller only when
        /// pickupOptions is null, not when it is empty. Arrays and lists are indexed directly and
        /// other sequences are walked; for index 2 on a three-element sequence, MoveNext runs three
        /// times and the third element is returned. A negative or out-of-range index gives null.
        /// </summary>
        public object GetPickerOption(object sourcePanel, int index)
        {
            object options = ReadMember(sourcePanel, "pickupOptions");
            if (options == null)
            {
                object controller = ReadMember(sourcePanel, "pickerController");
                options = ReadMember(controller, "options");
            }
            if (options is Array) { Array array = (Array)options; return (index < 0 || index >= array.Length) ? null : array.GetValue(index); }
            if (options is IList) { IList list = (IList)options; return (index < 0 || index >= list.Count) ? null : list[index]; }
            if (!(options is IEnumerable) || index < 0) return null;
            IEnumerator enumerator = ((IEnumerable)options).GetEnumerator();
            try
            {
                for (int current = 0; current <= index; current++) if (!enumerator.MoveNext()) return null;
                return enumerator.Current;
            }
            finally { (enumerator as IDisposable)?.Dispose(); }
        }

        public ItemCard ResolvePickupIndex(object pickupIndex)
        {
            if (pickupIndex == null) return null;
            object pickupDef = InvokeCatalogLookup(FindType("RoR2.PickupCatalog"), "GetPickupDef", pickupIndex);
            return pickupDef == null ? null : ResolvePickupDefinition(pickupDef);
        }

        /// <summary>
        /// The equipment catalog is asked only when no item definition is found. The key has the
        /// same form CreateCard builds from an internal name, so a known card is returned as is,
        /// and an unknown one is created and stored.
        /// </summary>
        private ItemCard ResolvePickupDefinition(object pickupDef)
        {
            object itemDef = InvokeCatalogLookup(FindType("RoR2.ItemCatalog"), "GetItemDef", ReadMember(pickupDef, "itemIndex"));
            object equipmentDef = itemDef == null ? InvokeCatalogLookup(FindType("RoR2.EquipmentCatalog"), "GetEquipmentDef", ReadMember(pickupDef, "equipmentIndex")) : null;
            object catalogDef = itemDef ?? equipmentDef;
            if (catalogDef == null) return null;
            string category = itemDef != null ? "Item:" : "Equipamento:";
            string key = category + ReadString(catalogDef, "name");
            ItemCard card;
            if (items.TryGetValue(key, out card)) return card;
            card = CreateCard(catalogDef, itemDef != null ? "Item" : "Equipamento");
            if (card != null) items[key] = card;
            return card;
        }

        public void RefreshIfReady()
        {
            // Throttle: the refresh does work at most once every two seconds of unscaled time.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 2f;
            // For example, a failure at time 100 sets the retry to 115; with two-second passes the
            // next read happens on the first pass at or after 115.
            if (!ready && Time.unscaledTime >= nextCatalogRetry)
            {
                try { RefreshCatalog(); ready = items.Count > 0; }
                catch (Exception exception)
                {
                    // Cards added before the exception are kept, and if any exist, ready turns
                    // true and no further reads are tried.
                    ready = items.Count > 0;
                    nextCatalogRetry = Time.unscaledTime + 15f;
                    if (!refreshErrorLogged)
                    {
                        refreshErrorLogged = true;
                        UnityEngine.Debug.LogWarning("[RoR2 Build Assistant] Leitura do catálogo interrompida; mantendo os itens carregados: " + exception.Message);
                    }
                }
            }
            // Runs on every throttled pass, even while the catalog has not loaded.
            RefreshRunState();
        }

        public void RefreshRunState()
        {
            // Outside a run the body fields are cleared, the inventory event is detached and every
            // count is zeroed, with Version raised once for each card whose count was nonzero.
            try { RefreshAvailability(); if (IsInRun) RefreshInventory(); else { CurrentBodyToken=null; CurrentBodyName=null; CurrentCrit=0f; CurrentBody=null; WatchInventory(null); foreach(ItemCard card in items.Values) { if(card.Count!=0) Version++; card.Count=0; card.PermanentCount=0; } } }
            catch (Exception exception) { if (!refreshErrorLogged) { refreshErrorLogged = true; UnityEngine.Debug.LogWarning("[RoR2 Build Assistant] Atualização do inventário falhou: " + exception.Message); } }
        }

        /// <summary>
        /// Keys are "Item:" or "Equipamento:" plus a name, compared case-insensitively, so names
        /// that differ only in case share one card.
        /// </summary>
        private readonly Dictionary<string,ItemCard> items=new Dictionary<string,ItemCard>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// checkedMenu marks a pass made with neither a run nor a pregame controller; checkedRun is
        /// the run last evaluated, runSeenAt is when it was first seen, and nextRunCheck throttles
        /// rechecks within that run.
        /// </summary>
        private bool checkedMenu; private object checkedRun; private float runSeenAt, nextRunCheck;

        private void RefreshAvailability()
        {
            Type runType=FindType("RoR2.Run");
            object run=runType==null?null:ReadStaticMember(runType,"instance");
            // A run seen for the first time is checked at once; after that the check repeats every
            // 2 seconds during its first 60 seconds, then every 30. For example, 45 s into a run
            // the next check is 2 s away, and 90 s in it is 30 s away.
            if(run!=null) { if(run!=checkedRun) runSeenAt=Time.unscaledTime; else if(Time.unscaledTime<nextRunCheck) return; nextRunCheck=Time.unscaledTime+(Time.unscaledTime-runSeenAt<60f?2f:30f); }
            Type preGame=FindType("RoR2.PreGameController");
            bool menu=preGame!=null && ReadStaticMember(preGame,"instance")!=null;
            // With neither run nor menu present, the state is computed once and later passes in
            // that state skip the work.
            if(run==null&&!menu&&checkedMenu) return;
            checkedMenu=run==null&&!menu;
            checkedRun=run;
            // Outside a run, eligibility depends only on the expansion, so each expansion's result
            // is computed once per pass and reused.
            Dictionary<object,bool> runCache=new Dictionary<object,bool>();
            foreach (ItemCard card in items.Values)
            {
                bool eligible;
                if (run != null || card.ExpansionDef == null) eligible = IsAvailableInRun(run, card);
                else if (!runCache.TryGetValue(card.ExpansionDef, out eligible)) { eligible=IsAvailableInRun(null,card); runCache[card.ExpansionDef]=eligible; }
                // Version goes up only when eligibility actually changes.
                if (eligible != card.IsEligible) Version++; card.IsEligible = eligible;
            }
        }

        // In-run: the run's own availability check. Otherwise: the expansion's enabled state.
        private static bool IsAvailableInRun(object run,ItemCard card)
        {
            // The method is chosen by category, looked up by the index's runtime type, and cached
            // per run type and method name. A missing method, an exception or a non-bool result
            // falls through to the expansion check.
            if(run!=null && card.CatalogIndex!=null)
            {
                string method=card.Category=="Item"?"IsItemAvailable":"IsEquipmentAvailable";
                string cacheKey=run.GetType().FullName+"."+method;
                MethodInfo available;
                if(!MethodCache.TryGetValue(cacheKey,out available))
                {
                    available=run.GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{card.CatalogIndex.GetType()},null);
                    MethodCache[cacheKey]=available;
                }
                if(available!=null) { try { object result=available.Invoke(run,new[]{card.CatalogIndex}); if(result is bool) return (bool)result; } catch {} }
            }
            return ExpansionIsEnabled(card.ExpansionDef);
        }

        /// <summary>
        /// Items are read before equipment, and each catalog uses the first of its two member names
        /// that is non-null. Storing by key replaces any card created earlier for the same key.
        /// </summary>
        private void RefreshCatalog()
        {
            ReadDefinitions("RoR2.ItemCatalog", new[] { "allItemDefs", "itemDefs" }, "Item");
            ReadDefinitions("RoR2.EquipmentCatalog", new[] { "equipmentDefs", "allEquipmentDefs" }, "Equipamento");
        }

        /// <summary>
        /// A null entry or a null card is skipped, and a definition that throws is logged and
        /// skipped while the rest continue. A missing type or collection adds nothing, so ready
        /// stays false.
        /// </summary>
        private void ReadDefinitions(string typeName, string[] memberNames, string category)
        {
            Type type = FindType(typeName); if (type == null) return;
            object values = null; foreach (string memberName in memberNames) { values = ReadStaticMember(type, memberName); if (values != null) break; }
            IEnumerable collection = values as IEnumerable; if (collection == null) return;
            foreach (object definition in collection)
            {
                if (definition == null) continue;
                try { ItemCard card = CreateCard(definition, category); if (card != null) items[card.Key] = card; }
                catch (Exception exception) { UnityEngine.Debug.LogWarning("[RoR2 Build Assistant] Item ignorado no catálogo " + typeName + ": " + exception.Message); }
            }
        }

        /// <summary>
        /// Needs a name token or an internal name. The display name is the localized token, or the
        /// humanized internal name when localization gives nothing or returns the token unchanged.
        /// </summary>
        private static ItemCard CreateCard(object definition, string category)
        {
            string token = ReadString(definition, "nameToken");
            string internalName = ReadString(definition, "name");
            if (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(internalName)) return null;
            // Equipment can share its internal name with an item (for example, Cleansing Flask). Include the
            // catalog category so acceptance, lookups and synchronization never merge the two entries.
            string key = category + ":" + (string.IsNullOrEmpty(internalName) ? token : internalName);
            string name = Localize(token);
            if (string.IsNullOrEmpty(name) || name == token) name = Humanize(internalName);
            string nativeDescription = Localize(ReadString(definition, "descriptionToken"));
            string description = CleanDescription(nativeDescription);
            string tier = ReadMember(definition, "tier")==null?null:ReadMember(definition, "tier").ToString();
            // With no tier member, a definition whose isLunar is true gets "LunarEquipment", and
            // any other gets the category name.
            if(tier==null) tier=Convert.ToBoolean(ReadMember(definition,"isLunar")??false)?"LunarEquipment":category;
            object unlock = ReadMember(definition, "unlockableDef");
            string unlockName = unlock == null ? string.Empty : Localize(ReadString(unlock, "nameToken"));
            object expansion = ReadMember(definition, "requiredExpansion");
            string expansionName = expansion == null ? string.Empty : Localize(ReadString(expansion, "nameToken"));
            // CatalogIndex comes from itemIndex or equipmentIndex according to category. Hidden is
            // true only when the hidden member reads as a boolean true. IsEligible starts from the
            // expansion's enabled state.
            return new ItemCard { Key = key, Token = ShortToken(token), CatalogIndex = ReadMember(definition, category == "Item" ? "itemIndex" : "equipmentIndex"), ExpansionDef=expansion, Hidden=ReadMember(definition,"hidden") is bool && (bool)ReadMember(definition,"hidden"), Name = name, Description = description, NativeDescription = nativeDescription, Category = category, Tier = tier, Acquisition = AcquisitionFor(tier, category), Unlock = unlockName, Expansion = expansionName, IsEligible = ExpansionIsEnabled(expansion), Definition = definition };
        }

        /// <summary>
        /// Removes at most one prefix and then a "_NAME" suffix: "ITEM_FOO_NAME" gives "FOO", and
        /// "EQUIPMENT_BAR" gives "BAR".
        /// </summary>
        private static string ShortToken(string nameToken)
        {
            if (string.IsNullOrEmpty(nameToken)) return string.Empty;
            string result = nameToken;
            if (result.StartsWith("ITEM_", StringComparison.OrdinalIgnoreCase)) result = result.Substring(5);
            else if (result.StartsWith("EQUIPMENT_", StringComparison.OrdinalIgnoreCase)) result = result.Substring(10);
            if (result.EndsWith("_NAME", StringComparison.OrdinalIgnoreCase)) result = result.Substring(0, result.Length - 5);
            return result;
        }

        /// <summary>
        /// The handler is removed from the old inventory before it is added to the new one, so at
        /// most one subscription exists, and null detaches it. Every real switch marks the counts
        /// stale; the same inventory again changes nothing.
        /// </summary>
        private void WatchInventory(RoR2.Inventory inventory)
        {
            if (ReferenceEquals(inventory, watchedInventory)) return;
            if (watchedInventory != null) watchedInventory.onInventoryChanged -= MarkInventoryChanged;
            watchedInventory = inventory;
            if (watchedInventory != null) watchedInventory.onInventoryChanged += MarkInventoryChanged;
            inventoryChanged = true;
        }

        private void MarkInventoryChanged() { inventoryChanged = true; }

        /// <summary>
        /// Takes the first public instance method with this name and a single parameter whose type
        /// is named ItemIndex; a null result is cached as well.
        /// </summary>
        private static MethodInfo ItemCountMethod(Type type,string name)
        {
            string cacheKey=type.FullName+"."+name;
            MethodInfo method;
            if(MethodCache.TryGetValue(cacheKey,out method)) return method;
            method=type.GetMethods(BindingFlags.Public|BindingFlags.Instance).FirstOrDefault(candidate => candidate.Name==name && candidate.GetParameters().Length==1 && candidate.GetParameters()[0].ParameterType.Name=="ItemIndex");
            MethodCache[cacheKey]=method;
            return method;
        }

        /// <summary>
        /// Reads the first local user's cached body. If there is no body or no inventory it returns
        /// without clearing, so earlier counts remain.
        /// </summary>
        private void RefreshInventory()
        {
            Type managerType = FindType("RoR2.LocalUserManager");
            object users = managerType == null ? null : ReadStaticMember(managerType, "readOnlyLocalUsersList");
            object user = First(users as IEnumerable);
            object body = user == null ? null : ReadMember(user, "cachedBody");
            if (body == null) return;
            CurrentBody=body as CharacterBody; CurrentBodyToken = ReadString(body, "baseNameToken"); CurrentBodyName = Localize(CurrentBodyToken);
            object crit = ReadMember(body, "crit"); CurrentCrit = crit is float ? (float)crit : 0f;
            object inventory = ReadMember(body, "inventory"); if (inventory == null) return;
            WatchInventory(inventory as RoR2.Inventory);
            object equipment = ReadMember(inventory, "currentEquipmentIndex");
            // Compared with object.Equals, so boxed indices match by value.
            bool equipmentChanged = !object.Equals(equipment, lastEquipment);
            lastEquipment = equipment;
            // Nothing is recounted unless the inventory event fired or the equipment changed.
            if (!inventoryChanged && !equipmentChanged) return;
            inventoryChanged = false;
            Type inventoryType = inventory.GetType();
            // The physical container is identical for every item, so its effective and permanent counters are
            // resolved once per changed snapshot rather than per catalogued item. Equipment changes invalidate this too.
            MethodInfo effective=ItemCountMethod(inventoryType,"GetItemCountEffective") ?? ItemCountMethod(inventoryType,"GetItemCount");
            MethodInfo permanent=ItemCountMethod(inventoryType,"GetItemCountPermanent");
            Version++;
            foreach (ItemCard item in items.Values)
            {
                // An equipment card counts 1 only when it is the currently held equipment,
                // otherwise 0.
                if (item.Category != "Item") { item.Count = equipment != null && equipment.Equals(item.CatalogIndex) ? 1 : 0; continue; }
                if (effective == null || item.CatalogIndex == null) { item.Count = 0; continue; }
                try { item.Count = Convert.ToInt32(effective.Invoke(inventory, new[] { item.CatalogIndex })); }
                catch { item.Count = 0; }
                // PermanentCount is updated only for Hex-tier items and falls back to the
                // effective count when there is no permanent method or it throws; other cards keep
                // their previous value.
                if (item.Tier == "Hex")
                    try { item.PermanentCount = permanent == null ? item.Count : Convert.ToInt32(permanent.Invoke(inventory, new[] { item.CatalogIndex })); }
                    catch { item.PermanentCount = item.Count; }
            }
        }

        private static object First(IEnumerable values)
        {
            if (values == null) return null;
            foreach (object value in values) return value;
            return null;
        }

        /// <summary>
        /// Searches every loaded assembly and returns the first match.
        /// </summary>
        private static Type FindType(string fullName)
        {
            Type found;
            if(TypeCache.TryGetValue(fullName,out found)) return found;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) { found = assembly.GetType(fullName, false); if (found != null) { TypeCache[fullName]=found; return found; } }
            return null;
        }

        /// <summary>
        /// A field is tried before a property. An exception gives null, so a missing member and a
        /// failing one look the same.
        /// </summary>
        private static object ReadStaticMember(Type type, string name)
        {
            if (type == null) return null;
            try
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null) return field.GetValue(null);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                return property == null ? null : property.GetValue(null, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same field-then-property lookup as ReadStaticMember, but on instance members of the
        /// target's runtime type.
        /// </summary>
        private static object ReadMember(object target, string name)
        {
            if (target == null) return null;
            try
            {
                Type type = target.GetType();
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return field.GetValue(target);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return property == null ? null : property.GetValue(target, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// A null value becomes an empty string.
        /// </summary>
        private static string ReadString(object target, string member) { return ReadMember(target, member) == null ? string.Empty : ReadMember(target, member).ToString(); }

        /// <summary>
        /// Returns the token itself when RoR2.Language or GetString cannot be found, when the
        /// result is null, or when the call throws.
        /// </summary>
        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return string.Empty;
            Type language = FindType("RoR2.Language");
            MethodInfo getString = language == null ? null : language.GetMethod("GetString", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null);
            try { return getString == null ? token : (getString.Invoke(null, new object[] { token }) == null ? token : getString.Invoke(null, new object[] { token }).ToString()); }
            catch { return token; }
        }

        /// <summary>
        /// Puts a space at each lowercase-to-uppercase boundary, then turns underscores into
        /// spaces: "FireRing_Extra" gives "Fire Ring Extra". Empty input gives "Item".
        /// </summary>
        private static string Humanize(string value)
        {
            if (string.IsNullOrEmpty(value)) return "Item";
            string spaced = Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
            return spaced.Replace("_", " ").Trim();
        }

        /// <summary>
        /// Strips tags, turns the literal two-character sequences \n and \r into spaces, then
        /// collapses runs of whitespace; "&lt;b&gt;10%&lt;/b&gt;  more" gives "10% more".
        /// </summary>
        private static string CleanDescription(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            value = Regex.Replace(value, "<[^>]*>", string.Empty);
            value = value.Replace("\\n", " ").Replace("\\r", " ");
            return Regex.Replace(value, "\\s{2,}", " ").Trim();
        }

        /// <summary>
        /// Order matters: "VoidTier1" gets the void text before the Tier1 check is reached, Boss is
        /// tested before Equipment, and any equipment-category card gets the first text whatever
        /// its tier.
        /// </summary>
        private static string AcquisitionFor(string tier, string category)
        {
            if (category == "Equipamento") return "Barris, terminais, drops e seleções específicas de equipamento.";
            if (tier.IndexOf("VoidTier", StringComparison.OrdinalIgnoreCase) >= 0) return "Potencial do Vazio ou outra fonte do Vazio; no Artefato de Comando, a escolha respeita categoria e raridade.";
            if (tier.IndexOf("Lunar", StringComparison.OrdinalIgnoreCase) >= 0) return "Vagem lunar ou Bazar Entretempos; também pode aparecer no Artefato de Comando. Normalmente exige Moeda Lunar.";
            if (tier.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0) return "Recompensas de chefes ou fontes específicas de itens de chefe; a lista depende do chefe e da run.";
            if (tier.IndexOf("Equipment", StringComparison.OrdinalIgnoreCase) >= 0) return "Barril/terminal de equipamento, drop ou seleção específica de equipamento.";
            if (tier.IndexOf("Tier1", StringComparison.OrdinalIgnoreCase) >= 0 || tier.IndexOf("Tier2", StringComparison.OrdinalIgnoreCase) >= 0 || tier.IndexOf("Tier3", StringComparison.OrdinalIgnoreCase) >= 0) return "Baús e drops compatíveis com a raridade; também pode surgir em lojas, no Artefato de Comando ou em trocas compatíveis.";
            return "Fonte especial ou item sem raridade padrão; confira a regra/unlock indicado pelo jogo.";
        }

        /// <summary>
        /// A null expansion counts as enabled. Otherwise the checks are, in order: the run's
        /// IsExpansionEnabled, the pregame rule book's IsChoiceActive for enabledChoice, then the
        /// first boolean among four member names, and finally true.
        /// </summary>
        private static bool ExpansionIsEnabled(object expansionDef)
        {
            if (expansionDef == null) return true;

            // Primary source: the run's own expansion rule.
            Type runType = FindType("RoR2.Run");
            object run = runType == null ? null : ReadStaticMember(runType, "instance");
            if (run != null)
            {
                // Looked up on each call, not cached, and matched on the definition's runtime
                // type.
                MethodInfo isEnabled = runType.GetMethod("IsExpansionEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { expansionDef.GetType() }, null);
                if (isEnabled != null) { try { object value = isEnabled.Invoke(run, new object[] { expansionDef }); if (value is bool) return (bool)value; } catch { } }
            }

            // Menu/fallback: use the native enabled toggles when an expansion-provided definition exists.
            Type controllerType = FindType("RoR2.PreGameController");
            object controller = controllerType == null ? null : ReadStaticMember(controllerType, "instance");
            object rules = ReadMember(controller, "readOnlyRuleBook");
            object enabledChoice = ReadMember(expansionDef, "enabledChoice");
            if (rules != null && enabledChoice != null)
            {
                MethodInfo isActive = rules.GetType().GetMethod("IsChoiceActive", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { enabledChoice.GetType() }, null);
                if (isActive != null) { try { object active = isActive.Invoke(rules, new object[] { enabledChoice }); if (active is bool) return (bool)active; } catch { } }
            }
            foreach (string name in new[] { "enabled", "isEnabled", "available", "isAvailable" })
            {
                object value = ReadMember(expansionDef, name);
                if (value is bool) return (bool)value;
            }
            return true;
        }
    }
}
