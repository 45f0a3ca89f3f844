/*
 * Supplies the archery feedback module with fixed id, name and order, and builds a new archery
 * scene on each request.
 */
using System.Windows;
using System.Windows.Controls;
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.Archery
{
    public sealed class ArcheryModule : IFeedbackModule
    {
        public string Id { get { return "archery"; } }
        public string Name { get { return "Archery"; } }
        public int Order { get { return 50; } }
        /// <summary>
        /// Reports whatever API version this module was built against.
        /// </summary>
        public int ApiVersion { get { return FeedbackApi.Version; } }

        public IFeedbackScene CreateScene()
        {
            return new ArcheryScene();
        }
    }
}
