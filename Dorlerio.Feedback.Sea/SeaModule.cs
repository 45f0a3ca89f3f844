/*
 * Describes a feedback module with a fixed id, name and order 60, whose scenes are SeaScene
 * instances.
 */
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.Sea
{
    public sealed class SeaModule : IFeedbackModule
    {
        public string Id { get { return "sea"; } }
        public string Name { get { return "Sea Voyage"; } }
        public int Order { get { return 60; } }
        public int ApiVersion { get { return FeedbackApi.Version; } }

        public IFeedbackScene CreateScene()
        {
            // Each call builds a new scene, and no instance is cached or shared.
            return new SeaScene();
        }
    }
}
