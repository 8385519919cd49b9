/*
 * Checks licence activation against a local HttpListener that refuses every request with 404 and a
 * refusal body. It counts requests so each test can tell whether the service went to the network
 * at all. The constructor points the service at this server through PHOTOCONVERTER_VERIFY_URL, and
 * Dispose clears the variable and closes the server.
 */
using System.Net;
using System.Text;
using PhotoConverter.Core;

namespace PhotoConverter.Tests;

/// <summary>Runs against a local server that refuses every key, as the licence server does a key it doesn't know.</summary>
public sealed class LicenseTests : IDisposable
{
    private readonly HttpListener _server = new();
    private int _requests;

    public LicenseTests()
    {
        TestSetup.ResetFiles();
        // Picks a random loopback port from 20000 to 59999 for each instance.
        var port = new Random().Next(20000, 60000);
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        Environment.SetEnvironmentVariable("PHOTOCONVERTER_VERIFY_URL", $"http://127.0.0.1:{port}/verify");
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                var context = await _server.GetContextAsync();
                // The counter is updated with Interlocked because this loop runs on a pool thread
                // while the test reads it.
                Interlocked.Increment(ref _requests);
                context.Response.StatusCode = 404;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"success\":false,\"message\":\"That license does not exist for the provided product.\"}"));
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PHOTOCONVERTER_VERIFY_URL", null);
        _server.Close();
    }

    [Fact]
    public async Task BlankKeyFailsWithoutARequest()
    {
        var result = await new GumroadLicenseService(_ => { }).ActivateKeyAsync("   ");

        Assert.False(result.Success);
        Assert.Equal(0, _requests);
    }

    [Fact]
    public async Task RefusedKeyLeavesFreeAndSavesNothing()
    {
        var service = new GumroadLicenseService(_ => { });

        var result = await service.ActivateKeyAsync("ABCD-1234");

        Assert.False(result.Success);
        Assert.Contains("wasn't accepted", result.Message);
        Assert.Equal(1, _requests);
        Assert.False(service.IsPro);
        Assert.False(File.Exists(AppPaths.LicenseFile));
    }

    [Fact]
    public async Task EditedLicenceRecordLoadsAsNotPro()
    {
        // Writes a record of a base64 key, a dot and a tag that does not match. The service must
        // reject it locally, so it stays free, restore fails, and no request is sent.
        File.WriteAllText(AppPaths.LicenseFile, Convert.ToBase64String(Encoding.UTF8.GetBytes("ABCD-1234")) + ".bm90IGEgdGFn");
        var service = new GumroadLicenseService(_ => { });

        await service.InitializeAsync();

        Assert.False(service.IsPro);
        Assert.False((await service.RestoreAsync()).Success);
        Assert.Equal(0, _requests);
    }
}
