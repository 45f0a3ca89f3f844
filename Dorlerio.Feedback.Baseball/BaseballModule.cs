/*
 * Describes the baseball feedback module by fixed id, name and order, and returns a new
 * BaseballScene from every CreateScene call.
 */
namespace Dorlerio.Feedback.Baseball;

public sealed class BaseballModule : IFeedbackModule
{
    public string Id => "baseball";
    public string Name => "Baseball";
    public int Order => 40;
    public int ApiVersion => FeedbackApi.Version;

    public IFeedbackScene CreateScene()
    {
        return new BaseballScene();
    }
}
