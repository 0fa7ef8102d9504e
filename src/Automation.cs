/*
 * Holds the crafting automation switches and ranges, exposes them as derived flags that other
 * station code reads, and builds the Automation panel that lists nearby stations. Init must run
 * first: it creates the settings, starts the dependent subsystems, subscribes range-change
 * handlers and registers a Ledger cleanup. That cleanup unsubscribes and nulls everything, after
 * which every flag reads false and the ranges fall back to their defaults. The panel's StationRows
 * component re-queries Stations once per second. Stations merges catalogued and loaded stations
 * and sorts them by distance, and Describe turns each one into a StationState that Refresh groups,
 * orders and renders into rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Crafting
{
    /// <summary>Automation settings and player-station supply.</summary>
    public static class Automation
    {
        /// <summary>
        /// Null until Init and again after the Ledger cleanup; every property below treats null as
        /// off.
        /// </summary>
        static Setting<bool> _chests,_output,_master;
        /// <summary>
        /// _chestRange stays null when SharedChestRange reports the inventory is installed, because
        /// its slider is then never created.
        /// </summary>
        static Setting<float> _chestRange,_stationRange;
        /// <summary>
        /// Subscribed to both chest-range Changed events in Init and removed again by the Ledger
        /// cleanup.
        /// </summary>
        static void RangeChanged(){ChestSource.Invalidate();}
        /// <summary>
        /// True only when the station carries a ZNetView that is valid and has a ZDO; a null
        /// station gives false.
        /// </summary>
        internal static bool StationEnabled(Component station)
        {
            var view=station==null?null:station.GetComponent<ZNetView>();
            return view!=null&&view.IsValid()&&view.GetZDO()!=null;
        }
        /// <summary>
        /// Storing output needs both the master switch and its own switch, while cooking and
        /// smelter feeding follow the master switch alone.
        /// </summary>
        public static bool StoreOutput => _master!=null&&_master.Value&&_output!=null&&_output.Value;
        public static bool Cook => _master!=null&&_master.Value;
        public static bool UseChests=>_chests!=null&&_chests.Value;
        /// <summary>
        /// With the inventory installed, the shared value is used, falling back to 30 when it has
        /// none. Otherwise the local slider is used, or 30 when it is absent. The result always
        /// passes through SharedChestRange.Clamp.
        /// </summary>
        public static float ChestRange=>SharedChestRange.Clamp(SharedChestRange.InventoryInstalled?SharedChestRange.Value??30f:_chestRange==null?30f:_chestRange.Value);
        /// <summary>
        /// Uses 40 when the slider is absent, passed through SearchRangeRules.StationRange.
        /// </summary>
        public static float StationRange=>SearchRangeRules.StationRange(_stationRange==null?40f:_stationRange.Value);
        public static bool FeedSmelters => _master!=null&&_master.Value;
        /// <summary>
        /// Feeding reach is the station range itself, so the distance check in CanUseStation
        /// follows the station slider.
        /// </summary>
        public static float FeedRange => StationRange;
        /// <summary>
        /// Resolves the ZDO's prefab from the scene and passes which kind of station it is
        /// (smelter, cooking or fermenting, hive or sap collector), along with the current
        /// switches, to StationAccessRules. A null ZDO, a missing scene or an unknown prefab gives
        /// false.
        /// </summary>
        internal static bool Vouches(ZDO station)
        {
            var prefab=station==null||ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(station.GetPrefab());
            if(prefab==null)return false;
            return StationAccessRules.Vouches(prefab.GetComponent<Smelter>()!=null,prefab.GetComponent<CookingStation>()!=null||prefab.GetComponent<Fermenter>()!=null,prefab.GetComponent<Beehive>()!=null||prefab.GetComponent<SapCollector>()!=null,FeedSmelters,Cook,StoreOutput);
        }
        /// <summary>
        /// Only smelters qualify, and only while feeding and chest use are both on and no reserve
        /// is set; any positive Leave turns this off for every station.
        /// </summary>
        internal static bool VouchesSmelterInput(ZDO station)
        {
            if(!FeedSmelters||!UseChests||AutomationReserve.Leave>0||station==null||ZNetScene.instance==null)return false;
            return ZNetScene.instance.GetPrefab(station.GetPrefab())?.GetComponent<Smelter>()!=null;
        }
        /// <summary>
        /// Needs a local player and a networked station. The ward check result and the player's
        /// distance, together with FeedRange, are handed to AutomationRules.CanUseStation.
        /// </summary>
        internal static bool CanUseStation(Component station)
        {
            var user=Player.m_localPlayer;
            var view=station==null?null:station.GetComponent<ZNetView>();
            return station!=null&&user!=null&&AutomationRules.CanUseStation(view!=null&&view.IsValid()&&view.GetZDO()!=null,PrivateArea.CheckAccess(station.transform.position,0f,false,false),Vector3.Distance(user.transform.position,station.transform.position),FeedRange);
        }
        /// <summary>
        /// These names serve both as header keys and as the group names rows are matched against in
        /// Refresh, and their order here is the order in which the groups are laid out.
        /// </summary>
        static readonly string[] Groups={"Has contents","Empty","Loaded","Unloaded"};
        /// <summary>
        /// Keeps a toggle in step with its setting every frame, so changes made elsewhere show up
        /// without the toggle writing them back.
        /// </summary>
        sealed class SettingSwitch:MonoBehaviour
        {
            internal Setting<bool> Setting;
            internal KitToggle Toggle;
            void Update()
            {
                if(Setting==null||Toggle==null)return;
                // SetValueWithoutNotify avoids firing the toggle's callback, which would call
                // SettingsWindow.Write again.
                Toggle.SetValueWithoutNotify(Setting.Value);
                var editable=Setting.Editable;
                // Interactable is assigned only when it differs, so an unchanged state does not
                // touch the UI each frame.
                if(Toggle.Interactable!=editable)Toggle.Interactable=editable;
            }
        }
        /// <summary>
        /// Subsystem Init calls run before _master and the other settings here exist, so any of
        /// these flags they read during their own Init is still off.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            AutomationReserve.Init(page);
            ChestSource.Init();
            StationCatalogue.Init();
            SmelterFeed.Init();
            CookingFeed.Init();
            StationChestInput.Init();StationOutput.Init();AutoRepair.Init();StabilityLabel.Init();NearbyRepair.Init(page);
            _master=page.Toggle("automation_master","Feed from chests",true);
            _chests=page.Toggle("automation_chests","Use nearby chests",true);
            // The local chest-range slider exists only when the inventory is not installed;
            // otherwise ChestRange reads the shared value.
            if(!SharedChestRange.InventoryInstalled)_chestRange=page.Slider("automation_chest_range","Chest range",30,5,64,1);
            _stationRange=page.Slider("automation_station_range","Station range",40,10,100,1);
            // A station-range change triggers StationExtensions.Refresh, while chest-range changes
            // go to RangeChanged instead.
            _stationRange.Changed+=StationExtensions.Refresh;
            SharedChestRange.Changed+=RangeChanged;
            if(_chestRange!=null)_chestRange.Changed+=RangeChanged;
            // Called only after the station-range slider and its handler are in place.
            StationExtensions.Init();
            _output=page.Toggle("automation_output","Store station output in chests",true);
            // The cleanup mirrors the subscriptions above and nulls every setting, after which the
            // properties return their fallbacks and both Refresh and BuildSurface return early.
            Ledger.Add("crafting automation settings",()=>{
                _stationRange.Changed-=StationExtensions.Refresh;
                SharedChestRange.Changed-=RangeChanged;
                if(_chestRange!=null)_chestRange.Changed-=RangeChanged;
                _chests=null;_chestRange=null;_stationRange=null;_output=null;_master=null;
            });
            InitSurface();
            // The settings button opens the same "automation" surface that InitSurface registers,
            // at width 620.
            page.Button("automation_panel","Automation","Open",()=>KitHostStrip.OpenWindow("automation",620));
        }
        static void InitSurface()
        {
            // BuildSurface is the builder the host strip calls when the "automation" window is
            // opened.
            KitHostStrip.Register("automation","Automation","cog",BuildSurface,null,null,1000,null,null,null,620f,null);
        }

        /// <summary>
        /// Holds the UI handles for one station row. Collect exists only for hives, and Actions and
        /// Meter only for feedable stations. Sub caches the last subtitle so SetSub runs only when
        /// it changes.
        /// </summary>
        sealed class RowView
        {
            internal KitRow Row;
            internal KitButton Collect;
            internal KitButton Actions;
            internal KitMeter Meter;
            internal string Sub;
        }

        /// <summary>
        /// Owns the panel's station list. Rows keyed by ZDOID persist between refreshes, and only
        /// stations that are added or removed create or destroy rows.
        /// </summary>
        sealed class StationRows:MonoBehaviour
        {
            internal KitToggle Master;
            internal KitList List;
            readonly Dictionary<ZDOID,RowView> _rows=new Dictionary<ZDOID,RowView>();
            /// <summary>
            /// Rebuilt on each refresh, so button handlers look up the current component by id at
            /// click time instead of holding one captured when the row was made.
            /// </summary>
            readonly Dictionary<ZDOID,StationState> _states=new Dictionary<ZDOID,StationState>();
            readonly Dictionary<string,KitSection> _headers=new Dictionary<string,KitSection>();
            readonly Dictionary<string,int> _counts=new Dictionary<string,int>();
            readonly List<ZDOID> _added=new List<ZDOID>(),_removed=new List<ZDOID>();
            /// <summary>
            /// Transforms in their wanted sibling order: each group's header followed by that
            /// group's rows.
            /// </summary>
            readonly List<Transform> _order=new List<Transform>();
            float _next;
            void Update()
            {
                // Throttled on unscaled time to one refresh per second, so it keeps running while
                // game time is paused.
                if(Time.unscaledTime<_next)return;_next=Time.unscaledTime+1;Refresh();
            }
            Component Current(ZDOID id)
            {
                StationState state;
                // Null when the id is gone or the station is not loaded; CanUseStation then gives
                // false.
                return _states.TryGetValue(id,out state)?state.Station:null;
            }
            RowView Create(StationState state)
            {
                var id=state.Id;
                var view=new RowView{Row=List.AddRow(state.Name)};
                view.Row.Hairline=true;
                if(state.Hive)
                {
                    // The handler re-checks use rights at click time and interacts only when the
                    // current component is a Beehive.
                    view.Collect=Kit.Button(view.Row.Slot,Lang.T("crafting.collect","Collect"),delegate{
                        var station=Current(id);
                        if(Automation.CanUseStation(station))
                        {
                            var hive=station as Beehive;
                            if(hive!=null)hive.Interact(Player.m_localPlayer,false,false);
                        }
                    });
                    view.Collect.Compact=true;
                }
                if(state.HasFeed)
                {
                    view.Actions=Kit.Button(view.Row.Slot,Lang.T("crafting.station_actions","Actions"),delegate{StationActions.Open(Current(id));});
                    view.Actions.Compact=true;
                    view.Meter=Kit.Meter(view.Row.Slot);view.Meter.GetComponent<LayoutElement>().preferredWidth=80;
                }
                return view;
            }
            internal void Refresh()
            {
                // Skips the refresh before Init, after cleanup, or without a local player, since
                // both the origin and the master switch come from them.
                if(Automation._master==null||Player.m_localPlayer==null)return;
                Master.SetValueWithoutNotify(Automation._master.Value);Master.Interactable=Automation._master.Editable;
                var origin=Player.m_localPlayer.transform.position;var states=Automation.Stations(origin);
                // Headers are built once, on the first refresh, with every group count starting at
                // 0.
                if(_headers.Count==0)foreach(var group in Groups){_headers[group]=List.AddGroup(AutomationRules.GroupText(group));_counts[group]=0;Automation.Readable(_headers[group]);}
                _added.Clear();_removed.Clear();
                // Compares the ids shown last time with the ids found now and fills _added and
                // _removed.
                AutomationRules.Diff(_rows.Keys.ToList(),states.Select(s=>s.Id).ToList(),_added,_removed);
                foreach(var id in _removed)
                {
                    var row=_rows[id].Row;_rows.Remove(id);
                    // The row is deactivated first because Destroy only takes effect at the end of
                    // the frame; a null row is skipped.
                    if(row!=null){row.gameObject.SetActive(false);UnityEngine.Object.Destroy(row.gameObject);}
                }
                // _states is rebuilt before new rows are created, because each added row is built
                // from _states[id].
                _states.Clear();foreach(var s in states)_states[s.Id]=s;
                foreach(var id in _added)_rows[id]=Create(_states[id]);
                _order.Clear();
                foreach(var group in Groups)
                {
                    // The header's parent is the list child, so that is the transform ordered
                    // alongside the row transforms.
                    _order.Add(_headers[group].transform.parent);int count=0;
                    foreach(var s in states)if(s.Group==group){_order.Add(_rows[s.Id].Row.transform);count++;}
                    // Header meta is rewritten only when a group's count changes, and is then
                    // restyled through Readable.
                    if(_counts[group]!=count){_counts[group]=count;_headers[group].SetMeta(RowMath.Count(count));Automation.Readable(_headers[group]);}
                }
                // Sibling indices are set only where they differ, so nothing moves when the order
                // is unchanged.
                for(int i=0;i<_order.Count;i++)if(_order[i].GetSiblingIndex()!=i)_order[i].SetSiblingIndex(i);
                foreach(var s in states)
                {
                    var view=_rows[s.Id];
                    // The subtitle is the contents plus the distance rounded to whole meters, e.g.
                    // 12.6 becomes "13 m".
                    var sub=AutomationRules.StationContents(s.Contents,Vector3.Distance(origin,s.Position).ToString("0")+" m");
                    if(sub!=view.Sub){view.Sub=sub;view.Row.SetSub(sub,false);}
                    // Rows are faint while the master switch is off; the check avoids reassigning
                    // an unchanged value.
                    if(view.Row.Faint==Automation._master.Value)view.Row.Faint=!Automation._master.Value;
                    var inRange=Automation.CanUseStation(s.Station);
                    // The meter is shown only for loaded stations, whose progress and time text
                    // come from Describe.
                    if(view.Meter!=null){if(view.Meter.gameObject.activeSelf!=(s.Station!=null))view.Meter.gameObject.SetActive(s.Station!=null);if(s.Station!=null)view.Meter.Set(s.Progress,s.Time);}
                    if(view.Actions!=null)view.Actions.Interactable=StationActions.Ready(s.Station);
                    // Collect is enabled only when the hive holds honey and the player can use it.
                    if(view.Collect!=null)view.Collect.Interactable=s.Count>0&&inRange;
                }
            }
        }

        /// <summary>
        /// A snapshot of one station for one refresh. Count stays -1 for loaded stations that
        /// Describe does not recognise and 0 for unloaded catalogue entries.
        /// </summary>
        sealed class StationState
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal Component Station;
            internal string Name,Contents,Time;
            internal int Count;
            internal float Progress;
            internal bool HasFeed;
            internal bool Hive;
            /// <summary>
            /// Unloaded stations always go to "Unloaded"; loaded ones are grouped by Count through
            /// AutomationRules.StationGroup.
            /// </summary>
            internal string Group=>Station==null?"Unloaded":AutomationRules.StationGroup(Count);
        }

        /// <summary>
        /// Styles the section's Label and Meta texts as muted and writes the Meta text back through
        /// SetMeta; a section without a Meta child is given empty meta.
        /// </summary>
        static void Readable(KitSection section)
        {
            if(section==null)return;
            string meta="";
            foreach(var text in section.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if(text.name=="Label")Theme.StyleText(text,TextRole.Muted);
                else if(text.name=="Meta"){Theme.StyleText(text,TextRole.Muted);meta=text.text;}
            }
            section.SetMeta(meta);
        }

        static void AddSwitch(Transform body,string label,Setting<bool> setting)
        {
            if(setting==null)return;
            // The toggle writes through SettingsWindow.Write as the string "true" or "false"
            // rather than setting the value directly.
            var toggle=Kit.Toggle(body,label,setting.Value,v=>SettingsWindow.Write(setting,v?"true":"false"));
            toggle.Interactable=setting.Editable;
            // From here on, SettingSwitch keeps the toggle following the setting.
            var sync=toggle.gameObject.AddComponent<SettingSwitch>();sync.Setting=setting;sync.Toggle=toggle;
        }

        static void BuildSurface(RectTransform body)
        {
            // Builds nothing before Init or after cleanup.
            if(_master==null)return;
            var master=Kit.Toggle(body,Lang.T("crafting.feed_from_chests","Feed from chests"),_master.Value,v=>SettingsWindow.Write(_master,v?"true":"false"));
            master.Interactable=_master.Editable;
            // A flexibleHeight of 1 lets the station list take up the remaining height.
            var rows=Kit.List(body,0);rows.Bare=true;rows.GetComponent<UnityEngine.UI.LayoutElement>().flexibleHeight=1;
            Readable(Kit.Section(body,Lang.T("crafting.everywhere","Everywhere")));
            AddSwitch(body,Lang.T("crafting.doors_close_behind_you","Doors close behind you"),AutoDoors.Switch);
            AddSwitch(body,Lang.T("crafting.fires_stay_lit","Fires stay lit"),Everlit.Switch);
            // The first Refresh fills the rows immediately instead of waiting for Update.
            var sync=rows.gameObject.AddComponent<StationRows>();sync.Master=master;sync.List=rows;sync.Refresh();
        }

        static string ItemName(string prefab)
        {
            // Falls back to the prefab name when ObjectDB is absent or the prefab has no ItemDrop.
            var item=ObjectDB.instance==null?null:ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return Localize(item?.m_itemData?.m_shared?.m_name??prefab);
        }

        static string Localize(string text)
        {
            // Without a Localization instance the text is returned unchanged, with null becoming
            // empty.
            return Localization.instance==null?text??"":Localization.instance.Localize(text??"");
        }

        /// <summary>
        /// Builds a StationState from a loaded station, whose ZNetView must have a ZDO. Every
        /// progress ratio divides by at least 0.01, so a zero duration cannot divide by zero.
        /// </summary>
        static StationState Describe(Component station)
        {
            var state=new StationState{Id=station.GetComponent<ZNetView>().GetZDO().m_uid,Position=station.transform.position,Station=station,Name=StationName(station),Count=-1,Contents="Empty",Time="",Hive=station is Beehive,HasFeed=station is Smelter||station is CookingStation||station is Fermenter};
            var smelter=station as Smelter;if(smelter!=null)
            {
                state.Name=Localize(smelter.m_name);state.Count=smelter.GetQueueSize();
                // Contents combine the queued ore's name, the queue size over SmelterCapacity.Ore,
                // and the fuel name and amount when the smelter uses fuel.
                state.Contents=AutomationRules.StationContents(ItemName(smelter.GetQueuedOre()),state.Count+"/"+SmelterCapacity.Ore(smelter),smelter.m_maxFuel>0?Localize(smelter.m_fuelItem?.m_itemData?.m_shared?.m_name)+" "+smelter.GetFuel().ToString("0"):"");
                // Progress is the bake timer over the seconds per product, e.g. 15 of 30 seconds
                // gives 0.5.
                if(state.Count>0){state.Time=AutomationRules.ProgressText(smelter.m_secPerProduct,smelter.GetBakeTimer());state.Progress=smelter.GetBakeTimer()/Math.Max(.01f,smelter.m_secPerProduct);}
            }
            else
            {
                var fermenter=station as Fermenter;if(fermenter!=null)
                {
                    // A fermenter counts as 1 whenever its content value is non-zero.
                    state.Name=Localize(fermenter.m_name);state.Count=fermenter.GetContent()!=0?1:0;
                    if(state.Count>0){state.Contents=Localize(fermenter.GetContentName());state.Time=AutomationRules.ProgressText(fermenter.m_fermentationDuration,fermenter.GetFermentationTime());state.Progress=(float)(fermenter.GetFermentationTime()/Math.Max(.01f,fermenter.m_fermentationDuration));}
                }
                else
                {
                    var cooking=station as CookingStation;
                    if(cooking!=null)
                    {
                        // first tracks the smallest remaining cook time seen so far; the slot with
                        // the least time left sets Time and Progress.
                        state.Name=Localize(cooking.m_name);state.Count=0;var items=new List<string>();double first=double.MaxValue;
                        for(int i=0;i<cooking.m_slots.Length;i++)
                        {
                            string item;float time;CookingStation.Status status;bool done;
                            cooking.GetSlot(i,out item,out time,out status,out done);
                            if(string.IsNullOrEmpty(item))continue;items.Add(ItemName(item));state.Count++;
                            var rule=cooking.m_conversion.FirstOrDefault(c=>c.m_from!=null&&c.m_from.name==item);
                            // Done and burnt slots count as 0 remaining, so a ready or burnt slot
                            // beats any slot still cooking. Ties keep the earlier slot, and a slot
                            // with no matching conversion adds its name but no time.
                            if(rule!=null){float remaining=status==CookingStation.Status.NotDone?Math.Max(0,rule.m_cookTime-time):0;if(remaining<first){first=remaining;state.Time=status==CookingStation.Status.Burnt?Lang.T("crafting.burned","Burned"):status==CookingStation.Status.NotDone?AutomationRules.ProgressText(rule.m_cookTime,time):Lang.T("crafting.ready","Ready");state.Progress=time/Math.Max(.01f,rule.m_cookTime);}}
                        }
                        if(items.Count>0)state.Contents=string.Join(", ",items);
                    }
                    else
                    {
                        var hive=station as Beehive;
                        if(hive!=null){state.Name=Localize(hive.m_name);state.Count=hive.GetHoneyLevel();state.Contents=Localize(hive.m_honeyItem.m_itemData.m_shared.m_name)+" "+state.Count+"/"+hive.m_maxHoney;}
                        else state.Contents="Fuel "+station.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0).ToString("0.#");
                    }
                }
            }
            return state;
        }
        static string StationName(Component station)
        {
            // Uses the localized m_name of each known station type and the GameObject name for
            // anything else.
            var smelter=station as Smelter;if(smelter!=null)return Localize(smelter.m_name);var fermenter=station as Fermenter;if(fermenter!=null)return Localize(fermenter.m_name);var cooking=station as CookingStation;if(cooking!=null)return Localize(cooking.m_name);var hive=station as Beehive;if(hive!=null)return Localize(hive.m_name);var fire=station as Fireplace;if(fire!=null)return Localize(fire.m_name);var shield=station as ShieldGenerator;return Localize(shield==null?station.name:shield.m_name);
        }
        /// <summary>
        /// A station found either as a catalogue entry (Entry set) or as a loaded component
        /// (Station set), with its distance from the player.
        /// </summary>
        sealed class Candidate
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal Component Station;
            internal StationCatalogue.Entry Entry;
            internal float Distance;
        }
        /// <summary>
        /// Prefers the live instance when the scene finds one. Otherwise it builds a state from the
        /// prefab and catalogue data with Station left null, so the row groups as Unloaded. Returns
        /// null when the prefab cannot be resolved.
        /// </summary>
        static StationState Describe(StationCatalogue.Entry entry)
        {
            var scene=ZNetScene.instance;
            var live=scene==null?null:StationCatalogue.Station(scene.FindInstance(entry.Id));
            if(live!=null)return Describe(live);
            var prefab=scene==null?null:StationCatalogue.Station(scene.GetPrefab(entry.Prefab));
            if(prefab==null)return null;
            var smelter=prefab as Smelter;
            return new StationState{Id=entry.Id,Position=entry.Position,Name=StationName(prefab),Contents=smelter!=null&&smelter.m_maxFuel>0?Lang.T("crafting.fuel_amount","Fuel {0}",entry.Fuel.ToString("0.#")):"",Time="",Hive=prefab is Beehive,HasFeed=prefab is Smelter||prefab is CookingStation||prefab is Fermenter};
        }
        static List<StationState> Stations(Vector3 origin)
        {
            var candidates=new Dictionary<ZDOID,Candidate>();
            // Catalogue entries go in first, so a loaded station with the same id replaces its
            // entry.
            foreach(var entry in StationCatalogue.Read())candidates[entry.Id]=new Candidate{Id=entry.Id,Position=entry.Position,Entry=entry};
            foreach(var station in StationCatalogue.Loaded()){var id=station.GetComponent<ZNetView>().GetZDO().m_uid;candidates[id]=new Candidate{Id=id,Position=station.transform.position,Station=station};}
            foreach(var candidate in candidates.Values)candidate.Distance=Vector3.Distance(origin,candidate.Position);
            // Ties in distance are broken by the ZDOID parts so the order stays stable between
            // refreshes.
            var ordered=candidates.Values.OrderBy(c=>c.Distance).ThenBy(c=>c.Id.UserID).ThenBy(c=>c.Id.ID).ToList();
            // Shown receives one fireplace flag per ordered candidate and returns flags indexed
            // the same way; unloaded candidates pass false because their Station is null.
            var show=AutomationRules.Shown(ordered.Select(c=>c.Station is Fireplace).ToList());
            var states=new List<StationState>();
            // Entries that Describe cannot resolve are dropped.
            for(int i=0;i<ordered.Count;i++)if(show[i]){var state=ordered[i].Station!=null?Describe(ordered[i].Station):Describe(ordered[i].Entry);if(state!=null)states.Add(state);}
            return states;
        }

    }
}
