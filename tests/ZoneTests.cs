/*
 * Checks each scene zone end to end through the host's own FindZoneType and CreateZone, with the
 * test class acting as the listener that records every event the zone raises. Each test builds a
 * fresh zone with its own unit templates and bz flags, then adds units and items and drives the
 * clock in whole 1000 ms steps through Run. A few tests also sleep in real time, and one takes its
 * opening time from DateTime.Now. Assertions read back what the engine exposes: refused adds as
 * null, buffs counted by function id, living monsters, log lines and recorded events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonAI.Data;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using XmdsCommonServer.Plugin.Scene;
using XmdsCommonZone.Example;
using XmdsCommonZone.Zones;
using Xunit;

namespace XmdsCommonZone.Tests
{
    public class ZoneTests : InstanceZoneListener
    {
        /// <summary>
        /// OTHER_MONSTER_ID is a second monster template, so tests can tell capped or weighted ids
        /// from others; FIGHT and INVINCIBLE equal the EventID values 10002 and 10010.
        /// </summary>
        const int OTHER_MONSTER_ID = 1220102;
        const int FIGHT = 10002;
        const int INVINCIBLE = 10010;

        /// <summary>
        /// xUnit builds a new instance for each test, so this list starts empty in every test and
        /// holds events in the order they were raised.
        /// </summary>
        readonly List<ZoneEvent> mEvents = new List<ZoneEvent>();

        void InstanceZoneListener.onEventHandler(ZoneEvent e)
        {
            mEvents.Add(e);
        }

        // Creates the zone of the scene as the host does, with bz flags at (i * 10, i * 10).
        XmdsServerScene Create(int sceneId, GSCreateAreaData gsData, params int[] flags)
        {
            TemplateManager templates = new TemplateManager();
            templates.AddUnit(new UnitInfo { ID = Program.PLAYER_ID, UType = UnitInfo.UnitType.Player });
            templates.AddUnit(new UnitInfo { ID = Program.MONSTER_ID, UType = UnitInfo.UnitType.Monster });
            templates.AddUnit(new UnitInfo { ID = OTHER_MONSTER_ID, UType = UnitInfo.UnitType.Monster });
            SceneData data = new SceneData();
            foreach (int i in flags)
            {
                // The format pads to two digits: flag 1 becomes bz01 at (10, 10) and flag 4
                // becomes bz04 at (40, 40).
                data.AddFlag(string.Format("bz{0:00}", i), i * 10, i * 10);
            }
            // An unknown scene id gives a null type, and Activator.CreateInstance then throws
            // ArgumentNullException.
            return Program.CreateZone(Program.FindZoneType(sceneId), templates, data, gsData, this);
        }

        static InstanceUnit Add(InstanceZone zone, int templateID)
        {
            // Every unit, player or monster, enters at (0, 0) with force 1, so tests that check
            // positions rely on the zone placing monsters itself.
            return zone.AddUnit(templateID, null, 1, 0, 0, 0, 0, false);
        }

        static InstanceItem AddItem(InstanceZone zone, int id)
        {
            return zone.AddItem(new ItemTemplate { ID = id });
        }

        /// <summary>
        /// Each step runs queued tasks, counts buffs down, then fires timed tasks that are due.
        /// </summary>
        static void Run(InstanceZone zone, int seconds)
        {
            for (int i = 0; i < seconds; i++)
            {
                zone.Update(1000);
            }
        }

        /// <summary>
        /// AddBuff never merges buffs, so a unit can hold several with the same id and the count
        /// can exceed 1.
        /// </summary>
        static int Buffs(InstanceUnit unit, int functionID)
        {
            return unit.Buffs.Count(buff => buff.FunctionID == functionID);
        }

        static List<InstanceUnit> LivingMonsters(InstanceZone zone)
        {
            // KillUnit only marks a unit dead and leaves it in Units, so dead monsters must be
            // filtered out here.
            return zone.Units.Where(unit => unit.IsMonster && !unit.IsDead()).ToList();
        }

        [Fact]
        public void Host_FindsAndCreatesEachZoneBySceneId()
        {
            foreach (int sceneId in new int[] { 1001, 12201, 80001, 91002 })
            {
                Assert.Equal("Zone" + sceneId, Create(sceneId, null).GetType().Name);
            }
            Assert.Null(Program.FindZoneType(80002));
            // Main returns 1 for a scene id with no zone, before creating anything.
            Assert.Equal(1, Program.Main(new string[] { "80002" }));
        }

        [Fact]
        public void Zone1001_SendsTestMessageBoxOnceQueuedTaskRuns()
        {
            XmdsServerScene zone = Create(1001, null);
            Assert.Empty(mEvents);
            // Tasks queued during creation run only on the next Update and are then cleared, so
            // the event must appear here and must not repeat after the second Update.
            zone.Update(1000);
            Assert.Equal("我是子类Zone1001", Assert.IsType<TestMessageBox>(Assert.Single(mEvents)).Message);
            zone.Update(1000);
            Assert.Single(mEvents);
        }

        [Fact]
        public void Zone12201_CapsMonstersAndFollowersFromAreaData()
        {
            // The test expects value1 3 to admit two MONSTER_ID units and value2 1 to admit one
            // FOLLOWER_ID item, while players, OTHER_MONSTER_ID and other item ids pass uncapped.
            XmdsServerScene zone = Create(12201, new GSCreateAreaData { value1 = 3, value2 = 1 });
            Assert.NotNull(Add(zone, Program.MONSTER_ID));
            Assert.NotNull(Add(zone, Program.MONSTER_ID));
            Assert.Null(Add(zone, Program.MONSTER_ID));
            Assert.NotNull(Add(zone, Program.PLAYER_ID));
            Assert.NotNull(Add(zone, OTHER_MONSTER_ID));
            Assert.NotNull(AddItem(zone, Program.FOLLOWER_ID));
            Assert.Null(AddItem(zone, Program.FOLLOWER_ID));
            Assert.NotNull(AddItem(zone, 1));
        }

        [Fact]
        public void Zone12201_RemovalFreesRoom()
        {
            // With value1 2, one monster already fills the cap; removing it and the follower must
            // free both places without logging anything.
            XmdsServerScene zone = Create(12201, new GSCreateAreaData { value1 = 2, value2 = 1 });
            InstanceUnit monster = Add(zone, Program.MONSTER_ID);
            InstanceItem follower = AddItem(zone, Program.FOLLOWER_ID);
            Assert.Null(Add(zone, Program.MONSTER_ID));
            Assert.Null(AddItem(zone, Program.FOLLOWER_ID));
            zone.RemoveUnit(monster);
            zone.RemoveItem(follower);
            Assert.NotNull(Add(zone, Program.MONSTER_ID));
            Assert.NotNull(AddItem(zone, Program.FOLLOWER_ID));
            Assert.Empty(zone.Log.Lines);
        }

        [Fact]
        public void Zone12201_FlagNotifyRaisesFollowerCapAndLowersMonsterCap()
        {
            XmdsServerScene zone = Create(12201, new GSCreateAreaData { value1 = 3, value2 = 1 });
            // After notifications of 2 and then 1, the test expects a follower cap of two and a
            // monster cap of one, lower than the two that value1 3 admits at creation.
            zone.GSZoneFlagNotifyMsg(2);
            zone.GSZoneFlagNotifyMsg(1);
            Assert.NotNull(AddItem(zone, Program.FOLLOWER_ID));
            Assert.NotNull(AddItem(zone, Program.FOLLOWER_ID));
            Assert.Null(AddItem(zone, Program.FOLLOWER_ID));
            Assert.NotNull(Add(zone, Program.MONSTER_ID));
            Assert.Null(Add(zone, Program.MONSTER_ID));
        }

        [Fact]
        public void Zone12201_NoAreaDataLogsAndCapsNothing()
        {
            XmdsServerScene zone = Create(12201, null);
            Assert.Equal("Zone12201场景游戏服数据为空！", Assert.Single(zone.Log.Lines));
            for (int i = 0; i < 5; i++)
            {
                Assert.NotNull(Add(zone, Program.MONSTER_ID));
                Assert.NotNull(AddItem(zone, Program.FOLLOWER_ID));
            }
        }

        // bz03 is missing, so bz04 is never used; monster 1220102 has no weight.
        ZoneIntervalRebirthMonster CreateRebirthZone(int openMS, int intervalMS, int maxMonsterNum = 2)
        {
            // Flags 1, 2 and 4 give bz01 (10, 10), bz02 (20, 20) and bz04 (40, 40).
            ZoneIntervalRebirthMonster zone = (ZoneIntervalRebirthMonster)Create(80001, null, 1, 2, 4);
            // The open window runs from openMS to the end of the day, 86 400 000 ms; the id list
            // pairs each monster id with its weight.
            zone.InitSceneDataFromGameServer(new int[] { openMS, 24 * 3600000 }, new int[] { OTHER_MONSTER_ID, 0, Program.MONSTER_ID, 5 }, intervalMS, maxMonsterNum);
            return zone;
        }

        static void AssertFilledAtFirstFlags(InstanceZone zone)
        {
            List<InstanceUnit> monsters = LivingMonsters(zone);
            Assert.Equal(2, monsters.Count);
            Assert.All(monsters, monster => Assert.Equal(Program.MONSTER_ID, monster.Info.ID));
            // X values of 10 and 20 sum to 30, so the two monsters stand at bz01 and bz02 in
            // either order; a monster at bz04 would make the sum 50 or 60.
            Assert.Equal(30, monsters[0].X + monsters[1].X);
        }

        [Fact]
        public void Zone80001_FillsUnbrokenRunOfFlagsWithWeightedIdsInsideOpenWindow()
        {
            ZoneIntervalRebirthMonster zone = CreateRebirthZone(0, 0);
            // The test expects the zone to be filled right after InitSceneDataFromGameServer,
            // before any Update, and still filled after 60 s.
            AssertFilledAtFirstFlags(zone);
            Run(zone, 60);
            AssertFilledAtFirstFlags(zone);

            // Three monsters wanted but two usable flags: the scene fills what it can.
            AssertFilledAtFirstFlags(CreateRebirthZone(0, 0, 3));
        }

        [Fact]
        public void Zone80001_RespawnsAtFreedFlagAfterInterval()
        {
            ZoneIntervalRebirthMonster zone = CreateRebirthZone(0, 300);
            InstanceUnit dead = LivingMonsters(zone)[0];
            zone.KillUnit(dead, null);
            // One second of zone clock already exceeds the 300 ms interval, yet the test expects
            // no respawn yet; only after sleeping 400 ms of real time does the next Update refill.
            Run(zone, 1);
            Assert.Single(LivingMonsters(zone));
            Thread.Sleep(400);
            Run(zone, 1);
            AssertFilledAtFirstFlags(zone);
            // The survivor stays ahead in Units and the new monster is appended after it, so index
            // 1 is the respawned one, standing where the dead one stood.
            Assert.Equal(dead.X, LivingMonsters(zone)[1].X);
        }

        [Fact]
        public void Zone80001_WaitsForOpeningTime()
        {
            // The opening time is 300 ms after the current time of day, and the 400 ms sleep
            // passes it.
            ZoneIntervalRebirthMonster zone = CreateRebirthZone((int)DateTime.Now.TimeOfDay.TotalMilliseconds + 300, 0);
            Assert.Empty(LivingMonsters(zone));
            Thread.Sleep(400);
            Run(zone, 29);
            Assert.Empty(LivingMonsters(zone));
            // The test expects nothing through 29 updates after opening and the fill on the 30th.
            Run(zone, 1);
            AssertFilledAtFirstFlags(zone);
        }

        [Fact]
        public void Zone91002_GivesInvincibilityOnEntryAndRebirth()
        {
            XmdsServerScene zone = Create(91002, null);
            InstanceUnit player = Add(zone, Program.PLAYER_ID);
            Assert.Equal(1, Buffs(player, INVINCIBLE));
            Run(zone, 30);
            Assert.Equal(0, Buffs(player, INVINCIBLE));
            // KillUnit leaves buffs alone, so the second invincibility buff must come from the
            // rebirth itself.
            zone.KillUnit(player, null);
            zone.RebirthUnit(player);
            Assert.Equal(1, Buffs(player, INVINCIBLE));
        }

        [Fact]
        public void Zone91002_FirstPlayerStartsFightBuffCountdown()
        {
            XmdsServerScene zone = Create(91002, null);
            InstanceUnit first = Add(zone, Program.PLAYER_ID);
            Run(zone, 30);
            InstanceUnit second = Add(zone, Program.PLAYER_ID);
            // The first player joined 59 s ago and the second 29 s ago; the fight buff must come
            // on the 60th second counted from the first player.
            Run(zone, 29);
            Assert.Equal(0, Buffs(first, FIGHT) + Buffs(second, FIGHT));
            Run(zone, 1);
            Assert.Equal(1, Buffs(first, FIGHT) + Buffs(second, FIGHT));
        }

        [Fact]
        public void Zone91002_KeepsOneFightBuffAndPassesItOnWhenItEnds()
        {
            XmdsServerScene zone = Create(91002, null);
            InstanceUnit first = Add(zone, Program.PLAYER_ID);
            InstanceUnit second = Add(zone, Program.PLAYER_ID);
            Run(zone, 60);
            InstanceUnit holder = Buffs(first, FIGHT) == 1 ? first : second;
            InstanceUnit other = holder == first ? second : first;
            // Buffs count down before timed tasks run, so a 20 000 ms buff given during an update
            // holds for 19 more updates and ends on the 20th, when the test expects it to pass to
            // the other player in that same update.
            for (int i = 0; i < 19; i++)
            {
                Run(zone, 1);
                Assert.Equal(1, Buffs(holder, FIGHT));
                Assert.Equal(0, Buffs(other, FIGHT));
            }
            Run(zone, 1);
            Assert.Equal(0, Buffs(holder, FIGHT));
            Assert.Equal(1, Buffs(other, FIGHT));
        }
    }
}
