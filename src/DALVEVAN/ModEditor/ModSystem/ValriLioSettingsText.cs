using System.Text.RegularExpressions;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Rich text of display settings: its plain text, without the BBCode tags.</summary>
internal static class ValriLioSettingsText
{
    internal sealed record Document(string PlainText);

    private static readonly Regex Tag = new(@"\[/?[a-z_]+(?:[= ][^\[\]]*)?\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static Document Parse(string? text) => new(Tag.Replace(text ?? "", ""));
}
