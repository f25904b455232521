using System.Text.RegularExpressions;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Rich text of display settings: BBCode as the game's RichTextLabel shows it.</summary>
internal static class ValriLioSettingsText
{
    internal sealed record Document(string BbCode, string PlainText);

    private static readonly Regex Tag = new(@"\[/?[a-z_]+(?:[= ][^\[\]]*)?\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static Document Parse(string? text) => new(text ?? "", Tag.Replace(text ?? "", ""));
}
