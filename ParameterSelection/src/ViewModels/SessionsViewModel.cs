/*
 * Hosts the session tabs and enables or disables them as requests start and finish. A
 * PendingRequest disables the tabs and clears the error latch. A CompletedRequest re-enables them
 * unless a DataPacketError arrived in between. Choosing a tab publishes ViewActivated with the
 * tab's index, then HideViews, and then re-enables the tabs.
 */
using Common;
using Common.Properties;
using ParameterSelection.Views;
using Prism.Events;
using System.Collections.ObjectModel;

namespace ParameterSelection.ViewModels
{
    public class SessionsViewModel : BaseViewModel
    {
        private bool PacketError;
        private bool tabs_enabled;
        private int selectedView;

        //first tab
        public BaseSessionsViewModel ViewModel { get; set; }
        public ObservableCollection<BaseSessionsViewModel> SessionViewModelCollection { get; set; }             //registered tabs collection

        public bool IsEnabled
        {
            get
            {
                return tabs_enabled;
            }

            set
            {
                SetProperty(ref tabs_enabled, value);
            }
        }

        public int SelectedView
        {
            get
            {
                return selectedView;
            }

            set
            {
                SetProperty(ref selectedView, value);
                // ActivateView runs on every set, even when the value is unchanged, so choosing
                // the same tab again still publishes both events.
                ActivateView();
            }
        }

        public SessionsViewModel()
        {
            IsEnabled = true;
            SessionViewModelCollection = new ObservableCollection<BaseSessionsViewModel>();
            AddViewModels();
            // Selecting tab 0 here publishes the first ViewActivated and HideViews during
            // construction.
            SelectedView = 0;
        }

        private void HideData()
        {
            IsEnabled = false;
            PacketError = true; //keep from re-enabling when the request completes
        }

        private void AddViewModels()
        {
            // The first tab is also added to the collection, so the loop below gives it code 0.
            this.ViewModel = new SessionsByDateViewModel(Resources.title_all_sessions_tab, new SessionsByDateView());
            this.SessionViewModelCollection.Add(this.ViewModel);

            int i = 0;
            //set codes for all of the view models in the collection
            foreach(BaseSessionsViewModel tabViewModel in this.SessionViewModelCollection)
            {
                tabViewModel.SetViewCode(i++);
            }
        }

        private void ActivateView()
        {
            EventService.GetEvent<ViewActivated>().Publish(selectedView);
            EventService.GetEvent<HideViews>().Publish();
            // This enables the tabs even after a DataPacketError, but PacketError stays set until
            // the next PendingRequest.
            IsEnabled = true;
        }

        /// <summary>
        /// The sequence number is ignored, so any pending request locks the tabs.
        /// </summary>
        private void RequestPending(int seq)
        {
            PacketError = false;
            IsEnabled = false;
        }

        private void RequestCompleted()
        {
            // While the latch is set, the tabs stay disabled until a new request completes or a
            // tab change re-enables them.
            if (PacketError) return;

            IsEnabled = true;
        }

        protected override void InitializeCommands() { }
        protected override void SubscribeToEvents()
        {
            EventService.GetEvent<DataPacketError>().Subscribe(HideData);
            EventService.GetEvent<PendingRequest>().Subscribe(RequestPending);
            EventService.GetEvent<CompletedRequest>().Subscribe(RequestCompleted);
        }
    }
}
