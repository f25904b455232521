/*
 * Base unlock condition: Check stays false unless a subclass overrides it.
 */
using Godot;

[GlobalClass]
public partial class UnlockConditionBaseConfig : Resource
{

	public virtual bool Check()
	{
		return false;
	}
}
