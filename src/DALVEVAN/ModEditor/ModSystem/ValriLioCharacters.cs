/*
 * Tracks in-game characters under handles scoped to the extension session, and raises lifecycle,
 * attack and projectile events for them. It also offers an owner-bound service for querying,
 * spawning, reviving and transforming characters. Each tracked character has one Entry, indexed
 * both by Godot instance id and by handle id, holding a weak reference, the phases already sent, a
 * base event context and its TreeExited handler. Entries are created by GetHandle and removed by
 * Release, which fires when the node exits the tree. A session change unhooks and drops them all.
 * Lifecycle sends each phase at most once per entry, and Revived clears the death phases so they
 * can fire again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

internal static class ValriLioCharacters
{
    /// <summary>
    /// Both dictionaries hold the same Entry objects and must be updated together; Release and
    /// EnsureSession do that.
    /// </summary>
    private static readonly Dictionary<ulong, Entry> _byInstance = [];
    private static readonly Dictionary<long, Entry> _byId = [];
    /// <summary>
    /// Phases records which lifecycle phases were already sent. Bound marks that Ready ran. Exited
    /// keeps the exact delegate so it can be removed from TreeExited later.
    /// </summary>
    private sealed class Entry { public ValriLioEntityHandle Handle; public WeakReference<TowerDefenseCharacter> Character; public readonly HashSet<string> Phases = new(StringComparer.Ordinal); public bool Bound; public ValriLioEventContext Context; public Action Exited; }
    private static Guid _session; private static long _next;
    /// <summary>
    /// On a session change it first detaches TreeExited handlers from characters that are still
    /// valid, so an old entry's Release cannot run later. It then restarts ids at 1 and clears both
    /// indices.
    /// </summary>
    private static void EnsureSession()
    {
        Guid current = ValriLioExtensions.SessionId;
        if (current == _session) return;
        foreach (var entry in _byId.Values)
            if (entry.Exited is not null && entry.Character.TryGetTarget(out var c) && GodotObject.IsInstanceValid(c)) c.TreeExited -= entry.Exited;
        _session = current; _next = 0; _byInstance.Clear(); _byId.Clear();
    }
    internal static int TrackedEntityCount { get { EnsureSession(); return _byId.Count; } }
    /// <summary>
    /// The method returns default when there is no session or runtime owner, or when the character
    /// is invalid, not in game or an editor preview. A destroyed or queued-for-deletion character
    /// gets no new entry but still gets its existing handle back. New entries hook TreeExited to
    /// Release.
    /// </summary>
    internal static ValriLioEntityHandle GetHandle(TowerDefenseCharacter character)
    {
        EnsureSession();
        if (_session == Guid.Empty || ValriLioRuntimeSession.Current?.HasRuntimeOwners != true || !GodotObject.IsInstanceValid(character) || !character.inGame || character.editorPreviewMode) return default;
        ulong key = character.GetInstanceId();
        if (!_byInstance.TryGetValue(key, out var entry))
        {
            if (character.isDestroy || character.IsQueuedForDeletion()) return default;
            entry = new Entry { Handle = new(_session, ++_next), Character = new(character), Context = ValriLioExtensions.CreateEventContext(ValriLioEventOrigin.Gameplay, ValriLioAuthority.Host, "") };
            _byInstance.Add(key, entry); _byId.Add(entry.Handle.Id, entry);
            Action released = () => Release(character);
            entry.Exited = released;
            character.TreeExited += released;
        }
        return entry.Handle;
    }
    /// <summary>
    /// This never creates an entry and is stricter than GetHandle: the character must also be in
    /// the tree and not destroyed. The weak target must be the same object, which guards against a
    /// reused instance id matching an old entry.
    /// </summary>
    internal static bool TryGetHandle(TowerDefenseCharacter character, out ValriLioEntityHandle handle)
    {
        EnsureSession();
        handle = default;
        if (_session == Guid.Empty || ValriLioRuntimeSession.Current?.HasRuntimeOwners != true || !GodotObject.IsInstanceValid(character) || !character.inGame || character.editorPreviewMode || !character.IsInsideTree() || character.isDestroy || character.IsQueuedForDeletion()) return false;
        if (!_byInstance.TryGetValue(character.GetInstanceId(), out var entry) || entry.Handle.SessionId != _session || !entry.Character.TryGetTarget(out var live) || !ReferenceEquals(live, character)) return false;
        handle = entry.Handle;
        return true;
    }
    /// <summary>
    /// The finally block unhooks, removes and unmounts the character even if a visual-exit handler
    /// throws. Without it, a throwing handler would leave a dead entry in both indices.
    /// </summary>
    internal static void Release(TowerDefenseCharacter character)
    {
        EnsureSession();
        if (!GodotObject.IsInstanceValid(character) || !_byInstance.TryGetValue(character.GetInstanceId(), out var entry)) return;
        try { Lifecycle(character, "visual-exit"); }
        finally
        {
            if (entry.Exited is not null) { character.TreeExited -= entry.Exited; entry.Exited = null; }
            _byInstance.Remove(character.GetInstanceId()); _byId.Remove(entry.Handle.Id);
            ValriLioPresentation.UnmountCharacter(character);
        }
    }
    internal static bool TryResolve(ValriLioEntityHandle handle, out TowerDefenseCharacter character)
    {
        EnsureSession();
        character = null;
        // The method resolves only live characters of the current session that are in the tree and
        // not queued for deletion; dead or destroyed characters still resolve.
        return handle.SessionId == _session && _session != Guid.Empty && _byId.TryGetValue(handle.Id, out var entry) && entry.Character.TryGetTarget(out character) && GodotObject.IsInstanceValid(character) && character.IsInsideTree() && !character.IsQueuedForDeletion();
    }
    /// <summary>
    /// GetHandle may register the character as a side effect. Hitpoints are 0 when the instance is
    /// invalid; Dead mirrors die, Removing mirrors isDestroy.
    /// </summary>
    internal static ValriLioCharacterSnapshot Snapshot(TowerDefenseCharacter character) =>
        new(GetHandle(character), character.config?.name ?? "", character.gridPos.X, character.gridPos.Y, (int)character.camp,
            GodotObject.IsInstanceValid(character.instance) ? character.instance.hitpoints : 0, character.die, character.isDestroy);
    internal static IReadOnlyList<ValriLioCharacterSnapshot> Query()
    {
        EnsureSession();
        var result = new List<ValriLioCharacterSnapshot>();
        foreach (var entry in _byId.Values)
            if (TryResolve(entry.Handle, out var c)) result.Add(Snapshot(c));
        return result.AsReadOnly();
    }
    /// <summary>
    /// The operation is entered with an empty id for the duration of the call. Ready fires once per
    /// entry, but a restored call passes the Bound check and can fire again. The origin is chosen
    /// in order: a remote replica is NetworkReplica, then restored is SaveRestore, then
    /// RuntimeSpawn if the game is running, otherwise SetupSpawn.
    /// </summary>
    internal static void Ready(TowerDefenseCharacter character, bool restored = false)
    {
        using var operation = ValriLioExtensions.EnterOperation(Guid.Empty);
        ValriLioEntityHandle handle = GetHandle(character);
        if (handle == default || !character.IsInsideTree() || !character.HasValidRuntimeConfiguration || character.IsProgressRestoreInFlight) return;
        // The indexer cannot miss, because a non-default handle from GetHandle always has an entry
        // in _byId for this session.
        var entry = _byId[handle.Id];
        if (entry.Bound && !restored) return;
        entry.Bound = true;
        var origin = character.IsRemoteNetworkReplica ? ValriLioEventOrigin.NetworkReplica : restored ? ValriLioEventOrigin.SaveRestore : (TowerDefenseManager.CurrentControl?.isGameRunning ?? false ? ValriLioEventOrigin.RuntimeSpawn : ValriLioEventOrigin.SetupSpawn);
        Lifecycle(character, restored ? "restored" : "ready", origin);
        // The spawn is broadcast on the battle bus only for runtime spawns, and only in
        // single-player or on the host.
        if (origin == ValriLioEventOrigin.RuntimeSpawn && (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost))
            BattleEventBus.Instance?.EmitCharacterSpawned(character);
        ValriLioPresentation.MountCharacter(character);
    }
    internal static void Lifecycle(TowerDefenseCharacter character, string phase, ValriLioEventOrigin? origin = null)
    {
        EnsureSession();
        if (!GodotObject.IsInstanceValid(character) || !_byInstance.TryGetValue(character.GetInstanceId(), out var entry)) return;
        // The phase is recorded before the handler check, so a phase that fired while no handler
        // was registered is not replayed later.
        if (!entry.Phases.Add(phase)) return;
        if (!ValriLioExtensions.HasHandlers(ValriLioCharacterPoints.Lifecycle.Id)) return;
        // When no origin is given, it is SaveRestore during a progress restore, NetworkReplica for
        // a remote replica, and Gameplay otherwise.
        ValriLioEventOrigin resolvedOrigin = origin ?? (character.IsProgressRestoreInFlight ? ValriLioEventOrigin.SaveRestore : character.IsRemoteNetworkReplica ? ValriLioEventOrigin.NetworkReplica : ValriLioEventOrigin.Gameplay);
        // The context is a copy of the entry's base context with origin, Local authority and the
        // phase as reason; the stored context is unchanged.
        ValriLioExtensions.Notify(ValriLioCharacterPoints.Lifecycle, new ValriLioCharacterLifecycleEvent(Snapshot(character), phase), entry.Context with { Origin = resolvedOrigin, Authority = ValriLioAuthority.Local, Reason = phase });
    }
    internal static void Revived(TowerDefenseCharacter character)
    {
        ValriLioEntityHandle handle = GetHandle(character);
        if (handle == default) return;
        var phases = _byId[handle.Id].Phases;
        // The non-short-circuit | makes sure both death phases are removed. For example, with only
        // near-death recorded, it is removed and revived fires; with neither recorded, nothing
        // happens. Removing revived first lets a second revive send it again.
        if (!(phases.Remove("near-death") | phases.Remove("death-committed"))) return;
        phases.Remove("revived");
        Lifecycle(character, "revived");
    }
    internal static void Attack(TowerDefenseCharacter source, TowerDefenseCharacter target, string kind, string phase)
    {
        // Attacks are not reported while a progress restore is running or for remote replicas;
        // target is not validity-checked here.
        if (!ValriLioExtensions.HasHandlers(ValriLioCharacterPoints.Attack.Id) || !GodotObject.IsInstanceValid(source) || source.IsProgressRestoreInFlight || source.IsRemoteNetworkReplica) return;
        ValriLioExtensions.Notify(ValriLioCharacterPoints.Attack, new ValriLioAttackEvent(GetHandle(source), GetHandle(target), kind, phase));
    }
    internal static void ProjectileHit(
        TowerDefenseCharacter source,
        TowerDefenseCharacter target,
        string projectileKey,
        double lifeLost,
        ValriLioEventContext? context = null,
        ValriLioProjectileSource attribution = default)
    {
        if (!ValriLioExtensions.HasHandlers(ValriLioCharacterPoints.ProjectileHit.Id)) return;
        ValriLioExtensions.Notify(ValriLioCharacterPoints.ProjectileHit,
            new ValriLioProjectileHitEvent(GetHandle(source), GetHandle(target), projectileKey ?? "", lifeLost) { Attribution = attribution }, context);
    }
    /// <summary>
    /// With no ProjectileLaunch handlers the ref arguments are left untouched; otherwise all three
    /// are overwritten from the modified value.
    /// </summary>
    internal static void ModifyProjectile(
        TowerDefenseCharacter source,
        string key,
        ref double damage,
        ref double speed,
        ref Godot.Vector2 velocity,
        ValriLioProjectileSource attribution = default)
    {
        if (!ValriLioExtensions.HasHandlers(ValriLioCharacterPoints.ProjectileLaunch.Id)) return;
        var value = new ValriLioProjectileLaunch(GetHandle(source), key ?? "", damage, speed, velocity) { Attribution = attribution };
        var modified = ValriLioExtensions.Modify(ValriLioCharacterPoints.ProjectileLaunch, value);
        damage = modified.Damage; speed = modified.Speed; velocity = modified.Velocity;
    }
}
public sealed class ValriLioCharacterService
{
    private readonly string _owner; internal ValriLioCharacterService(string owner) { _owner = owner; }
    public IReadOnlyList<ValriLioCharacterSnapshot> Query() => ValriLioCharacters.Query();
    public bool TryGetHandle(TowerDefenseCharacter character, out ValriLioEntityHandle handle) => ValriLioCharacters.TryGetHandle(character, out handle);
    public bool TryGet(ValriLioEntityHandle handle, out ValriLioCharacterSnapshot snapshot)
    { snapshot = null; if (!ValriLioCharacters.TryResolve(handle, out var c)) return false; snapshot = ValriLioCharacters.Snapshot(c); return true; }
    /// <summary>
    /// Spawning happens in two stages. The command plants the character at once and returns true.
    /// Ready and the final result come later from a deferred call, which finishes the task through
    /// completion. RunContinuationsAsynchronously keeps awaiting code from running inside that
    /// deferred callback.
    /// </summary>
    public async Task<ValriLioCommandResult<ValriLioEntityHandle>> SpawnAsync(string packetKey, int column, int row)
    {
        var completion = new TaskCompletionSource<ValriLioCommandResult<ValriLioEntityHandle>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = await ValriLioExtensions.ExecuteCommand(_owner, "character.spawn", () =>
        {
            // A pending battle operation is opened here. Every path closes it: the catch when
            // planting fails, otherwise the deferred callback's finally.
            var control = TowerDefenseManager.CurrentControl; var packet = TowerDefenseManager.GetPacketConfig(packetKey); if (!GodotObject.IsInstanceValid(packet)) throw new InvalidOperationException("未知的角色卡牌。"); int operation = control.BeginPendingBattleOperation(); TowerDefenseCharacter character;
            try { character = packet.Plant(new Vector2I(column, row), false, false, TowerDefenseManager.Instance.GetLocalSunAccountId(), false, false); if (!GodotObject.IsInstanceValid(character)) throw new InvalidOperationException("角色不满足正式生成/放置条件。"); }
            catch { control.CompletePendingBattleOperation(operation); throw; }
            var handle = ValriLioCharacters.GetHandle(character);
            Callable.From(() =>
            {
                try
                {
                    // By the time the deferred call runs, the control may have been replaced, the
                    // operation superseded, the session changed, or the character freed or not
                    // ready. Any of these rejects the spawn without running Ready.
                    if (!GodotObject.IsInstanceValid(control) || !ReferenceEquals(control, TowerDefenseManager.CurrentControl) ||
                        !control.IsPendingBattleOperationCurrent(operation) || handle.SessionId != ValriLioExtensions.SessionId || !GodotObject.IsInstanceValid(character) ||
                        !character.IsNodeReady() || character.IsQueuedForDeletion())
                    {
                        completion.TrySetResult(new(ValriLioCommandStatus.Rejected, default, "生成期间战斗或角色已失效。"));
                        return;
                    }
                    // The character is published before Ready, so the lifecycle event and spawn
                    // broadcast come after the manager knows the character.
                    TowerDefenseManager.PublishSpawnedCharacter(packetKey, character);
                    ValriLioCharacters.Ready(character);
                    completion.TrySetResult(new(ValriLioCommandStatus.Completed, handle));
                }
                catch (Exception exception) { completion.TrySetResult(new(ValriLioCommandStatus.Failed, default, exception.Message)); }
                finally { if (GodotObject.IsInstanceValid(control)) control.CompletePendingBattleOperation(operation); }
            }).CallDeferred();
            return true;
        }, HasAuthority);
        // If the command itself was not accepted, its status and diagnostic are returned and
        // completion is never awaited.
        return request.Succeeded ? await completion.Task : new(request.Status, default, request.Diagnostic);
    }
    /// <summary>
    /// Commands are allowed only with an active session, a valid running battle control, and either
    /// single-player or host.
    /// </summary>
    private static bool HasAuthority() => ValriLioExtensions.SessionId != Guid.Empty && GodotObject.IsInstanceValid(TowerDefenseManager.CurrentControl) &&
        TowerDefenseManager.CurrentControl.isGameRunning && (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost);
    public Task<ValriLioCommandResult<bool>> ReviveAsync(ValriLioEntityHandle handle) => ValriLioExtensions.ExecuteCommand(_owner, "character.revive", () =>
    {
        if (!ValriLioCharacters.TryResolve(handle, out var c)) throw new InvalidOperationException("角色句柄失效。"); if (!TryReviveOwned(_owner, c, out string diagnostic)) throw new InvalidOperationException(diagnostic); return true;
    }, HasAuthority, handle.Id.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Revival is limited to a valid, not-destroyed character that is dead or near death and whose
    /// content owner equals owner, ignoring case. The first unreleased component owned by the
    /// character that implements the revival interface and is registered to the same owner runs the
    /// revival. A successful TryRevive is then checked: if the character is still not alive with
    /// positive hitpoints, the method throws instead of returning.
    /// </summary>
    internal static bool TryReviveOwned(string owner, TowerDefenseCharacter character, out string diagnostic)
    {
        diagnostic = "角色没有声明当前 Mod 可用的复活组件。";
        if (!GodotObject.IsInstanceValid(character) || character.IsQueuedForDeletion() || character.isDestroy || !GodotObject.IsInstanceValid(character.instance) ||
            !(character.die || character.nearDie))
        { diagnostic = "角色已释放、已进入不可逆移除流程，或不处于死亡阶段。"; return false; }
        if (!string.Equals(ValriLioContentCatalog.GetContentOwner("Character", character.config?.name ?? ""), owner, StringComparison.OrdinalIgnoreCase))
        { diagnostic = "只能请求自己提供的角色执行复活。"; return false; }
        if (!GodotObject.IsInstanceValid(character.componentManager)) return false;
        foreach (var component in character.componentManager.ResourceComponents)
            if (!component.IsReleased && ReferenceEquals(component.Owner, character) && component is IXWModCharacterRevival revival &&
                CharacterComponentRuntimeTypeRegistry.TryGetOwner(component.GetType(), out string componentOwner) && string.Equals(componentOwner, owner, StringComparison.OrdinalIgnoreCase))
            {
                if (!revival.TryRevive())
                { diagnostic = "角色复活流程拒绝当前状态。"; return false; }
                if (!GodotObject.IsInstanceValid(character) || character.isDestroy || character.IsQueuedForDeletion() || character.die || character.nearDie ||
                    !GodotObject.IsInstanceValid(character.instance) || character.instance.die || character.instance.nearDie || character.instance.hitpoints <= 0)
                    throw new InvalidOperationException("复活组件返回成功，但角色没有进入有效存活状态。");
                ValriLioCharacters.Revived(character);
                diagnostic = "";
                return true;
            }
        // Without a component manager or a matching component it returns false with the default
        // diagnostic.
        return false;
    }
    /// <summary>
    /// Transform is refused in multiplayer and for dead, near-dead or destroyed sources. The
    /// target's characterConfig name is passed to TransformTo, and the handle of the resulting
    /// character is returned.
    /// </summary>
    public Task<ValriLioCommandResult<ValriLioEntityHandle>> TransformAsync(ValriLioEntityHandle handle, string targetPacketKey) => ValriLioExtensions.ExecuteCommand(_owner, "character.transform", () =>
    {
        if (Global.IsMultiplayerMode) throw new NotSupportedException("当前变身流程不支持联机原子替换。");
        if (!ValriLioCharacters.TryResolve(handle, out var c) || c.die || c.nearDie || c.isDestroy) throw new InvalidOperationException("源角色不可变身。");
        var packet = TowerDefenseManager.GetPacketConfig(targetPacketKey); if (!GodotObject.IsInstanceValid(packet) || !GodotObject.IsInstanceValid(packet.characterConfig)) throw new InvalidOperationException("目标角色不存在。");
        var result = c.TransformTo(packet.characterConfig.name); if (!GodotObject.IsInstanceValid(result)) throw new InvalidOperationException("正式变身流程拒绝目标。");
        return ValriLioCharacters.GetHandle(result);
    }, HasAuthority, handle.Id.ToString(CultureInfo.InvariantCulture));
}
