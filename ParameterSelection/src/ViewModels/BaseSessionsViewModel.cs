/*
 * Shared state and event wiring for the session-list view models: each instance keeps a title and
 * view, resolves its request, storage and error services when built, and starts with both
 * no-session flags set. A ViewActivated code switches views: the instance whose SelectedView
 * matches becomes active and shows its data, and every other one goes inactive and hides it.
 * Response packets reach a subclass's InternalHandleResponse only while the instance is active, so
 * inactive tabs ignore replies. A data-packet error hides data whether or not the instance is
 * active. Subclasses supply the show, hide and packet handling, and can call BaseShowData and
 * BaseHideData to reset the shared flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using Prism.Commands;
using Prism.Modularity;
using Common;
using Common.Models;
using Common.Interfaces;

namespace ParameterSelection.ViewModels
{
    public abstract class BaseSessionsViewModel : BaseViewModel
    {

        #region Properties

        public
            string Title { get; set; }
        public
            UserControl View { get; set; }

        protected IRequestService requestService;
        protected ResponsePacketHandler packetHandler;
        protected IErrorHandlerService errorHandler;
        protected Session SessionToPlay; //The session to be played when an item is clicked.


        protected bool noSessions; //This indicates whether no sessions were available at the requested time and channel
        protected bool noData; //This indicates that there are sessions available, but no data was recorded on the showed range.
        private ObservableCollection<Burst> bursts;
        protected int selectedView;
        protected int start_hour; //These are hours derived from an item selected by the user.
        protected int end_hour;
        protected int index;
        private bool isActive;
        private Style loader_style;
        public bool is_loading;
        protected bool RangeSelection { get; set; } //Indicating whether this particular view has an active range selection on TransesView. False will select the most recent session.
        public bool NoSessions
        {
            get
            {
                return noSessions;
            }
            set
            {
                SetProperty(ref noSessions, value);
            }
        }
        public bool NoSessionData
        {
            get
            {
                return noData;
            }
            set
            {

                SetProperty(ref noData, value);

            }
        }
        public ObservableCollection<Burst> Bursts
        {
            get
            {
                return bursts;
            }
            set
            {
                SetProperty(ref bursts, value);
            }
        }
        /// <summary>
        /// This setter raises no change notification; the value is the code compared against each
        /// ViewActivated event and is normally set through SetViewCode.
        /// </summary>
        public int SelectedView
        {
            get
            {
                return selectedView;
            }
            set
            {
                selectedView = value;
            }
        }
        /// <summary>
        /// Like EndHour, this is a plain field wrapper that raises no change notification.
        /// </summary>
        public int StartHour
        {
            get
            {
                return start_hour;
            }
            set
            {
                start_hour = value;
            }
        }
        public int EndHour
        {
            get
            {
                return end_hour;
            }
            set
            {
                end_hour = value;
            }
        }
        /// <summary>
        /// BaseHideData sets this to -1 whenever data is hidden.
        /// </summary>
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                SetProperty(ref index, value);
            }
        }
        /// <summary>
        /// This flag gates HandleResponse: while it is false, response packets are dropped for this
        /// instance.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                SetProperty(ref isActive, value);
            }
        }

        public Style LoaderStyle
        {
            get
            {
                return loader_style;
            }
            set
            {
                SetProperty(ref loader_style, value);
            }
        }
        /// <summary>
        /// Each assignment also looks up BusyAnimationStyle in the running application's resources
        /// and stores it in LoaderStyle; TryFindResource gives null when the key is missing, so
        /// LoaderStyle can become null.
        /// </summary>
        public Boolean isLoading
        {
            get
            {
                return is_loading;
            }
            set
            {
                SetProperty(ref is_loading, value);
                LoaderStyle = (Style)Application.Current.TryFindResource("BusyAnimationStyle");
            }

        }
        #endregion
        #region Commands
        public DelegateCommand OnSessionClickCommand { get; set; }
        #endregion

        #region Functions
        /*Initializes properties*/
        public BaseSessionsViewModel(string title, UserControl view)
        {
            Set_ViewElements(title, view);

        }

        /// <summary>
        /// This runs from the base constructor, so the services and flags are in place before any
        /// subclass constructor body runs; both flags start true, the same state BaseHideData
        /// produces.
        /// </summary>
        private void Set_ViewElements(string title, UserControl view)
        {
            View = view;
            Title = title;
            requestService = service_locator.GetService<IRequestService>();
            storage = service_locator.GetService<IStorageService>();
            errorHandler = service_locator.GetService<IErrorHandlerService>();
            packetHandler = new ResponsePacketHandler();
            NoSessions = true;
            NoSessionData = true;
            SessionToPlay = new Session(); //To instantiate the session to play.
        }

        /// <summary>
        /// This sets which ViewActivated code the instance answers to; until it is called, the int
        /// default of 0 is what gets compared.
        /// </summary>
        public void SetViewCode(int code)
        {
            SelectedView = code;
        }
        #endregion
        #region Handlers
        protected abstract void InternalHandleResponse(ResponsePacket packet);
        protected void HandleResponse(ResponsePacket packet)
        {
            if (IsActive)
            {

                InternalHandleResponse(packet);
            }

        }

        protected abstract void HideData();
        protected abstract void ShowData();
        /// <summary>
        /// For example, with SelectedView 2, an event carrying 2 activates and shows this view,
        /// while one carrying 0 or 3 deactivates and hides it.
        /// </summary>
        protected void ActivateView(int code)
        {
            if (SelectedView == code)
            {
                IsActive = true;
                ShowData();
            }
            else
            {
                IsActive = false;
                HideData();
            }


        }
        /// <summary>
        /// Without these subscriptions the instance never becomes active, so HandleResponse would
        /// drop every packet.
        /// </summary>
        protected override void SubscribeToEvents()
        {
            EventService.GetEvent<ViewActivated>().Subscribe(ActivateView);
            EventService.GetEvent<DataPacketError>().Subscribe(() => { HideData(); });
            EventService.GetEvent<ResponseReceived>().Subscribe(HandleResponse);
        }
        #endregion
        protected void PublishError()
        {
            EventService.GetEvent<ErrorEvent>().Publish();

        }
        protected void PublishNoData()
        {
            EventService.GetEvent<NoDataEvent>().Publish();
        }
        /// <summary>
        /// This returns both flags to their initial true state and sets Index to -1.
        /// </summary>
        protected void BaseHideData()
        {
            NoSessions = true;
            NoSessionData = true;
            Index = -1;

        }
        /// <summary>
        /// Only NoSessions changes from the hidden state; NoSessionData stays true, so it has to be
        /// cleared separately once data is shown.
        /// </summary>
        protected void BaseShowData()
        {
            NoSessions = false;
            NoSessionData = true;

        }

    }
}
