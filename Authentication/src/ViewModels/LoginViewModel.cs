/*
 * Drives the login window: it holds the entered username and password, starts a login through the
 * authentication service and turns the outcome into one of several error flags the view can bind
 * to. A DispatcherTimer started with each login attempt acts as a watchdog: any ResponseReceived
 * or LoginFailed event stops it, and if it ticks first the connection error is shown. The same
 * view model also restarts the application on logout, inactivity and multiple-login sign-out, and
 * offers commands for settings and closing.
 */
using Common;
using Common.Interfaces;
using Common.Services;
using Prism.Mvvm;
using Prism.Commands;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Authentication.Properties;
using Authentication.Views;
using System.Reflection;
using System.Windows.Threading;
using log4net;
using static Common.Helpers.RestartHelper;
using Common.Views;
using Common.Models;

namespace Authentication.ViewModels {
    /// <summary>
    /// This class is the View Model associated with the <see cref="Authentication.Views.LoginView"/> view.
    /// </summary>

    public class LoginViewModel : BaseViewModel {

        protected static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private IAuthenticationService authenticationService;
		private bool canLogin;
		private bool denied;
		private bool serverDown;
        private bool connectionError;
        private bool serverError;
		private bool unknownReason;
		private string username;
        private string password;
        private Version ver;
        private System.Windows.FlowDirection f_direction;
        /// <summary>
        /// Watchdog for a single login attempt; its interval comes from the stored server timeout,
        /// read as seconds.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
		public bool IsLoggedIn { get; set; }
        public bool Denied {
            get { return denied; }
            set { SetProperty(ref denied, value); }
        }
        public bool ServerDown {
            get { return serverDown; }
            set { SetProperty(ref serverDown, value); }
        }
        public bool ConnectionError
        {
            get { return connectionError; }
            set { SetProperty(ref connectionError, value); }
        }
        public bool ServerError
        {
            get { return serverError; }
            set { SetProperty(ref serverError, value); }
        }
        public bool UnknownReason {
            get { return unknownReason; }
            set { SetProperty(ref unknownReason, value); }
        }
        public bool CanLoginBool {
            get { return canLogin; }
            set { SetProperty(ref canLogin, value); }
        }
		public string Username {
            get { return username; }
            set {
                // Raising CanExecuteChanged makes the login button re-run CanLogin, so
                // LoginCommand must already exist whenever this setter runs, including from the
                // constructor.
                SetProperty(ref username, value);
                this.LoginCommand.RaiseCanExecuteChanged();
            }
        }
        public string Password {
            get { return password; }
            set {
                SetProperty(ref password, value);
                this.LoginCommand.RaiseCanExecuteChanged();
            }
        }
        public Version Version {
            get { return ver; }
            set { SetProperty(ref ver, value); }
        }
        public DelegateCommand<object> LoginCommand { get; set; }
        public DelegateCommand<object> PasswordChangedCommand { get; set; }
        public DelegateCommand SettingsCommand { get; set; }
        public DelegateCommand CloseWindowCommand { get; set; }
        public DelegateCommand LogoutCommand { get; set; }
        public DelegateCommand ConfirmAutoSignOut { get; set; }
        public System.Windows.FlowDirection flowDirection {
            get { return f_direction; }
            set { SetProperty(ref f_direction, value); }
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        public LoginViewModel() {
            // configure the logging service
            log4net.Config.XmlConfigurator.Configure();
            // Resets this assembly's application settings to their defaults each time a login view
            // model is built.
            Settings.Default.Reset();

            // prefill the username and password fields if they are saved
            this.Username = storage.GetUsername();
            this.Password = storage.GetPassword();
            this.Version = Assembly.GetEntryAssembly().GetName().Version;

            // With a stored timeout of 3, an attempt that gets neither a response nor a failure
            // within 3 seconds ends with ConnectionError set; the tick also stops the timer, so it
            // fires once per attempt.
            timer.Interval = TimeSpan.FromSeconds(storage.GetServerTimeout());
			timer.Tick += (s, e) => {
				this.ConnectionError = true;
				timer.Stop();
			};

            // Right-to-left UI cultures flip the window layout.
            this.flowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            logger.Info("Successfully loaded");
		}

        /// <summary>
        /// Performs a login request.
        /// Sets the error messages accordingly.
        /// </summary>
        public void Login() {
			// The timer starts before the check, so the rejected branch must stop it again; on the
			// other branch it keeps running until a response, a failure or its own tick.
			timer.Start();
			// ValidateIP only rejects an empty address; any other text is sent on.
			if (!ValidateIP(storage.GetServerIP())) {
				timer.Stop();
				// Clearing first leaves ConnectionError as the only flag raised.
				ResetErrors();
				this.ConnectionError = true;
			} else {
				ResetErrors();
				// The service is resolved on each attempt; its result arrives later as a
				// LoginFailed or ResponseReceived event, handled in SubscribeToEvents.
				this.authenticationService = service_locator.GetService<IAuthenticationService>();
				authenticationService.Login(username, password);
				// Saving the credentials here lets the constructor prefill both fields the next
				// time this view model is built.
				storage.SetUsername(username);
				storage.SetPassword(password);
			}
        }
		/// <summary>
		/// Returns false only for an empty string: "" fails while "abc" passes, since no address
		/// format is checked.
		/// </summary>
		private bool ValidateIP(string ip) {
			if (ip.Length < 1)
				return false;
			return true;
		}

        /// <summary>
        /// SubscribeToEvents member override of <see cref="BaseViewModel"/>.
        /// This method subscribes to all the necessary custom events.
        /// </summary>
		protected override void SubscribeToEvents() {
			// Each failure clears every flag and stops the watchdog, then raises exactly one flag
			// for the reason.
			EventService.GetEvent<LoginFailed>().Subscribe(reason => {
				ResetErrors();
				timer.Stop();
				switch (reason) {
					// AuthenticationService publishes ServerError for a failed status and
					// WrongCredentials for an error status.
					case DenialReason.ServerError:
						this.ServerError = true;
						break;
					case DenialReason.WrongCredentials:
						this.Denied = true;
						break;
					// A sender that cannot start (InvalidIP) and an unresponsive server both show
					// the same connection error.
					case DenialReason.InvalidIP:
						this.ConnectionError = true;
						break;
					case DenialReason.ServerUnresponsive:
						this.ConnectionError = true;
						break;
					// Any other reason shows the generic message and is logged with its value.
					default:
						this.UnknownReason = true;
						logger.Warn("Unknown login failure reason: " + reason.ToString());
						break;
				}
			});

			// Any response stops the watchdog, even one unrelated to login; only server prompts
			// are acted on here.
			EventService.GetEvent<ResponseReceived>().Subscribe(packet => {
                timer.Stop();
                switch (packet.command) {
                    case APICommands.SERVER_PROMPT:
                        HandleServerPrompt(packet);
                        break;
                    default:
                        break;
                }
			});

			// Logout and inactivity both restart the application, each with its own reason.
			EventService.GetEvent<Logout>().Subscribe(() => {
				Restart(RestartReason.LOGOUT, null);
			});
            EventService.GetEvent<TimeoutInactivity>().Subscribe(() => {
                logger.Info("Inactivity timeout.");
                Restart(RestartReason.INACTIVITY, null);
            });

			// Keeps the watchdog in step when the timeout is changed in the settings window.
			EventService.GetEvent<ServerTimeoutModified>().Subscribe(() => {
				timer.Interval = TimeSpan.FromSeconds(storage.GetServerTimeout());
			});
		}

        /// <summary>
        /// Sends the command to close this application.
        /// </summary>
        public void ShutdownApplication() {
            // The process is killed right after Shutdown on the dispatcher thread, so it ends at
            // once after the shutdown request.
            var currentProc = System.Diagnostics.Process.GetCurrentProcess();
            logger.Info("Application shut down.");

            Application.Current.Dispatcher.Invoke(new System.Action(() => {
                Application.Current.Shutdown();
                currentProc.Kill();
            }));
        }

        private void HandleServerPrompt(ResponsePacket packet) {
            // The cast relies on every SERVER_PROMPT packet being a ServerPromptResponsePacket.
            var resultPacket = (ServerPromptResponsePacket)packet;
            // The dialog is built on the application dispatcher's thread, where WPF windows have
            // to be created.
            Application.Current.Dispatcher.Invoke(new System.Action(() => {
                PromptView dialog = new PromptView
                {
                    DataContext = this,
                    action_text = resultPacket.prompt == PROMPT.MULTIPLE_LOGINS
                        ? Common.Properties.Resources.msg_error_multiple_logins : Common.Properties.Resources.msg_error_sign_off,
                    confirm_action = Common.Properties.Resources.msg_error_return_to_login
                };
                // A MULTIPLE_LOGINS prompt shows the multiple-logins text and any other prompt the
                // sign-off text; ShowDialog blocks until the dialog is closed.
                dialog.ShowDialog();
            }));
        }

        /// <summary>
        /// This method resets all the possible error messages.
        /// </summary>
        private void ResetErrors() {
            this.ServerError = false;
            this.Denied = false;
            this.UnknownReason = false;
            this.ServerDown = false;
            this.ConnectionError = false;
        }

        /// <summary>
        /// InitializeCommands member override of <see cref="BaseViewModel"/>.
        /// This method initialized all the command members and their actions.
        /// </summary>
        protected override void InitializeCommands() {
			// The command parameter must be the PasswordBox; its password is copied in just before
			// Login because it cannot be bound.
			this.LoginCommand = new DelegateCommand<object>((passwordBox) => {
				logger.Info("Login button clicked.");
				this.Password = ((PasswordBox)passwordBox).Password;
				Login();
			}, CanLogin);

            // Run by LoginView on every change in the password box.
            PasswordChangedCommand = new DelegateCommand<object>((passwordBox) => {
                this.Password = ((PasswordBox)passwordBox).Password;
            });

            SettingsCommand = new DelegateCommand(() => {
                logger.Info("Settings button clicked.");
                // Opened modally; a new server address or timeout saved there is read from storage
                // by the next Login.
                SettingsView settings = new SettingsView();
                settings.ShowDialog();
            });

            // Same shutdown sequence as ShutdownApplication.
            CloseWindowCommand = new DelegateCommand(() => {
                logger.Info("Close button clicked.");
                var currentProc = System.Diagnostics.Process.GetCurrentProcess();
                Application.Current.Dispatcher.Invoke(new System.Action(() => {
                    Application.Current.Shutdown();
                    currentProc.Kill();
                }));
            });

			LogoutCommand = new DelegateCommand(() => {
				Logout();
			});

            // Confirms the automatic sign-out after a multiple-logins prompt by restarting with
            // that reason.
            ConfirmAutoSignOut = new DelegateCommand(() => {
                Restart(RestartReason.MULTI_LOGINS, null);
            });
		}
		private void Logout() {
            Restart(RestartReason.LOGOUT, null);
		}
        /// <summary>
        /// Only the username decides whether login is allowed; the argument and the password are
        /// not checked. The result is mirrored into CanLoginBool for binding.
        /// </summary>
        private bool CanLogin(object psw) {
            if (username == null || username == "") {
                this.CanLoginBool = false;
                return false;
            } else {
                this.CanLoginBool = true;
                return true;
            }
        }
    }
}
