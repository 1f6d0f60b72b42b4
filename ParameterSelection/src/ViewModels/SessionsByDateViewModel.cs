/*
 * Drives a WPF screen that lists recorded sessions for one day and hour range, either for all
 * users or for one user, and requests the bursts of a session the user clicks. Date picks, the
 * user combo and the commands send requests through requestService. Responses arrive in chunks
 * through InternalHandleResponse and are saved to storage, and after each chunk the bound Sessions
 * list is rebuilt from storage by the type and priority filters. Burst responses fill
 * SessionToPlay and publish it on the event aggregator. The ProgramSet flag is raised around
 * property changes made by code, so the date and user setters then send no request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Common;
using Common.Interfaces;
using Common.Models;
using log4net;
using Prism.Commands;
using Prism.Events;

namespace ParameterSelection.ViewModels
{
  public class SessionsByDateViewModel : BaseSessionsViewModel
  {
    protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #region Commands
    public DelegateCommand OnUserSessionClickedCommand { get; set; }
    public DelegateCommand<string> LastHoursCommand { get; set; }
    public DelegateCommand GetSessionsInHourRangeCommand { get; set; }
    #endregion

    #region Properties

    #region Dates
    /// <summary>
    /// Set true by LoadMoreBursts and false by a session click, so HandleAllBursts knows whether an
    /// error reply ends a "load more" request (publish the session again) or a fresh selection
    /// (reset Index).
    /// </summary>
    private bool next_record { get; set; }
    private bool DidRefresh { get; set; }

    private bool just_refreshed { get; set; }

    /// <summary>
    /// Guard flag: while true, the FilterStartDate and SelectedUserIndex setters store the value
    /// but send no request. Every assignment made by code that should not reach the server is
    /// wrapped in true/false.
    /// </summary>
    private bool ProgramSet { get; set; }   
    #endregion

    #endregion

    /// <summary>
    /// The hour indexes 12 and 13 make the default range 12:00 to 13:00 on today's date. The
    /// service lookups must come before any request, because every request reads its token from
    /// storage.
    /// </summary>
    public SessionsByDateViewModel(string title, UserControl view) : base(title, view)
    {
      NoSessions = true;
      NoSessionData = true;
      NoTypeSelected = true;
      NoPrioritySelected = true;
      ByRange = true;
      ByUser = false;
      log4net.Config.XmlConfigurator.Configure();

      Index = -1;
      SelectedTypeIndex = 0;
      LoaderStyle = null;

      // setup default dates
      SelectedPriorityIndex = 0;
      StartHourIndex = 12;
      EndHourIndex = 13;
      // FilterEndDate's setter never sends a request, so it can be set without the ProgramSet
      // guard.
      FilterEndDate = DateTime.Now.Date; //set end day always as default
      ProgramSet = true; //this can help preventing other logic from being triggered
      FilterStartDate = DateTime.Now.Date; //then set start day as there is no chance to trigger too early
      ProgramSet = false;

      // setup Types combo
      Types = new ObservableCollection<SESSION_TYPE>(new List<SESSION_TYPE>
        { SESSION_TYPE.ANY, SESSION_TYPE.OTHER, SESSION_TYPE.CONFERENCE, SESSION_TYPE.RADIO, SESSION_TYPE.ADHOC, SESSION_TYPE.PRIVATE_GROUP,
          SESSION_TYPE.ONE_TO_ONE, SESSION_TYPE.GR_BROADCAST, SESSION_TYPE.BROADCAST });
      // setup priority combo
      Priorities = new ObservableCollection<SESSION_PRIORITY>(new List<SESSION_PRIORITY>{ SESSION_PRIORITY.ANY, SESSION_PRIORITY.NONE, SESSION_PRIORITY.LOW,
        SESSION_PRIORITY.NORMAL, SESSION_PRIORITY.HIGH, SESSION_PRIORITY.URGENT, SESSION_PRIORITY.EMERGENCY});
      
      storage = service_locator.GetService<IStorageService>();
      EventService = service_locator.GetService<IEventAggregator>();
      

      logger.Info("Successfully loaded");

      Sessions = new ObservableCollection<BasicSessionInfo>();
      // Last, so the view reads the lists above, which raise no change.
      View.DataContext = this;
    }

    public ObservableCollection<SESSION_TYPE> Types { get; private set; }
    private int selectedPriorityIndex;
    public ObservableCollection<SESSION_PRIORITY> Priorities { get; private set; }
    /// <summary>
    /// Changing the priority combo re-filters what is already in storage rather than asking the
    /// server again. Index is reset to -1 because the old row position no longer matches the new
    /// list.
    /// </summary>
    public int SelectedPriorityIndex
    {
      get => selectedPriorityIndex;
      set
      {
        logger.Info("Priority changed");
        SetProperty(ref selectedPriorityIndex, value);
        NoPrioritySelected = false;

        Sessions = FilterSessions();
        Index = -1;
      }
    }

    private FlowDirection f_direction;

    public FlowDirection flowDirection
    {
      get => f_direction;
      set => SetProperty(ref f_direction, value);
    }

    #region Date Range

    private DateTime filterStartDate;
    /// <summary>
    /// The getter always drops the time of day, so GetStartDate and GetEndDate can add hour indexes
    /// to a clean midnight. A user pick (ProgramSet false) reloads the list at once through
    /// RefreshResults, for all users or for the selected one.
    /// </summary>
    public DateTime FilterStartDate
    {
      get => new DateTime(filterStartDate.Year, filterStartDate.Month, filterStartDate.Day, 0 , 0, 0);
      set
      {
        logger.Info("Start date clicked: " + value.ToString());
        SetProperty(ref filterStartDate, value);
        StartDateSelected = true;
        if (!ProgramSet)
        {
          RefreshResults();
        }
      }
    }

    private DateTime filterEndDate;

    /// <summary>
    /// The getter pins the time to 23:59 on the stored day. The setter only marks the date as
    /// selected and starts no reload, unlike FilterStartDate.
    /// </summary>
    public DateTime FilterEndDate
    {
      get => new DateTime(filterEndDate.Year, filterEndDate.Month, filterEndDate.Day, 23, 59, 0);
      set
      {
        logger.Info("End date clicked: " + value.ToString());
        SetProperty(ref filterEndDate, value);
        EndDateSelected = true;
      }
    }
    #endregion
    #region Users/Groups
    private ObservableCollection<User> users;
    public ObservableCollection<User> Users
    {
      get => users;
      set => SetProperty(ref users, value);
    }

    private ObservableCollection<Group> groups;
    public ObservableCollection<Group> Groups
    {
      get => groups;
      set => SetProperty(ref groups, value);
    }

    private ObservableCollection<UserSessionInfo> user_sessions;
    public ObservableCollection<UserSessionInfo> UserSessions
    {
      get => user_sessions;
      set => SetProperty(ref user_sessions, value);
    }

    private UserSessionInfo selectedUserSession;

    public UserSessionInfo SelectedUserSession
    {
      get => selectedUserSession;
      set => SetProperty(ref selectedUserSession, value);
    }
    #endregion

    public ICollectionView SessionsCollectionView { get; set; }
    private ObservableCollection<BasicSessionInfo> sessions;

    /// <summary>
    /// SessionsCollectionView is a plain auto-property, so it is rebuilt from the new collection
    /// here and its change is raised by hand; otherwise the view would keep showing the old
    /// collection.
    /// </summary>
    public ObservableCollection<BasicSessionInfo> Sessions
    {
      get => sessions;
      set
      {
        SetProperty(ref sessions, value);
        SessionsCollectionView = CollectionViewSource.GetDefaultView(sessions);
        RaisePropertyChanged("SessionsCollectionView");
      }
    }

    private BasicSessionInfo selectedSession;
    public BasicSessionInfo SelectedSession
    {
      get => selectedSession;
      set => SetProperty(ref selectedSession, value);
    }

    private User selectedUser;
    public User SelectedUser { get => selectedUser; set => SetProperty(ref selectedUser, value); }
    private int selectedTypeIndex;

    public int SelectedTypeIndex
    {
      get => selectedTypeIndex;
      set => SetProperty(ref selectedTypeIndex, value);

    }

    private int start_hour_index;
    private int end_hour_index;
    public int StartHourIndex { get => start_hour_index; set => SetProperty(ref start_hour_index, value); }
    public int EndHourIndex { get => end_hour_index; set => SetProperty(ref end_hour_index, value); }

    private int userIndex;

    /// <summary>
    /// Index 0 is the "all users" entry that UpdateUsers and ResetUsers insert first in Users.
    /// Choosing it switches to range mode and reloads all sessions. Any higher index switches to
    /// user mode and loads that user's sessions. The value -1 (no selection) only stores the value.
    /// With ProgramSet true, no branch runs.
    /// </summary>
    public int SelectedUserIndex
    {
      get => userIndex;
      set
      {
        SetProperty(ref userIndex, value);
        if (value != -1 && value != 0 && !ProgramSet)
        {
          UserSelected = true;
          ByUser = true;
          ByRange = false;
          GetUserSessionsInRange();
        }

        if (value == 0 && !ProgramSet)
        {
          ByUser = false;
          ByRange = true;
          GetSessionsInRange();
        }
      }
    } 

    private Dictionary<int, string> sessionTypes;
    public Dictionary<int, string> SessionTypes { get => sessionTypes; set => SetProperty(ref sessionTypes, value); }

    #region combo boxes

    private SESSION_TYPE selectedType;
    /// <summary>
    /// As with the priority, the new type only re-filters the sessions already in storage.
    /// FilterSessionsByType compares against this value, while SelectedTypeIndex decides whether
    /// the ANY case applies.
    /// </summary>
    public SESSION_TYPE SelectedType
    {
      get => selectedType;
      set
      {
        logger.Info("Typed changed");
        SetProperty(ref selectedType, value);
        NoTypeSelected = false;

        Sessions = FilterSessions();
        Index = -1;
      }
    }

    private bool noTypeSelected;
    public bool NoTypeSelected { get => noTypeSelected; set => SetProperty(ref noTypeSelected, value); }
    private bool noPrioritySelected;
    public bool NoPrioritySelected { get => noPrioritySelected; set => SetProperty(ref noPrioritySelected, value); }

    #endregion


    #region Radio Buttons

    private bool by_range;
    public bool ByRange { get => by_range; set => SetProperty(ref by_range, value); }

    private bool by_user;
    /// <summary>
    /// Setting true forces ByRange off. Setting false leaves ByRange as it is, so callers that
    /// leave user mode also set ByRange to true themselves.
    /// </summary>
    public bool ByUser
    {
      get => by_user;
      set
      {
        SetProperty(ref by_user, value);
        if (value == true) ByRange = false;
      }
    }

    private bool user_Selected_dates;
    public bool DatesSelected { get => user_Selected_dates; set => SetProperty(ref user_Selected_dates, value); }
   
    private bool start_selected;
    public bool StartDateSelected { get => start_selected; set => SetProperty(ref start_selected, value); }

    private bool end_selected;
    public bool EndDateSelected { get => end_selected; set => SetProperty(ref end_selected, value); }

    private bool user_selected;
    public bool UserSelected { get => user_selected; set => SetProperty(ref user_selected, value); }
    #endregion

    /// <summary>
    /// Called when the start date changes: index 0 reloads all sessions in the range, and any other
    /// index reloads only the selected user's sessions.
    /// </summary>
    private void RefreshResults()
    {
      if (SelectedUserIndex == 0)
        GetSessionsInRange();
      else
        GetUserSessionsInRange();
    }

    #region InitCommands
    protected override void InitializeCommands()
    {
      // The user list is requested once a login is authorized, not in the constructor.
      EventService.GetEvent<LoginAuthorized>().Subscribe(GetAllUsers);

      // The argument is the hour count as text and must parse as an int. Example at 14:30 local
      // with "3": EndHourIndex = 15 and StartHourIndex = (15 - 3 + 24) % 24 = 12; the +24 keeps
      // the start from going negative around midnight (at 01:30 with "3", (2 - 3 + 24) % 24 = 23).
      // The request itself starts hours - 1 hours before the current UTC time, here 2 hours back.
      LastHoursCommand = new DelegateCommand<string>(hours =>
      {
        logger.Info("Request Last " + hours + " Hours");
        DateTime requestDate = DateTime.UtcNow;

        EndHourIndex = (DateTime.Now.Hour + 1) % 24;
        StartHourIndex = (end_hour_index - int.Parse(hours) + 24) % 24;

        requestDate = requestDate.AddHours(-1 * int.Parse(hours) + 1);

        if (ByUser)
        {
          requestService.GetSessionsByUser(storage.GetToken(), Users[SelectedUserIndex].user_id,
            GetMilliseconds(requestDate), GetMilliseconds(DateTime.UtcNow));
        }
        else
        {
          requestService.GetSessionsByDates(storage.GetToken(), GetMilliseconds(requestDate),
            GetMilliseconds(DateTime.UtcNow));
        }

        // The date is reset to today under ProgramSet, so the start-date setter does not send a
        // second request on top of the one just sent.
        ProgramSet = true;
        FilterStartDate = DateTime.Now.Date;
        ProgramSet = false;
      });

      GetSessionsInHourRangeCommand = new DelegateCommand(() =>
      {
        logger.Info("Request Hours range");
        DateTime startDate = GetStartDate();

        // An end index below the start index is rejected, except 0, which GetEndDate reads as the
        // end of the day. So start 22 and end 0 is accepted (22:00 to 23:59), while start 14 and
        // end 9 shows the invalid-times message and sends nothing.
        if (end_hour_index < start_hour_index && end_hour_index != 0)
        {
          errorHandler.DisplayMessage((Common.Properties.Resources.msg_error_occured, Common.Properties.Resources.msg_error_invalid_times, 
            Common.Properties.Resources.msg_select_valid_times)); 
        }else
        {
          DateTime endDate = GetEndDate();
          // Sessions from an earlier request are dropped from storage and the list before the
          // request goes out; the response handlers fill them again chunk by chunk.
          ClearSessions();

          if(ByUser)
          {
            // In user mode, SelectedUserIndex must point into a filled Users list, because the
            // user id is read from it.
            requestService.GetSessionsByUser(storage.GetToken(), Users[SelectedUserIndex].user_id, 
              GetMilliseconds(startDate), GetMilliseconds(endDate));
          }
          else
          {
            requestService.GetSessionsByDates(storage.GetToken(), GetMilliseconds(startDate), GetMilliseconds(endDate));
          }
        }
      });
      
      // The bursts requested run from the session's own time_start up to the end of the selected
      // hour range. The reply is handled by HandleAllBursts, which publishes SessionToPlay once
      // the reply is complete.
      OnSessionClickCommand = new DelegateCommand(() =>
      {
        if (SelectedSession != null)
        {
          // Marks this as a fresh selection, so an error reply resets Index instead of publishing
          // the session again.
          next_record = false;
          logger.Info("Session clicked, ID: " + SelectedSession.session_id.ToString());
          DateTime endDate = GetEndDate();
          if (ByRange)
          {
            try
            {
              requestService.GetBurstsFromOneSessionRecord(storage.GetToken(), SelectedSession.session_id, 
                SelectedSession.session_type, SelectedSession.time_start, GetMilliseconds(endDate), SelectedSession.receiver_id);

              logger.Info("Requested session data");
            }
            catch (Exception error)
            {
              logger.Error("Failed to GetBurstsFromOneSessionRecord ByRange: " + error);
            }
          }
          else
          {
            if (Index != -1 || SelectedSession != null)
            {
              try
              {
                requestService.GetBurstsByUser(storage.GetToken(), SelectedSession.session_id, SelectedSession.session_type, 
                  SelectedSession.receiver_id, SelectedSession.time_start, GetMilliseconds(endDate), Users[SelectedUserIndex].user_id);
              }
              catch (Exception error)
              {
                logger.Error("Failed to GetBurstsByUser: " + error);
              }
            }
          }
        }
      });

    }
    #endregion

    #region Request
    /// <summary>
    /// An end index of 0 stands for the end of the chosen day (23:59). Any other index is that
    /// whole hour on the same day; for example, 13 gives 13:00. The day always comes from
    /// FilterStartDate, so a range never spans two days.
    /// </summary>
    private DateTime GetEndDate()
    {
      if (end_hour_index == 0)
      {
        return new DateTime(FilterStartDate.Year, FilterStartDate.Month, FilterStartDate.Day, 23, 59, 0);
      }
      else
      {
        return new DateTime(FilterStartDate.Year, FilterStartDate.Month, FilterStartDate.Day, end_hour_index, 0, 0);
      }
    }

    /// <summary>
    /// Example: start index 12 on the picked day gives 12:00 local time that day; GetMilliseconds
    /// converts it to UTC.
    /// </summary>
    private DateTime GetStartDate()
    {
      return new DateTime(FilterStartDate.Year, FilterStartDate.Month, FilterStartDate.Day, start_hour_index, 0, 0);
    }
    #endregion

    #region Private Support

    /// <summary>
    /// Storage is cleared first, and the bound collection is then cleared on the UI thread, because
    /// it is owned by the WPF dispatcher and the method may run on another thread. If Clear throws,
    /// a new empty collection is assigned instead; through the Sessions setter this also rebuilds
    /// the view.
    /// </summary>
    private void ClearSessions()
    {
      storage.ClearSessions();
      Application.Current.Dispatcher.Invoke(() =>
      {
        if (Sessions.Any())
        {
          try
          {
            Sessions.Clear();
          }
          catch (Exception)
          {
            Sessions = new ObservableCollection<BasicSessionInfo>();
          }
        }
      });
    }
    #endregion
    /// <summary>
    /// Uses the same hour validation as GetSessionsInHourRangeCommand but does not clear earlier
    /// sessions first. Exceptions, such as a missing user entry in user mode, are caught and
    /// logged, and no request goes out.
    /// </summary>
    private void GetSessionsInRange()
    {
      try
      {
        DateTime startDate = GetStartDate();

        if (end_hour_index < start_hour_index && end_hour_index != 0)
        {
          errorHandler.DisplayMessage((Common.Properties.Resources.msg_error_occured, Common.Properties.Resources.msg_error_invalid_times,
            Common.Properties.Resources.msg_select_valid_times));
        }
        else
        {
          DateTime endDate = GetEndDate();
          if (ByUser)
          {
            requestService.GetSessionsByUser(storage.GetToken(), Users[SelectedUserIndex].user_id, GetMilliseconds(startDate), GetMilliseconds(endDate));
          }
          else
          {
            requestService.GetSessionsByDates(storage.GetToken(), GetMilliseconds(startDate), GetMilliseconds(endDate));
          }
        }
        
        logger.Info("Requested sessions by dates");
      }
      catch (Exception error)
      {
        logger.Error(error);
      }

    }

    /// <summary>
    /// Always asks for the selected user's sessions, with no hour-order check. The caller must
    /// ensure SelectedUserIndex points at a real user.
    /// </summary>
    private void GetUserSessionsInRange()
    {
      try
      {
        DateTime startDate = GetStartDate();
        DateTime endDate = GetEndDate();

        requestService.GetSessionsByUser(storage.GetToken(), Users[SelectedUserIndex].user_id, GetMilliseconds(startDate), GetMilliseconds(endDate));

        logger.Info("Requested user's sessions by dates");
      }
      catch (Exception error)
      {
        logger.Error(error);
      }
    }

    #region Handle Packet
    /// <summary>
    /// Burst replies and ignored commands clear isLoading here. Session-list replies clear it
    /// inside their handlers, either on the last chunk or on an error.
    /// </summary>
    protected override void InternalHandleResponse(ResponsePacket packet)
    {
      logger.Info("Received packet: " + packet.command.ToString());

      switch (packet.command)
      {
        case APICommands.GET_ALL_SESSIONS:
          HandleSessionInfo(packet);
          break;
        case APICommands.GET_SESSIONS_BY_DATES:
          HandleSessionsByDates(packet);
          break;
        case APICommands.GET_ALL_BURSTS_SESSION:
          HandleAllBursts(packet);
          isLoading = false;
          break;
        case APICommands.GET_BURSTS_BY_USER:
          HandleAllBursts(packet);
          isLoading = false;
          break;
        case APICommands.GET_SESSIONS_BY_USER:
          HandleSessionsByUser(packet);
          break;
        default:
          logger.Info("Packet ignored: " + packet.command.ToString());
          isLoading = false;
          break;
      }
    }
    /// <summary>
    /// The reply carries users (talkers) in chunks. Every chunk is saved, but the Users list is
    /// rebuilt only on the last chunk. An error or failed reply warns the user and publishes
    /// Logout.
    /// </summary>
    protected void HandleSessionInfo(ResponsePacket response)
    {
      AllSessionsResponsePacket packet = (AllSessionsResponsePacket)response;

      if (packet.RequestError() || packet.RequestFailed())
      {
        logger.Error("Handle Sessions packet error");
        NoSessions = true;
        EventService.GetEvent<WarnUser>().Publish((Common.Properties.Resources.msg_error_occured, Common.Properties.Resources.msg_error_no_data_found, Common.Properties.Resources.msg_error_sign_off));
        EventService.GetEvent<Logout>().Publish();
      }
      else
      {
        storage.SaveUsers(packet.talkers, packet.AddData());
        logger.Debug("Received chunk " + packet.current_chunk.ToString() + " / " + packet.total_chunk.ToString());
        if (packet.LastChunk())
        {
          Application.Current.Dispatcher.Invoke(() =>
          {
            ResetUsers();
          });
          // FinishLoadingData clears the storage's missing flag before publishing
          // CompletedRequest; otherwise the CompletedRequest handler would leave isLoading set.
          FinishLoadingData();
        }

        logger.Info("Handled session info");
      }
    }

    /// <summary>
    /// On an error, the screen falls back to all users under ProgramSet, so the SelectedUserIndex
    /// setter does not send another request for the failed range. The missing flag and isLoading
    /// are cleared so the loader stops.
    /// </summary>
    private void HandleSessionsByUser(ResponsePacket response)
    {
      UserSessionsResponsePacket packet = (UserSessionsResponsePacket)response;
      bool handled = packetHandler.HandleErrors(packet.status);
      if (handled)
      {
        logger.Error("Handle sessions packet error");
        NoSessions = true;

        ProgramSet = true;
        SelectedUserIndex = 0;
        ByUser = false;
        ProgramSet = false;

        storage.SetIsMissing(false);
        isLoading = false;
      }
      else
      {
        storage.SaveAllSessions(packet.sessions, packet.AddData());

        ResetSessions(packet.LastChunk());
        logger.Info("Handled user's sessions");
      }
    }

    private void FinishLoadingData()
    {
      storage.SetIsMissing(false);
      EventService.GetEvent<CompletedRequest>().Publish();
    }

    /// <summary>
    /// The list is re-filtered after every chunk, so the view grows as chunks arrive. Only the last
    /// chunk clears the selection, NoSessions and the loading state.
    /// </summary>
    private void ResetSessions(bool last_chunk)
    {
      Sessions = FilterSessions();
      if(last_chunk)
      {
        if(storage.IsMissingInfo())
          storage.SetIsMissing(false);

        Sessions = FilterSessions();
        Index = -1;
        NoSessions = false;
        isLoading = false;
      }
    }

    /// <summary>
    /// If HandleErrors reports an error, a "load more" request publishes the current SessionToPlay
    /// again, so the player keeps what it has, and a fresh click resets Index. A reply without an
    /// error loads its bursts into SessionToPlay, adds their users to storage and refreshes the
    /// Users list on the UI thread. The session is published only when the packet reports it is
    /// complete.
    /// </summary>
    private void HandleAllBursts(ResponsePacket response)
    {
      BurstsResponsePacket packet = (BurstsResponsePacket)response;

      bool handled = packetHandler.HandleErrors(packet.status, () =>
      {
        errorHandler.DisplayMessage((Common.Properties.Resources.msg_attention, Common.Properties.Resources.msg_no_more_records, ""));
      });
      if (handled)
      {
        if (next_record)
        {
          logger.Info("Re-publishing session selected event");
          if(ByUser)
            EventService.GetEvent<UserSessionSelected>().Publish(SessionToPlay);
          else
            EventService.GetEvent<SessionSelected>().Publish(SessionToPlay);
        }
        else
        {
          logger.Error("Handle bursts packet error");
          Index = -1;
        }
        
      }
      else
      {
        // SessionToPlay is initialized from SelectedSession, with the reply's next_start_time;
        // LoadMoreBursts later continues from that value.
        SessionToPlay.Initialize(SelectedSession, packet.next_start_time, packet.time_end, response.AddData());
        SessionToPlay.SetBursts(packet.bursts);

        storage.AddUsers(packet.bursts);
        Application.Current.Dispatcher.Invoke(() =>
        {
          UpdateUsers();
        });

        if (packet.IsComplete())
        {
          logger.Info("Publishing session selected event");

          if(ByUser)
            EventService.GetEvent<UserSessionSelected>().Publish(SessionToPlay);
          else
            EventService.GetEvent<SessionSelected>().Publish(SessionToPlay);
          next_record = false;
        }
      }

    }

    /// <summary>
    /// Error handling matches HandleSessionsByUser, except that ByUser is left as it is. A reply
    /// without an error is saved chunk by chunk, and the list is re-filtered through ResetSessions.
    /// </summary>
    private void HandleSessionsByDates(ResponsePacket response)
    {
      AllSessionsResponsePacket packet = (AllSessionsResponsePacket)response;

      bool handled = packetHandler.HandleErrors(packet.status);

      if(handled)
      {
        logger.Error("Handle sessions packet error");
        NoSessions = true;

        ProgramSet = true;
        SelectedUserIndex = 0;
        ProgramSet = false;

        storage.SetIsMissing(false);
        isLoading = false;
      }
      else
      {
        logger.Debug("Received chunk " + packet.current_chunk.ToString() + " / " + packet.total_chunk.ToString());
        storage.SaveAllSessions(packet.sessions, packet.AddData());

        ResetSessions(packet.LastChunk());
        logger.Info("Handled session by dates");

      }

    }




    #endregion

    #region Filters

    /// <summary>
    /// Priority index 0 is ANY and returns every stored session.
    /// </summary>
    private ObservableCollection<BasicSessionInfo> FilterSessionsByPriority()
    {
      // Example: Priorities is ANY, NONE, LOW, NORMAL, HIGH, URGENT, EMERGENCY, so index 4 keeps
      // only sessions whose priority is HIGH. Index 0 copies every stored session without
      // filtering.
      ObservableCollection<BasicSessionInfo> filter_sessions = new ObservableCollection<BasicSessionInfo>();
      if (SelectedPriorityIndex == 0)
      {
        return new ObservableCollection<BasicSessionInfo>(storage.GetAllSessions());
      }
      else
      {
        SESSION_PRIORITY priority = Priorities[SelectedPriorityIndex];
        foreach (BasicSessionInfo session in storage.GetAllSessions())
        {
          if (session.session_priority == priority)
          {
            filter_sessions.Add(session);
          }
        }

        logger.Info("Filtered sessions according to priority: " + priority.ToString());
        Index = -1;

        return filter_sessions;
      }
    }

    /// <summary>
    /// Type index 0 is ANY and returns every stored session.
    /// </summary>
    private ObservableCollection<BasicSessionInfo> FilterSessionsByType()
    {
      // The index only decides the ANY case (0). The match itself uses the selectedType field set
      // through the SelectedType property, so both must refer to the same combo entry.
      ObservableCollection<BasicSessionInfo> filter_sessions = new ObservableCollection<BasicSessionInfo>();
      if (SelectedTypeIndex == 0)
      {
        return new ObservableCollection<BasicSessionInfo>(storage.GetAllSessions());
      }
      else
      {
        foreach (BasicSessionInfo session in storage.GetAllSessions())
        {
          if (session.session_type == selectedType)
          {
            filter_sessions.Add(session);
          }
        }
        logger.Info("Filtered sessions according to type: " + selectedType.ToString());
        Index = -1;

        return filter_sessions;     
      }

    }

    /// <summary>
    /// Type filter first, then priority. With type index 0 only the priority filter is
    /// applied.
    /// </summary>
    private ObservableCollection<BasicSessionInfo> FilterSessions()
    {
      // Example: type index 3 (RADIO) and priority index 4 (HIGH) keep only stored RADIO sessions
      // with HIGH priority. With type index 0, the result is exactly FilterSessionsByPriority.
      ObservableCollection<BasicSessionInfo> filter_sessions = new ObservableCollection<BasicSessionInfo>();

      if (SelectedTypeIndex == 0)
      {
        return FilterSessionsByPriority();
      }
      else
      {
        filter_sessions = FilterSessionsByType();

        if (SelectedPriorityIndex != 0)
        {
          SESSION_PRIORITY priority = Priorities[SelectedPriorityIndex];
          return new ObservableCollection<BasicSessionInfo>(filter_sessions.Where((sess) => sess.session_priority == priority));
        }
        else
        {
          logger.Info("Filtered sessions according to type: " + selectedType.ToString() +  " and priority: " + Priorities[SelectedPriorityIndex].ToString());
          Index = -1;
          return filter_sessions;
        }
      }
    }

    #endregion

    /// <summary>
    /// Publishes only when SessionToPlay already has bursts and DidRefresh is set, on the same user
    /// or range event that HandleAllBursts uses.
    /// </summary>
    private void PublishCurrentSession()
    {
      if (SessionToPlay?.bursts != null && DidRefresh)
      {
        if(ByUser)
          EventService.GetEvent<UserSessionSelected>().Publish(SessionToPlay);
        else
          EventService.GetEvent<SessionSelected>().Publish(SessionToPlay);
      }
    }

    /// <summary>
    /// PendingRequest marks storage as missing data, and CompletedRequest clears isLoading only
    /// once that flag has been reset by a last chunk or by FinishLoadingData. This keeps the loader
    /// visible across multi-chunk replies.
    /// </summary>
    protected override void SubscribeToEvents()
    {
      base.SubscribeToEvents();

      EventService.GetEvent<PendingRequest>().Subscribe((seq) =>
      {
        isLoading = true;
        storage.SetIsMissing(true);
      });

      EventService.GetEvent<CompletedRequest>().Subscribe(() =>
      {
        if(!storage.IsMissingInfo())
        {
          isLoading = false;
        }
      });

      EventService.GetEvent<ServerUnresponsive>().Subscribe(() =>
      {
        NoSessions = true;
        isLoading = false;
      });

      EventService.GetEvent<LoadMoreAudio>().Subscribe(LoadMoreBursts);
    }

    /// <summary>
    /// Asks for the session's next bursts from its next_start_time; HandleAllBursts publishes the
    /// session again, also when no more records are found.
    /// </summary>
    private void LoadMoreBursts(Session session)
    {
      // Setting this makes HandleAllBursts publish the session again even when the server reports
      // an error, so the player is not left waiting.
      next_record = true;
      DateTime endDate = GetEndDate();
      if (ByUser)
        requestService.GetBurstsByUser(storage.GetToken(), session.session_id, session.session_type,
          session.receiver_id, session.next_start_time, GetMilliseconds(endDate), Users[SelectedUserIndex].user_id);
      else
        requestService.GetBurstsFromOneSessionRecord(storage.GetToken(), session.session_id, session.session_type,
          session.next_start_time, GetMilliseconds(endDate), session.receiver_id);
    }

    /// <summary>
    /// Marks storage as missing data right after the request, so a CompletedRequest that arrives
    /// before the users are loaded leaves isLoading set.
    /// </summary>
    protected void GetAllUsers()
    {
      try
      {
        requestService.GetAllUsers(storage.GetToken());
        storage.SetIsMissing(true);
        logger.Info("Requested all sessions");
      }
      catch (Exception error)
      {
        logger.Error(error);
      }
    }

    /// <summary>
    /// Rebuilds Users after bursts add speakers, keeping the same selected position. Entry 0 is
    /// always the "all users" item with user_id 0. If reading from storage throws, only that entry
    /// remains. The index is restored under ProgramSet, so re-selecting a user sends no new
    /// request.
    /// </summary>
    private void UpdateUsers()
    {
      if (Users == null)
        Users = new ObservableCollection<User>();

      int current_index = SelectedUserIndex;

      Users.Clear();
      Users.Insert(0, new User() { user_name = Common.Properties.Resources.title_all_users, user_id = 0 });
      try
      {
        Users.AddRange(storage.GetUsers());
      }
      catch(Exception)
      {
        logger.Info("Storage users is empty.");
      }

      ProgramSet = true;
      SelectedUserIndex = current_index; // restore selected user
      if (current_index == 0) { ByRange = true; } // all users

      ProgramSet = false;

    }

    /// <summary>
    /// Unlike UpdateUsers, this always returns to the "all users" entry and range mode after
    /// rebuilding Users and Groups. It runs after a full user load, when an earlier selection may
    /// no longer exist.
    /// </summary>
    private void ResetUsers()
    {
      if (Users == null)
        Users = new ObservableCollection<User>();

      int current_index = SelectedUserIndex;

      Users.Clear();

      
      Groups = new ObservableCollection<Group>();

      Users.Insert(0, new User() { user_name = Common.Properties.Resources.title_all_users, user_id = 0 });
      Groups.Insert(0, new Group() { session_name = "All Groups", session_id = 123 });
      Groups.Insert(1, new Group() { session_name = "Radio 1", session_id = 456 });
      Groups.Insert(2, new Group() { session_name = "Radio 3", session_id = 789 });

      Users.AddRange(storage.GetUsers());

      ProgramSet = true;
      SelectedUserIndex = 0;
      ByUser = false;
      ByRange = true;

      ProgramSet = false;

    }

    private void DisplayDateWarning()
    {
      errorHandler.HandleError(Common.Properties.Resources.msg_error_invalid_date);
    }

    /// <summary>
    /// Returns milliseconds since the Unix epoch in UTC. Dates built by GetStartDate and GetEndDate
    /// have an unspecified kind, which ToUniversalTime treats as local time. For example,
    /// 1970-01-01 00:00:01 UTC gives 1000.
    /// </summary>
    private ulong GetMilliseconds(DateTime date)
    {
      return (ulong)date.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    /// <summary>
    /// Resets the user selection under ProgramSet, so hiding the data sends no request. Setting
    /// SelectedPriorityIndex re-filters the list from storage, while SelectedTypeIndex only stores
    /// the index.
    /// </summary>
    protected override void HideData()
    {
      BaseHideData();

      ProgramSet = true;
      SelectedUserIndex = 0;
      ProgramSet = false;
      SelectedTypeIndex = 0;
      SelectedPriorityIndex = 0;
      Index = -1;
      ByRange = true;
      ByUser = false;
    }
    protected override void ShowData()
    { 
    }
  }
}
