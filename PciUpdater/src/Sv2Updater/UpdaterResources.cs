using System.Resources;

namespace Sv2Updater
{
    /// <summary>
    /// Hands out the updater's localized texts and images.
    /// </summary>
    public static class UpdaterResources
    {
        /// <summary>
        /// The resource manager of Sv2Updater.Properties.Resources.
        /// </summary>
        public static ResourceManager GetResources()
        {
            return Properties.Resources.ResourceManager;
        }
    }
}
