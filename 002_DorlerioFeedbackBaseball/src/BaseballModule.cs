namespace Dorlerio.Feedback.Baseball;

public sealed class BaseballModule : IFeedbackModule
{
    public string Id => "baseball";
    public string Name => "Baseball";
    public int Order => 40;
    public int ApiVersion => 1;

    public IFeedbackScene CreateScene()
    {
        return new BaseballScene();
    }
}
