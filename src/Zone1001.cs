/*
 * Scene registered for zone 1001 whose constructor queues a zone task that raises a test
 * message-box event.
 */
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

namespace XmdsCommonZone.Zones
{
    [XmdsExtensionZone(1001)]
    public class Zone1001 : XmdsServerScene
    {
        public Zone1001(TemplateManager templates, InstanceZoneListener listener, CommonAI.Zone.ZoneEditor.SceneData data, CommonAI.Data.GSCreateAreaData gsData, string bindGameSrvId) : base(templates, listener, data, gsData, bindGameSrvId, 11)
        {
            // The event is sent from a queued task, so it goes out when the zone runs that task,
            // not during construction.
            queueTask((InstanceZone z) =>
            {
                queueEventInternal(new TestMessageBox("我是子类Zone1001"));
            });
        }
    }
}
