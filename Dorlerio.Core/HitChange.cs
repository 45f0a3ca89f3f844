namespace Dorlerio.Core
{
    // What ScoreBoard.Accept did with a hit.
    public enum HitChange { Ignored, Added, Improved }
}
