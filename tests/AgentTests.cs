/*
 * Exercises AgentHost as the app starts it, against the shared server process. Each test starts an
 * agent, drives it through its Control client and stops it in a finally block. Status arrives
 * asynchronously, so tests wait for a matching status instead of reading one right after a
 * command.
 */
using RalneVex.Desktop.Models;
using RalneVex.Desktop.Services;
using RalneVex.Desktop.Viewer;
using Xunit;

namespace RalneVex.Desktop.Tests;

/// <summary>This PC's agent as App starts it: AgentHost finds the host stand-in beside the app.</summary>
[Collection("stubs")]
public class AgentTests(Stubs stubs)
{
    async Task<AgentHost> StartAsync()
    {
        var agent = new AgentHost();
        await agent.StartAsync(stubs.ServerUrl);
        return agent;
    }

    /// <summary>
    /// Polls until the client's latest status satisfies the predicate, so a test waits for the
    /// effect of its commands rather than whatever status arrived first; Stubs.Until gives up after
    /// 20 seconds.
    /// </summary>
    static async Task<AgentStatus> NextAsync(ControlClient c, Func<AgentStatus, bool> until)
    {
        await Stubs.Until(() => c.Latest is { } st && until(st));
        return c.Latest!;
    }

    [Fact]
    public async Task Started_as_the_app_starts_it_the_agent_runs_and_reports_its_id_and_passcode()
    {
        var agent = await StartAsync();
        try
        {
            Assert.Equal(AgentState.Running, agent.State);
            Assert.Equal("", agent.Message);
            Assert.False(agent.AttachedToService);
            var st = await NextAsync(agent.Control!, s => s.Connected);
            Assert.Matches("^[0-9]{9}$", st.ID);
            Assert.Matches("^[0-9]{6}$", st.AutoPasscode);
            Assert.True((await stubs.Admin.GetDeviceAsync(st.ID))!.Online);
        }
        finally { agent.Stop(); }
    }

    [Fact]
    public async Task Commands_change_the_next_status()
    {
        var agent = await StartAsync();
        try
        {
            var c = agent.Control!;
            await c.SetSharingAsync(false);
            await c.SetNameAsync("renamed-pc");
            await c.SetFixedPasscodeAsync("fixed-123");
            await c.SetPasscodeModeAsync("both");
            await c.AddControllerAsync("desk", "PUBKEY-0123456789ABCDEF");
            // Waits only for the controller added last. The asserts below expect the earlier
            // commands to show in that same status, so they rely on commands being applied in the
            // order sent.
            var st = await NextAsync(c, s => s.Controllers.Count > 0);

            Assert.False(st.Sharing);
            Assert.Equal("renamed-pc", st.Name);
            Assert.True(st.HasFixed);
            Assert.Equal("both", st.PasscodeMode);
            Assert.Equal("desk", st.Controllers.Single().Label);
            // The rename reaches the server separately from the local status, so the server's
            // record is polled until it carries the new name.
            await Stubs.Until(async () => (await stubs.Admin.GetDeviceAsync(st.ID))?.Name == "renamed-pc");

            await c.RemoveControllerAsync("PUBKEY-0123456789ABCDEF");
            // An empty string clears the fixed passcode; with none left, the mode is expected to
            // fall back from both to auto.
            await c.SetFixedPasscodeAsync("");
            await c.SetSharingAsync(true);
            st = await NextAsync(c, s => s.Controllers.Count == 0 && s.Sharing);
            Assert.False(st.HasFixed);
            Assert.Equal("auto", st.PasscodeMode);
        }
        finally { agent.Stop(); }
    }

    [Fact]
    public async Task A_refused_command_throws_its_reason()
    {
        var agent = await StartAsync();
        try
        {
            var c = agent.Control!;
            // Clearing the fixed passcode first makes fixed mode unavailable, so the refusal comes
            // back as InvalidOperationException carrying the agent's own reason text.
            await c.SetFixedPasscodeAsync("");
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => c.SetPasscodeModeAsync("fixed"));
            Assert.Equal("固定パスコードが設定されていません", e.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => c.DisconnectAsync("no-such-session"));
        }
        finally { agent.Stop(); }
    }

    [Fact]
    public async Task An_ask_is_listed_and_the_answer_lets_the_viewer_in_or_denies_it()
    {
        var agent = await StartAsync();
        var asks = new List<string>();
        // Collects the SIDs of every ask seen in any status, under a lock because the handler may
        // run on a different thread from the polling check.
        agent.StatusChanged += st => { lock (asks) asks.AddRange(st.Asks.Select(a => a.SID)); };
        try
        {
            var c = agent.Control!;
            await c.SetAllowAskAsync(true);
            var id = (await NextAsync(c, s => s.AllowAsk && s.Connected)).ID;

            // Both viewers send a passcode that does not match, so with asking allowed their entry
            // depends only on the answers given below.
            var yes = new RelayClient(stubs.ServerUrl, id, "wrong-pass", "");
            var no = new RelayClient(stubs.ServerUrl, id, "wrong-pass", "");
            string? okType = null, denied = null;
            yes.Ctrl += m => okType ??= m.GetProperty("t").GetString();
            no.Closed += why => denied = why;
            await yes.ConnectAsync();
            await no.ConnectAsync();
            await Stubs.Until(() => { lock (asks) return asks.Contains(yes.Sid) && asks.Contains(no.Sid); });

            await c.AnswerAskAsync(yes.Sid, true);
            await c.AnswerAskAsync(no.Sid, false);
            await Stubs.Until(() => okType != null && denied != null);

            Assert.Equal("auth_ok", okType);
            Assert.Equal("相手に断られました", denied);
            await NextAsync(c, s => s.Asks.Count == 0 && s.Sessions.Any(x => x.SID == yes.Sid));
            await yes.DisposeAsync();
            await no.DisposeAsync();
            await c.SetAllowAskAsync(false);
        }
        finally { agent.Stop(); }
    }

    [Fact]
    public async Task With_no_agent_to_find_the_start_fails()
    {
        // Moves the real host executable aside so FindAgent has nothing to return; the finally
        // block puts it back so the other tests in the collection still find it.
        var exe = AgentHost.FindAgent()!;
        File.Move(exe, exe + ".aside");
        try
        {
            // Starting still completes without throwing; the failure shows only in State, Message
            // and a null Control.
            var agent = await StartAsync();

            Assert.Null(AgentHost.FindAgent());
            Assert.Equal(AgentState.Failed, agent.State);
            Assert.Equal("RalneVex Host が見つかりません", agent.Message);
            Assert.Null(agent.Control);
        }
        finally { File.Move(exe + ".aside", exe); }
    }
}
