// Stand-in of the game server's engine (XmdsCommonServer, XmdsCommonSkill): the scene base that
// the zones derive from, its attribute and the battle function ids, no more.
using System;
using CommonAI.Data;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;

namespace XmdsCommonServer.Plugin.Scene
{
    [AttributeUsage(AttributeTargets.Class)]
    public class XmdsExtensionZoneAttribute : Attribute
    {
        public readonly int SceneID;

        public XmdsExtensionZoneAttribute(int sceneId)
        {
            SceneID = sceneId;
        }
    }

    public class XmdsServerScene : InstanceZone
    {
        public XmdsServerScene(TemplateManager templates, InstanceZoneListener listener, SceneData data, GSCreateAreaData gsData, string bindGameSrvId, int randomSeed) : base(templates, listener, data, randomSeed)
        {
            baseInit(data, gsData);
        }

        protected virtual void baseInit(SceneData data, GSCreateAreaData gsData)
        {
        }

        public virtual void GSZoneFlagNotifyMsg(int value1)
        {
        }
    }
}

namespace XmdsCommonSkill.Plugin.FunctionEvent
{
    public class XmdsBattleFunctionEvent_10002
    {
        public const int EventID = 10002;
    }

    public class XmdsBattleFunctionEvent_10010
    {
        public const int EventID = 10010;
    }
}

// Namespaces that the zones import and take nothing from.
namespace CommonServer.Consts
{
}

namespace CommonServerPlugin.SceneScriptEngine
{
}

namespace CommonServerPlugin.Model
{
}

namespace XmdsCommonServer.Model
{
}

namespace XmdsCommonServer.Plugin.Scene.Components
{
}

namespace Model
{
}
