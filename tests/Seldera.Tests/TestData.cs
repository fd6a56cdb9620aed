/*
 * Finds the repository root and reads the shipped client data files from it, so tests load the
 * same balance, unit and AI data the program does.
 */
using System.Runtime.CompilerServices;
using Seldera.Sim;
using Seldera.Sim.Ai;

namespace Seldera.Tests;

/// <summary>The shipped data files, read from the client's folders as the program reads them.</summary>
public static class TestData
{
    public static readonly string Repo = FindRepo();
    public static string Client => Path.Combine(Repo, "002_SelderaClient");

    public static string Read(string relative) => File.ReadAllText(Path.Combine(Client, relative));

    public static GameData Game() => GameData.Load(Read("data/balance.json"), Read("data/units.json"));

    public static AiConfig Ai() => AiConfig.Load(Read("data/ai.json"));

    /// <summary>
    /// Starts at the compile-time path of this source file and walks up through parent folders
    /// until one contains Seldera.sln. It throws if no such folder is found.
    /// </summary>
    static string FindRepo([CallerFilePath] string source = "")
    {
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(source)!); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Seldera.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("Seldera.sln not found above " + source);
    }
}
