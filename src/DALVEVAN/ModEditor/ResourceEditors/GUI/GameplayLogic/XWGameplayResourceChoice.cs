/*
 * Describes one gameplay resource choice; its Godot thumbnail texture may be null.
 */
using Godot;

namespace DALVEVAN.ModEditor.ResourceEditors.GUI.GameplayLogic;

public sealed record XWGameplayResourceChoice(
    string Key,
    string DisplayName,
    string ResourcePath,
    Texture2D? Thumbnail,
    XWGameplayResourceKind Kind,
    bool IsModResource);
