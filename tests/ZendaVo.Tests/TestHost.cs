using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZendaVo.Infrastructure.Data;
using ZendaVo.Presentation.Avalonia;

// The simulated devices keep their pairing on disk, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZendaVo.Tests;

/// <summary>The services as the app joins them (App.ConfigureServices), over a fresh migrated app.db.</summary>
public sealed class TestHost : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zendavo-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Keeps app data, backups and the simulated devices out of the user's folders.</summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // Application data resolves only to folders that exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Environment.SetEnvironmentVariable("ZENLEMEX_SIM_DIR", Path.Combine(Root, "sim"));
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PYTHONPATH", stubs);
    }

    public ServiceProvider Provider { get; }
    public IServiceScope Scope { get; }
    public string Dir { get; } = Path.Combine(Root, Guid.NewGuid().ToString("N"));

    public TestHost()
    {
        Directory.CreateDirectory(Dir);
        var services = new ServiceCollection();
        App.ConfigureServices(services, Dir);
        Provider = services.BuildServiceProvider();
        Scope = Provider.CreateScope();
        Get<AppDbContext>().Database.Migrate();
    }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        Scope.Dispose();
        Provider.Dispose();
        Directory.Delete(Dir, true);
    }
}
