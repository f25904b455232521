/*
 * Declares combat extension points in a shared catalog, plus the records they carry. Modifier
 * points get a validator that each candidate is checked against the original value. Admission also
 * gets a rule comparing successive results. Notification points carry change records, with a
 * host-authority "changed" point paired with a local-authority "observed" point for life, armor
 * and effects. A module initializer touches every point so all of them are created when the module
 * loads.
 */
using System;

namespace DALVEVAN.ModEditor.ModSystem
{
    public sealed record ValriLioEffectChanged(
        ValriLioEntityHandle Target,
        string Key,
        ValriLioEffectChange Change,
        double? Duration,
        double? Strength);

    /// <summary>
    /// Only Target and Key are positional; Blocked is an init property, so a `with` copy can flip
    /// it while the identity stays comparable against the original.
    /// </summary>
    public sealed record ValriLioEffectAdmission(
        ValriLioEntityHandle Target,
        string Key)
    {
        public bool Blocked { get; init; }
    }

    public sealed record ValriLioEffectParameters
    {
        /// <summary>
        /// The constructor is internal, so the Supports flags come only from whether the first
        /// duration and strength are non-null. A `with` copy can change Duration or Strength but
        /// keeps those flags and AllowsPermanent, which lets validation detect a value added or
        /// removed.
        /// </summary>
        internal ValriLioEffectParameters(
            ValriLioEntityHandle target,
            string key,
            double? duration,
            double? strength,
            bool permanent)
        {
            Target = target;
            Key = key;
            Duration = duration;
            Strength = strength;
            SupportsDuration = duration != null;
            SupportsStrength = strength != null;
            AllowsPermanent = permanent;
        }

        public ValriLioEntityHandle Target { get; }
        public string Key { get; }
        public bool SupportsDuration { get; }
        public bool SupportsStrength { get; }
        public bool AllowsPermanent { get; }
        public double? Duration { get; init; }
        public double? Strength { get; init; }
    }

    public static class ValriLioCombatPoints
    {
        /// <summary>
        /// Null on either side fails the check. Amount is not compared here, so each point
        /// validates it separately.
        /// </summary>
        private static bool SameDamageIdentity(ValriLioDamageValue original, ValriLioDamageValue candidate)
        {
            return original is not null && candidate is not null
                && original.Target == candidate.Target
                && original.Source == candidate.Source
                && original.Cause == candidate.Cause
                && original.Attribution == candidate.Attribution;
        }

        /// <summary>
        /// Duration must be finite, at most float.MaxValue, and either non-negative or exactly -1
        /// when AllowsPermanent is set. With AllowsPermanent false, -1 fails, and -0.5 fails either
        /// way. NaN and infinities fail IsFinite.
        /// </summary>
        internal static bool ValidEffect(ValriLioEffectParameters x)
        {
            return x is not null
                && x.SupportsDuration == (x.Duration is not null)
                && x.SupportsStrength == (x.Strength is not null)
                && (x.Duration is not { } duration
                    || (double.IsFinite(duration) && duration <= float.MaxValue
                        && (duration >= 0 || x.AllowsPermanent && duration == -1)))
                && (x.Strength is not { } strength
                    || double.IsFinite(strength) && strength >= 0 && strength <= float.MaxValue);
        }

        /// <summary>
        /// Reading each field forces the class's static initializers to run at module load, so
        /// every point is registered before any caller asks for one.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            _ = Damage;
            _ = Healing;
            _ = DamageApplied;
            _ = LifeChanged;
            _ = LifeObserved;
            _ = EffectAdmission;
            _ = EffectParameters;
            _ = EffectChanged;
            _ = EffectObserved;
            _ = ArmorChanged;
            _ = ArmorObserved;
        }

        /// <summary>
        /// The second predicate makes a block stick. If the earlier result was Blocked true and a
        /// later one is false, it returns false; every other pair passes.
        /// </summary>
        public static readonly ValriLioModifierPoint<ValriLioEffectAdmission> EffectAdmission =
            ValriLioExtensionCatalog.Modifier<ValriLioEffectAdmission>(
                "combat.effect.admission.v1", ValriLioAuthority.Host,
                (original, x) => x is not null && original is not null
                    && x.Target == original.Target && x.Key == original.Key,
                (before, after) => !before.Blocked || after.Blocked,
                null);

        /// <summary>
        /// Damage amounts must stay within 0 to float.MaxValue.
        /// </summary>
        public static readonly ValriLioModifierPoint<ValriLioDamageValue> Damage =
            ValriLioExtensionCatalog.Modifier<ValriLioDamageValue>(
                "combat.damage.modify.v1", ValriLioAuthority.Host,
                (original, x) => SameDamageIdentity(original, x)
                    && double.IsFinite(x.Amount) && x.Amount >= 0 && x.Amount <= float.MaxValue,
                null,
                null);

        /// <summary>
        /// Unlike damage, healing allows a negative amount, bounded only by a magnitude of
        /// float.MaxValue.
        /// </summary>
        public static readonly ValriLioModifierPoint<ValriLioDamageValue> Healing =
            ValriLioExtensionCatalog.Modifier<ValriLioDamageValue>(
                "combat.healing.modify.v1", ValriLioAuthority.Host,
                (original, x) => SameDamageIdentity(original, x)
                    && double.IsFinite(x.Amount) && Math.Abs(x.Amount) <= float.MaxValue,
                null,
                null);

        public static readonly ValriLioEventPoint<ValriLioDamageApplied> DamageApplied =
            ValriLioExtensionCatalog.Notification<ValriLioDamageApplied>(
                "combat.damage.applied.v1", ValriLioAuthority.Host, false);

        public static readonly ValriLioEventPoint<ValriLioLifeChanged> LifeChanged =
            ValriLioExtensionCatalog.Notification<ValriLioLifeChanged>(
                "combat.life.changed.v1", ValriLioAuthority.Host, false);

        /// <summary>
        /// Observed points use Local authority and true, where the matching changed points use Host
        /// and false.
        /// </summary>
        public static readonly ValriLioEventPoint<ValriLioLifeChanged> LifeObserved =
            ValriLioExtensionCatalog.Notification<ValriLioLifeChanged>(
                "combat.life.observed.v1", ValriLioAuthority.Local, true);

        public static readonly ValriLioEventPoint<ValriLioArmorChanged> ArmorChanged =
            ValriLioExtensionCatalog.Notification<ValriLioArmorChanged>(
                "combat.armor.changed.v1", ValriLioAuthority.Host, false);

        public static readonly ValriLioEventPoint<ValriLioArmorChanged> ArmorObserved =
            ValriLioExtensionCatalog.Notification<ValriLioArmorChanged>(
                "combat.armor.observed.v1", ValriLioAuthority.Local, true);

        /// <summary>
        /// Beyond ValidEffect's range checks, a modifier may change only Duration and Strength.
        /// Target, Key and all three capability flags must equal the original's.
        /// </summary>
        public static readonly ValriLioModifierPoint<ValriLioEffectParameters> EffectParameters =
            ValriLioExtensionCatalog.Modifier<ValriLioEffectParameters>(
                "combat.effect.parameters.v1", ValriLioAuthority.Host,
                (original, x) => ValidEffect(x) && original is not null && original.Target == x.Target
                    && original.Key == x.Key && original.SupportsDuration == x.SupportsDuration
                    && original.SupportsStrength == x.SupportsStrength
                    && original.AllowsPermanent == x.AllowsPermanent,
                null,
                null);

        public static readonly ValriLioEventPoint<ValriLioEffectChanged> EffectChanged =
            ValriLioExtensionCatalog.Notification<ValriLioEffectChanged>(
                "combat.effect.changed.v1", ValriLioAuthority.Host, false);

        public static readonly ValriLioEventPoint<ValriLioEffectChanged> EffectObserved =
            ValriLioExtensionCatalog.Notification<ValriLioEffectChanged>(
                "combat.effect.observed.v1", ValriLioAuthority.Local, true);
    }
}
