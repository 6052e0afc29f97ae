using System.Runtime.CompilerServices;

namespace MiriLio.Tests;

internal static class TestSetup
{
    /// <summary>Keeps every test's settings, credentials and logs out of the real profile.</summary>
    [ModuleInitializer]
    internal static void UseTempProfile()
    {
        var home = Directory.CreateTempSubdirectory("mirilio-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
    }
}

/// <summary>Tests that share the app's process-wide state (its singletons, its settings file,
/// MIRILIO_API_BASE, the service's pipe name) run one after another.</summary>
[CollectionDefinition("AppState")]
public sealed class AppStateCollection { }
