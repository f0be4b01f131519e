// The host's part of the game server, and no more: it finds a zone by its scene id, creates it,
// hands it the game server's data, lets players and monsters in and runs its clock.
using System;
using System.Reflection;
using CommonAI.Data;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using XmdsCommonServer.Plugin.Scene;
using XmdsCommonZone.Zones;

namespace XmdsCommonZone.Example
{
    public class Program : InstanceZoneListener
    {
        public const int PLAYER_ID = 1;
        public const int MONSTER_ID = 1220101;
        public const int FOLLOWER_ID = 320009;

        /// <summary>
        /// Scans only the assembly that defines XmdsServerScene, so a zone class in another
        /// assembly is never found. It returns the first type whose attribute matches, or null. If
        /// two zones share a scene id, the one returned follows GetTypes order, which is not fixed.
        /// </summary>
        public static Type FindZoneType(int sceneId)
        {
            foreach (Type type in typeof(XmdsServerScene).Assembly.GetTypes())
            {
                XmdsExtensionZoneAttribute attribute = type.GetCustomAttribute<XmdsExtensionZoneAttribute>();
                if (attribute != null && attribute.SceneID == sceneId)
                {
                    return type;
                }
            }
            return null;
        }

        public static XmdsServerScene CreateZone(Type type, TemplateManager templates, SceneData data, GSCreateAreaData gsData, InstanceZoneListener listener)
        {
            // This binds to a public constructor that takes these five arguments in this order. A
            // zone type without one throws here.
            XmdsServerScene zone = (XmdsServerScene)Activator.CreateInstance(type, templates, listener, data, gsData, "game-server-1");
            // Init runs only after construction, so OnInit handlers that the zone's constructor
            // subscribed are called.
            zone.Init();
            return zone;
        }

        public void onEventHandler(ZoneEvent e)
        {
            TestMessageBox box = e as TestMessageBox;
            Console.WriteLine("event " + e.GetType().Name + (box != null ? ": " + box.Message : ""));
        }

        static void Report(string what, object added)
        {
            Console.WriteLine(what + ": " + (added != null ? "accepted" : "refused"));
        }

        public static int Main(string[] args)
        {
            // The scene id is required. Running with no arguments throws, and so does a value that
            // is not a number.
            int sceneId = int.Parse(args[0]);
            Type type = FindZoneType(sceneId);
            if (type == null)
            {
                Console.WriteLine("no zone for scene " + sceneId);
                return 1;
            }
            TemplateManager templates = new TemplateManager();
            templates.AddUnit(new UnitInfo { ID = PLAYER_ID, UType = UnitInfo.UnitType.Player });
            templates.AddUnit(new UnitInfo { ID = MONSTER_ID, UType = UnitInfo.UnitType.Monster });
            SceneData data = new SceneData();
            data.AddFlag("bz01", 10, 10);
            data.AddFlag("bz02", 20, 20);
            data.AddFlag("bz03", 30, 30);
            // The area data stays null unless both values are given, and the zone then gets null
            // rather than zeros.
            GSCreateAreaData gsData = null;
            if (args.Length >= 3)
            {
                gsData = new GSCreateAreaData { value1 = int.Parse(args[1]), value2 = int.Parse(args[2]) };
            }

            Console.WriteLine("scene " + sceneId + ": " + type.Name);
            XmdsServerScene zone = CreateZone(type, templates, data, gsData, new Program());
            ZoneIntervalRebirthMonster rebirthZone = zone as ZoneIntervalRebirthMonster;
            if (rebirthZone != null)
            {
                // One window open all day, monster 1220101 only, no respawn delay, at most 2 monsters.
                rebirthZone.InitSceneDataFromGameServer(new int[] { 0, 24 * 3600000 }, new int[] { MONSTER_ID, 1 }, 0, 2);
            }
            // The fourth argument goes out as a flag notice only after creation and after the
            // rebirth setup.
            if (args.Length >= 4)
            {
                zone.GSZoneFlagNotifyMsg(int.Parse(args[3]));
            }

            // This is declared outside the loops because the buff handlers capture the variable
            // itself. They print the second in which the buff arrives, so buffs given on entry
            // print 0.
            int second = 0;
            for (int i = 0; i < 2; i++)
            {
                string name = "player" + i;
                InstanceUnit player = zone.AddUnit(PLAYER_ID, name, 0, 1, 50 + i, 50, 0, false);
                Report(name, player);
                player.OnGotBuff += (InstanceUnit unit, InstanceUnit.BuffState buff) => Console.WriteLine(second + " s: " + name + " got buff " + buff.FunctionID);
            }
            for (int i = 0; i < 3; i++)
            {
                Report("monster " + MONSTER_ID, zone.AddUnit(MONSTER_ID, null, 1, 0, 60, 60 + i, 0, false));
            }
            for (int i = 0; i < 2; i++)
            {
                Report("item " + FOLLOWER_ID, zone.AddItem(new ItemTemplate { ID = FOLLOWER_ID }));
            }

            // These are 100 steps of 1000 ms each, which is 100 s of zone time run as fast as the
            // loop goes.
            for (second = 1; second <= 100; second++)
            {
                zone.Update(1000);
            }

            Console.WriteLine("after 100 s:");
            foreach (InstanceUnit unit in zone.Units)
            {
                string buffs = "";
                foreach (InstanceUnit.BuffState buff in unit.Buffs)
                {
                    buffs += " " + buff.FunctionID;
                }
                Console.WriteLine("unit " + unit.Info.ID + " " + unit.Info.UType + " at (" + unit.X + ", " + unit.Y + ") " + (unit.IsDead() ? "dead" : "alive") + ", buffs:" + buffs);
            }
            foreach (InstanceItem item in zone.Items)
            {
                Console.WriteLine("item " + item.Info.ID);
            }
            foreach (string line in zone.Log.Lines)
            {
                Console.WriteLine("log: " + line);
            }
            zone.Dispose();
            return 0;
        }
    }
}
