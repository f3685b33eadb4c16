/*
 * Hosts the subtitle service stand-in in the test process on a free loopback port and points the
 * app at it through JALVAVEL_SUBTITLE_API before AccountClient is first used. Scripted, when set,
 * answers the next request with that status instead, for the replies the stand-in never gives.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Jalvavel.Subtitle.Tests;

[CollectionDefinition("Service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

public sealed class ServiceFixture : IAsyncLifetime
{
    public static int Scripted;
    /// <summary>
    /// The test assembly has file version 1.0.0.0, so the stand-in offers it as a newer release.
    /// </summary>
    public static readonly string Release = typeof(ServiceFixture).Assembly.Location;
    private WebApplication? app;

    public async Task InitializeAsync()
    {
        app = SubtitleService.Build(["--urls", "http://127.0.0.1:0", "--user", "ana:secret", "--release", Release]);
        app.Use(async (context, next) =>
        {
            int status = Interlocked.Exchange(ref Scripted, 0);
            if (status == 0) await next();
            else context.Response.StatusCode = status;
        });
        await app.StartAsync();
        Environment.SetEnvironmentVariable("JALVAVEL_SUBTITLE_API", app.Urls.Single() + "/");
    }

    public async Task DisposeAsync() => await app!.DisposeAsync();
}
