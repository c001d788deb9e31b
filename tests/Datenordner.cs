/*
 * Points the program's data folder at a new temporary folder before any test touches Datenbank,
 * so the tests never read or write a user's database. On Linux the application-data folder
 * follows XDG_CONFIG_HOME. The tests run one after another, as they share AppState.Aktuell.
 */
using System.Runtime.CompilerServices;
using Xunit;

// Alle Tests teilen sich AppState.Aktuell und eine Datenbank: nacheinander laufen lassen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELSjugend.Tests;

static class Datenordner
{
    public static readonly string Pfad = Path.Combine(Path.GetTempPath(), "leitstelle-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Setzen()
    {
        Directory.CreateDirectory(Pfad);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Pfad);
    }
}
