using Common.Models;
using Common.Interfaces;
using System;
using Prism.Commands;
using System.Text;
using Prism.Mvvm;
using System.Windows.Forms;
using System.Composition;
using System.Reflection;
using log4net;
using Authentication.Views;
using Authentication.ViewModels;
using Common;
using Common.Services;

namespace Authentication.Services {
    /// <summary>
    /// This is a Class that serves as the service for all authentication operations.
    /// It needs the <see cref="IUDPService"/> to perform it's operations.
    /// 
    /// Just call the Login method and handle the rest with subscribing to the events.
    /// If this class receives a successful authentication response, it handles the response
    /// and publishes a login authorized event.
    /// </summary>
    [Export(typeof(IAuthenticationService)), Shared]
    public class AuthenticationService : BaseService, IAuthenticationService {

        /// <summary>
        /// The logger is named after the declaring type, so log4net configuration can filter this
        /// service's output separately.
        /// </summary>
        protected static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This member is initialized in the constructor below. It helps the system to provide
        /// this class with a <see cref="IUDPService"/> that has the IP and the socket.
        /// </summary>
        private IUDPService _sender;

        /// <summary>
        /// This is the <see cref="AuthenticationService"/> response handler that handles all the responses.
        /// </summary>
        private ResponsePacketHandler handler;
        /// <summary>
        /// This is the storage service that helps this class to temporarily save username and password.
        /// </summary>
        private readonly IStorageService storage;
        private IErrorHandlerService error_handler;
		public LoginView _loginView { get; set; }
		public LoginViewModel _model { get; set; }
        /// <summary>
        /// This constructor makes the required members for the <see cref="AuthenticationService"/>
        /// to be instantiated into objects.
        /// </summary>
        [ImportingConstructor]
        public AuthenticationService() {
            // configure the logging service
            log4net.Config.XmlConfigurator.Configure();

            // Dependencies are resolved before SubscribeToEvents runs, so neither handler can fire
            // while storage or sender is still unset.
            this.storage = service_locator.GetService<IStorageService>();
            this._sender = service_locator.GetService<IUDPService>();
            this.handler = new ResponsePacketHandler();
            this.error_handler = service_locator.GetService<IErrorHandlerService>();

            // The service is exported as Shared, so one container holds one instance and these
            // subscriptions are made once.
            SubscribeToEvents();
        }

        /// <summary>
        /// This method handles refresh token events. It sends a new authentication request
        /// with the stored username and password to the server.
        /// </summary>
        private void HandleRefreshToken() {
            var authenticationRequestPacket = new AuthenticationRequestPacket();
            // The request is rebuilt from stored credentials. It relies on Login having saved them
            // first. The password is encrypted with the server nonce, and the ciphertext is Base64
            // encoded to travel as text.
            var encrypted = Convert.ToBase64String(EncryptionHandler.Encrypt(Encoding.UTF8.GetBytes(this.storage.GetPassword()), this.storage.GetServerNonce()));
            authenticationRequestPacket.SetPassword(encrypted);
            authenticationRequestPacket.SetUsername(this.storage.GetUsername());
            authenticationRequestPacket.SetVersion(Assembly.GetEntryAssembly().GetName().Version.ToString());
            this._sender.Send(authenticationRequestPacket);
        }

        /// <summary>
        /// This is the login method that should be called to perform the login process.
        /// 
        /// The result will be dispatched like other events with the event service.
        /// </summary>
        /// <param name="username">The username to login with.</param>
        /// <param name="password">The passwordto login with.</param>
        public void Login(string username, string password) {
            // When the UDP service cannot start, nothing is sent and the failure is reported as
            // InvalidIP.
            if (this._sender.StartService()) {
                AuthenticationRequestPacket authenticationRequestPacket = new AuthenticationRequestPacket();
                // for future login requests.
                this.storage.SetUsername(username);
                // The credentials are stored before sending, so a later RefreshToken can resend
                // them without user input.
                this.storage.SetPassword(password);

                // The nonce is read at send time, so each request uses whatever nonce storage
                // holds at that moment.
                var encrypted = Convert.ToBase64String(EncryptionHandler.Encrypt(Encoding.UTF8.GetBytes(password), this.storage.GetServerNonce()));
                // dispatch a login request
                authenticationRequestPacket.SetPassword(encrypted);
				authenticationRequestPacket.SetUsername(username);
                authenticationRequestPacket.SetVersion(Assembly.GetEntryAssembly().GetName().Version.ToString());
                this._sender.Send(authenticationRequestPacket);
                logger.Info("Login request sent");
            } else {
                // dispatch a command to let the system know that the login has failed with the specified reason
                this.eventService.GetEvent<LoginFailed>().Publish(DenialReason.InvalidIP);
            }
        }

        /// <summary>
        /// This methods handles a login result.
        /// It makes sure that the response is valid and either performs a command to start the
        /// login or dispatches a login failed event.
        /// </summary>
        /// <param name="response">The login result packet.</param>
        private void HandleLoginResult(ResponsePacket response) {
            // This handler receives every ResponseReceived packet. Any command other than
            // AUTHORIZE is ignored here.
            if (response.command == APICommands.AUTHORIZE) {
                // An AUTHORIZE packet must be an AuthenticationResponsePacket, or this cast
                // throws.
                var responsePacket = (AuthenticationResponsePacket)response;
                // Only status failed and status error publish LoginFailed. Any other status on a
                // failed or errored request is logged and publishes nothing.
                if (response.RequestFailed() || response.RequestError()) {
                    // Log The login result
                    logger.Error("Login failed");
                    // Send invalid username or password error message
                    if (response.status == status.failed)
                        this.eventService.GetEvent<LoginFailed>().Publish(DenialReason.ServerError);
                    // Send incorrect username and password
                    if (response.status == status.error)
                        this.eventService.GetEvent<LoginFailed>().Publish(DenialReason.WrongCredentials);
                } else {
                    // The login was successful. Either restart for an upgrade
                    // or initialize everything and start the program.
                    if (responsePacket.should_upgrade) {
                        // The message is shown before the restart, and the download URL is handed
                        // to the restart helper for the upgrade.
                        error_handler.DisplayMessage((Common.Properties.Resources.msg_attention, Common.Properties.Resources.msg_upgrade_from_server, Common.Properties.Resources.msg_confirm_upgrade));
                        Common.Helpers.RestartHelper.Restart(Common.RestartReason.UPGRADE, responsePacket.download_url);
                    } else {
                        logger.Info("Handling login result");
						// Save the token in storage for connectivity testing
						this.storage.SaveToken(responsePacket.GetToken());
						// Save server, IPRS and archiver data in storage
						this.storage.SetServerAndIPRSVersions(responsePacket.server_version, responsePacket.iprs_version, responsePacket.archiver_ip, responsePacket.archiver_secondary_ip, responsePacket.archiver_port);
						// The token and version data are saved before LoginAuthorized is
						// published, so subscribers can already read them from storage.
						this.eventService.GetEvent<LoginAuthorized>().Publish();
					}
                }
            }
        }

		/// <summary>
		/// This method is called in the constructor to subscribe to the events required for the
		/// modules only.
		/// </summary>
		public void SubscribeToEvents() {
            // subscribe to the refresh token event
            this.eventService.GetEvent<RefreshToken>().Subscribe(HandleRefreshToken);
            // subscribe to the AuthenticationLoginResult event passing it to handleLoginResult
            this.eventService.GetEvent<ResponseReceived>().Subscribe(HandleLoginResult);
        }
    }
}
