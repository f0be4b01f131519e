/*
 * Spawns weighted random monsters at named flag points during daily open windows, keeping up to a
 * set number alive; Zone80001 registers this for zone 80001. OnInit collects the spawn flags, then
 * InitSceneDataFromGameServer, called once, supplies windows, weights, respawn delay and cap,
 * filling the scene at once if open or else polling every 30 seconds. Each death frees that
 * monster's flag and schedules one respawn after the delay, or starts the poll if the respawn
 * moment is outside every window.
 */
using System;
using System.Collections.Generic;

using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonLang;

using CommonServer;
using CommonServer.Consts;
using CommonServerPlugin.SceneScriptEngine;
using XmdsCommonServer.Model;
using CommonServerPlugin;
using CommonServerPlugin.Model;
using XmdsCommonServer.Plugin.Scene;
using CommonAI.Data;
using CommonLang.Log;
using Model;
using CommonAI.Zone.ZoneEditor;

namespace XmdsCommonZone.Zones
{
	[XmdsExtensionZone(80001)]
	public class Zone80001 : ZoneIntervalRebirthMonster
	{
		public Zone80001(TemplateManager templates, InstanceZoneListener listener, SceneData data, GSCreateAreaData gsData, string bindGameSrvId) : base(templates, listener, data, gsData, bindGameSrvId)
		{
		}
	}

	public class ZoneIntervalRebirthMonster : XmdsServerScene
	{
		bool initedFromServer = false;
		/// <summary>
		/// Non-null while the 30-second open-time poll is running; it keeps a second poll from
		/// being started.
		/// </summary>
		TimeTaskMS timeTask = null;

		int maxMonsterNum = 0;
		int createMonsterIntervalMS = 0;
		/// <summary>
		/// Pairs of open and close times in milliseconds since local midnight, sorted by close
		/// time.
		/// </summary>
		int[] timeOpenCloseList = null;
		int[] monsterIdProbabilityList = null;

		/// <summary>
		/// monsterList and usingPointList stay index-aligned: the monster at index i stands on the
		/// flag at index i, and a flag sits in either the using or the free list.
		/// </summary>
		List<InstanceUnit> monsterList = new List<InstanceUnit>();
		List<InstanceFlag> usingPointList = new List<InstanceFlag>();
		List<InstanceFlag> freePointList = new List<InstanceFlag>();

		public ZoneIntervalRebirthMonster(TemplateManager templates, InstanceZoneListener listener, SceneData data, GSCreateAreaData gsData, string bindGameSrvId) : base(templates, listener, data, gsData, bindGameSrvId, 11)
		{
			OnInit += ZoneIntervalRebirthMonster_OnInit;
			OnUnitDead += ZoneIntervalRebirthMonster_OnUnitDead;
		}

		protected override void Disposing()
		{
			base.Disposing();
			OnInit -= ZoneIntervalRebirthMonster_OnInit;
			OnUnitDead -= ZoneIntervalRebirthMonster_OnUnitDead;
		}

		public void InitSceneDataFromGameServer(int[] timeOpenCloseList, int[] monsterIdProbabilityList, int createMonsterIntervalMS, int maxMonsterNum)
		{
			System.Diagnostics.Debug.Assert(!initedFromServer, "ZoneIntervalRebirthMonster.InitSceneDataFromGameServer already call, can not call it twice");
			initedFromServer = true;
			Log.Error("ZoneIntervalRebirthMonster.InitSceneDataFromGameServer");
			this.timeOpenCloseList = SortListBySecondValue(timeOpenCloseList);
			this.monsterIdProbabilityList = SortListBySecondValue(monsterIdProbabilityList);
			this.createMonsterIntervalMS = createMonsterIntervalMS;
			this.maxMonsterNum = maxMonsterNum;

			AdjustMonsterProbability(this.monsterIdProbabilityList);

			// 开始服务
			if (CheckInOpenTime(0))
			{
				TryCreateAllMonster(null);
			}
			else
			{
				timeTask = AddTimePeriodicMS(30000, WaitOpenTime);
			}
		}

		void AdjustMonsterProbability(int[] list)
		{
			float k = 0;
			for (int i = 1; i < list.Length; i += 2)
				 k += list[i];
			// Weights become cumulative thresholds: weights 1 and 3 give k 4, value 2500,
			// thresholds 2500 and 10000; weights 3, 3, 3 give 3333, 6666 and 9999, hence the last
			// is forced to 10000.
			float value = 10000 / k;  // value * k = 10000
			int v = 0;
			for(int i = 1; i < list.Length; i += 2)
			{
				list[i] = (int)(list[i] * value) + v;
				v = list[i];
			}

			list[list.Length - 1] = 10000;
		}

		/// <summary>
		/// Selection sort of id/value pairs by the second value, ascending; ties keep input order
		/// because of the strict less-than, so [7,30, 8,10] becomes [8,10, 7,30].
		/// </summary>
		int[] SortListBySecondValue(int[] list)
		{
			int length = list.Length;
			int[] result = new int[length];
			bool[] free = new bool[length / 2];
			for (int j = 0; j < length / 2; j++)
				free[j] = true;
			for (int i = 0; i < length; i += 2)
			{
				int minOffset = 0;  // 下一个小值的offset
				int minValue = int.MaxValue;  // 下一个小值
				for (int j = 1; j < length; j += 2)
				{
					if (free[j / 2] && list[j] < minValue)
					{
						minOffset = j;
						minValue = list[j];
					}
				}
				free[minOffset / 2] = false;
				result[i] = list[minOffset - 1];
				result[i + 1] = minValue;
			}
			return result;
		}

		bool CheckInOpenTime(int offsetMillisecond)
		{
			DateTime now = DateTime.Now.AddMilliseconds(offsetMillisecond);
			// Milliseconds since local midnight of the shifted time, e.g. 09:30 gives 34200000; a
			// window matches when open <= t < close.
			int t = now.Hour * 3600000 + now.Minute * 60000 + now.Second * 1000 + now.Millisecond;
			for (int i = 0; i < timeOpenCloseList.Length; i += 2)
			{
				if (timeOpenCloseList[i] <= t && timeOpenCloseList[i + 1] > t)
					return true;
			}
			return false;
		}

		int GetDeltaTimeToOpen()
		{
			DateTime now = DateTime.Now;
			int t = now.Hour * 3600000 + now.Minute * 60000 + now.Second * 1000 + now.Millisecond;
			for (int i = 0; i < timeOpenCloseList.Length; i += 2)
			{
				if (timeOpenCloseList[i] > t)
					return timeOpenCloseList[i] - t;
				if (timeOpenCloseList[i + 1] > t)
					return 0;
			}
			return 24 * 3600000 - t + timeOpenCloseList[0];
		}

		void ZoneIntervalRebirthMonster_OnInit(InstanceZone zone)
		{
			Log.Error("ZoneIntervalRebirthMonster.ZoneIntervalRebirthMonster_OnInit");
			int i = 1;
			while (true)
			{
				// Flags bz01, bz02 and so on are collected until the first missing name, so a gap
				// in numbering ends the list.
				InstanceFlag item = getFlag(string.Format("bz{0:00}", i++));
				if (item == null)
					break;
				freePointList.Add(item);
			}
		}

		void ZoneIntervalRebirthMonster_OnUnitDead(InstanceZone zone, InstanceUnit obj, InstanceUnit attacker)
		{
			int index = monsterList.FindIndex(unit => obj == unit);
			if (index < 0)
				return;
			freePointList.Add(usingPointList[index]);
			usingPointList.RemoveAt(index);
			monsterList.RemoveAt(index);
			// Checks the moment the respawn would fire, not now, so a death shortly before closing
			// starts the poll instead of a delayed spawn.
			if (CheckInOpenTime(createMonsterIntervalMS) == false)
			{
				if (timeTask != null)
					return;
				timeTask = AddTimePeriodicMS(30000, WaitOpenTime);
			}
			else
				DelayCall(createMonsterIntervalMS, TryCreateMonster);
		}

		void DelayCall(int delayMS, TickHandler handler)
		{
			// DateTime ticks are 100 ns, so milliseconds times 10000; the one-second poll means
			// the handler fires up to about a second after the delay ends.
			long endTicks = DateTime.Now.Ticks + delayMS * 10000L;
			AddTimePeriodicMS(1000, (TimeTaskMS task) => {
				if (DateTime.Now.Ticks > endTicks)
				{
					task.Stop();
					handler(null);
				}
			});
		}

		void WaitOpenTime(TimeTaskMS task)
		{
			if (CheckInOpenTime(0))
			{
				timeTask.Stop();
				timeTask = null;
				TryCreateAllMonster(null);
			}
		}

		void TryCreateAllMonster(TimeTaskMS task)
		{
			if (monsterList.Count >= maxMonsterNum)
				return;
			int num = maxMonsterNum - monsterList.Count;
			Log.Error("ZoneIntervalRebirthMonster TryCreateAllMonster will create count=" + num);
			// Each call may spawn nothing (no id, no free flag, AddUnit returning null), so fewer
			// than num monsters can appear.
			while (--num >= 0)
				TryCreateMonster(null);
		}

		void TryCreateMonster(TimeTaskMS task)
		{
			if (monsterList.Count >= maxMonsterNum)
				return;
			// Roll 0 to 9999 picks the first pair whose threshold is at least the roll: with
			// thresholds 2500 and 10000, rolls up to 2500 pick the first id.
			int roll = RandomN.Next(0, 10000);
			int monsterId = 0;
			for (int i = 1; i < monsterIdProbabilityList.Length; i += 2)
			{
				if (roll <= monsterIdProbabilityList[i])
				{
					monsterId = monsterIdProbabilityList[i - 1];
					break;
				}
			}
			if (monsterId == 0)
				return;

			// With every usable flag taken there is no point to spawn at, so nothing spawns this time.
			if (freePointList.Count == 0)
				return;

			int pointIndex = RandomN.Next(0, freePointList.Count);
			InstanceFlag point = freePointList[pointIndex];
			// Random facing between 0 and 6.28 radians; the flag moves to the using list only if
			// AddUnit returned a unit.
			InstanceUnit monster = AddUnit(monsterId, null, 1, 0, point.X, point.Y, (float)RandomN.NextDouble() * 6.28f, false);
			if (monster != null)
			{
				monsterList.Add(monster);
				freePointList.RemoveAt(pointIndex);
				usingPointList.Add(point);
				Log.Error("ZoneIntervalRebirthMonster createMonster count=" + monsterList.Count);
			}
		}
	}
}
