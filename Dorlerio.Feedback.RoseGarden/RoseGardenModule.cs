/*
 * Describes the rose garden feedback module by id, display name, order value and API version, and
 * builds a new scene each time one is requested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.RoseGarden {
    public sealed class RoseGardenModule : IFeedbackModule {
        public string Id { get { return "rose"; } }
        public string Name { get { return "Rose Garden"; } }
        public int Order { get { return 60; } }
        public int ApiVersion { get { return FeedbackApi.Version; } }
        public IFeedbackScene CreateScene() { return new RoseGardenScene(); }
    }
}
