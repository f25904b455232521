/*
 * Defines a Godot resource with overridable Init, Enter and Step hooks that do nothing by default,
 * except that Step returns true.
 */
using Godot;
using Godot.Collections;

[GlobalClass]
public partial class TutorialConditionConfig : Resource
{
    public virtual void Init(Dictionary data)
    {
        
    }

    public virtual void Enter()
    {
        
    }

    public virtual bool Step()
    {
        return true;
    }
}
