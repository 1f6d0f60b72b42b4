/*
 * Puts a new HeaderView into the region named RegionNames.Header, through the region manager given
 * to the constructor, when AddModuleViewsToRegions runs.
 */
using Common;
using Common.Constants;
using Prism.Regions;

namespace Header
{
    public class HeaderModule : BaseModule
    {
        private readonly IRegionManager regionManager;

        public HeaderModule(IRegionManager rm)
        {
            regionManager = rm;
        }

        protected override void AddModuleViewsToRegions()
        {
            regionManager.AddToRegion(RegionNames.Header, new HeaderView());
        }
    }
}
