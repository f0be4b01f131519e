// Stand-in of the game server's engine (CommonAI.Zone.Instance): the zone with its clock, units,
// items, flags and events, as far as the zones and a host need them.
using System;
using System.Collections.Generic;
using CommonAI.Zone.ZoneEditor;
using CommonLang.Log;

namespace CommonAI.Zone.Instance
{
    public interface InstanceZoneListener
    {
        void onEventHandler(ZoneEvent e);
    }

    public delegate void TickHandler(TimeTaskMS task);
    public delegate void InitHandler(InstanceZone zone);
    public delegate bool TryAddUnitHandler(UnitInfo info);
    public delegate bool TryAddItemHandler(ItemTemplate info);
    public delegate void UnitAddedHandler(InstanceZone zone, InstanceUnit obj);
    public delegate void UnitRemovedHandler(InstanceZone zone, InstanceUnit obj);
    public delegate void ItemRemovedHandler(InstanceZone zone, InstanceItem obj);
    public delegate void UnitDeadHandler(InstanceZone zone, InstanceUnit obj, InstanceUnit attacker);
    public delegate void UnitRebirthHandler(InstanceZone zone, InstanceUnit obj);
    public delegate void GotBuffHandler(InstanceUnit obj, InstanceUnit.BuffState buff);

    public class TimeTaskMS
    {
        private readonly int mIntervalMS;
        private readonly bool mRepeat;
        private readonly TickHandler mHandler;
        private long mNextMS;

        internal TimeTaskMS(long nowMS, int intervalMS, bool repeat, TickHandler handler)
        {
            mNextMS = nowMS + intervalMS;
            mIntervalMS = intervalMS;
            mRepeat = repeat;
            mHandler = handler;
        }

        public bool IsStopped { get; private set; }

        public void Stop()
        {
            IsStopped = true;
        }

        internal void Update(long nowMS)
        {
            while (!IsStopped && mNextMS <= nowMS)
            {
                mNextMS += mIntervalMS;
                IsStopped = !mRepeat;
                mHandler(this);
            }
        }
    }

    public class InstanceFlag
    {
        public readonly float X;
        public readonly float Y;

        public InstanceFlag(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public class InstanceItem
    {
        public readonly ItemTemplate Info;

        public InstanceItem(ItemTemplate info)
        {
            Info = info;
        }
    }

    public class InstanceUnit
    {
        public class BuffState
        {
            private int mLeftMS;

            public BuffState(InstanceUnit owner, int functionID, int timeMS)
            {
                Owner = owner;
                FunctionID = functionID;
                mLeftMS = timeMS;
            }

            public InstanceUnit Owner { get; private set; }

            // The battle function that gave this buff.
            public int FunctionID { get; private set; }

            public bool IsEnd()
            {
                return mLeftMS <= 0;
            }

            internal void Update(int intervalMS)
            {
                mLeftMS -= intervalMS;
            }
        }

        private readonly List<BuffState> mBuffs = new List<BuffState>();
        internal bool mDead = false;

        public event GotBuffHandler OnGotBuff;

        public InstanceUnit(UnitInfo info, float x, float y)
        {
            Info = info;
            X = x;
            Y = y;
        }

        public UnitInfo Info { get; private set; }
        public float X { get; private set; }
        public float Y { get; private set; }
        public IList<BuffState> Buffs { get { return mBuffs; } }
        public bool IsMonster { get { return Info.UType == UnitInfo.UnitType.Monster; } }
        public bool IsPlayer { get { return Info.UType == UnitInfo.UnitType.Player; } }

        // The unit as the battle functions see it.
        public InstanceUnit Virtual { get { return this; } }

        public bool IsDead()
        {
            return mDead;
        }

        public void AddBuff(BuffState buff)
        {
            mBuffs.Add(buff);
            if (OnGotBuff != null)
            {
                OnGotBuff(this, buff);
            }
        }

        internal void UpdateBuffs(int intervalMS)
        {
            foreach (BuffState buff in mBuffs)
            {
                buff.Update(intervalMS);
            }
            mBuffs.RemoveAll(buff => buff.IsEnd());
        }
    }

    public class InstancePlayer : InstanceUnit
    {
        public InstancePlayer(UnitInfo info, float x, float y) : base(info, x, y)
        {
        }
    }

    public class InstanceZone
    {
        private readonly TemplateManager mTemplates;
        private readonly InstanceZoneListener mListener;
        private readonly Dictionary<string, InstanceFlag> mFlags = new Dictionary<string, InstanceFlag>();
        private readonly List<InstanceUnit> mUnits = new List<InstanceUnit>();
        private readonly List<InstanceItem> mItems = new List<InstanceItem>();
        private readonly List<Action<InstanceZone>> mQueuedTasks = new List<Action<InstanceZone>>();
        private readonly List<TimeTaskMS> mTimeTasks = new List<TimeTaskMS>();
        private long mPassTimeMS = 0;

        public event InitHandler OnInit;
        public event TryAddUnitHandler OnTryAddUnit;
        public event TryAddItemHandler OnTryAddItem;
        public event UnitAddedHandler OnUnitAdded;
        public event UnitRemovedHandler OnUnitRemoved;
        public event ItemRemovedHandler OnItemRemoved;
        public event UnitDeadHandler OnUnitDead;
        public event UnitRebirthHandler OnUnitRebirth;

        public InstanceZone(TemplateManager templates, InstanceZoneListener listener, SceneData data, int randomSeed)
        {
            mTemplates = templates;
            mListener = listener;
            foreach (KeyValuePair<string, SceneData.FlagData> flag in data.Flags)
            {
                mFlags[flag.Key] = new InstanceFlag(flag.Value.X, flag.Value.Y);
            }
            RandomN = new Random(randomSeed);
            Log = new Logger();
        }

        public Random RandomN { get; private set; }
        public Logger Log { get; private set; }
        public IList<InstanceUnit> Units { get { return mUnits; } }
        public IList<InstanceItem> Items { get { return mItems; } }
        public int AllPlayersCount { get { return mUnits.FindAll(unit => unit.IsPlayer).Count; } }

        public void Init()
        {
            if (OnInit != null)
            {
                OnInit(this);
            }
        }

        // Advances the zone clock: queued tasks run once, timed tasks fire when due and buffs count down.
        public void Update(int intervalMS)
        {
            List<Action<InstanceZone>> queued = new List<Action<InstanceZone>>(mQueuedTasks);
            mQueuedTasks.Clear();
            foreach (Action<InstanceZone> task in queued)
            {
                task(this);
            }
            mPassTimeMS += intervalMS;
            foreach (InstanceUnit unit in mUnits)
            {
                unit.UpdateBuffs(intervalMS);
            }
            foreach (TimeTaskMS task in mTimeTasks.ToArray())
            {
                task.Update(mPassTimeMS);
            }
            mTimeTasks.RemoveAll(task => task.IsStopped);
        }

        public void Dispose()
        {
            Disposing();
        }

        protected virtual void Disposing()
        {
        }

        public void queueTask(Action<InstanceZone> task)
        {
            mQueuedTasks.Add(task);
        }

        public void queueEventInternal(ZoneEvent e)
        {
            mListener.onEventHandler(e);
        }

        public TimeTaskMS AddTimeDelayMS(int delayMS, TickHandler handler)
        {
            return AddTimeTask(delayMS, false, handler);
        }

        public TimeTaskMS AddTimePeriodicMS(int intervalMS, TickHandler handler)
        {
            return AddTimeTask(intervalMS, true, handler);
        }

        private TimeTaskMS AddTimeTask(int intervalMS, bool repeat, TickHandler handler)
        {
            TimeTaskMS task = new TimeTaskMS(mPassTimeMS, intervalMS, repeat, handler);
            mTimeTasks.Add(task);
            return task;
        }

        public InstanceFlag getFlag(string name)
        {
            InstanceFlag flag;
            mFlags.TryGetValue(name, out flag);
            return flag;
        }

        public InstancePlayer selectRandomUnit(Predicate<InstancePlayer> select)
        {
            List<InstancePlayer> players = new List<InstancePlayer>();
            foreach (InstanceUnit unit in mUnits)
            {
                InstancePlayer player = unit as InstancePlayer;
                if (player != null && select(player))
                {
                    players.Add(player);
                }
            }
            return players.Count == 0 ? null : players[RandomN.Next(players.Count)];
        }

        // The last argument is taken and not used by the stand-in.
        public InstanceUnit AddUnit(int templateID, string name, int force, int level, float x, float y, float direction, bool flag)
        {
            UnitInfo info = mTemplates.GetUnit(templateID);
            if (info == null || !AllAgree(OnTryAddUnit, info))
            {
                return null;
            }
            InstanceUnit unit = info.UType == UnitInfo.UnitType.Player ? new InstancePlayer(info, x, y) : new InstanceUnit(info, x, y);
            mUnits.Add(unit);
            if (OnUnitAdded != null)
            {
                OnUnitAdded(this, unit);
            }
            return unit;
        }

        public InstanceItem AddItem(ItemTemplate info)
        {
            if (!AllAgree(OnTryAddItem, info))
            {
                return null;
            }
            InstanceItem item = new InstanceItem(info);
            mItems.Add(item);
            return item;
        }

        // Every handler is asked; any false refuses.
        private static bool AllAgree(Delegate handlers, object info)
        {
            bool agreed = true;
            if (handlers != null)
            {
                foreach (Delegate handler in handlers.GetInvocationList())
                {
                    agreed = (bool)handler.DynamicInvoke(info) && agreed;
                }
            }
            return agreed;
        }

        public void RemoveUnit(InstanceUnit unit)
        {
            if (mUnits.Remove(unit) && OnUnitRemoved != null)
            {
                OnUnitRemoved(this, unit);
            }
        }

        public void RemoveItem(InstanceItem item)
        {
            if (mItems.Remove(item) && OnItemRemoved != null)
            {
                OnItemRemoved(this, item);
            }
        }

        public void KillUnit(InstanceUnit unit, InstanceUnit attacker)
        {
            unit.mDead = true;
            if (OnUnitDead != null)
            {
                OnUnitDead(this, unit, attacker);
            }
        }

        public void RebirthUnit(InstanceUnit unit)
        {
            unit.mDead = false;
            if (OnUnitRebirth != null)
            {
                OnUnitRebirth(this, unit);
            }
        }
    }
}
