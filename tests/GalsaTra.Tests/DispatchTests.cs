using System;
using System.Collections.Generic;
using GalsaTra;
using GalsaTra.App.Areas.Dispatch;
using GalsaTra.App.Services;
using GalsaTra.App.Services.AgentHost;
using Xunit;
using static GalsaTra.Tests.AccountPagesTests;

namespace GalsaTra.Tests;

// An agent's coworking order, signed with this computer's device key, and its audit, against the
// cloud stand-in, with the coworking services joined as the live app joins them.
[Collection("GalsaTra environment")]
public class DispatchTests
{
    static Dictionary<string, object> Call(string tool, string args)
    {
        string r = AgentMcpServer.HandleToolCallForTest("{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}}");
        var content = MiniJson.Arr(MiniJson.Obj(MiniJson.ParseObject(r)!, "result"), "content")!;
        return MiniJson.ParseObject(MiniJson.Str((Dictionary<string, object>)content[0], "text")) ?? new Dictionary<string, object>();
    }

    /// <summary>Signed in on the stand-in with the project "shop", the coworking services attached
    /// to a hub and the MCP bridge started; an agent of the session proposes a task for Ann's
    /// computer. The body gets the hub and the proposal's answer.</summary>
    static void Proposed(Action<ServiceHub, Dictionary<string, object>> body) => AccountPagesTests.SignedIn((cloud, code, root) =>
    {
        string token = GalsaTra.App.CoreBoot.Session!.Token;
        Assert.True(System.Threading.Tasks.Task.Run(() => AuthClient.ProjectsAdd(token, "shop", "", "Shop", "ftp.galsatra.test", "FTP", "/", "ws-1").Ok).GetAwaiter().GetResult());
        var hub = new ServiceHub(false);
        CoworkingWiring.Attach(hub);
        AgentControlBridge.BearerProvider = () => token;
        try
        {
            Assert.True(AgentControlBridge.Start());
            var answer = System.Threading.Tasks.Task.Run(() =>
            {
                var open = Call("open_project", "{\"project_name\":\"shop\",\"changelog\":\"check the sitemap\",\"policy_ack\":true}");
                string gid = MiniJson.Str(MiniJson.Obj(MiniJson.Obj(open, "grant"), "grant"), "grant_id");
                return Call("coworking_propose_task", "{\"grant_id\":\"" + gid + "\",\"delivery\":\"remote_agent\",\"to\":\"Ann Test\",\"title\":\"Check sitemap urls\",\"objective\":\"Check that every url in sitemap.xml answers\",\"mode\":\"ANALYZE_ONLY\"}");
            }).GetAwaiter().GetResult();
            body(hub, answer);
        }
        finally
        {
            AgentControlBridge.Stop();
            AgentControlBridge.BearerProvider = null;
            AgentCapability.ResetForTest();
            ProjectMembership.ResetForTest();
            DispatchSigning.Signer = null;
            DispatchSigning.DevcertId = null;
            DispatchSigning.Register = null;
        }
    });

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ProposedTask_IsSignedWithThisComputersCertifiedKey_AndRecordsItsExactPrompt() => Proposed((hub, answer) =>
    {
        // The cloud certified this computer's key, checked the signature over the order and made the task.
        Assert.Equal("", MiniJson.Str(answer, "error"));
        string task = MiniJson.Str(MiniJson.Obj(answer, "data"), "task_id");
        Assert.True(AgentTaskStore.IsTaskRef(task));
        Assert.False(string.IsNullOrEmpty(DispatchSigning.DevcertId!()));

        var panel = new AgentTaskPanel(hub.TryGet<AgentTaskStore>()!, "shop", task);
        Pump(() => panel.Audit != null);
        Assert.Equal("Waiting for a permission decision", panel.View.Model.Rows().Find(r => r.Key == AgentTaskTexts.Status).Value);
        panel.Audit!.InstructionButton!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Pump(() => panel.Audit.Pending.IsCompleted && panel.Audit.Shown!.IsVisible);
        Assert.Contains("Objective: Check that every url in sitemap.xml answers", panel.Audit.Shown!.Text);
    });

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AgentTaskAudit_ApproveIsRecordedWithItsReason_AndASecondAnswerIsRefused() => Proposed((hub, answer) =>
    {
        string task = MiniJson.Str(MiniJson.Obj(answer, "data"), "task_id");
        var panel = new AgentTaskPanel(hub.TryGet<AgentTaskStore>()!, "shop", task);
        Pump(() => panel.Audit != null);
        var audit = panel.Audit!;
        Assert.NotNull(audit.ApproveButton);

        audit.AskDecision("GRANT");
        audit.DecisionReasonBox!.Text = "the sitemap check is safe";
        audit.Confirm();
        Pump(() => audit.DecisionDone.IsCompleted && audit.DecisionResult!.Text != null);
        Assert.StartsWith("Approved.", audit.DecisionResult!.Text);

        string instruction = audit.Model.Permission!.RequestInstructionId!;
        var again = AgentTaskAuditView.PermissionDecider!("shop", task, instruction, "DENY", "changed my mind");
        Assert.Equal("This request was already decided.", again[1]);

        var reread = new AgentTaskPanel(hub.TryGet<AgentTaskStore>()!, "shop", task);
        Pump(() => reread.Audit != null);
        Assert.Equal("GRANTED", reread.Audit!.Model.Permission!.State);
        Assert.Contains(reread.Audit.Model.Permission.History, h => h.Contains("GRANTED") && h.Contains("Ann Test"));
    });
}
