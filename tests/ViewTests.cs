using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class ViewTests
{
    /// <summary>
    /// XAML namespace used to read x:Name and x:Class attributes from window.xaml.
    /// </summary>
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void EveryElementStartLooksUpIsInTheEmbeddedView()
    {
        string dir = AppContext.BaseDirectory;
        var exe = Assembly.LoadFile(Path.Combine(dir, "BuildYourFutureInstaller.exe"));
        XDocument view;
        using (var stream = exe.GetManifestResourceStream("window.xaml"))
            view = XDocument.Load(stream);
        Assert.Equal("Window", view.Root.Name.LocalName);
        Assert.Null(view.Root.Attribute(X + "Class"));

        string code = File.ReadAllText(Path.Combine(dir, "Installer.cs"));
        // One match covers one lookup form, either Find<T>("name") or (T)win.FindName("name").
        // Only one group pair is filled per match, so joining groups 1+3 and 2+4 yields the filled
        // values. The type keeps only its last dotted part, e.g. System.Windows.Controls.Button
        // becomes Button.
        var lookups = Regex.Matches(code, @"Find<([\w.]+)>\(""(\w+)""\)|\(([\w.]+)\)win\.FindName\(""(\w+)""\)")
            .Select(m => (type: (m.Groups[1].Value + m.Groups[3].Value).Split('.').Last(), name: m.Groups[2].Value + m.Groups[4].Value))
            .ToList();
        // The count is fixed at 30, so adding or removing lookups in Installer.cs fails here.
        Assert.Equal(30, lookups.Count);
        foreach (var (type, name) in lookups)
        {
            // SingleOrDefault throws when two elements share a name, so duplicate x:Name values
            // also fail.
            var element = view.Descendants().SingleOrDefault(e => (string)e.Attribute(X + "Name") == name);
            Assert.True(element != null, name + " is missing from window.xaml");
            Assert.Equal(type, element.Name.LocalName);
        }
    }
}
