/*
 * Delays crafting page switches and list scrolling until the UI's layout has caught up.
 * SurfacePages remembers the frame of the last geometry change and refuses a switch until two
 * frames later, turning the old page off before turning the new one on. SurfaceScroll scrolls a
 * visible, laid-out list straight to a target. Otherwise it parks the offset and target on a
 * PendingLayout component that retries just before canvases render, then hands the target back to
 * Follow.
 */
using System; using System.Collections.Generic; using System.Linq; using TMPro;
using UnityEngine; using UnityEngine.UI; using CyriBex.Core; using CyriBex.UI;
namespace CyriBex.Crafting
{
    public sealed class SurfacePages
    {
        private object _geometry;
        /// <summary>
        /// Starting at int.MaxValue keeps the frame difference in Settled negative until geometry
        /// is first observed, and the long cast keeps that subtraction from wrapping.
        /// </summary>
        private int _changed=int.MaxValue;
        public int Active{get;private set;}=-1;
        public void ObserveGeometry(object geometry,int frame)
        {
            if(Equals(_geometry,geometry))return;
            _geometry=geometry;_changed=frame;
        }
        /// <summary>
        /// A change seen at frame 10 gives false at frame 11 and true at frame 12; with no active
        /// page there is nothing to disturb.
        /// </summary>
        public bool Settled(int frame)=>Active<0||(long)frame-_changed>=2;
        /// <summary>Activating the shown page has no observable effect and should not consume presentation time.</summary>
        public bool Select(int page,int frame,Action<int,bool> activate)
        {
            if(Active==page)return true;
            // On false nothing changes, so the caller must retry on a later frame.
            if(!Settled(frame))return false;
            if(Active>=0)activate(Active,false);
            Active=page;activate(page,true);
            return true;
        }
    }
    internal static class SurfaceScroll
    {
        internal static void Restore(KitList list,Vector2 position)
        {
            if(list==null)return;
            // Clearing Target drops any target queued earlier, so only the restored offset is
            // applied.
            var scroll=list.GetComponent<ScrollRect>();scroll.StopMovement();Defer(list,position.y).Target=null;
        }
        internal static void Follow(KitList list,RectTransform target,bool rebuilt=true)
        {
            if(list==null||target==null)return;
            var waiting=list.GetComponent<PendingLayout>();
            // An enabled pending component already owns the next layout pass, so the new target
            // rides on it instead of scrolling now.
            if(!list.gameObject.activeInHierarchy||waiting!=null&&waiting.enabled)
            {
                if(waiting==null||!waiting.enabled)waiting=Defer(list,list.Content.anchoredPosition.y);
                waiting.Target=target;return;
            }
            if(rebuilt){Defer(list,list.Content.anchoredPosition.y).Target=target;return;}
            var scroll=list.GetComponent<ScrollRect>();var viewport=scroll.viewport;
            if(viewport.rect.height<=0){Defer(list,list.Content.anchoredPosition.y).Target=target;return;}
            // ScrollRect ignores inactive content, whose layout still sits above the viewport. Keep requests
            // until the revived frame has publishable geometry, while a visible list follows immediately.
            var bounds=RectTransformUtility.CalculateRelativeRectTransformBounds(viewport,target);
            float delta=CraftingPanelRules.ScrollOffset(viewport.rect.yMin,viewport.rect.yMax,bounds.min.y,bounds.max.y);
            scroll.StopMovement();var position=list.Content.anchoredPosition;position.x=0;
            position.y=CraftingPanelRules.ClampScroll(position.y+delta,list.Content.rect.height,viewport.rect.height);
            list.Content.anchoredPosition=position;list.Touch();
        }
        private sealed class PendingLayout:MonoBehaviour
        {
            internal KitList List;internal RectTransform Target;
            internal readonly CraftingPanelRules.ScrollRestoreState State=new CraftingPanelRules.ScrollRestoreState();
            void OnEnable()=>Canvas.willRenderCanvases+=Apply;
            void OnDisable()=>Canvas.willRenderCanvases-=Apply;
            void Apply()
            {
                if(List==null){enabled=false;return;}
                var scroll=List.GetComponent<ScrollRect>();
                // A zero viewport height means layout is not published yet, and the request stays
                // queued.
                if(scroll.viewport.rect.height<=0)return;
                if(CanvasUpdateRegistry.IsRebuildingLayout()||CanvasUpdateRegistry.IsRebuildingGraphics())return;
                // Callback order is an optimization, not a publication contract. The frame-owned renderer can
                // complete layout, viewport and mask invalidations and graphics rebuild after this callback.
                if(!State.Take(List.gameObject.activeInHierarchy,List.Content.rect.height,scroll.viewport.rect.height,out var offset))return;
                scroll.StopMovement();var position=List.Content.anchoredPosition;position.x=0;position.y=offset;
                // Disabling before following lets Follow see no enabled pending component, so it
                // scrolls at once rather than queuing onto this one again.
                List.Content.anchoredPosition=position;List.Touch();var target=Target;Target=null;enabled=false;
                if(target!=null)SurfaceScroll.Follow(List,target,false);
            }
        }
        private static PendingLayout Defer(KitList list,float offset)
        {
            var pending=list.GetComponent<PendingLayout>()??list.gameObject.AddComponent<PendingLayout>();
            // Enabling subscribes Apply to willRenderCanvases, and Apply disables it again once
            // the offset has landed.
            pending.List=list;pending.State.Request(offset);pending.enabled=true;return pending;
        }
    }
}
