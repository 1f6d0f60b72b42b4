/*
 * Registers the player screen: the region manager from the constructor is kept so the
 * AddModuleViewsToRegions override can place a PlayerView in the player region.
 */
using Common;
using Common.Constants;
using log4net;
using NAudio;
using Prism.Events;
using Prism.Regions;
using Player.Views;
using Player.ViewModels;
using Common.Interfaces;
using CommonServiceLocator;

namespace Player
{
    public class PlayerModule : BaseModule
    {
        private readonly IRegionManager regionManager;
        public PlayerModule(IRegionManager rm)
        {
            this.regionManager = rm;
        }

        /// <summary>
        /// BaseModule class abstract method to add the intended View
        /// </summary>
        protected override void AddModuleViewsToRegions()
        {
            // Each call builds a new view and view model pair, and the view model reaches the view
            // only through DataContext.
            this.regionManager.AddToRegion(RegionNames.Player, new PlayerView() { DataContext = new PlayerViewModel() });
        }
    }
}
