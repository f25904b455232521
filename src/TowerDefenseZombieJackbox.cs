using System.Collections.Generic;
using Godot;

/// <summary>
/// The jack-in-the-box tune: it plays while any character with a box is on the field.
/// </summary>
public static class TowerDefenseZombieJackbox
{
    private const string BoxMusic = "JackMusic";
    private static readonly HashSet<ulong> _playing = new();

    public static void SetBoxMusic(TowerDefenseCharacter owner, bool on)
    {
        if (!GodotObject.IsInstanceValid(owner) || AudioManager.Instance == null)
            return;
        bool changed = on ? _playing.Add(owner.GetInstanceId()) : _playing.Remove(owner.GetInstanceId());
        if (!changed)
            return;
        var player = AudioManager.Instance.MemberFind(BoxMusic);
        if (player == null)
            return;
        if (_playing.Count == 0)
            player.Stop();
        else if (!player.Playing)
            player.Play();
    }
}
