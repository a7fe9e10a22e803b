/// <summary>
/// Plugin action kinds; Unknown is zero, so a default value reads as Unknown.
/// </summary>
public enum PluginVerb : short
{
    Unknown,
    Open,
    Editor,
    Viewer,
	MusicPlayer,
	VideoPlayer
}
