namespace Dorlerio.Feedback
{
    // Version of the module protocol.
    public static class FeedbackApi { public const int Version = 1; }
}
