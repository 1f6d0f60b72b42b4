/*
 * Plays a recorded session burst by burst, keeps the play position and draws the bursts of the
 * current day as a timeline brush. Session events go through SetSession and FillBursts, which sort
 * the bursts by start time and number them from 1. Commands drive Play, Pause, Stop and the skips.
 * A one-second DispatcherTimer moves CurrentTime forward through Increment and NextBurst, while
 * UpdateBurstsUI events feed the played milliseconds into UpdateUI, which consumes the markers
 * queued by MarkBurst events. CurrentBurst, BurstIndex and CurrentTime are shared by all these
 * paths, and Stop puts them back on the first burst.
 */
using Common;
using Common.Constants;
using Common.Interfaces;
using Common.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
namespace Player.ViewModels
{
    /// <summary>
    /// storage and EventService are not declared in this class and come through BaseViewModel;
    /// every service used here is resolved once from a BasicServiceLocator in InitializeMembers.
    /// </summary>
    public class PlayerViewModel : BaseViewModel
    {
        public DelegateCommand PlayCommand { get; set; }
        public DelegateCommand PauseCommand { get; set; }
        public DelegateCommand StopCommand { get; set; }
        public DelegateCommand StartFromBurstCommand { get; set; }
        public DelegateCommand UpdateAudioPathCommand { get; set; }
        public DelegateCommand LoadMoreAudioCommand { get; set; }
        public DelegateCommand ConfirmLoadActionCommand { get; set; }
        public DelegateCommand SkipToNextDayCommand { get; set; }
        public DelegateCommand SkipToPreviousDayCommand { get; set; }
        public DelegateCommand ResetSaveAudioCommand { get; set; }
        public DelegateCommand DownloadBurstCommand { get; set; }
        /// <summary>
        /// Bound timeline brush. Each redraw assigns a new DrawingBrush rather than changing the
        /// old one, so SetProperty sees a new reference and raises the change.
        /// </summary>
        public DrawingBrush BurstsDrawing
        {
            get
            {
                return burstsDrawing;
            }

            set
            {
                SetProperty(ref burstsDrawing, value);
            }
        }
        protected static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private IErrorHandlerService error_handler;
        private IArchiverService archiver_service;
        /// <summary>
        /// Set when UpdateUI moves past the last burst; after that, any further UpdateUI call only
        /// stops. Play clears it.
        /// </summary>
        private bool done_bursts;
        private IPlayerService audio_player;
        private IFileService file_service;
        private IDownloadService download_service;
        /// <summary>
        /// Result of asking the archiver for a key at the first listed burst's start; while true,
        /// EncryptedAudio events leave IsEncrypted false.
        /// </summary>
        private bool ArchiverConnected { get; set; }
        /// <summary>
        /// Gates saving in UpdateUI and Stop; this class only reads it, so it keeps whatever value
        /// was set from outside.
        /// </summary>
        public bool IsSaveRecordings { get; set; }
        /// <summary>
        /// True for sessions from UserSessionSelected and false for SessionSelected; Play uses it
        /// to choose PlayBursts or Play, and OnDeactivate clears it.
        /// </summary>
        private bool playByBursts;
        private DrawingGroup burst_drawings;
        private LinearGradientBrush burst_color;
        private LinearGradientBrush current_burst_color;
        private LinearGradientBrush black_color;
        private LinearGradientBrush not_recorded_color;
        private List<GeometryDrawing> UIBursts;
        private ulong previous_time;
        private int burst_count;
        /// <summary>
        /// FIFO of (played-milliseconds mark, audio bytes) pairs pushed by MarkBurst events and
        /// consumed one at a time by UpdateUI; Play replaces it with an empty queue, so marks from
        /// an earlier run are dropped.
        /// </summary>
        private Queue<(ulong, byte[])> marked_times;
        private BasicServiceLocator service_locator = new BasicServiceLocator();

        /// <summary>
        /// Commands and timer are set up before the services are resolved; their lambdas only read
        /// those fields when they run.
        /// </summary>
        public PlayerViewModel()
        {
            InitializeCommands();
            InitializeTimer();
            InitializeMembers();
            logger.Info("Successfully loaded");
        }

        /// <summary>
        /// The loader shown by PendingRequest stays up on CompletedRequest while storage still
        /// reports missing info, and it is cleared by StartPlaying, ServerUnresponsive, responses
        /// or a new session.
        /// </summary>
        protected override void SubscribeToEvents()
        {
            EventService.GetEvent<SessionSelected>().Subscribe(OnSessionSelected);
            EventService.GetEvent<UserSessionSelected>().Subscribe(OnUserSessionSelected);
            EventService.GetEvent<PendingRequest>().Subscribe((seq) =>
            {
                storage.SetIsMissing(true);
                isLoading = true;
            });
            EventService.GetEvent<HideViews>().Subscribe(() =>
            {
                Stop();
                HideData();
            });
            EventService.GetEvent<ErrorEvent>().Subscribe(HideData);
            EventService.GetEvent<CompletedRequest>().Subscribe(() =>
            {
                if (!storage.IsMissingInfo())
                {
                    isLoading = false;
                }
            });
            EventService.GetEvent<ResponseReceived>().Subscribe(HandleResponse);
            // Runs StopCommand, so the player also rewinds to the first burst, not just halting
            // audio.
            EventService.GetEvent<ServerUnresponsive>().Subscribe(() => { StopCommand.Execute(); isLoading = false; });
            EventService.GetEvent<StartPlaying>().Subscribe(() => { isLoading = false; timer.Start(); });
            EventService.GetEvent<UpdateBurstsUI>().Subscribe(UpdateUI);

            EventService.GetEvent<MarkBurst>().Subscribe((marked_burst) => { NewBurstMarker(marked_burst); });

            // Only the timer stops here; IsPlaying, IsPaused and the position keep their values.
            EventService.GetEvent<FinishedAudio>().Subscribe(() => { timer.Stop(); });

            // Logout and window close share OnSessionEnd, so Stop still gets to save audio before
            // the audio player is reset.
            EventService.GetEvent<Logout>().Subscribe(() => { OnSessionEnd(); });
            EventService.GetEvent<WindowClosed>().Subscribe(() => { OnSessionEnd(); });

            EventService.GetEvent<ForceAppExitNoPlaybackDevice>().Subscribe(Stop);

            // Only flagged when the archiver gave no key for this session.
            EventService.GetEvent<EncryptedAudio>().Subscribe(() => {
                if (!ArchiverConnected)
                    IsEncrypted = true;
            });

            // Any unhandled exception in the AppDomain ends the session through the same path as
            // logout.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);
        }
        void ExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            OnSessionEnd();
        }
        /// <summary>
        /// Receives the audio player's played milliseconds. When the queue head's mark has been
        /// reached it advances to the next burst and skips any burst that already ended at least 1
        /// s behind the played position or lasts under 1 s, marking each skipped one silent. Errors
        /// are logged and published as ErrorEvent, which hides the data.
        /// </summary>
        private void UpdateUI(double milliseconds_played)
        {
            try
            {
                if (done_bursts || CurrentTime > AudioEnd)
                {
                    Stop();
                    return;
                }
                if (!done_bursts && marked_times.Count() > 0)
                {
                    var marked_time = marked_times.Peek().Item1;
                    var encrypted_audio = marked_times.Peek().Item2;

                    if (milliseconds_played >= marked_time)
                    {
                        marked_times.Dequeue();
                        // The mark just consumed belonged to the last burst (BurstIndex is
                        // zero-based), so playback is finished.
                        if (BurstIndex + 1 == Bursts.Count())
                        {
                            done_bursts = true;
                            Stop();
                            return;
                        }
                        int i = BurstIndex;
                        // Burst end is taken relative to session.time_start. Example: time_start
                        // 1,000,000, CurrentBurst ends at 1,004,000 (offset 4,000), played 5,500:
                        // 4,000 <= 4,500, so that burst is marked silent and the next one is
                        // checked.
                        while (CurrentBurst.time_end - session.time_start <= milliseconds_played - 1000 || CurrentBurst.duration < 1000)
                        {
                            Bursts[i].isSilent = true;
                            i++;
                            if (i == Bursts.Count())
                            {
                                done_bursts = true;
                                Stop();
                                return;
                            }
                            else
                            {
                                CurrentBurst = Bursts[i];
                            }
                        }

                        // Per-burst saving. The burst index is 1-based, so index == bursts.Count
                        // means the last burst has just been saved, and the flag keeps Stop from
                        // saving it again.
                        if (storage.GetIsSaveMultifile() && IsSaveRecordings)
                        {
                            CreateBurstAudioFile(encrypted_audio);
                            flagDownloadLastBurst = currentBurst.index == bursts.Count;
                        }

                        // The next burst, or the first one after those the loop skipped.
                        BurstIndex = Math.Max(BurstIndex + 1, i);
                        // Example: BurstIndex 2 and the loop stopped at i = 4, so the new index is
                        // 4; if the loop never ran, i stays 2 and the index becomes 3.
                        CurrentBurst = Bursts[BurstIndex];
                        // The position jumps to the new burst's start, so the tick-driven
                        // Increment carries on from there.
                        CurrentTime = CurrentBurst.time_start;
                        CreateBurstDrawing();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                EventService.GetEvent<ErrorEvent>().Publish();
            }
        }

        /// <summary>
        /// Only queues the mark; UpdateUI decides when it takes effect.
        /// </summary>
        private void NewBurstMarker((ulong marked_time, byte[] encrypted_audio) marked_burst)
        {
            marked_times.Enqueue(marked_burst);
        }

        /// <summary>
        /// Any response turns the loader off. A STREAM error also shows a message, while a STREAM
        /// failure only rewinds and logs; both checks run, so a packet that is both rewinds twice.
        /// BURSTS_STREAM shows the message on either result.
        /// </summary>
        private void HandleResponse(ResponsePacket packet)
        {
            switch (packet.command)
            {
                case Common.APICommands.STREAM:
                    if (packet.RequestError())
                    {
                        ResetPlayer();
                        Stop();
                        error_handler.DisplayMessage((Common.Properties.Resources.msg_error_occured,
                            Common.Properties.Resources.msg_error_server_error,
                            Common.Properties.Resources.msg_error_no_audio));
                        logger.Error("Stream Error.");
                    }
                    if (packet.RequestFailed())
                    {
                        ResetPlayer();
                        Stop();
                        logger.Error("Stream stopped because no more audio to play.");
                    }
                    isLoading = false;
                    break;

                case Common.APICommands.BURSTS_STREAM:
                    if (packet.RequestFailed() || packet.RequestError())
                    {
                        ResetPlayer();
                        Stop();
                        error_handler.DisplayMessage((Common.Properties.Resources.msg_error_occured,
                            Common.Properties.Resources.msg_error_server_error,
                            Common.Properties.Resources.msg_error_no_audio));
                        logger.Error("Burst stream failed.");
                    }
                    isLoading = false;
                    break;

                default:
                    isLoading = false;
                    break;
            }
        }

        protected override void InitializeCommands()
        {
            // CanPlay, CanStop and CanBurst all return true, so these commands are never disabled.
            PlayCommand = new DelegateCommand(() =>
            {
                logger.Info("Play button clicked.");
                IsPlaying = true;
                IsPaused = false;
                Play();
            }, CanPlay);
            PauseCommand = new DelegateCommand(() =>
            {
                logger.Info("Pause button clicked.");
                IsPaused = true;
                IsPlaying = false;
                Pause();
            });
            StopCommand = new DelegateCommand(() =>
            {
                logger.Info("Stop button clicked.");
                Stop();
                ResetPlayer();
            }, CanStop);
            // Moves to the next burst in time order through PlayNextRecording; the previous-day
            // command does the same backwards.
            SkipToNextDayCommand = new DelegateCommand(() =>
            {
                PlayNextRecording();

            });
            SkipToPreviousDayCommand = new DelegateCommand(() =>
            {
                Console.WriteLine(">> Is in Skip to previous day command");
                PlayPreviousRecording();
            });
            // StopBeforeBurstPlay keeps CurrentBurst, unlike Stop, so OnTimeChanged can find the
            // selected burst from its start time and play from there.
            StartFromBurstCommand = new DelegateCommand(() =>
            {
                logger.Info("Play from burst button clicked.");
                StopBeforeBurstPlay();
                IsPlaying = true;
                IsPaused = false;
                CurrentTime = CurrentBurst.time_start;
                OnTimeChanged();
            }, CanBurst);
            DownloadBurstCommand = new DelegateCommand(() =>
            {
                logger.Info("Download Burst clicked.");
                Console.WriteLine(">> Download Burst clicked.");
                // Downloads whichever burst is current at click time, whether or not it is
                // playing.
                download_service.DownloadAudio(Session, CurrentBurst);
            });
            UpdateAudioPathCommand = new DelegateCommand(DisplaySaveAudioOptions);
            // Same effect as LoadMoreAudioCommand: publish the request for the current session,
            // then stop and rewind.
            ConfirmLoadActionCommand = new DelegateCommand(() =>
            {
                logger.Info("Load more audio button clicked.");
                logger.Info("Confirm load more button clicked.");
                EventService.GetEvent<LoadMoreAudio>().Publish(Session);
                StopCommand.Execute();
            });
            LoadMoreAudioCommand = new DelegateCommand(() =>
            {
                logger.Info("Confirm load more button clicked.");
                EventService.GetEvent<LoadMoreAudio>().Publish(Session);
                StopCommand.Execute();
            });
            // The SaveAudio setter already writes storage and publishes SaveAudio(false); the
            // second call writes the same value again.
            ResetSaveAudioCommand = new DelegateCommand(() =>
            {
                SaveAudio = false;
                storage.SetIsSaveAudio(false);
            });
        }
        /// <summary>
        /// Invoke blocks until the modal dialog closes. The dialog's DataContext is this view
        /// model, so it edits SaveAudio and SaveMulti here directly.
        /// </summary>
        private void DisplaySaveAudioOptions()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Player.Views.SaveAudioOptionsView save_window = new Player.Views.SaveAudioOptionsView(storage);
                save_window.DataContext = this;
                save_window.ShowDialog();
            });
        }
        /// <summary>
        /// Rewinds to the first burst and redraws without touching the timer, the play flags or
        /// saving; it does nothing when Bursts is null or empty.
        /// </summary>
        private void ResetPlayer()
        {
            try
            {
                if (Bursts?.Count() > 0)
                {
                    logger.Info("Resetting player.");
                    CurrentBurst = Bursts[0];
                    CurrentTime = CurrentBurst.time_start;
                    BurstIndex = 0;
                    audio_player.Stop();
                    CreateBurstDrawing();
                    logger.Info("Reset player.");
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        /// <summary>
        /// Milliseconds added per timer tick, matching the one-second interval set in
        /// InitializeTimer.
        /// </summary>
        private ulong INCREMENT = 1000;
        /// <summary>
        /// Runs on each tick. Example: CurrentTime 10,000 and session end 10,500 gives 11,000 &gt;=
        /// 10,500, so it stops. Otherwise, for a burst spanning 15,000–20,000 starting at 15,000,
        /// the ticks reach 21,000 (not above 21,000) and then 22,000, so NextBurst runs about 2 s
        /// after the burst ends.
        /// </summary>
        private void Increment()
        {
            if (CurrentTime + INCREMENT >= session.time_end)
            {
                logger.Info("Reached end of session =  " + session.time_end);
                Stop();
            }
            else
            {
                CurrentTime = CurrentTime + INCREMENT;
                if (CurrentTime > CurrentBurst.time_end + 1000)
                {
                    NextBurst();
                }
            }
        }
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so Increment can set bound properties
        /// directly.
        /// </summary>
        private void InitializeTimer()
        {
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (object s, EventArgs e) => Increment();
        }
        /// <summary>
        /// Starts with no session shown, so NoSessionSelected and NoBursts stay true until
        /// SetSession runs.
        /// </summary>
        private void InitializeMembers()
        {
            storage = service_locator.GetService<IStorageService>();
            error_handler = service_locator.GetService<IErrorHandlerService>();
            audio_player = service_locator.GetService<IPlayerService>();
            archiver_service = service_locator.GetService<IArchiverService>();
            file_service = service_locator.GetService<IFileService>();
            download_service = service_locator.GetService<IDownloadService>();
            NoSessionSelected = true;
            NoBursts = true;
            IsPaused = true;
            InitializeColors();
            LoaderStyle = null;
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Resets the per-run state (save flag, marker queue, done_bursts) before each start. In
        /// burst mode, audio runs from the current burst's start to AudioEnd and CurrentTime is
        /// pulled back to that start; otherwise it resumes from CurrentTime. The timer has already
        /// started if the player call throws, and the error is only logged.
        /// </summary>
        private void Play()
        {
            try
            {
                flagDownloadLastBurst = false;
                marked_times = new Queue<(ulong, byte[])>();
                done_bursts = false;
                previous_time = CurrentTime;
                timer.Start();
                if (playByBursts)
                {
                    audio_player.PlayBursts(CurrentBurst.time_start, AudioEnd);
                    CurrentTime = CurrentBurst.time_start;
                }
                else
                {
                    audio_player.Play(CurrentTime, AudioEnd);
                }
                logger.Info("Successfully finished.");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        private void OnUserSessionSelected(Session s)
        {
            playByBursts = true;
            SetSession(s);
        }
        private void OnSessionSelected(Session s)
        {
            playByBursts = false;
            SetSession(s);
        }

        /// <summary>
        /// Needs at least one burst: an empty list throws at the key lookup and is only logged,
        /// leaving earlier state as it was. bursts[0] is the first in list order, since sorting
        /// happens later in FillBursts. A time_end of 0 is replaced by the latest burst end.
        /// </summary>
        private void SetSession(Session s)
        {
            try
            {
                IsEncrypted = false;
                logger.Info("Received session to play.");
                ArchiverConnected = archiver_service.GetEncryptionKey(s.bursts[0].time_start);
                AudioEnd = s.bursts.Max(b => b.time_end);
                if (s.time_end == 0)
                    s.time_end = AudioEnd;
                // The Session setter also sets IsOneToOne, and FillBursts reads Session, so this
                // must come before FillBursts.
                Session = s;
                AudioDuration = s.duration;
                FillBursts();
                NoSessionSelected = false;
                NoBursts = false;
                IsPaused = true;
                IsPlaying = false;
                audio_player.SetSession(s);
                SaveAudio = storage.GetIsSaveAudio();
                SaveOptionLocal = storage.GetIsSaveMultifile() ? RadioOptions.MultiFile : RadioOptions.SingleFile;
                isLoading = false;
                logger.Info("Session set, ready to play.");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Scans the bursts in order for one whose start–end range (both ends inclusive) holds
        /// CurrentTime. A zero-length match moves on to the following burst and the scan continues
        /// from the one after it; with no match the current burst stays. Play runs at the end in
        /// every case, even after the Stop for a trailing zero-length burst, which then plays from
        /// the first burst.
        /// </summary>
        private void OnTimeChanged()
        {
            try
            {
                Burst burst;
                for (int i = 0; i < Bursts.Count(); i++)
                {
                    burst = Bursts[i];
                    if (CurrentTime >= burst.time_start && CurrentTime <= burst.time_end)
                    {
                        if (burst.time_start == burst.time_end)
                        {
                            logger.Debug("Skipping silent burst, burst index =  " + i);
                            i++;
                            if (i == Bursts.Count())
                            {
                                Stop();
                                break;
                            }
                            else
                            {
                                CurrentBurst = Bursts[i];
                                BurstIndex = i;
                                CurrentTime = CurrentBurst.time_start;
                                CreateBurstDrawing();
                            }
                        }
                        else
                        {
                            CurrentBurst = burst;
                            BurstIndex = i;
                            CurrentTime = CurrentBurst.time_start;
                            CreateBurstDrawing();
                            break;
                        }
                    }
                }
                Play();
            }
            catch (Exception e)
            {
                logger.Error(e);
                EventService.GetEvent<ErrorEvent>().Publish();
            }
        }
        /// <summary>
        /// Unlike Stop, it keeps CurrentBurst, BurstIndex and CurrentTime. Saving here depends on
        /// SaveAudio from storage, not on IsSaveRecordings.
        /// </summary>
        private void StopBeforeBurstPlay()
        {
            try
            {
                IsPaused = true;
                IsPlaying = false;
                timer.Stop();
                if (CurrentBurst != null)
                {
                    if (SaveAudio)
                    {
                        if (storage.GetIsSaveMultifile())
                            CreateBurstAudioFile(audio_player.GetFinalBurstAudio());
                        else
                            CreateChannelAudioFile();
                    }
                }
                audio_player.Stop();
                logger.Info("Successfully stopped player.");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        /// <summary>
        /// Saves only while playing, when IsSaveRecordings is set and UpdateUI has not already
        /// saved the last burst. The isPlaying field is read before IsPlaying is cleared below, so
        /// reversing that order would skip the save.
        /// </summary>
        private void Stop()
        {
            try
            {
                timer.Stop();
                if (CurrentBurst != null)
                {
                    if (IsSaveRecordings && isPlaying && !flagDownloadLastBurst)
                    {
                        if (storage.GetIsSaveMultifile())
                        {
                            CreateBurstAudioFile(audio_player.GetFinalBurstAudio());
                        }
                        else if (storage.GetIsSaveAudio())
                        {
                            CreateChannelAudioFile();
                        }
                    }
                }
                IsPaused = true;
                IsPlaying = false;
                audio_player.Stop();
                // After every stop the position goes back to the session's first burst in time;
                // callers that want a different burst have to set it again afterwards.
                CurrentBurst = Bursts[0];
                BurstIndex = 0;
                CurrentTime = CurrentBurst.time_start;
                logger.Info("Successfully stopped player.");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Keeps the position, so Play resumes from CurrentTime, or from the current burst's start
        /// in burst mode.
        /// </summary>
        private void Pause()
        {
            try
            {
                timer.Stop();
                audio_player.Stop();
                logger.Info("Successfully paused player.");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        /// <summary>
        /// Burst index values are 1-based, so bursts[currentBurst.index] is the following burst.
        /// Example: burst 3 of 5 sets BurstIndex 3, the fourth burst; burst 5 of 5 wraps to the
        /// first. Playback restarts only if it was already playing.
        /// </summary>
        private void PlayNextRecording()
        {
            try
            {
                audio_player.Stop();
                if (currentBurst.index < bursts.Count)
                {
                    BurstIndex = currentBurst.index;
                    CurrentBurst = bursts[BurstIndex];
                    CurrentTime = currentBurst.time_start;
                }
                else
                {
                    CurrentBurst = Bursts[0];
                    BurstIndex = 0;
                    CurrentTime = CurrentBurst.time_start;
                }
                if (isPlaying)
                {
                    Play();
                }
                CreateBurstDrawing();
                logger.Info("Successfully moved to the next recording.");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        /// <summary>
        /// index - 2 is the zero-based slot of the previous burst. Example: burst 3 goes to
        /// bursts[1], the second burst; burst 1 stays on the first.
        /// </summary>
        private void PlayPreviousRecording()
        {
            try
            {
                audio_player.Stop();
                if (currentBurst.index > 1)
                {
                    BurstIndex = currentBurst.index - 2;
                    CurrentBurst = bursts[BurstIndex];
                    CurrentTime = currentBurst.time_start;
                }
                else
                {
                    CurrentBurst = Bursts[0];
                    BurstIndex = 0;
                    CurrentTime = CurrentBurst.time_start;
                }
                if (isPlaying)
                {
                    Play();
                }
                CreateBurstDrawing();
                logger.Info("Successfully moved to the previous recording.");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        /// <summary>
        /// Called from Increment. Stepping past the last burst makes the BurstIndex setter call
        /// Stop, which sets the index back to 0 before the check below reads it.
        /// </summary>
        private void NextBurst()
        {
            BurstIndex++;
            if (BurstIndex < Bursts.Count())
            {
                // In multi-file mode, when not playing and a mark is still queued, the current
                // burst is saved before moving on.
                if (storage.GetIsSaveMultifile() && marked_times.Count > 0 && !IsPlaying)
                    CreateBurstAudioFile(marked_times.Peek().Item2);
                CurrentBurst = Bursts[BurstIndex];
                CurrentTime = CurrentBurst.time_start;
                CreateBurstDrawing();
            }
            else
            {
                logger.Info("Reached last burst.");
                Stop();
            }
        }

        /// <summary>
        /// Stop goes first so any pending save runs before the audio player is reset.
        /// </summary>
        private void OnSessionEnd()
        {
            logger.Info("Ending session...");
            Stop();
            audio_player.ResetPlayer();
            logger.Info("Session ended by player.");
        }

        /// <summary>
        /// Needs at least one burst. Talker names containing "Disable" are replaced with the user
        /// name that storage gives for sender_id. The sort and numbering run on the UI thread
        /// because Bursts is bound, and index is 1-based, which the skip methods and UpdateUI
        /// depend on.
        /// </summary>
        private void FillBursts()
        {
            BurstCounter = Session.bursts.Count();
            BurstIndex = 0;
            Session.bursts.ForEach(b =>
            {
                if (b.talker_name.Contains("Disable"))
                {
                    b.talker_name = storage.GetUserNameFromID(b.sender_id);
                }
            });
            if (Bursts == null)
                Bursts = new System.Collections.ObjectModel.ObservableCollection<Burst>();
            Application.Current.Dispatcher.Invoke(() =>
            {
                Bursts.Clear();
                var sorted_bursts = Session.bursts.OrderBy(b => b.time_start).ToList();

                for (int i = 0; i < sorted_bursts.Count; i++)
                {
                    sorted_bursts[i].index = i + 1;
                }

                // A new collection replaces the cleared one, so the view gets a single Bursts
                // change instead of one per item.
                Bursts = new System.Collections.ObjectModel.ObservableCollection<Burst>(sorted_bursts);
                
            });
            burst_count = 0;
            CurrentBurst = Bursts[0];
            AudioStart = CurrentBurst.time_start;
            CurrentTime = AudioStart;
            CreateBurstDrawing();
        }
        /// <summary>
        /// Hands the session and the current burst to the download service.
        /// </summary>
        private void CreateBurstAudioFile(byte[] audio)
        {
            download_service.DownloadAudio(Session, CurrentBurst);
        }
        /// <summary>
        /// Runs only when SaveAudio is on and the player returns non-empty channel audio. The path
        /// comes from the session name, session type and current burst start. An existing file is
        /// kept when its length minus 46 is greater than the new audio: a 10,046-byte file against
        /// 9,000 bytes of audio stays.
        /// </summary>
        private void CreateChannelAudioFile()
        {
            if (SaveAudio)
            {
                Console.WriteLine(">> Creating channel audio file.");
                logger.Info("Creating channel audio file.");
                var audio = audio_player.GetChannelAudio();
                if (audio != null && audio.Length != 0)
                {
                    try
                    {
                        string file_path = file_service.FormatCallFilePath(Session.session_name, Session.session_type, CurrentBurst.time_start);
                        if (System.IO.File.Exists(file_path))
                        {
                            using (FileStream file = new FileStream(file_path, FileMode.Open))
                            {
                                if (file.Length - 46 > audio.Length)
                                    return;
                            }
                        }
                        file_service.CreateWavFile(file_path, audio);
                        logger.Info("Successfully created channel audio file.");
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to create wave file: " + e);
                    }
                }
            }
        }
        

        /// <summary>
        /// Redraws only the bursts on the current burst's day. GetTodaysBursts also resets
        /// AudioStart and CurrentAudioEnd, which the x offsets below use. Each burst adds a
        /// transparent gap rectangle and then a 20-unit-high coloured one. A burst is painted with
        /// black_color when silent, current_burst_color when it is the current one, and burst_color
        /// otherwise.
        /// </summary>
        private void CreateBurstDrawing()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                burst_drawings = new DrawingGroup();
                GeometryDrawing drawing;
                ulong last_end = 0;
                ulong current_end = Bursts[0].time_end;
                var todays_bursts = GetTodaysBursts();
                foreach (var b in todays_bursts)
                {
                    try
                    {
                        current_end = b.time_end;
                        drawing = new GeometryDrawing();
                        drawing.Brush = new SolidColorBrush(Colors.Transparent);
                        var x = last_end;
                        // The transparent gap runs from the end of the previous burst to the start
                        // of this one, which keeps bursts in their place along the time axis; 1 ms
                        // equals one drawing unit before the brush scales it. A burst that starts
                        // before the previous one ends gets no gap.
                        var w = b.time_start - AudioStart > x ? b.time_start - AudioStart - x : 0;
                        var rect = new Rect(x, 0.0, w, 20.0);
                        drawing.Geometry = new RectangleGeometry(rect);
                        burst_drawings.Children.Add(drawing);
                        drawing = new GeometryDrawing();
                        // The current burst is matched by sequence_id and start time rather than
                        // by reference.
                        if (CurrentBurst.sequence_id == b.sequence_id && CurrentBurst.time_start == b.time_start)
                        {
                            if (b.isSilent)
                                drawing.Brush = black_color;
                            else
                                drawing.Brush = current_burst_color;
                        }
                        else
                        {
                            if (b.isSilent)
                                drawing.Brush = black_color;
                            else
                                drawing.Brush = burst_color;
                        }
                        // Example: AudioStart 1,000,000 and a burst at 1,030,000 lasting 5,000
                        // gives x 30,000, width 5,000 and last_end 35,000; a next burst at
                        // 1,040,000 then gets a gap from 35,000 with width 5,000.
                        x = b.time_start - AudioStart;
                        w = b.duration;
                        last_end = x + w;
                        rect = new Rect(x, 0.0, w, 20.0);
                        drawing.Geometry = new RectangleGeometry(rect);
                        burst_drawings.Children.Add(drawing);
                    }
                    catch (InvalidCastException ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
                try
                {
                    BurstsDrawing = new DrawingBrush(burst_drawings);
                }
                catch (InvalidCastException)
                {

                }
            });
        }
        /// <summary>
        /// Counts groups of bursts whose end is more than 2 h (7,200,000 ms) after the end of the
        /// last group's first burst. Example: ends at 0, 1,000,000 and 9,000,000 give 2, since only
        /// the third is more than 7,200,000 after 0.
        /// </summary>
        private int CountDays()
        {
            int counter = 1;
            ulong last_end = Bursts[0].time_end;
            foreach (var b in Bursts)
            {
                if (b.time_end - last_end > 7200000)
                {
                    counter++;
                    last_end = b.time_end;
                }
            }
            return counter;
        }
        /// <summary>
        /// TimeSpan.Days on the millisecond values is the whole number of 86,400,000 ms days, so
        /// this is the day number of the current burst's end minus that of AudioStart.
        /// </summary>
        private int GetCurrentDay()
        {
            TimeSpan end_t = TimeSpan.FromMilliseconds(Convert.ToInt64(CurrentBurst.time_end));
            TimeSpan start_t = TimeSpan.FromMilliseconds(Convert.ToInt64(AudioStart));
            return end_t.Days - start_t.Days;
        }
        /// <summary>
        /// Keeps the bursts whose start has the same day number as the current burst's start.
        /// Example: 1,000,000,000 ms is day 11 and 1,036,800,000 is day 12. Because Bursts is
        /// sorted by start, the first and last entries give the earliest start and the last burst's
        /// end. At least one burst must match, or indexing [0] throws.
        /// </summary>
        private List<Burst> GetTodaysBursts()
        {
            List<Burst> todays_bursts = new List<Burst>();
            foreach (var b in Bursts)
            {
                TimeSpan b_start_t = TimeSpan.FromMilliseconds(Convert.ToInt64(b.time_start));
                TimeSpan c_start_t = TimeSpan.FromMilliseconds(Convert.ToInt64(CurrentBurst.time_start));
                if (b_start_t.Days == c_start_t.Days)
                {
                    todays_bursts.Add(b);
                }
            }
            AudioStart = todays_bursts[0].time_start;
            CurrentAudioEnd = todays_bursts[todays_bursts.Count() - 1].time_end;
            return todays_bursts;
        }
        /// <summary>
        /// Picks the first burst, in collection order, whose start day number is at least the
        /// current burst's plus diff. Example: current burst on day 12 and diff 1 match the first
        /// burst on day 13 or later.
        /// </summary>
        private void GetNDayBursts(int diff)
        {
            foreach (var b in Bursts)
            {
                TimeSpan b_start_t = TimeSpan.FromMilliseconds(Convert.ToInt64(b.time_start));
                TimeSpan c_start_t = TimeSpan.FromMilliseconds(Convert.ToInt64(CurrentBurst.time_start));
                if (b_start_t.Days >= c_start_t.Days + diff)
                {
                    CurrentBurst = b;
                    Stop();
                    IsPlaying = true;
                    IsPaused = false;
                    CurrentTime = CurrentBurst.time_start;
                    OnTimeChanged();
                    break;
                }
            }
        }
        /// <summary>
        /// Reads UIBursts as pairs, with the gap at even slots and the burst at the odd slot after
        /// it, and recolours the odd slots by whether they equal BurstIndex.
        /// </summary>
        private void DrawBursts()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                burst_drawings = new DrawingGroup();
                for (int i = 1, j = 0; i < Bursts.Count(); i += 2, j += 2)
                {
                    if (i == BurstIndex)
                    {
                        UIBursts[i].Brush = current_burst_color;
                    }
                    else
                    {
                        UIBursts[i].Brush = burst_color;
                    }
                    burst_drawings.Children.Add(UIBursts[j]);
                    burst_drawings.Children.Add(UIBursts[i]);
                }
                BurstsDrawing = new DrawingBrush(burst_drawings);
            });
        }
        /// <summary>
        /// Only flips the two visibility flags; session, bursts and position stay, so OnActivate
        /// can show them again.
        /// </summary>
        private void HideData()
        {
            NoSessionSelected = true;
            NoBursts = true;
        }
        /// <summary>
        /// Fixed true, so the commands that use these can always execute.
        /// </summary>
        private bool CanBurst()
        {
            return true;
        }
        private bool CanPlay()
        {
            return true;
        }
        private bool CanStop()
        {
            return true;
        }

        /// <summary>
        /// Builds the four diagonal gradient brushes once; the same instances are shared by every
        /// timeline drawing, and burst_color is drawn at half opacity.
        /// </summary>
        private void InitializeColors()
        {
            burst_color = new LinearGradientBrush();
            burst_color.StartPoint = new System.Windows.Point(0, 0);
            burst_color.EndPoint = new System.Windows.Point(1, 1);
            GradientStop stop = new GradientStop();
            stop.Color = Color.FromRgb(0, 139, 139);
            stop.Offset = 0;
            burst_color.GradientStops.Add(stop);
            GradientStop stop1 = new GradientStop();
            stop1.Color = Color.FromRgb(0, 204, 255);
            stop1.Offset = 0.25;
            burst_color.GradientStops.Add(stop1);
            stop = new GradientStop();
            stop.Color = Color.FromRgb(0, 139, 139);
            stop.Offset = 1;
            burst_color.GradientStops.Add(stop);
            burst_color.Opacity = 0.5;
            current_burst_color = new LinearGradientBrush();
            current_burst_color.StartPoint = new System.Windows.Point(0, 0);
            current_burst_color.EndPoint = new System.Windows.Point(1, 1);
            GradientStop stop2 = new GradientStop();
            stop2.Color = Color.FromRgb(184, 134, 11);
            stop2.Offset = 0;
            current_burst_color.GradientStops.Add(stop2);
            GradientStop stop3 = new GradientStop();
            stop3.Color = Color.FromRgb(124, 111, 79);
            stop3.Offset = 0.25;
            current_burst_color.GradientStops.Add(stop3);
            stop2 = new GradientStop();
            stop2.Color = Color.FromRgb(184, 134, 11);
            stop2.Offset = 1;
            current_burst_color.GradientStops.Add(stop2);
            black_color = new LinearGradientBrush();
            black_color.StartPoint = new System.Windows.Point(0, 0);
            black_color.EndPoint = new System.Windows.Point(1, 1);
            GradientStop stop4 = new GradientStop();
            stop4.Color = Colors.DarkGray;
            stop4.Offset = 0; 
            black_color.GradientStops.Add(stop4);
            GradientStop stop5 = new GradientStop();
            stop5.Color = Colors.Black;
            stop5.Offset = 0.25;
            black_color.GradientStops.Add(stop5);
            #region Testing
            stop4 = new GradientStop();
            stop4.Color = Colors.Black;
            stop4.Offset = 0.75;
            black_color.GradientStops.Add(stop4);
            stop4 = new GradientStop();
            stop4.Color = Colors.DarkGray;
            stop4.Offset = 1;
            black_color.GradientStops.Add(stop4);
            #endregion

            not_recorded_color = new LinearGradientBrush();
            not_recorded_color.StartPoint = new System.Windows.Point(0, 0);
            not_recorded_color.EndPoint = new System.Windows.Point(1, 1);
            GradientStop stop6 = new GradientStop();
            stop6.Color = Colors.DarkGray;
            stop6.Offset = 0;
            not_recorded_color.GradientStops.Add(stop6);
            GradientStop stop7 = new GradientStop();
            stop7.Color = Colors.Red;
            stop7.Offset = 0.25;
            not_recorded_color.GradientStops.Add(stop7);
            #region Testing
            stop7 = new GradientStop();
            stop7.Color = Colors.Red;
            stop7.Offset = 0.75;
            not_recorded_color.GradientStops.Add(stop7);
            stop6 = new GradientStop();
            stop6.Color = Colors.DarkGray;
            stop6.Offset = 1;
            not_recorded_color.GradientStops.Add(stop6);
            #endregion
        }

        private bool is_loading;
        /// <summary>
        /// Every set, true or false, looks up BusyAnimationStyle again; TryFindResource yields null
        /// when the resource is missing, which clears LoaderStyle.
        /// </summary>
        public bool isLoading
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

        private Style loader_style;
        public Style LoaderStyle
        {
            get { return loader_style; }
            set
            {
                SetProperty(ref loader_style, value);
            }
        }
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private DrawingBrush burstsDrawing;
        private Session session;
        /// <summary>
        /// Must not be set to null, because the setter reads session_type right after storing the
        /// value.
        /// </summary>
        public Session Session
        {
            get { return session; }
            set
            {
                SetProperty(ref session, value);
                if (session.session_type == SESSION_TYPE.ONE_TO_ONE)
                    IsOneToOne = true;
                else
                    IsOneToOne = false;
            }
        }
        private bool isOneToOne;
        public bool IsOneToOne
        {
            get
            {
                return isOneToOne;
            }
            set
            {
                SetProperty(ref isOneToOne, value);
            }
        }
        private bool noBursts;
        public bool NoBursts
        {
            get
            {
                return noBursts;
            }
            set
            {
                SetProperty(ref noBursts, value);
            }
        }
        private User receiver;
        public User Receiver
        {
            get { return receiver; }
            set { SetProperty(ref receiver, value); }
        }
        private bool noSessionSelected;
        public bool NoSessionSelected
        {
            get { return noSessionSelected; }
            set { SetProperty(ref noSessionSelected, value); }
        }
        private double durationCounter;
        public double DurationCounter
        {
            get { return durationCounter; }
            set { SetProperty(ref durationCounter, value); }
        }
        private int burst_counter;
        public int BurstCounter
        {
            get { return burst_counter; }
            set { SetProperty(ref burst_counter, value); }
        }
        private double audioDuration;
        public double AudioDuration
        {
            get { return audioDuration; }
            set { SetProperty(ref audioDuration, value); }
        }
        /// <summary>
        /// Start of the earliest burst on the current burst's day, rewritten by each redraw;
        /// timeline x offsets are measured from it.
        /// </summary>
        private ulong audioStart;
        public ulong AudioStart
        {
            get { return audioStart; }
            set { SetProperty(ref audioStart, value); }
        }
        /// <summary>
        /// End of the last burst on the current burst's day, set by GetTodaysBursts.
        /// </summary>
        private ulong current_end;
        public ulong CurrentAudioEnd
        {
            get { return current_end; }
            set { SetProperty(ref current_end, value); }
        }
        /// <summary>
        /// Latest burst end in the session; the upper bound handed to the audio player and checked
        /// in UpdateUI.
        /// </summary>
        private ulong audioEnd;
        public ulong AudioEnd
        {
            get { return audioEnd; }
            set { SetProperty(ref audioEnd, value); }
        }
        /// <summary>
        /// Play position in the same millisecond scale as burst time_start and time_end.
        /// </summary>
        private ulong currentTime;
        public ulong CurrentTime
        {
            get { return currentTime; }
            set { SetProperty(ref currentTime, value); }
        }

        private ObservableCollection<Burst> bursts;
        public ObservableCollection<Burst> Bursts
        {
            get { return bursts; }
            set { SetProperty(ref bursts, value); }
        }
        private Burst currentBurst;
        public Burst CurrentBurst
        {
            get { return currentBurst; }
            set { SetProperty(ref currentBurst, value); }
        }
        /// <summary>
        /// Zero-based position in Bursts. Setting it to Bursts.Count calls Stop, which sets it back
        /// to 0, so a read right after such a set returns 0.
        /// </summary>
        public int BurstIndex
        {
            get { return index; }
            set
            {
                SetProperty(ref index, value);
                if (Bursts != null && value == Bursts.Count())
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// Has no backing field; it reads and writes storage, and every set publishes a SaveAudio
        /// event, even when the value is unchanged.
        /// </summary>
        public bool SaveAudio
        {
            get { return storage.GetIsSaveAudio(); }
            set
            {
                storage.SetIsSaveAudio(value);
                EventService.GetEvent<SaveAudio>().Publish(value);
            }
        }
        /// <summary>
        /// Writes storage only, with no event, unlike SaveAudio.
        /// </summary>
        public bool SaveMulti
        {
            get { return storage.GetIsSaveMultifile(); }
            set
            {
                storage.SetIsSaveMultifile(value);
            }
        }
        /// <summary>
        /// Filled from storage in SetSession.
        /// </summary>
        public RadioOptions SaveOptionLocal;
        /// <summary>
        /// Backing store for BurstIndex; writing it directly skips the setter's Stop check and
        /// change notification.
        /// </summary>
        public int index;
        private bool paused;
        public bool IsPaused
        {
            get { return paused; }
            set { SetProperty(ref paused, value); }
        }
        private bool isPlaying;
        public bool IsPlaying
        {
            get { return isPlaying; }
            set { SetProperty(ref isPlaying, value); }
        }
        private bool isEncrypted;
        public bool IsEncrypted
        {
            get { return isEncrypted; }
            set { SetProperty(ref isEncrypted, value); }
        }
        /// <summary>
        /// Shows the panels again without reloading anything; OnDeactivate also clears burst mode,
        /// so the next Play uses ranged audio unless a user session is selected again.
        /// </summary>
        public void OnActivate()
        {
            NoSessionSelected = false;
            NoBursts = false;
        }

        public void OnDeactivate()
        {
            NoSessionSelected = true;
            NoBursts = true;
            playByBursts = false;
        }

        bool WaitingForKey;
        bool isSaveAudio;
        /// <summary>
        /// Set by UpdateUI when the last burst was saved per burst, and cleared by Play; while set,
        /// Stop does not save.
        /// </summary>
        bool flagDownloadLastBurst = false;
    }
}
