using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Harmony patches and the stand-ins' statics are shared: one test at a time, each from a fresh start.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh host in a folder of its own, with what it prints captured.</summary>
public abstract class Fresh : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    protected readonly Host Host = new Host();

    protected Fresh()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetOut(log);
    }

    protected string Log { get { return log.ToString(); } }
    protected int Count(string text) { return Regex.Matches(Log, Regex.Escape(text)).Count; }

    protected void Land(int shipDoors, int interiorExits, bool dawn = false)
    {
        Host.Load(Host.Plugins);
        Host.Build(shipDoors, interiorExits);
        Host.Land(dawn);
    }

    public void Dispose() { Console.SetOut(console); }
}
