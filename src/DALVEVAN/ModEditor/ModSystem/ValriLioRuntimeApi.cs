using System.Collections.Generic;
using System;

namespace DALVEVAN.ModEditor.ModSystem {

/// <summary>
/// Mod 运行时 API 类
/// </summary>
public static class ValriLioRuntimeApi {

    /// <summary>
    /// 当前稳定运行时 API 版本
    /// </summary>
    public const int CurrentVersion = 3;

    /// <summary>
    /// 当前支持的运行时 API 版本
    /// </summary>
    public static IReadOnlyList<int> SupportedVersions { get; } = Array.AsReadOnly(new int[] { 1, 2, 3 });

    /// <summary>
    /// 检查指定版本是否支持
    /// </summary>
    public static bool IsSupported(int version) {
        // Checks the range 1 to CurrentVersion, not SupportedVersions; so 0 and 4 are rejected, 3
        // accepted.
        return version >= 1 && version <= CurrentVersion;
    }
}
}
