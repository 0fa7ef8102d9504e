/*
 * Lets smelters, cooking stations, fermenters and fires take their input from chests returned by
 * ChestSource.FeedSources when the player interacts without a usable item in the bag. Harmony
 * prefixes on the interaction methods first check that the station has room, then call Prepare.
 * Prepare either moves one item into the bag so the game's own handler consumes it, or starts a
 * chest fetch whose resume action replays the interaction later. A false result from Prepare makes
 * the prefix set the result false and skip the game's method.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using UnityEngine;
using CyriBex.Core;
namespace CyriBex.Crafting
{
    internal static class StationChestInput
    {
        internal static void Init()
        {
            var harmony=new Harmony("miteren.cyribex.crafting.stationinput");
            LedgerTrack.Patch(harmony,"crafting station chest inputs");
            harmony.PatchAll(typeof(Patches));
        }
        static bool Prepare(Component station,Humanoid user,Func<ItemDrop.ItemData,bool> accepts,Action interact,Switch button=null)
        {
            // Existing fuel is already station state. A full station must not redirect toward a second chest.
            var player=user as Player; if(!Automation.Cook||!ChestSource.Enabled(player)||!Automation.StationEnabled(station))return true;
            // An item counts only with shared data, a drop prefab, a world level at least the
            // game's current one, and the station's own accept test.
            bool capable(ItemDrop.ItemData item)=>item?.m_shared!=null&&item.m_dropPrefab!=null&&item.m_worldLevel>=Game.m_worldLevel&&accepts(item);
            // If the bag already holds a usable item, the game's handler takes it and no chest is
            // touched.
            if(player.GetInventory().GetAllItems().Any(capable))return true;
            var smelter=station as Smelter;if(smelter!=null&&ChestCharge.Resuming(station))return true;
            var chests=ChestSource.FeedSources(station,out bool linked,smelter!=null);
            var reserve=AutomationReserve.Leave;
            var first=linked?chests.FirstOrDefault():null;
            ItemDrop.ItemData source;
            // With a reserve to leave, or with a linked non-smelter station, one unit is moved
            // into the bag first; success returns true so the game consumes it as if it were
            // carried.
            if(reserve>0||smelter==null&&linked)
            {
                foreach(var chest in chests)
                {
                    var usable=chest.GetInventory().GetAllItems().FirstOrDefault(item=>capable(item)&&AutomationReserve.Limit(chest,item,1)>0);
                    if(usable!=null&&ChestCharge.MoveToBag(player,chest,usable,1)==1)return true;
                }
                // A fetch falls back only to the first linked chest, and only when that chest is
                // in request mode and no reserve is set.
                if(reserve>0||first==null||ChestLink.Mode(first)!=ChestLink.Requests)return true;
                source=first.GetInventory().GetAllItems().FirstOrDefault(capable);
            }
            else
            {
                // Otherwise the first usable item across all sources only picks the name and
                // quality to fetch.
                source=chests.SelectMany(c=>c.GetInventory().GetAllItems()).FirstOrDefault(capable);
            }
            if(source==null)return true;
            // One prepared attempt already owns this input. A second resume can only duplicate the move.
            if(linked&&ChestCharge.Fetching)return false;
            long world=RefundCustody.World();
            var resume=new Action(()=>{
                if(!Automation.Cook||station==null||player==null||player!=Player.m_localPlayer||player.IsDead()||
                   world!=RefundCustody.World()||!PrivateArea.CheckAccess(station.transform.position,0,false,false))return;
                // Opening a survival screen from distance must not complete automation from far away.
                var hover=(button!=null?button:station.GetComponent<Hoverable>());
                var target=button!=null?button.transform.position:station.transform.position;
                // Reach matches a normal interaction: the interact distance plus the hover offset
                // of the switch or the station.
                var distance=player.m_maxInteractDistance+(hover!=null?hover.GetHoverOffset():0);
                if(Vector3.Distance(player.transform.position,target)<=distance)interact();
            });
            // A true result from BringFromStation (a fetch already running, or Track accepting it)
            // becomes false here, which makes the prefix skip the game's handler.
            if(smelter!=null)return !BringFromStation(player,smelter,chests,source,1,resume);
            var needed=new List<ChestCharge.Need>{new ChestCharge.Need{
                Name=source.m_shared.m_name,Quality=source.m_quality,Amount=1}};
            // Only a Proceed step lets the game's handler run. A linked station draws only from
            // its first chest.
            return ChestCharge.Bring(player,station,needed,resume,linked?new[]{first}:null)
                ==ChestChargeRules.Step.Proceed;
        }
        // One matching chest can lack empty bags while a player inventory already has space. Pull only
        // the immediate fuel or ore batch, not the whole order declared by a smelter recipe.
        internal static bool BringFromStation(Player player,Smelter station,Container[] chests,
            ItemDrop.ItemData sample,int amount,Action resume)
        {
            if(ChestCharge.Fetching)return true;
            var inventory=player.GetInventory();
            string name=sample.m_shared.m_name;int world=sample.m_worldLevel;
            // Space counts whole empty slots plus room in partial stacks: 2 empty slots of a
            // 50-stack item and 10 free in an existing stack give 110.
            int space=inventory.GetEmptySlots()*sample.m_shared.m_maxStackSize+inventory.FindFreeStackSpace(name,world);
            int wanted=SmelterFillRules.PullAmount(amount,int.MaxValue,space);
            // With no space nothing is fetched, and false lets the game's handler run.
            if(wanted<=0)return false;
            var owner=station.m_nview.GetZDO().m_uid;
            var remote=new List<long>();
            foreach(var container in chests)
            {
                if(wanted<=0)break;
                int mode=ChestLink.Ready(container);
                // Chests that are not ready are skipped, and request-mode chests are skipped
                // whenever a reserve is set.
                if(mode==ChestLink.None||mode==ChestLink.Requests&&AutomationReserve.Leave>0)continue;
                // ToArray takes a snapshot because MoveToBag changes this inventory while the loop
                // runs.
                foreach(var item in container.GetInventory().GetAllItems().ToArray())
                {
                    if(wanted<=0)break;
                    if(!ChestSource.Matches(item,name,sample.m_quality))continue;
                    int take=Math.Min(wanted,item.m_stack);
                    if(mode==ChestLink.Direct)wanted-=ChestCharge.MoveToBag(player,container,item,take);
                    else
                    {
                        // A remote request counts the full take as soon as a non-zero identity
                        // comes back, and that identity is tracked for the resume.
                        long identity=ChestLink.TakeForInput(container,item,take,owner);
                        if(identity!=0){remote.Add(identity);wanted-=take;}
                    }
                }
            }
            return ChestCharge.Track(station,remote,resume);
        }
        private static bool Fuel(ItemDrop.ItemData item,ItemDrop fuel)
            =>fuel!=null&&item.m_shared.m_name==fuel.m_itemData.m_shared.m_name;
        private static class Patches
        {
            [HarmonyPatch(typeof(Smelter),"OnAddFuel"),HarmonyPrefix]
            static bool SmelterFuel(Smelter __instance,Switch sw,Humanoid user,ItemDrop.ItemData item,ref bool __result,bool __runOriginal=true)
            {
                // When an earlier prefix has already skipped the original, this one keeps it
                // skipped without acting.
                if(!__runOriginal)return false;
                // A null item means no item was handed in. Fuel must be at most capacity minus
                // one, e.g. 19 of 20, so one fetched unit fits.
                if(item==null&&Automation.FeedSmelters&&!Everlit.Keeps(__instance)&&__instance.GetFuel()<=SmelterCapacity.Fuel(__instance)-1&&
                   !Prepare(__instance,user,i=>Fuel(i,__instance.m_fuelItem),()=>__instance.OnAddFuel(sw,user,null),__instance.m_addWoodSwitch))
                {__result=false;return false;}
                return true;
            }
            [HarmonyPatch(typeof(Smelter),"OnAddOre"),HarmonyPrefix]
            static bool SmelterOre(Smelter __instance,Switch sw,Humanoid user,ItemDrop.ItemData item,ref bool __result,bool __runOriginal=true)
            {
                if(!__runOriginal)return false;
                // Ore is fetched only while the queue is below the smelter's ore capacity.
                if(item==null&&Automation.FeedSmelters&&__instance.GetQueueSize()<SmelterCapacity.Ore(__instance)&&
                   !Prepare(__instance,user,i=>__instance.IsItemAllowed(i.m_dropPrefab.name),()=>__instance.OnAddOre(sw,user,null),__instance.m_addOreSwitch))
                {__result=false;return false;}
                return true;
            }
            [HarmonyPatch(typeof(CookingStation),"OnAddFuelSwitch"),HarmonyPrefix]
            static bool CookingFuel(CookingStation __instance,Switch sw,Humanoid user,ItemDrop.ItemData item,ref bool __result,bool __runOriginal=true)
            {
                if(!__runOriginal)return false;
                if(item==null&&Automation.Cook&&__instance.m_useFuel&&!Everlit.Keeps(__instance)&&__instance.GetFuel()<=__instance.m_maxFuel-1&&
                   !Prepare(__instance,user,i=>Fuel(i,__instance.m_fuelItem),()=>__instance.OnAddFuelSwitch(sw,user,null)))
                {__result=false;return false;}
                return true;
            }
            [HarmonyPatch(typeof(CookingStation),"OnInteract"),HarmonyPrefix]
            static bool CookingFood(CookingStation __instance,Humanoid user,ref bool __result,bool __runOriginal=true)
            {
                if(!__runOriginal)return false;
                // Food is fetched only when no finished item is waiting and a slot is free.
                if(Automation.Cook&&!__instance.HaveDoneItem()&&__instance.GetFreeSlot()>=0&&
                   !Prepare(__instance,user,i=>__instance.IsItemAllowed(i.m_dropPrefab.name),()=>__instance.OnInteract(user)))
                {__result=false;return false;}
                return true;
            }
            [HarmonyPatch(typeof(Fermenter),"Interact"),HarmonyPrefix]
            static bool FermenterBase(Fermenter __instance,Humanoid user,bool hold,bool alt,ref bool __result,bool __runOriginal=true)
            {
                if(!__runOriginal)return false;
                // A hold never fetches. An empty fermenter accepts any item that matches the
                // source of one of its conversions.
                if(!hold&&Automation.Cook&&__instance.GetStatus()==Fermenter.Status.Empty&&
                   !Prepare(__instance,user,i=>__instance.m_conversion.Any(c=>c?.m_from!=null&&Fuel(i,c.m_from)),
                            ()=>__instance.Interact(user,false,alt)))
                {__result=false;return false;}
                return true;
            }
            [HarmonyPatch(typeof(Fireplace),"Interact"),HarmonyPrefix]
            static bool FireFuel(Fireplace __instance,Humanoid user,bool hold,bool alt,ref bool __result,bool __runOriginal=true)
            {
                if(!__runOriginal)return false;
                // On a fire that can be switched off, a plain tap still toggles it. Fetching
                // happens on hold, alt, or when the fuel is at zero, and only with room for one more
                // unit.
                if(__instance.m_canRefill&&!__instance.m_infiniteFuel&&!Everlit.Keeps(__instance)&&(!__instance.m_canTurnOff||hold||alt||
                   __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel,0)<=0)&&
                   __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel,0)<=__instance.m_maxFuel-1&&
                   !Prepare(__instance,user,i=>Fuel(i,__instance.m_fuelItem),()=>__instance.Interact(user,hold,alt)))
                {__result=false;return false;}
                return true;
            }
        }
    }
}
