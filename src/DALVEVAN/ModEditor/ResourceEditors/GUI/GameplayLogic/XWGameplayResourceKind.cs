namespace DALVEVAN.ModEditor.ResourceEditors.GUI.GameplayLogic;

/// <summary>The kinds of content a mod registers (ValriLioRuntimeContext.Register).</summary>
public enum XWGameplayResourceKind
{
    Character,
    Level,
    Catalog
}
