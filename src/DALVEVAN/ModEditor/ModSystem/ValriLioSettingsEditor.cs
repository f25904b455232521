/*
 * Bundles a mod's setting definitions with the values saved for it and any diagnostic from reading
 * them, for the settings page to edit.
 */
using System.Collections.Generic;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>What the settings page edits: a mod's definitions and its saved values.</summary>
internal sealed class ValriLioSettingsEditor
{
    internal ValriLioSettingsEditor(IReadOnlyList<ValriLioSettingDefinition> definitions, IReadOnlyDictionary<string, object> savedValues, string diagnostic = "")
    {
        // Copies the definitions into a new list, so later changes to the source list do not
        // affect the editor.
        Definitions = [.. definitions];
        SavedValues = savedValues;
        Diagnostic = diagnostic;
    }

    /// <summary>
    /// The diagnostic from ReadSaved's out parameter is passed straight to the main constructor.
    /// </summary>
    internal ValriLioSettingsEditor(ValriLioManifest manifest) : this(manifest.Settings, ValriLioSettingsService.ReadSaved(manifest, out string diagnostic), diagnostic)
    {
    }

    internal List<ValriLioSettingDefinition> Definitions { get; }
    internal IReadOnlyDictionary<string, object> SavedValues { get; }
    internal string Diagnostic { get; }

    internal Dictionary<string, object> GetDefaults() => ValriLioSettingsService.Defaults(Definitions);
}
