/*
 * Checks the static helpers the battle layer relies on, without a running scene: BulletField's
 * swept box test, its tween easing and quadratic bezier, the SHA-256 registry signature of
 * CharacterSharedDependencyManifest, and equality of sprite-effect handles. The private
 * BulletField helpers are reached through Call, which looks a static method up by name and casts
 * its boxed result. Because of this, a renamed or re-typed helper shows up only as an exception
 * when the test runs, not as a compile error.
 */
using System;
using System.Reflection;
using Godot;
using Xunit;

// Pure helpers the battle's shared layer rests on: BulletField's swept collision, tween ease and bezier,
// the character registry signature and the sprite-effect handle equality.
public class BattleCoreTests
{
    /// <summary>
    /// The binding flags take both public and non-public statics, so a helper can change visibility
    /// without breaking the lookup.
    /// </summary>
    private static T Call<T>(string name, params object[] args) =>
        (T)typeof(BulletField).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args)!;

    [Fact]
    public void SweptCollisionNeedsBothAxesInsideAtTheSameTime()
    {
        var half = new Vector2(5, 5);
        // The half size grows the target to x 95..125 and y -5..25. On the diagonal, x is inside
        // for t 0.475..0.625 of the step, but y falls from 100 only to 60 and would reach 25 only
        // at t = 1.875, which is past the step's end.
        var target = new Rect2(100, 0, 20, 20);
        // Passing straight through the target in one step.
        Assert.True(BulletField.SweptCollisionIntersectsRect(new Vector2(0, 10), new Vector2(200, 10), half, target));
        // Stopping short of the grown slab [95, 125].
        Assert.False(BulletField.SweptCollisionIntersectsRect(new Vector2(0, 10), new Vector2(90, 10), half, target));
        // A diagonal whose X and Y overlaps happen at different times misses.
        Assert.False(BulletField.SweptCollisionIntersectsRect(new Vector2(0, 100), new Vector2(200, 60), half, target));
        // No motion: a hit only when the point already lies inside.
        Assert.True(BulletField.SweptCollisionIntersectsRect(new Vector2(110, 10), new Vector2(110, 10), half, target));
        // 130 lies beyond the grown right edge at 125, so a still point there misses even though
        // the target's own edge is at 120.
        Assert.False(BulletField.SweptCollisionIntersectsRect(new Vector2(130, 10), new Vector2(130, 10), half, target));
        // Moving backwards hits as well.
        Assert.True(BulletField.SweptCollisionIntersectsRect(new Vector2(200, 10), new Vector2(0, 10), half, target));
    }

    [Fact]
    public void TweenEaseClampsAndMirrors()
    {
        // The expected values pin the curve shapes: t is clamped to 0..1 first, In Quad gives t²,
        // and Out Quad gives 1 − (1 − t)². The split eases run a half curve at 2t and scale it by
        // a half.
        float Ease(float t, Tween.EaseType ease, Tween.TransitionType trans) => Call<float>("EvalTweenEase", t, ease, trans);
        Assert.Equal(0f, Ease(-1f, Tween.EaseType.In, Tween.TransitionType.Quad));
        Assert.Equal(1f, Ease(2f, Tween.EaseType.Out, Tween.TransitionType.Quad));
        Assert.Equal(0.25f, Ease(0.5f, Tween.EaseType.In, Tween.TransitionType.Quad), 5);
        Assert.Equal(0.75f, Ease(0.5f, Tween.EaseType.Out, Tween.TransitionType.Quad), 5);
        Assert.Equal(0.5f, Ease(0.5f, Tween.EaseType.InOut, Tween.TransitionType.Cubic), 5);
        // InOut at 0.25 uses the In half at 2t = 0.5, which gives 0.25, halved to 0.125.
        Assert.Equal(0.125f, Ease(0.25f, Tween.EaseType.InOut, Tween.TransitionType.Quad), 5);
        // OutIn at 0.25 uses the Out half at 0.5, which gives 0.75, halved to 0.375.
        Assert.Equal(0.375f, Ease(0.25f, Tween.EaseType.OutIn, Tween.TransitionType.Quad), 5);
        Assert.Equal(0.3f, Ease(0.3f, Tween.EaseType.In, Tween.TransitionType.Linear), 5);
        // The expected value 2^-5 is the exponential curve 2^(10(t − 1)) taken at t = 0.5.
        Assert.Equal(MathF.Pow(2f, -5f), Ease(0.5f, Tween.EaseType.In, Tween.TransitionType.Expo), 5);
    }

    [Fact]
    public void QuadraticBezierPassesThroughEndsAndBendsToControl()
    {
        Vector2 Eval(float t) => Call<Vector2>("EvalQuadraticBezier", Vector2.Zero, new Vector2(50, 100), new Vector2(100, 0), t);
        Assert.Equal(Vector2.Zero, Eval(0f));
        Assert.Equal(new Vector2(100, 0), Eval(1f));
        // At t = 0.5 the weights are 0.25, 0.5 and 0.25, so 0.5·(50, 100) + 0.25·(100, 0) gives
        // (50, 50).
        Assert.Equal(new Vector2(50, 50), Eval(0.5f));
    }

    [Fact]
    public void RegistrySignatureHashesPathsInOrder()
    {
        string ab = CharacterSharedDependencyManifest.ComputeRegistrySignature(new[] { "a", "b" });
        // Each path is followed by a newline, the text is hashed with SHA-256, and the hash is
        // written as upper-case hex; the next line shows that the order of paths changes the
        // result.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("a\nb\n"u8.ToArray())), ab);
        Assert.NotEqual(ab, CharacterSharedDependencyManifest.ComputeRegistrySignature(new[] { "b", "a" }));
        // An empty list hashes zero bytes rather than failing.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Array.Empty<byte>())),
            CharacterSharedDependencyManifest.ComputeRegistrySignature(Array.Empty<string>()));
        Assert.Throws<ArgumentNullException>(() => CharacterSharedDependencyManifest.ComputeRegistrySignature(null!));
    }

    [Fact]
    public void SpriteEffectHandlesAreEqualByOwnerIndexAndGeneration()
    {
        // The handle's constructor is non-public and takes an owner, an index and a generation;
        // the owner is left null, so only index and generation differ between the handles
        // compared.
        TowerDefenseEffectSpriteOnceGpuHandle Handle(int index, uint generation) =>
            (TowerDefenseEffectSpriteOnceGpuHandle)Activator.CreateInstance(typeof(TowerDefenseEffectSpriteOnceGpuHandle),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object?[] { null, index, generation }, null)!;
        Assert.True(Handle(3, 7) == Handle(3, 7));
        Assert.Equal(Handle(3, 7).GetHashCode(), Handle(3, 7).GetHashCode());
        Assert.True(Handle(3, 7) != Handle(3, 8));
        Assert.False(Handle(3, 7).Equals(Handle(4, 7)));
        Assert.False(Handle(3, 7).Equals((object)"other"));
        // A handle built from index 0 and generation 0 compares equal to the default value of the
        // type.
        Assert.Equal(default(TowerDefenseEffectSpriteOnceGpuHandle), Handle(0, 0));
    }
}
