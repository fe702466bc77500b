using System.Diagnostics;
using Xunit;

namespace IxlaTec.Tests;

/// <summary>Tests that use the Windows stand-ins' state run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StandInsCollection
{
    public const string Name = "Windows stand-ins";
}

/// <summary>
/// The tests' machine: the stand-ins of stubs/ with their state under /tmp/nortalor-tests
/// (test.runsettings), reset to the default machine, as stubs/run sets it up.
/// </summary>
internal static class Machine
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public static readonly string State = Environment.GetEnvironmentVariable("NORTALOR_STANDINS") ?? "/tmp/nortalor-tests/standins";
    public static readonly string Programs = Path.Combine(Repo, "stubs", "programs");
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static string Registry => Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/tmp/nortalor-tests/registry";
    public static string Scratch => Path.Combine(Path.GetDirectoryName(State)!, "scratch");

    /// <summary>A fresh default machine: no state files, a seeded registry, the programs on PATH.</summary>
    public static void Reset()
    {
        foreach (var dir in new[] { State, Registry, Scratch, Path.Combine(Path.GetDirectoryName(State)!, "config") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(Scratch);
        Run(Path.Combine(Repo, "stubs", "seed"));
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(Programs))
            Environment.SetEnvironmentVariable("PATH", Programs + ":" + Path.Combine(State, "bin") + ":" + path);
        Environment.SetEnvironmentVariable("SESSIONNAME", null);
        Directory.SetCurrentDirectory(Programs);
    }

    public static string Read(string file) => File.Exists(Path.Combine(State, file)) ? File.ReadAllText(Path.Combine(State, file)) : "";

    public static void Write(string file, params string[] rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(State, file))!);
        File.WriteAllLines(Path.Combine(State, file), rows);
    }

    /// <summary>Saves a connection, as the client's store keeps it, from the text of an .rdp file.</summary>
    public static void SaveConnection(string name, string text)
    {
        var path = Path.Combine(Scratch, name + ".rdp");
        File.WriteAllText(path, text);
        new IxlaTec.Core.Rdp.ConnectionStore().Save(name, IxlaTec.Core.Rdp.RdpFile.Load(path));
    }

    /// <summary>Runs a program to its end; returns its exit code and output.</summary>
    public static (int Exit, string Output) Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>The built server, TorraRel.exe, run under Mono as its own process; returns its exit code.</summary>
    public static int Server(params string[] args)
    {
        // Output is not captured: a program it starts would hold the pipe open.
        using var process = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, "TorraRel.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
        })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>The X windows with a title that matches <paramref name="title"/> (xdotool's pattern).</summary>
    public static string[] Windows(string title)
    {
        // The tests' own UI thread holds the display open first: Xvfb resets when its last client
        // leaves, and a program that starts then cannot open the display.
        Desktop.Run(_ => { });
        return Run("xdotool", "search", "--name", title).Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Waits for a window that was not there before, in another process, and gives its id.</summary>
    public static string NewWindow(string title, string[] before)
    {
        string? window = null;
        return SpinWait.SpinUntil(() => (window = Windows(title).Except(before).LastOrDefault()) is not null, 30000)
            ? window! : throw new TimeoutException("No window " + title);
    }

    /// <summary>A program file (a script, as the stand-ins' programs are) that stays open until killed.</summary>
    public static string Program(string name, string body = "sleep 600")
    {
        var path = Path.Combine(Scratch, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Run("chmod", "+x", path);
        return path;
    }
}
