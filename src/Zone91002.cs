/*
 * Scene for zone 91002 that triggers battle function event 10010 on each player when added and on
 * rebirth, and keeps one fight buff from event 10002 in play. The first player's arrival starts a
 * one-minute countdown, after which the buff goes to a random player and a 5-second check runs. An
 * ended buff moves to another living player, and a missing one is handed out when more than one
 * player is present. The current buff is learned through each player's OnGotBuff event, not from
 * the grant call.
 */
using System;
using CommonAI;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using XmdsCommonServer.Plugin.Scene;
using XmdsCommonServer.Plugin.Scene.Components;
using CommonAI.Data;
using CommonLang;
using CommonAI.Zone.ZoneEditor;
namespace XmdsCommonZone.Zones
{
    [XmdsExtensionZone(91002)]

    public class Zone91002 : XmdsServerScene
    {
        public static int CheckIntervalMS = 5000;
        public static int StartFightBuffDelayMS = 60 * 1000;

        /// <summary>
        /// State only moves forward: InVaild to CountDown on the first player, CountDown to Vaild
        /// when the delayed start fires.
        /// </summary>
        public enum FightBuffStatus
        {
            InVaild = 0,
            CountDown = 1,
            Vaild = 2,
        }
        /// <summary>
        /// Set by Obj_OnGotBuff when a player receives a buff from event 10002, cleared when no
        /// player can be chosen.
        /// </summary>
        InstanceUnit.BuffState mFightBuff;
        FightBuffStatus mFightBuffState = FightBuffStatus.InVaild;
        public Zone91002(TemplateManager templates, InstanceZoneListener listener, SceneData data, GSCreateAreaData gsData, string bindGameSrvId) : base(templates, listener, data, gsData, bindGameSrvId, 11)
        {
            OnUnitDead += new UnitDeadHandler(Zone91002_OnUnitDead);
            OnUnitAdded += new UnitAddedHandler(Zone91002_OnUnitAdded);
            OnUnitRebirth += new UnitRebirthHandler(Zone91002_OnUnitRebirth);
            OnUnitRemoved += new UnitRemovedHandler(Zone91002_OnUnitRemoved);
        }

        protected override void Disposing()
        {
            base.Disposing();
            // Removing a freshly created delegate works because delegates compare equal by target
            // and method.
            OnUnitDead -= new UnitDeadHandler(Zone91002_OnUnitDead);
            OnUnitAdded -= new UnitAddedHandler(Zone91002_OnUnitAdded);
            OnUnitRebirth -= new UnitRebirthHandler(Zone91002_OnUnitRebirth);
            OnUnitRemoved -= new UnitRemovedHandler(Zone91002_OnUnitRemoved);
        }

        #region FightBuff
        void FightBuff_Tick(TimeTaskMS task)
        {
            if (mFightBuff != null && mFightBuff.IsEnd())
            {
                // Buff has ended: hand it to a living player other than its last owner.
                AddFightBuffToRandom((p)=> { return p != mFightBuff.Owner && !p.IsDead(); });
            }
            else if (mFightBuff == null && AllPlayersCount > 1)
            {
                AddFightBuffToRandom();
            }
        }

        void StartFightBuff_Tick(TimeTaskMS task)
        {
            mFightBuffState = FightBuffStatus.Vaild;
            AddFightBuffToRandom();
            // The periodic check starts only here, once, after the first grant.
            AddTimePeriodicMS(CheckIntervalMS, new TickHandler(FightBuff_Tick));
        }
        #endregion
        void Zone91002_OnUnitRemoved(InstanceZone zone, InstanceUnit obj)
        {

        }
        void AddInvincibleBuffTo(InstancePlayer player)
        {
            CommonAI.data.BattleFunction.GetInstance().TriggrBattleFunction(XmdsCommonSkill.Plugin.FunctionEvent.XmdsBattleFunctionEvent_10010.EventID, player.Virtual, player.Virtual);
        }
        void AddFightBuffTo(InstancePlayer player)
        {
            CommonAI.data.BattleFunction.GetInstance().TriggrBattleFunction(XmdsCommonSkill.Plugin.FunctionEvent.XmdsBattleFunctionEvent_10002.EventID, player.Virtual, player.Virtual);
        }
        void AddFightBuffToRandom(Predicate<InstancePlayer> select = null)
        {
            if (select == null)
            {
                select = (p) => true;
            }
            InstancePlayer player = selectRandomUnit(select);
            if (player != null)
                AddFightBuffTo(player);
            else
            {
                // Clearing it lets the next tick hand the buff out again once more than one player
                // is present.
                mFightBuff = null;
            }
        }
        void Zone91002_OnUnitRebirth(InstanceZone zone, InstanceUnit obj)
        {
            if (obj.IsPlayer)
            {
                AddInvincibleBuffTo(obj as InstancePlayer);
            }
        }

        void Zone91002_OnUnitAdded(InstanceZone zone, InstanceUnit obj)
        {
            if (obj.IsPlayer)
            {
                // Only the first player starts the countdown, because the state leaves InVaild
                // here.
                if (mFightBuffState == FightBuffStatus.InVaild)
                {
                    mFightBuffState = FightBuffStatus.CountDown;
                    AddTimeDelayMS(StartFightBuffDelayMS, new TickHandler(StartFightBuff_Tick));
                }
                // Every player is watched so the fight buff is tracked whoever receives it.
                obj.OnGotBuff += Obj_OnGotBuff;
                AddInvincibleBuffTo(obj as InstancePlayer);
            }
        }

        private void Obj_OnGotBuff(InstanceUnit obj, InstanceUnit.BuffState buff)
        {
            if (buff.FunctionID == XmdsCommonSkill.Plugin.FunctionEvent.XmdsBattleFunctionEvent_10002.EventID)
            {
                mFightBuff = buff;
            }
        }

        void Zone91002_OnUnitDead(InstanceZone zone, InstanceUnit obj, InstanceUnit attacker)
        {

        }
    }

}
