using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using RevitHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyreTo.Tests;

/// <summary>
/// Starts the Revit stand-in, loads the add-in from its manifest and clicks its button, as the
/// host's Main does, with the given lines as the user's answers; records what the page is sent.
/// </summary>
public sealed class Palette : IDisposable
{
    // The user's folders are a fresh temporary one, set before the add-in reads it; tests name the
    // add-in's user folder by this path, since Mono may set Helpers' fields as soon as a method
    // naming them is compiled.
    static readonly string userFolder = Path.Combine(Path.GetTempPath(), "cyreto-tests-" + Guid.NewGuid());
    public static readonly string UserTextures = Path.Combine(userFolder, "Valdalor", "Revit", "User Textures");

    static Palette()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userFolder);
    }

    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new();

    public Palette(params string[] answers)
    {
        Console.SetOut(output);
        Console.SetIn(new StringReader(string.Join("\n", answers)));
        Revit = new Revit();
        Revit.LoadAddIns(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyreTo.addin"));
        Revit.Click(Revit.Buttons.Single());
    }

    public Revit Revit { get; }

    public Form1 Form => Application.OpenForms.OfType<Form1>().Single();

    /// <summary>All that the host and the page's web view printed so far.</summary>
    public string Output => output.ToString();

    /// <summary>The arguments of the page scripts of that name sent so far, oldest first.</summary>
    public List<string> Sent(string eventName) => Output.Split('\n')
        .Where(line => line.StartsWith($"page <- ValdalorEvents.{eventName}("))
        .Select(line => line.Substring(line.IndexOf('(') + 1, line.LastIndexOf(')') - line.IndexOf('(') - 1))
        .ToList();

    /// <summary>The last JSON payload sent in that event, parsed.</summary>
    public JsonElement Last(string eventName) => JsonDocument.Parse(JsonSerializer.Deserialize<string>(Sent(eventName).Last())).RootElement;

    public void Dispose()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
        Revit.Idle();
        Console.SetOut(console);
        if (Directory.Exists(userFolder)) Directory.Delete(userFolder, true);
    }
}
