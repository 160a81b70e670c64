/*
 * Joins the agent-task audit to the coworking client of a live session. The store it registers
 * reads a task's Detail (the task as GalsaTra persisted it), who ordered it (the audit record) and
 * its exact prompt; the audit view's archive views and its Approve/Deny answers go through the
 * same client, with the server checking every permission. Sample mode has no client, so nothing is
 * registered there and no entry offers the panel.
 */
using System;
using GalsaTra.App.Services;
using GalsaTra.App.Services.AgentHost;

namespace GalsaTra.App.Areas.Dispatch;

public static class AgentTaskWiring
{
    public static AgentTaskStore Attach(IServiceHub hub, CoworkingClient client)
    {
        var store = new AgentTaskStore((site, task) => client.Task(site, task)?.ToJsonString())
        {
            Audit = (site, task) => client.Audit(site, task)?.ToJsonString(),
            Prompt = (site, task, record) => AgentTaskStore.PromptOf(() => client.AuditPrompt(site, task, record)),
        };
        AgentTaskAuditView.SectionReader = (site, task, section, record, reason)
            => AgentAuditViewText.Read(() => client.AuditView(site, task, section, record, reason), section);
        // One idempotency key per answer, so a resent answer is recorded once.
        AgentTaskAuditView.PermissionDecider = (site, task, instruction, decision, reason)
            => AgentAuditViewText.Decide(() => client.DecidePermission(site, task, instruction, decision, reason, Guid.NewGuid().ToString("N")));
        hub.Register(store);
        return store;
    }
}
