/*
 * Scales the range of crafting station extensions by the station-range setting and sends the
 * output of smelters, beehives and sap collectors into chests. StationExtensions keeps each
 * extension's unmodified distance so the scaled value is always computed from it. It reapplies
 * that value on creation and before each station search, then makes stations recheck their
 * extensions. StationOutput lets only the owning instance store output: a smelter's spawn is
 * skipped once its whole stack is stored, while beehive and sap levels drop by however many single
 * items fit.
 */
using System; using System.Collections.Generic; using HarmonyLib; using UnityEngine;
using CyriBex.Core;
namespace CyriBex.Crafting
{
    // Apply the same player range to every instance before the game searches.
    internal static class StationExtensions
    {
        /// <summary>
        /// Keyed by instance and holding the distance seen before the first change, so repeated
        /// Apply calls never compound the scaling.
        /// </summary>
        private static readonly Dictionary<StationExtension,float> Originals=new Dictionary<StationExtension,float>();
        internal static void Init()
        {
            var harmony=new Harmony("miteren.cyribex.crafting.extensions");
            harmony.PatchAll(typeof(Patches));LedgerTrack.Patch(harmony,"crafting station extensions");
            Refresh();
            // The registered callback puts each surviving extension back to its own distance and
            // empties the table.
            Ledger.Add("crafting station extension ranges",()=>
            {
                foreach(var kv in Originals)if(kv.Key!=null)kv.Key.m_maxStationDistance=kv.Value;
                Originals.Clear();InvalidateStations();
            });
        }
        private static void Apply(StationExtension extension)
        {
            if(extension==null)return;if(!Originals.TryGetValue(extension,out var original))
                Originals[extension]=original=extension.m_maxStationDistance;
            // Always recomputed from the stored original, so a new setting takes effect on the
            // next Apply.
            extension.m_maxStationDistance=SearchRangeRules.ExtensionRange(original,Automation.StationRange);
        }
        internal static void Refresh()
        {
            foreach(var extension in StationExtension.m_allExtensions)Apply(extension);
            InvalidateStations();
        }
        private static void InvalidateStations()
        {
            // Existing stations cache the shared extension result. A slider change must invalidate them
            // immediately instead of waiting for unrelated player movement.
            foreach(var station in CraftingStation.m_allStations)if(station!=null)station.m_updateExtensionTimer=2f;
        }
        private static class Patches
        {
            [HarmonyPatch(typeof(StationExtension),"Awake"),HarmonyPostfix]
            static void Created(StationExtension __instance)=>Apply(__instance);
            [HarmonyPatch(typeof(StationExtension),"OnDestroy"),HarmonyPostfix]
            static void Destroyed(StationExtension __instance)=>Originals.Remove(__instance);
            [HarmonyPatch(typeof(StationExtension),nameof(StationExtension.FindStationsInRange)),HarmonyPrefix]
            [HarmonyPatch(typeof(StationExtension),nameof(StationExtension.FindClosestStationInRange))]
            static void Searching(StationExtension __instance)=>Apply(__instance);
        }
    }
    // Station storage is an inventory boundary, so every conversion must pass through the same
    // storage decision before the game can spawn a detached pickup.
    internal static class StationOutput
    {
        internal static void Init()
        {
            var harmony=new Harmony("miteren.cyribex.crafting.output");
            harmony.PatchAll(typeof(SmelterPatch));
            harmony.PatchAll(typeof(BeehivePatch));
            harmony.PatchAll(typeof(SapPatch));
            LedgerTrack.Patch(harmony,"crafting station output");
        }
        private static Container[] Chests(Component station,ZNetView view)
        {
            // Only an active owning instance may convert and credit remote chests, otherwise clients or
            // passive duplicates would race.
            if(!Automation.StoreOutput||station==null||view==null||!view.IsValid()||view.GetZDO()==null||
               !view.IsOwner()||!Automation.StationEnabled(station))return null;
            var chests=ChestSource.FeedSources(station);
            // An empty source list also becomes null, so callers need only one test.
            return chests.Length>0?chests:null;
        }
        private static int Give(Container[] chests,ItemDrop output,int level,Vector3 dropAt,ZDOID station)
        {
            int i=0;
            try
            {
                // Stores one item per level, each built with drop scaling for a single item, and
                // stops at the first one that does not fit whole.
                for(;i<level;i++)
                {
                    var item=output==null?null:ChestStore.Item(output,Game.instance.ScaleDrops(output.m_itemData,1),false,false);
                    if(!ChestStore.Whole(chests,item,dropAt,station))break;
                }
            }
            catch(Exception error){MwLog.Warn("Crafting: station output stopped after "+i+": "+error.GetType().Name);}
            return i;
        }
        [HarmonyPatch(typeof(Smelter),"Spawn")]
        private static class SmelterPatch
        {
            [HarmonyPrefix]
            static bool Prefix(Smelter __instance,string ore,int stack,bool __runOriginal=true)
            {
                if(!__runOriginal)return false;
                try
                {
                    var chests=Chests(__instance,__instance.m_nview);if(chests==null)return true;
                    var conversion=__instance.GetItemConversion(ore);if(conversion==null||conversion.m_to==null)return true;
                    var zdo=__instance.m_nview.GetZDO();
                    var item=ChestStore.Item(conversion.m_to,stack,zdo.GetBool(ZDOVars.s_cheatedQueued,false)||CheatUtils.IsCheated(zdo),true);
                    var place=__instance.m_outputPoint!=null?__instance.m_outputPoint.position:__instance.transform.position;
                    // A stack that does not fit whole falls back to the game's spawn, so a batch
                    // is never split between chest and ground.
                    if(!ChestStore.Whole(chests,item,place,zdo.m_uid))return true;
                }
                catch(Exception error){MwLog.Warn("Crafting: station output was left to the game: "+error.GetType().Name);return true;}
                // Effects play only after storage succeeded, and their failure is swallowed so it
                // cannot let the original spawn run for a stack already stored.
                try{__instance.m_produceEffects.Create(__instance.transform.position,__instance.transform.rotation);}
                catch(Exception){}
                // Skipping Spawn keeps the stored stack from also dropping as a pickup.
                return false;
            }
        }
        [HarmonyPatch(typeof(Beehive),"UpdateBees")]
        private static class BeehivePatch
        {
            static void Postfix(Beehive __instance)
            {
                // Level is read only on the owner, so a non-owner or an empty hive stops here.
                var hive=__instance;int level=hive.m_nview!=null&&hive.m_nview.IsValid()&&hive.m_nview.IsOwner()?hive.GetHoneyLevel():0;if(level<=0)return;
                var chests=Chests(hive,hive.m_nview);if(chests==null)return;
                int taken=Give(chests,hive.m_honeyItem,level,hive.m_spawnPoint!=null?hive.m_spawnPoint.position:hive.transform.position,hive.m_nview.GetZDO().m_uid);
                // Level 4 with 3 items stored leaves level 1 in the ZDO.
                if(taken>0)hive.m_nview.GetZDO().Set(ZDOVars.s_level,level-taken);
            }
        }
        [HarmonyPatch(typeof(SapCollector),"UpdateTick")]
        private static class SapPatch
        {
            static void Postfix(SapCollector __instance)
            {
                var sap=__instance;int level=sap.m_nview!=null&&sap.m_nview.IsValid()&&sap.m_nview.IsOwner()?sap.GetLevel():0;if(level<=0)return;
                var chests=Chests(sap,sap.m_nview);if(chests==null)return;
                int taken=Give(chests,sap.m_spawnItem,level,sap.m_spawnPoint!=null?sap.m_spawnPoint.position:sap.transform.position,sap.m_nview.GetZDO().m_uid);
                if(taken<=0)return;sap.m_nview.GetZDO().Set(ZDOVars.s_level,level-taken);
                // Unlike the hive, sap effects are pushed to every peer after the level drops.
                sap.m_nview.InvokeRPC(ZNetView.Everybody,"RPC_UpdateEffects");
            }
        }
    }
}
