/*
 * Keeps a process-wide static registry of extension points keyed by exact, case-sensitive ID. The
 * Notification and Modifier factories build a descriptor, pass it through Register, and wrap the
 * stored descriptor in a typed point object. Modifier points also carry a validator, an optional
 * transition check and an optional candidate normaliser. Register rejects a blank ID, a
 * presentation point whose authority is not Local, and a second registration under the same ID
 * whose descriptor differs. A separate legacy set starts with four hook IDs.
 */
using System.Linq;
namespace DALVEVAN.ModEditor.ModSystem;
public sealed record ValriLioExtensionDescriptor(string Id, ValriLioAuthority Authority, bool Modifiable, bool LocalPresentation, System.Type PayloadType);
/// <summary>
/// Id reads through to the descriptor, and the internal constructor means points are created within
/// this assembly, here by the catalog factories.
/// </summary>
public sealed class ValriLioEventPoint<T> { public string Id=>Descriptor.Id; public ValriLioExtensionDescriptor Descriptor { get; }
    internal ValriLioEventPoint(ValriLioExtensionDescriptor descriptor)=>Descriptor=descriptor; }
public sealed class ValriLioModifierPoint<T> { public string Id=>Descriptor.Id; public ValriLioExtensionDescriptor Descriptor { get; }
    internal System.Func<T,T,bool> Validate { get; } internal System.Func<T,T,bool> ValidateTransition { get; } internal System.Func<T,T,T> NormalizeCandidate { get; init; }
    internal ValriLioModifierPoint(ValriLioExtensionDescriptor descriptor,System.Func<T,T,bool> validate,System.Func<T,T,bool> validateTransition=null)
    { Descriptor=descriptor; Validate=validate; ValidateTransition=validateTransition; }
}
public static class ValriLioExtensionCatalog { private static readonly System.Collections.Generic.Dictionary<string,ValriLioExtensionDescriptor> Points= new(System.StringComparer.Ordinal);
    private static readonly System.Collections.Generic.HashSet<string> Legacy=new(System.StringComparer.Ordinal){"ui.mount.v1","damage.calculate.v1","plant.placement.v1","plant.cost.v1"};
    /// <summary>
    /// Returns a sorted array snapshot, so callers get a stable order and do not see later
    /// registrations.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ValriLioExtensionDescriptor> Installed=>Points.Values.OrderBy(x=>x.Id,System.StringComparer.Ordinal).ToArray();
    public static System.Collections.Generic.IReadOnlyList<string> InstalledLegacy=>Legacy.OrderBy(x=>x,System.StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Only IDs in ValriLioHookPoints.AllIds are accepted; adding one already present has no effect.
    /// </summary>
    internal static void RegisterLegacyPoint(string id) { if(!ValriLioHookPoints.AllIds.Contains(id))throw new System.ArgumentException("Unknown legacy point.",nameof(id)); Legacy.Add(id); }
    internal static ValriLioEventPoint<T> Notification<T>(string id,ValriLioAuthority authority,bool localPresentation=false)
        =>new(Register(new ValriLioExtensionDescriptor(id,authority,false,localPresentation,typeof(T))));
    internal static ValriLioModifierPoint<T> Modifier<T>(string id,ValriLioAuthority authority,System.Func<T,bool> validator)
        =>Modifier<T>(id,authority,validator!=null?(T _,T candidate)=>validator(candidate):throw new System.ArgumentNullException(nameof(validator)));
    internal static ValriLioModifierPoint<T> Modifier<T>(
        string id,ValriLioAuthority authority,System.Func<T,T,bool> validator,
        System.Func<T,T,bool> validateTransition=null,System.Func<T,T,T> combiner=null)
        =>new(Register(new ValriLioExtensionDescriptor(id,authority,true,false,typeof(T))),validator??throw new System.ArgumentNullException(nameof(validator)),validateTransition)
        { NormalizeCandidate=combiner };
    private static ValriLioExtensionDescriptor Register(ValriLioExtensionDescriptor descriptor){
        if(string.IsNullOrWhiteSpace(descriptor.Id))throw new System.ArgumentException("Missing extension ID.");
        if(descriptor.LocalPresentation&&descriptor.Authority!=ValriLioAuthority.Local)throw new System.ArgumentException("Presentation points must be local.");
        // Records compare by value, so re-registering an identical contract returns the stored
        // instance. For example, the same ID with a different payload type throws.
        if(Points.TryGetValue(descriptor.Id,out ValriLioExtensionDescriptor existing)){ if(existing!=descriptor)throw new System.InvalidOperationException("Conflicting extension contract: "+descriptor.Id); return existing; }
        Points.Add(descriptor.Id,descriptor);return descriptor;
    }
}
public sealed record ValriLioCommandResult<T>
{ public ValriLioCommandResult(ValriLioCommandStatus status, T value=default, string diagnostic=""){ Status=status; Value=value; Diagnostic=diagnostic; }
    public ValriLioCommandStatus Status { get; init; } public T Value { get; init; } public string Diagnostic { get; init; }
    /// <summary>
    /// Succeeded is true only for Completed; unlike the non-generic Accepted, NoOp does not count.
    /// </summary>
    public bool Succeeded => Status==ValriLioCommandStatus.Completed; }
