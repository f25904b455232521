/*
 * Builds and queries a table of feature capabilities fixed at construction, each keyed by a string
 * id and carrying a supported flag, a current-platform verified flag and a diagnostic message. The
 * static Create factory lists the built-in entries, adds one entry for each id in
 * ValriLioHookPoints.AllIds and one for each item in ValriLioExtensionCatalog.Installed, and
 * passes the list to the constructor, which indexes it by id. Supports and IsVerified then answer
 * lookups against that index and return false for ids that are not in it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Supported and VerifiedOnCurrentPlatform are separate flags, read by Supports and IsVerified
/// respectively; Diagnostic holds human-readable status text.
/// </summary>
public sealed record ValriLioCapability(
    string Id, bool Supported, bool VerifiedOnCurrentPlatform, string Diagnostic);

public sealed class ValriLioCapabilities
{
    /// <summary>
    /// The ids end in a version suffix and are matched ordinally, so an id that differs in case or
    /// suffix counts as a different, unknown capability.
    /// </summary>
    public const string WidePlantFootprintTransaction = "wide-plant-footprint-transaction-v1";
    public const string WidePlantSurroundTransaction = "wide-plant-surround-transaction-v1";
    public const string WidePlantSupportRuntime = "wide-plant-support-runtime-v1";
    public const string WidePlantColumnPlacement = "wide-plant-column-placement-v1";
    public const string PlantPlacementAudio = "plant-placement-audio-v1";

    public const string CharacterComponentPhysics = "character-component-physics-v1";

    public const string CharacterComponentAttachmentTransaction =
        "character-component-attachment-transaction-v1";

    public const string ProjectileSourceAttribution = "projectile-source-attribution-v1";

    public const string SunCollectionAttribution = "sun-collection-attribution-v1";

    public const string CharacterHandleQuery = "character-handle-query-v1";

    public const string DamageEntryPosition = "damage-entry-position-v1";

    public const string GargantuarSmashControl = "gargantuar-smash-control-v1";

    public const string SunRewardReceipt = "sun-reward-receipt-v1";

    public const string ZombieWaterlineVisuals = "zombie-waterline-visuals-v1";
    public const string SunSpendReceipt = "sun-spend-receipt-v1";
    public const string BattleEntryAbort = "battle-entry-abort-v1";
    public const string CameraFollowClaim = "camera-follow-claim-v1";
    public const string BattleSettlementCompletion = "battle-settlement-completion-v1";
    public const string PrivatePackageAssets = "private-package-assets-v1";
    public const string MapSceneRoot = "map-scene-root-v1";
    public const string NativeCharacterSceneDispatch = "native-character-scene-dispatch-v1";
    public const string LevelCatalogPresentation = "level-catalog-presentation-v1";

    public const string UpdateNotifications = "update-notifications-v1";
    public const string UpdateCheckStatus = "update-check-status-v1";

    public const string LoadingPresentation = "loading-presentation-v1";

    /// <summary>
    /// Built once in the constructor and wrapped read-only, so Items can expose it without callers
    /// being able to change it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ValriLioCapability> _items;

    public ValriLioCapabilities(IEnumerable<ValriLioCapability> capabilities)
    {
        if (capabilities == null)
            throw new ArgumentNullException(nameof(capabilities));
        // ToDictionary throws ArgumentException on a duplicate Id, so each id can appear only
        // once, and a null Id makes it throw as well.
        _items = new ReadOnlyDictionary<string, ValriLioCapability>(
            capabilities.ToDictionary(x => x.Id, StringComparer.Ordinal));
    }

    public IReadOnlyDictionary<string, ValriLioCapability> Items => _items;

    /// <summary>
    /// An unknown id returns false instead of throwing, but a null id makes the underlying
    /// dictionary throw ArgumentNullException.
    /// </summary>
    public bool Supports(string id) => _items.TryGetValue(id, out var x) && x.Supported;

    /// <summary>
    /// This checks only the verified flag and does not check Supported; in Create, a hook point can
    /// be verified only when it is also installed.
    /// </summary>
    public bool IsVerified(string id) =>
        _items.TryGetValue(id, out var x) && x.VerifiedOnCurrentPlatform;

    /// <summary>
    /// The isolated-assembly flags affect only the "isolated-assemblies-v1" entry, a null
    /// installedHookPoints means no hooks are installed, and hooksVerified applies only to hook
    /// points that are installed.
    /// </summary>
    public static ValriLioCapabilities Create(
        bool isolatedAssembliesSupported,
        bool isolatedAssembliesVerified = false,
        IEnumerable<string> installedHookPoints = null,
        bool hooksVerified = false)
    {
        // Every built-in entry is marked supported and unverified except the last one, whose flags
        // come from the parameters and whose diagnostic text is chosen by
        // isolatedAssembliesVerified.
        var items = new List<ValriLioCapability>
        {
            new ValriLioCapability(
                PlantPlacementAudio, true, false,
                "已支持卡牌独立配置陆地、水上种植音效及默认音效回退；平台验收结果另行记录。"),
            new ValriLioCapability(
                WidePlantSurroundTransaction, true, false,
                "已接入多格外壳原子种植、严格居中和替换退款；平台验收结果另行记录。"),
            new ValriLioCapability(
                WidePlantFootprintTransaction, true, false,
                "已接入多格底座原子种植；平台验收结果另行记录。"),
            new ValriLioCapability(
                WidePlantSupportRuntime, true, false,
                "已接入宽底座接触选敌、逐格承载预览和实体退款；平台验收结果另行记录。"),
            new ValriLioCapability(
                WidePlantColumnPlacement, true, false,
                "已接入柱子模式宽底座逐行预览与整批种植、退款和单次卡片结算；平台验收结果另行记录。"),
            new ValriLioCapability(
                LoadingPresentation, true, false,
                "已提供分阶段启动与宿主驱动的加载界面；平台验收结果见宿主文档。"),
            new ValriLioCapability(
                UpdateNotifications, true, false,
                "已提供本地更新通知上报、汇总弹窗与管理入口；平台验收结果见宿主文档。"),
            new ValriLioCapability(
                UpdateCheckStatus, true, false,
                "已支持无更新结果上报及自主检查优先于官网结果；平台验收结果见宿主文档。"),
            new ValriLioCapability(
                LevelCatalogPresentation, true, false,
                "已支持目录标题与直接纹理；平台验收结果见宿主文档。"),
            new ValriLioCapability(NativeCharacterSceneDispatch, true, false,
                "已按场景声明分流原生与伴随角色；平台实机验证尚未记录。"),
            new ValriLioCapability(MapSceneRoot, true, false,
                "已提供可直接实例化的通用地图场景根；平台实机验证尚未记录。"),
            new ValriLioCapability(PrivatePackageAssets, true, false,
                "已接入包内私有原生资源声明；平台实机验证尚未记录。"),
            new ValriLioCapability(BattleSettlementCompletion, true,
                false, "已接入自定义 Process 正式结算完成入口；平台实机验证尚未记录。"),
            new ValriLioCapability(CameraFollowClaim, true, false,
                "已接入按token归属的相机跟随；平台实机验证尚未记录。"),
            new ValriLioCapability(BattleEntryAbort, true, false, "已接入Process入场终止检查；平台实机验证尚未记录。"),
            new ValriLioCapability(SunSpendReceipt, true,
                false, "已接入精确预留、战斗绑定与不可重入的阳光回滚；平台验收结果见宿主文档。"),
            new ValriLioCapability(ZombieWaterlineVisuals, true, false,
                "已开放僵尸水线图层配置；平台实机验证尚未记录。"),
            new ValriLioCapability(SunRewardReceipt, true, false,
                "已接入单次奖励的实际到账回执；平台验收结果见宿主文档。"),
            new ValriLioCapability(GargantuarSmashControl, true, false,
                "已接入巨人实例砸击倍率与世界空间单体目标模式；平台验收结果见宿主文档。"),
            new ValriLioCapability(DamageEntryPosition, true, false,
                "已接入伤害入口目标坐标快照；平台验收结果见宿主文档。"),
            new ValriLioCapability(CharacterHandleQuery, true, false,
                "已接入已有角色的战斗身份查询；平台验收结果见宿主文档。"),
            new ValriLioCapability(SunCollectionAttribution,
                true, false, "已接入阳光来源与实际到账归因；平台验收结果见宿主文档。"),
            new ValriLioCapability(ProjectileSourceAttribution, true, false,
                "已接入弹丸来源与最终伤害归因；平台验收结果见宿主文档。"),
            new ValriLioCapability(CharacterComponentPhysics, true, false,
                "已接入组件物理调度；平台验收结果见宿主文档。"),
            new ValriLioCapability(CharacterComponentAttachmentTransaction, true, false,
                "已接入组件挂载事务；平台验收结果见宿主文档。"),
            new ValriLioCapability(
                "isolated-assemblies-v1", isolatedAssembliesSupported,
                isolatedAssembliesVerified,
                isolatedAssembliesVerified ? "已取得当前平台验证证据。" : "当前平台实机验证尚未记录。")
        };
        // Ids must match exactly, and any id here that is not in AllIds is ignored because only
        // AllIds is iterated below.
        var installed = new HashSet<string>(installedHookPoints ?? Array.Empty<string>(),
                                            StringComparer.Ordinal);
        // For example, with installed = {"a"}, hooksVerified = true and AllIds = {"a", "b"}, "a"
        // becomes supported and verified, while "b" becomes unsupported and unverified whatever
        // hooksVerified is.
        foreach (var id in ValriLioHookPoints.AllIds)
            items.Add(new ValriLioCapability(id, installed.Contains(id), hooksVerified && installed.Contains(id),
                installed.Contains(id) ? "已接入宿主正式调用点。" : "宿主尚未接入此调用点。"));
        // Each installed extension is recorded as supported and unverified, and its diagnostic
        // includes the extension's Authority value.
        foreach (var extension in ValriLioExtensionCatalog.Installed)
            items.Add(new ValriLioCapability(extension.Id, true, false,
                $"已接入正式调用点；执行端 {extension.Authority}；当前平台实机验证尚未记录。"));
        // If a hook point or extension id repeats one of the built-in ids or another added id, the
        // constructor throws here.
        return new ValriLioCapabilities(items);
    }
}
