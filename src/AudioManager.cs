using Godot;

/// <summary>
/// Plays sounds by name from res://Asset/Audio/SFX and res://Asset/Audio/MUSIC, one player per
/// sound kept as a child; one music plays at a time.
/// </summary>
public partial class AudioManager : Node
{
    public static AudioManager Instance { get; private set; }

    private static readonly string[] Extensions = [".ogg", ".wav", ".mp3"];
    private AudioStreamPlayer _music;

    public override void _EnterTree()
    {
        Instance = this;
        // Keeps sounds and music going while the battle is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    /// <summary>
    /// The player of a sound, created and loaded on first use; null when no such sound exists.
    /// </summary>
    public AudioStreamPlayer MemberFind(string name, AudioManagerEnum.TYPE type = AudioManagerEnum.TYPE.SFX)
    {
        string nodeName = $"{type}_{name}";
        if (GetNodeOrNull<AudioStreamPlayer>(nodeName) is { } found) return found;
        foreach (string extension in Extensions)
        {
            string path = $"res://Asset/Audio/{type}/{name}{extension}";
            if (!ResourceLoader.Exists(path)) continue;
            var player = new AudioStreamPlayer
            {
                Name = nodeName,
                Stream = GD.Load<AudioStream>(path),
                // Several plays of one sound effect overlap instead of cutting each other off.
                MaxPolyphony = type == AudioManagerEnum.TYPE.SFX ? 8 : 1,
            };
            AddChild(player);
            return player;
        }
        GD.PushWarning($"[Audio] sound '{name}' ({type}) not found");
        return null;
    }

    /// <summary>
    /// Plays a sound from fromPosition seconds. isRandomPitch varies the pitch a little so repeated
    /// hits sound less alike; sync makes the multiplayer host play it on the clients too.
    /// </summary>
    public void AudioPlay(string name, AudioManagerEnum.TYPE type = AudioManagerEnum.TYPE.SFX, double fromPosition = 0, bool isRandomPitch = false, bool sync = false)
    {
        var player = MemberFind(name, type);
        if (player == null) return;
        if (type == AudioManagerEnum.TYPE.MUSIC)
        {
            if (_music != player) _music?.Stop();
            _music = player;
        }
        player.PitchScale = isRandomPitch ? (float)GD.RandRange(0.9, 1.1) : 1f;
        player.Play((float)fromPosition);
        if (sync && Global.IsMultiplayerMode && MultiPlayerManager.IsHost)
            Rpc(MethodName.RemoteAudioPlay, name, (int)type, fromPosition, isRandomPitch);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void RemoteAudioPlay(string name, int type, double fromPosition, bool isRandomPitch)
    {
        AudioPlay(name, (AudioManagerEnum.TYPE)type, fromPosition, isRandomPitch);
    }
}
