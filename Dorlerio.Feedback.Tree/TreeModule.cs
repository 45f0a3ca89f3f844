/*
 * Describes the blossom tree feedback module to its host and creates its scene on request.
 */
using System.Windows;
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.Tree
{
    public sealed class TreeModule : IFeedbackModule
    {
        public string Id => "tree";
        public string Name => "Blossom Tree";
        public int Order => 63;
        public int ApiVersion => FeedbackApi.Version;

        /// <summary>
        /// Each call builds a new TreeScene instead of reusing a cached one.
        /// </summary>
        public IFeedbackScene CreateScene() => new TreeScene();
    }
}
