/*
 * Runs the cloud stub in process on a loopback port and drives real ServerLink clients through
 * registration, going online and an assistance request between a HostService and a
 * ControllerService. Everything started is added to _owned and disposed in reverse order after
 * each test. Test parallelisation is turned off for the whole assembly, since these tests load and
 * save device identities on disk through DeviceIdentity.Load.
 */
using Microsoft.AspNetCore.Builder;
using RdpAssist.Client.Controller;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Client.Net;
using RdpAssist.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RdpAssist.Tests;

/// <summary>客户端经云端替身（进程内，127.0.0.1）注册、上线、发起协助。</summary>
public sealed class CloudJobTests : IAsyncLifetime
{
    /// <summary>
    /// Disposed last-in first-out, so client links close before the stub app they connect to, which
    /// is added first.
    /// </summary>
    private readonly List<IAsyncDisposable> _owned = [];
    private string _url = "";

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(AppPaths.Root);
        // Port 0 lets the system pick a free port; the bound address is read back from the running
        // app.
        _url = await StartStubAsync("http://127.0.0.1:0");
    }

    public async Task DisposeAsync()
    {
        for (var i = _owned.Count - 1; i >= 0; i--) await _owned[i].DisposeAsync();
    }

    private async Task<string> StartStubAsync(string url)
    {
        var app = CloudStub.CloudStub.Create(["--urls", url]);
        await app.StartAsync();
        _owned.Add(app);
        // After StartAsync, Urls holds the resolved address, including the actual port chosen for
        // port 0.
        return app.Urls.First();
    }

    /// <summary>
    /// Waits up to 15 seconds for the first successful StatusChanged event. When no provider is
    /// passed, the verify-hash provider returns null and the host info comes from default
    /// HostSettings.
    /// </summary>
    private async Task<ServerLink> OnlineAsync(DeviceIdentity identity, Func<string?>? verifyHash = null, HostSettingsInfo? host = null)
    {
        var link = new ServerLink(_url, identity, verifyHash ?? (() => null), () => host ?? new HostSettings().ToInfo());
        _owned.Add(link);
        // Continuations run asynchronously, so the test does not resume inside the link's event
        // callback.
        var online = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        link.StatusChanged += (ok, text) => { if (ok) online.TrySetResult(text); };
        await link.StartAsync();
        Assert.Equal("已连接云端", await online.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        return link;
    }

    [Fact]
    public async Task Registers_goes_online_and_keeps_its_code_across_starts_until_the_server_forgets_it()
    {
        string code;
        Guid id;
        using (var first = DeviceIdentity.Load(_url))
        {
            Assert.False(first.IsRegistered);
            await using var link = await OnlineAsync(first);
            // Taken out of _owned because await using already disposes this link at the end of the
            // block.
            _owned.Remove(link);
            code = link.DeviceCode!;
            id = first.DeviceId;
            // The server-assigned device code is nine digits.
            Assert.Matches("^[0-9]{9}$", code);
        }

        using (var again = DeviceIdentity.Load(_url))
        {
            Assert.True(again.IsRegistered);
            var link = await OnlineAsync(again);
            // A second load of the saved identity comes online with the same id and device code.
            Assert.Equal((id, code), (again.DeviceId, link.DeviceCode));
        }

        // 同一地址上换一个全新的云端：它不认识本设备，客户端重新注册一次后上线
        var port = new Uri(_url).Port;
        // Disposes both the links and the old stub, so the port is free again.
        await DisposeAsync();
        // Cleared so that the disposal at the end of the test does not dispose these objects a
        // second time.
        _owned.Clear();
        // Reusing the port keeps _url valid for the new stub, whose state starts empty.
        await StartStubAsync($"http://127.0.0.1:{port}");
        using var later = DeviceIdentity.Load(_url);
        Assert.True(later.IsRegistered);
        await OnlineAsync(later);
        // The identity still counts as registered locally, but coming online changed its DeviceId,
        // so the client registered again with the new stub.
        Assert.NotEqual(id, later.DeviceId);
    }

    private sealed record Pair(ControllerService Controller, HostService Host, DeviceIdentity HostIdentity, List<IncomingRequest> Asked, TaskCompletionSource Finished);

    private async Task<Pair> PairAsync(HostSettings settings, ConsentChoice answer)
    {
        var hostId = DeviceIdentity.Load(_url);
        var ctrlId = DeviceIdentity.Load(_url);
        // The host publishes a hash of the fixed verify code 246810 bound to its device code, so a
        // controller has to send that code; the provider returns null until a device code exists.
        var hostLink = await OnlineAsync(hostId,
            () => hostId.DeviceCode is { } c ? VerifyCode.Hash(c, "246810") : null, settings.ToInfo());
        var asked = new List<IncomingRequest>();
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // AskConsent records each request and answers with the fixed choice; AllFinished lets a
        // test wait until the host has cleaned up.
        var host = new HostService(hostLink, () => settings)
        {
            AskConsent = (req, _, _) => { asked.Add(req); return Task.FromResult(answer); },
            AllFinished = () => finished.TrySetResult(),
        };
        var controller = new ControllerService(await OnlineAsync(ctrlId));
        return new Pair(controller, host, hostId, asked, finished);
    }

    [Fact]
    public async Task A_request_reaches_the_host_and_its_refusal_reaches_the_controller()
    {
        var p = await PairAsync(new HostSettings { StayOnlineWhenLocked = true }, ConsentChoice.Reject);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            p.Controller.ConnectAsync(VerifyCode.FormatDeviceCode(p.HostIdentity.DeviceCode!), " 246810 ", _ => { }));

        Assert.Equal("对方拒绝了协助请求", ex.Message);
        Assert.False(Assert.Single(p.Asked).ByLongPassword);
        // Busy is checked only after the host reports that all work is finished.
        await p.Finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(p.Host.Busy || p.Controller.Busy);
    }

    [Fact]
    public async Task A_wrong_secret_is_refused_before_the_host_is_asked()
    {
        var p = await PairAsync(new HostSettings { StayOnlineWhenLocked = true }, ConsentChoice.Control);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            p.Controller.ConnectAsync(p.HostIdentity.DeviceCode!, "135790", _ => { }));

        Assert.Equal("验证码或密码错误", ex.Message);
        // An empty list shows the secret was rejected before the consent callback ran.
        Assert.Empty(p.Asked);
    }

    [Fact]
    public async Task A_long_password_without_consent_skips_the_window_and_a_failed_setup_reaches_the_controller()
    {
        var settings = new HostSettings { StayOnlineWhenLocked = true, LongPasswordHash = PasswordHash.Create("long-password-1") };
        var p = await PairAsync(settings, ConsentChoice.Reject);

        // 这台机器不是 Windows，准备临时账号必然失败：主机以“忙”拒绝，并说明原因
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            p.Controller.ConnectAsync(p.HostIdentity.DeviceCode!, "long-password-1", _ => { }));

        // StartsWith because the message goes on with the host's stated reason.
        Assert.StartsWith("对方电脑无法开始协助", ex.Message);
        // With these settings, a matching long password bypasses AskConsent even though its answer
        // would have been Reject.
        Assert.Empty(p.Asked);
    }
}
