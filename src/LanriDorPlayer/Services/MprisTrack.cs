namespace LanriDor.Player.Services;

// Enough for the desktop's own player controls to show something
public record MprisTrack(int Id, string Title, string Artist, string Album, double Length, string ArtUrl);
