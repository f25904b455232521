using System.Text.RegularExpressions;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Rules for the author, id and version that a mod reports to the game and to servers.</summary>
internal static class ValriLioMetadataValidation
{
    internal static bool IsValidVersion(string? value) => ValriLioLoadPlanVersion.IsSemanticVersion(value);

    internal static bool TryValidate(string? author, string? id, string? version, out string diagnostic)
    {
        diagnostic = string.IsNullOrWhiteSpace(author) || author.Length > 64 || Regex.IsMatch(author, @"\p{C}") ? "作者名必须为 1 至 64 个可见字符。"
            : id is null || !Regex.IsMatch(id, "^[a-z0-9][a-z0-9._-]{1,63}$") ? "Mod ID 只能包含小写字母、数字、点、下划线和连字符，长度 2 至 64。"
            : !IsValidVersion(version) ? "版本号必须符合语义化版本（例如 1.2.0）。"
            : "";
        return diagnostic.Length == 0;
    }
}
