/*
 * Forces JIT compilation of the garden screen, session, board, shop and dialog methods before they
 * are first used, once per process. Prepare sets a static flag and calls
 * BroadCastManager.Instance.PrepareFloat on every runtime, then stops when the runtime does not
 * compile dynamic code. Otherwise it prepares the named methods, the MoveNext of their async state
 * machines, and every non-generic method on compiler-generated nested types of five owner classes.
 */
using Godot;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

/// <summary>
/// 花园场景相关方法的一次性 JIT 预热。
/// </summary>
internal static class ZenGardenWarmup
{
    /// <summary>
    /// Set before any work, so a repeated call returns at once even if the preparation below
    /// throws.
    /// </summary>
    private static bool _prepared;

    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "仅枚举运行时实际保留的编译器回调做 JIT 预热，不依赖固定嵌套成员集合；AOT 路径跳过。")]
    internal static void Prepare()
    {
        if (_prepared)
        {
            return;
        }
        _prepared = true;
        BroadCastManager.Instance.PrepareFloat();
        // When dynamic code is not compiled there is nothing to JIT, so only the PrepareFloat call
        // above applies.
        if (!RuntimeFeature.IsDynamicCodeCompiled)
        {
            return;
        }
        PrepareMethods(typeof(ZenGardenScreen),
            "ClickSlot", "Collect", "OpenShop", "NextGarden", "Leave", "CompleteCareCore",
            "ClickSnail", "UpdateSnail", "PickSnailGoal", "GroundTrackSpeed", "PlaySnailClip",
            "PlayPreparedCareEffect", "PlayWatering", "_Input");
        PrepareMethods(typeof(ZenGardenSession),
            "SwitchGarden", "Save", "Tick", "CommitCore", "BuyUpgrade", "BuySupply",
            "BuyRandomPlant", "Sell", "Collect", "Move", "PutInWheelbarrow", "WakeSnail",
            "Care", "WaterPlants", "FeedTree");
        PrepareMethods(typeof(ZenGardenBoard),
            "PlayCoinCollection", "GrowPlant");
        PrepareMethods(typeof(Shop),
            "ItemPressed", "Sale");
        PrepareMethods(typeof(ZenGardenShop),
            "Purchase");
        PrepareMethods(typeof(DialogBoxBase),
            "WaitForClose", "CloseDialog");
        PrepareMethods(typeof(DialogBoxShopSale),
            "TrueButtonPressed", "FalseButtonPressed");
        // Compiler-generated nested types hold lambdas, closures and async or iterator state
        // machines; types and methods with open generic parameters are skipped because
        // PrepareMethod needs closed methods.
        foreach (Type owner in new[] { typeof(ZenGardenSession), typeof(ZenGardenScreen), typeof(ZenGardenBoard), typeof(Shop), typeof(ZenGardenShop) })
        {
            foreach (Type type in owner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!type.IsDefined(typeof(CompilerGeneratedAttribute), false) || type.ContainsGenericParameters)
                {
                    continue;
                }
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!method.ContainsGenericParameters)
                    {
                        RuntimeHelpers.PrepareMethod(method.MethodHandle);
                    }
                }
            }
        }
    }

    private static void PrepareMethods([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods | DynamicallyAccessedMemberTypes.NonPublicMethods)] Type type, params string[] names)
    {
        foreach (string name in names)
        {
            // Each name must resolve to exactly one method: a missing name yields null and fails
            // on the next line, and an overloaded name makes GetMethod throw
            // AmbiguousMatchException.
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;
            RuntimeHelpers.PrepareMethod(method.MethodHandle);
            // An async method's body runs in its state machine, so MoveNext is prepared too. It is
            // found through the interface map with an EndsWith match because the implementation
            // may be explicit and carry a qualified name.
            if (method.GetCustomAttribute<AsyncStateMachineAttribute>() is { } stateMachine)
            {
                RuntimeHelpers.PrepareMethod(stateMachine.StateMachineType.GetInterfaceMap(typeof(IAsyncStateMachine)).TargetMethods.Single(candidate => candidate.Name.EndsWith(nameof(IAsyncStateMachine.MoveNext), StringComparison.Ordinal)).MethodHandle);
            }
        }
    }
}
