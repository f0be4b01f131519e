// Stand-in of the game server's engine (CommonAI, CommonLang): templates, scene data, game
// server data, zone events, the logger and the skill plug-in's battle functions, no more.
using System;
using System.Collections.Generic;
using CommonAI.Zone.Instance;

namespace CommonAI.Zone
{
    public class TemplateManager
    {
        private readonly Dictionary<int, UnitInfo> mUnits = new Dictionary<int, UnitInfo>();

        public void AddUnit(UnitInfo info)
        {
            mUnits[info.ID] = info;
        }

        public UnitInfo GetUnit(int templateID)
        {
            UnitInfo info;
            mUnits.TryGetValue(templateID, out info);
            return info;
        }
    }

    public class UnitInfo
    {
        public enum UnitType
        {
            Player,
            Monster,
        }

        public int ID;
        public UnitType UType;
    }

    public class ItemTemplate
    {
        public int ID;
    }

    public abstract class ZoneEvent
    {
    }

    public class TestMessageBox : ZoneEvent
    {
        public readonly string Message;

        public TestMessageBox(string message)
        {
            Message = message;
        }
    }
}

namespace CommonAI.Zone.ZoneEditor
{
    public class SceneData
    {
        public class FlagData
        {
            public float X;
            public float Y;
        }

        // The scene's flags by name.
        public readonly Dictionary<string, FlagData> Flags = new Dictionary<string, FlagData>();

        public void AddFlag(string name, float x, float y)
        {
            Flags[name] = new FlagData { X = x, Y = y };
        }
    }
}

namespace CommonAI.Data
{
    public class GSCreateAreaData
    {
        public int value1;
        public int value2;
    }
}

namespace CommonAI.data
{
    // The skill plug-in's battle functions: each gives its target a buff of that function.
    public class BattleFunction
    {
        public const int BuffTimeMS = 20000;

        private static readonly BattleFunction sInstance = new BattleFunction();

        public static BattleFunction GetInstance()
        {
            return sInstance;
        }

        public void TriggrBattleFunction(int eventID, InstanceUnit attacker, InstanceUnit target)
        {
            target.AddBuff(new InstanceUnit.BuffState(target, eventID, BuffTimeMS));
        }
    }
}

namespace CommonLang.Log
{
    public class Logger
    {
        public readonly List<string> Lines = new List<string>();

        public void Error(string message)
        {
            Lines.Add(message);
            Console.Error.WriteLine("ERROR " + message);
        }
    }
}
