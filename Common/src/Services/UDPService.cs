/*
 * Talks to the server over a connected UDP socket. StartService connects to the address and port
 * from storage and starts a thread whose loop hands every received datagram to the task service as
 * a ResponseTask. Send stamps each request with the next sequence number, keeps it as the last
 * packet and starts a three-second timer; a reply stops the timer. StopService, also run when the
 * window closes, ends the loop and closes the socket.
 */
using Common.Interfaces;
using Common.Models;
using log4net;
using log4net.Config;
using System;
using System.Composition;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Common.Services
{
    [Export(typeof(IUDPService))]
    [Shared]
    public class UDPService : BaseService, IUDPService
    {
        private Socket socket;
        private ITaskService taskService;
        private IStorageService storage;
        private RequestPacket lastPacketSent;
        /// <summary>
        /// Static, so the count is shared across instances; GetSequenceNum increments before
        /// returning, so after ResetSequenceNumber the next request carries 2.
        /// </summary>
        private static int lastSentSequence;

        private bool AppRunning;
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DispatcherTimer timer = new DispatcherTimer();

        [ImportingConstructor]
        public UDPService()
        {
            XmlConfigurator.Configure();
            storage = service_locator.GetService<IStorageService>();
            taskService = service_locator.GetService<ITaskService>();
            AppRunning = true;
            // A request that gets no datagram back within the interval is sent once more.
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += (s, e) =>
            {
                // ResendPacket does not restart the timer, so no further retry follows the single
                // resend.
                timer.Stop();
                ResendPacket();
            };
            eventService.GetEvent<WindowClosed>().Subscribe(StopService);
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Stops the retry timer when any exception goes unhandled in the domain, so no resend
            // fires afterwards.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);
        }

        private void ExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            timer.Stop();
        }

        private void ResendPacket()
        {
            // The stored packet keeps the sequence number it was given in Send; no new number is
            // taken for the resend.
            byte[] data = Encoding.ASCII.GetBytes(lastPacketSent.GetRequest());
            int sentBytes = socket.Send(data, 0, data.Length, SocketFlags.None);
            logger.Info("Resent packet  " + sentBytes.ToString() + "bytes to server");
        }

        public void BeginReceiveThread()
        {
            // A foreground thread by default, so it keeps the process alive until StopService lets
            // the loop end.
            Thread receiveThread = new Thread(new ThreadStart(Receive));
            receiveThread.Start();
        }

        public void Send(RequestPacket packet)
        {
            // The number is assigned at send time, so the same packet passed twice gets two
            // numbers.
            packet.SetSequenceNum(GetSequenceNum());
            lastPacketSent = packet;
            byte[] data = Encoding.ASCII.GetBytes(packet.GetRequest());
            int sentBytes = socket.Send(data, 0, data.Length, SocketFlags.None);
            logger.Info("Sent " + sentBytes.ToString() + " to server");
            timer.Start();
        }
        public void Receive()
        {
            // One buffer is reused for every receive, with the byte count passed alongside it to
            // the task.
            int receiveBufferSize = 16000;
            byte[] receiveBuffer = new byte[receiveBufferSize];
            int receivedBytes = 0;
            while (AppRunning)
            {
                try
                {
                    // Blocks until a datagram arrives; any error is logged and the loop tries
                    // again while AppRunning stays true.
                    receivedBytes = socket.Receive(receiveBuffer, SocketFlags.None);
                    timer.Stop();
                    taskService.Insert(new ResponseTask(receiveBuffer, receivedBytes));

                }
                catch (Exception e)
                {
                    logger.Error(e.ToString());
                }
            }
            socket.Close();
            logger.Info("Socket closed.");
        }

        public int GetSequenceNum()
        {
            lastSentSequence++;
            return lastSentSequence;
        }

        public void ResetSequenceNumber()
        {
            lastSentSequence = 1;
        }

        public bool StartService()
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // The first attempt parses the stored setting as a literal IP address.
                socket.Connect(IPAddress.Parse(storage.GetServerIP()), storage.GetPort());
                BeginReceiveThread();
                logger.Info("Started receive thread IP = " + storage.GetServerIP() + " Port = " + storage.GetPort());
                return true;

            }
            catch (Exception e)
            {
                try
                {
                    logger.Error(e.ToString());
                    // If that fails, the setting is tried as a host name, which Socket.Connect
                    // resolves through DNS.
                    logger.Info("Trying to connect using FQDN...");
                    socket?.Close();
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.Connect(storage.GetServerIP(), storage.GetPort());
                    BeginReceiveThread();
                    logger.Info("Connected to server using FQDN = " + storage.GetServerIP() + " Port = " + storage.GetPort());

                    return true;
                }
                catch (Exception fe)
                {

                    logger.Error(fe.ToString());
                    // When both attempts fail, false is returned and no receive thread is running.
                    return false;
                }

            }
        }

        public void StopService()
        {
            this.AppRunning = false;
            // Closing the socket ends the receive thread's blocking Receive; nothing is resent after.
            timer.Stop();
            socket?.Close();
            logger.Info("Service Stopped");
        }
    }
}
