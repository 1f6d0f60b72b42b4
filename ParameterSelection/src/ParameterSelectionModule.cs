/*
 * Adds the parameter-selection tab to the application: when the base module asks for its views,
 * one SessionsView bound to a new SessionsViewModel goes into the tabs region.
 */
using Common;
using Common.Constants;
using Prism;
using Prism.Events;
using Prism.Regions;
using Prism.Modularity;
using ParameterSelection.Views;
using ParameterSelection.ViewModels;
namespace ParameterSelection
{
    public class ParameterSelectionModule : BaseModule
    {
        private readonly IRegionManager regionManager;

        public ParameterSelectionModule(IRegionManager rm)
        {
            regionManager = rm;
        }

        protected override void AddModuleViewsToRegions()
        {
            // The view model is created here, not injected, so each call adds a fresh pair.
            regionManager.AddToRegion(RegionNames.Tabs, new SessionsView()
            {
                DataContext = new SessionsViewModel()
            });
        }
    }
}
