using System;
using System.Collections.Generic;
using Godot;

public partial class BulletField : Node2D
{
	// Program 0 is "no behaviour"; each compiled program owns one kernel per definition.
	private readonly List<ProjectileBehaviorKernel[]> _behaviorPrograms = new() { Array.Empty<ProjectileBehaviorKernel>() };
	private readonly Dictionary<TowerDefenseProjectileConfig, int> _behaviorProgramIds = new();

	private static readonly KernelCallback KernelSpawn = (ProjectileBehaviorKernel kernel, int index, ref BulletData bullet) => kernel.OnSpawn(index, ref bullet);
	private static readonly KernelCallback KernelLand = (ProjectileBehaviorKernel kernel, int index, ref BulletData bullet) => kernel.OnLand(index, ref bullet);
	private static readonly KernelCallback KernelDespawn = (ProjectileBehaviorKernel kernel, int index, ref BulletData bullet) => kernel.OnDespawn(index, ref bullet);

	/// <summary>
	/// Compiles a config's behaviour definitions into kernels once per config. A config without
	/// kernels gets program 0, which the hot paths skip.
	/// </summary>
	private bool TryGetOrCompileBehaviorProgram(TowerDefenseProjectileConfig config, out int programId, out string error)
	{
		error = string.Empty;
		if (_behaviorProgramIds.TryGetValue(config, out programId)) return true;
		programId = 0;
		var kernels = new List<ProjectileBehaviorKernel>();
		foreach (ProjectileBehaviorDefinition definition in config.behaviors)
		{
			if (definition == null) continue;
			ProjectileBehaviorKernel kernel;
			try
			{
				kernel = definition.CreateBulletFieldKernel(Capacity);
			}
			catch (Exception e)
			{
				error = $"{definition.GetType().Name}: {e.Message}";
				return false;
			}
			if (kernel == null) continue;
			kernel.Bind(this);
			kernels.Add(kernel);
		}
		if (kernels.Count > 0)
		{
			programId = _behaviorPrograms.Count;
			_behaviorPrograms.Add(kernels.ToArray());
		}
		_behaviorProgramIds[config] = programId;
		return true;
	}

	private void ClearBehaviorPrograms()
	{
		_behaviorPrograms.RemoveRange(1, _behaviorPrograms.Count - 1);
		_behaviorProgramIds.Clear();
	}

	private ProjectileBehaviorKernel[] GetBehaviorKernels(ref BulletData b) =>
		b.behaviorProgramId > 0 && b.behaviorProgramId < _behaviorPrograms.Count
			? _behaviorPrograms[b.behaviorProgramId]
			: Array.Empty<ProjectileBehaviorKernel>();

	private void ForEachKernel(int index, ref BulletData b, KernelCallback callback)
	{
		foreach (ProjectileBehaviorKernel kernel in GetBehaviorKernels(ref b))
			callback(kernel, index, ref b);
	}

	/// <summary>
	/// A bullet spawned without a program id takes its config's program; a config whose behaviours
	/// fail to compile cannot spawn.
	/// </summary>
	private void InitializeBulletBehavior(int index, ref BulletData b)
	{
		if (b.behaviorProgramId <= 0 && b.config != null)
		{
			if (!TryGetOrCompileBehaviorProgram(b.config, out int programId, out string error))
				throw new InvalidOperationException($"E_BEHAVIOR_UNSUPPORTED: {error}");
			b.behaviorProgramId = programId;
		}
		ForEachKernel(index, ref b, KernelSpawn);
	}

	/// <summary>Kernels run in their definition order and stop once one despawns the bullet.</summary>
	private void ProcessBulletBehavior(int index, ref BulletData b, double delta)
	{
		foreach (ProjectileBehaviorKernel kernel in GetBehaviorKernels(ref b))
		{
			kernel.Process(index, ref b, delta);
			if (!b.active) return;
		}
	}

	private void DispatchBulletBehaviorHit(int index, ref BulletData b, TowerDefenseCharacter target)
	{
		foreach (ProjectileBehaviorKernel kernel in GetBehaviorKernels(ref b))
			kernel.OnHitTarget(index, ref b, target);
	}

	private void DispatchBulletBehaviorLand(int index, ref BulletData b) => ForEachKernel(index, ref b, KernelLand);

	private void ReleaseBulletBehavior(int index, ref BulletData b) => ForEachKernel(index, ref b, KernelDespawn);

	/// <summary>The first kernel that continues the bullet wins; the bullet then skips its expiry.</summary>
	private bool TryContinueBullet(ProjectileBehaviorTrigger trigger, int index, ref BulletData b, TowerDefenseCharacter hitTarget)
	{
		foreach (ProjectileBehaviorKernel kernel in GetBehaviorKernels(ref b))
			if (kernel.TryContinue(trigger, index, ref b, hitTarget)) return true;
		return false;
	}

	/// <summary>One state entry per kernel, in program order.</summary>
	private Godot.Collections.Array ExportBulletBehaviorState(int index)
	{
		var states = new Godot.Collections.Array();
		foreach (ProjectileBehaviorKernel kernel in GetBehaviorKernels(ref _data[index]))
			states.Add(kernel.ExportState(index));
		return states;
	}

	private void ImportBulletBehaviorState(int index, Variant state)
	{
		if (state.VariantType != Variant.Type.Array) return;
		Godot.Collections.Array states = state.AsGodotArray();
		ProjectileBehaviorKernel[] kernels = GetBehaviorKernels(ref _data[index]);
		for (int i = 0; i < kernels.Length && i < states.Count; i++)
			kernels[i].ImportState(index, states[i]);
	}
}
