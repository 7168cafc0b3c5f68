/*
 * Reads, edits and writes the simulator's exe.xml launch list, recognizing this app's entries by a
 * Name element equal to AddonName. The methods take an XDocument and mutate it in place. Parse
 * produces the document, Add and Remove edit this app's entries, Contains and PathOf query them,
 * and ToText turns the document back into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PocketPanel.Bridge.Core;

// Pure manipulation of exe.xml launch-entry documents.
public static class ExeXml
{
    public const string AddonName = "PocketPanel Bridge";
    public const string StartedByMsfsArgument = "--started-by-msfs";

    // An empty launch document with the standard header elements.
    public static XDocument Empty() => new(
        new XDeclaration("1.0", "Windows-1252", null),
        new XElement("SimBase.Document",
            new XAttribute("Type", "Launch"),
            new XAttribute("version", "1,0"),
            new XElement("Descr", "Launch"),
            new XElement("Filename", "exe.xml"),
            new XElement("Disabled", "False"),
            new XElement("Launch.ManualLoad", "False")));

    public static XDocument Parse(string text)
    {
        // Blank or whitespace-only text yields a fresh skeleton. Malformed non-blank text makes
        // XDocument.Parse throw.
        if (string.IsNullOrWhiteSpace(text)) return Empty();
        // Whitespace is preserved so the existing layout of other entries survives when the file
        // is written back.
        return XDocument.Parse(text, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Matches only direct Launch.Addon children of the root, with a case-sensitive name
    /// comparison. A document with no root gives no matches.
    /// </summary>
    private static IEnumerable<XElement> OurEntries(XDocument doc) =>
        doc.Root?.Elements("Launch.Addon")
           .Where(e => (string?)e.Element("Name") == AddonName)
        ?? Array.Empty<XElement>();

    /// <summary>
    /// An entry counts as present unless Disabled is "True" in any case. An entry with no Disabled
    /// element counts as enabled.
    /// </summary>
    public static bool Contains(XDocument doc) =>
        OurEntries(doc).Any(e => !string.Equals((string?)e.Element("Disabled"), "True",
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first matching entry's Path even if that entry is disabled, and null when there
    /// is no match.
    /// </summary>
    public static string? PathOf(XDocument doc) =>
        OurEntries(doc).FirstOrDefault()?.Element("Path")?.Value;

    public static void Add(XDocument doc, string exePath)
    {
        var root = doc.Root ?? throw new InvalidOperationException("exe.xml has no root element");
        // The matches are copied to a list before removal so the lazy query is not disturbed.
        // Removing all old entries leaves exactly one entry after Add.
        foreach (var existing in OurEntries(doc).ToList()) existing.Remove();
        root.Add(new XElement("Launch.Addon",
            new XElement("Name", AddonName),
            new XElement("Disabled", "False"),
            new XElement("Path", exePath),
            new XElement("CommandLine", StartedByMsfsArgument)));
    }

    public static void Remove(XDocument doc)
    {
        foreach (var existing in OurEntries(doc).ToList()) existing.Remove();
    }

    public static string ToText(XDocument doc)
    {
        // The declaration is written by hand, defaulting to version 1.0 and Windows-1252. Only the
        // root element follows it, so content outside the root is not written.
        var decl = doc.Declaration ?? new XDeclaration("1.0", "Windows-1252", null);
        var body = new StringBuilder();
        body.Append($"<?xml version=\"{decl.Version ?? "1.0"}\" encoding=\"{decl.Encoding ?? "Windows-1252"}\"?>");
        body.Append(Environment.NewLine);
        body.Append(doc.Root!.ToString(SaveOptions.None));
        body.Append(Environment.NewLine);
        return body.ToString();
    }
}
