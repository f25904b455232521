/*
 * A small value handle naming one slot in a sprite batcher by its index and generation. Each
 * operation first checks that the owning batcher is still a live Godot instance, then hands the
 * call to it, and returns false when it is not.
 */
using System.Numerics;
using Godot;

public readonly struct TowerDefenseEffectSpriteOnceGpuHandle : System.IEquatable<TowerDefenseEffectSpriteOnceGpuHandle>
{
	internal TowerDefenseEffectSpriteOnceGpuHandle(TowerDefenseEffectSpriteOnceBatcher owner, int index, uint generation)
	{
		Owner = owner;
		Index = index;
		Generation = generation;
	}

	internal TowerDefenseEffectSpriteOnceBatcher Owner { get; }
	internal int Index { get; }
	/// <summary>
	/// Equality also compares this value, so two handles with the same index but different
	/// generations are not equal.
	/// </summary>
	internal uint Generation { get; }

	/// <summary>
	/// The short-circuit &amp;&amp; means the batcher is queried only while its node is still a
	/// valid instance.
	/// </summary>
	public bool IsValid => GodotObject.IsInstanceValid(Owner) && Owner.IsNodeFreeHandleValid(this);

	public bool SetTransform(Transform2D transform)
	{
		return GodotObject.IsInstanceValid(Owner) && Owner.SetNodeFreeTransform(this, transform);
	}

	public bool SetZIndex(int zIndex)
	{
		return GodotObject.IsInstanceValid(Owner) && Owner.SetNodeFreeZIndex(this, zIndex);
	}

	public bool Remove()
	{
		return GodotObject.IsInstanceValid(Owner) && Owner.RemoveNodeFree(this);
	}

	public bool Equals(TowerDefenseEffectSpriteOnceGpuHandle other)
	{
		return ReferenceEquals(Owner, other.Owner) && Index == other.Index && Generation == other.Generation;
	}

	public override bool Equals(object? obj)
	{
		return obj is TowerDefenseEffectSpriteOnceGpuHandle other && Equals(other);
	}

	public override int GetHashCode()
	{
		// Hashes the same three fields that Equals compares, so equal handles always hash alike.
		return System.HashCode.Combine(Owner, Index, Generation);
	}

	public static bool operator ==(TowerDefenseEffectSpriteOnceGpuHandle left, TowerDefenseEffectSpriteOnceGpuHandle right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(TowerDefenseEffectSpriteOnceGpuHandle left, TowerDefenseEffectSpriteOnceGpuHandle right)
	{
		return !left.Equals(right);
	}
}
