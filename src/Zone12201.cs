/*
 * Caps how many of one monster template and one item template the scene lets in, with limits taken
 * from the game server's create data. baseInit reads the totals and hooks the add and remove
 * events. The try-add handlers veto an add once a counter reaches its limit, and the removal
 * handlers count back down. GSZoneFlagNotifyMsg can later raise the follower limit, which shrinks
 * the monster limit taken from the same total.
 */
using System;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using XmdsCommonServer.Plugin.Scene;
using XmdsCommonServer.Plugin.Scene.Components;
using CommonAI.Data;
using CommonLang;
using XmdsCommonSkill.Plugin;
using CommonAI.data;

namespace XmdsCommonZone.Zones
{
    [XmdsExtensionZone(12201)]
    public class Zone12201 : XmdsServerScene
    {
        static readonly int S_MONSTER_ID = 1220101;

        // 跟随者ID
        static readonly int S_FOLLOWER_ID = 320009;

        // 怪物数量
        int mMonsterMax = 0;

        // 跟随者数量
        int mFollowerMax = 0;

        int mTotalCount = 0;

        int mCurMonsters = 0;

        int mCurFollowers = 0;

        public Zone12201(
                         TemplateManager templates,
                         InstanceZoneListener listener,
                         CommonAI.Zone.ZoneEditor.SceneData data,
                         GSCreateAreaData gsData,
                         string bindGameSrvId) : base(templates, listener, data, gsData, bindGameSrvId, 11)
        {

        }

        protected override void baseInit(CommonAI.Zone.ZoneEditor.SceneData data, CommonAI.Data.GSCreateAreaData gsData)
        {
            // With no create data the handlers are never hooked, so nothing in this scene is
            // capped.
            if (gsData == null)
            {
                Log.Error("Zone12201场景游戏服数据为空！");
                return;
            }

            mTotalCount = gsData.value1;
            mFollowerMax = gsData.value2;
            // Monsters get what the total leaves after followers, floored at zero: value1 10 and
            // value2 3 give 7, while value2 12 gives 0.
            mMonsterMax = Math.Max(0, (gsData.value1 - gsData.value2));

            OnTryAddUnit += OnTryAddUnitHandler;
            OnTryAddItem += OnTryAddItemHandler;
            OnUnitRemoved += OnUnitRemovedHandler;
            OnItemRemoved += OnItemRemoveHandler;
        }

        bool OnTryAddUnitHandler(UnitInfo info)
        {
            if (info.UType != UnitInfo.UnitType.Monster || info.ID != S_MONSTER_ID)
            {
                return true;
            }

            // Returning false rejects the add; the counter rises only when the add is approved.
            if (mCurMonsters >= mMonsterMax)
            {
                return false;
            }

            mCurMonsters++;
            
            return true;
        }

        bool OnTryAddItemHandler(ItemTemplate info)
        {
            if (info.ID != S_FOLLOWER_ID)
            {
                return true;
            }

            if (mCurFollowers >= mFollowerMax)
            {
                return false;
            }

            mCurFollowers++;

            return true;
        }

        public void OnUnitRemovedHandler(InstanceZone zone, InstanceUnit obj)
        {
            if (!obj.IsMonster)
            {
                return;
            }

            if (obj.Info.ID != S_MONSTER_ID)
            {
                return;
            }

            mCurMonsters--;

            // Below zero means more removals than counted adds; the count is logged and reset to
            // 0.
            if (mCurMonsters < 0)
            {
                Log.Error("OnUnitRemovedHandler monster num is error: " + mCurMonsters + ", " + mMonsterMax + ", " + mFollowerMax + ", " + mTotalCount);
                mCurMonsters = 0;
            }
        }

        public void OnItemRemoveHandler(InstanceZone zone, InstanceItem obj)
        {
            if (obj.Info.ID != S_FOLLOWER_ID)
            {
                return;
            }

            mCurFollowers--;

            if ( mCurFollowers < 0)
            {
                Log.Error("OnItemRemoveHandler item num is error: " + mCurFollowers + ", " + mMonsterMax + ", " + mFollowerMax + ", " + mTotalCount);
                mCurFollowers = 0;
            }
        }

        public override void GSZoneFlagNotifyMsg(int value1)
        {
            // The follower limit only grows: with total 10 and limit 3, value1 5 gives 5 followers
            // and 5 monsters, while value1 2 leaves 3 and 7.
            mFollowerMax = Math.Max(mFollowerMax, value1);
            mMonsterMax = Math.Max(0, (mTotalCount - mFollowerMax));
        }
    }
}
