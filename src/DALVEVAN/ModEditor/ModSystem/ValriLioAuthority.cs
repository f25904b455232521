namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Which side runs an extension point: the host, every peer locally, or the owner of the account.</summary>
public enum ValriLioAuthority { Host, Local, Owner }
