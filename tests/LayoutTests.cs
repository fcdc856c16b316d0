/*
 * Checks the built launcher assembly against its own source text. Regular expressions scan
 * Launcher.cs and SolbeVikUpdates.cs for literal resource names and for typed control lookups.
 * Each resource name must be among the assembly's manifest resources, and each control must be
 * declared in the embedded "layout" XAML under the same element name. The sources are found from
 * where this test file was compiled, so the src folder has to sit beside tests when the test runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class LayoutTests
{
    // The window can open only when the built launcher carries every resource that its code asks
    // for, and its layout every control that it looks up, as the type that it casts it to.
    [Fact]
    public void BuiltLauncherHoldsEveryResourceAndControlItsCodeAsksFor()
    {
        string source = File.ReadAllText(SourceFile("Launcher.cs")) + File.ReadAllText(SourceFile("SolbeVikUpdates.cs"));
        Assembly launcher = typeof(SolbeVikUpdates).Assembly;
        string[] resources = launcher.GetManifestResourceNames();
        // Only literal names made of word characters match, so a name built at run time or passed
        // through a variable goes unchecked.
        var asked = Regex.Matches(source, @"(?:Resource|LoadImage|GetManifestResourceStream)\(""(\w+)""\)").Cast<Match>().ToList();
        Assert.NotEmpty(asked);
        foreach(Match name in asked)
            Assert.Contains(name.Groups[1].Value, resources);

        XElement layout;
        using(Stream stream = launcher.GetManifestResourceStream("layout"))
            layout = XElement.Load(stream);
        Assert.Equal("Window", layout.Name.LocalName);
        XName key = XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml");
        // ToDictionary throws if two elements share an x:Name, so a duplicate name in the layout
        // fails the test here.
        Dictionary<string, string> declared = layout.DescendantsAndSelf().Where(element => element.Attribute(key) != null)
            .ToDictionary(element => element.Attribute(key).Value, element => element.Name.LocalName);
        var controls = Regex.Matches(source, @"Control<\s*(\w+)\s*>\s*\(\s*""(\w+)""\)").Cast<Match>().ToList();
        Assert.NotEmpty(controls);
        foreach(Match control in controls)
        {
            Assert.True(declared.ContainsKey(control.Groups[2].Value), control.Groups[2].Value + " is not in the layout");
            Assert.Equal(control.Groups[1].Value, declared[control.Groups[2].Value]);
        }
    }

    private static string SourceFile(string name, [CallerFilePath] string test = "")
    {
        return Path.Combine(Path.GetDirectoryName(test), "..", "src", name);
    }
}
