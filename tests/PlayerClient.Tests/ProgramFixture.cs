using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Composition;
using System.Composition.Convention;
using System.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Interfaces;
using Common.Models;
using CommonServiceLocator;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using RecordingServer;
using Xunit;

[assembly: AssemblyFixture(typeof(PlayerClient.Tests.ProgramFixture))]
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace PlayerClient.Tests
{
    /// <summary>
    /// The program's services composed the way App.Init composes them, logged in to the recording
    /// server stand-in. One for all tests: the services are the singletons of one host.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        public const string User = "alice", Password = "alice-pass";
        /// <summary>2026-12-01 00:00 UTC, the day of the stand-in's data.</summary>
        public const ulong Day = 1796083200000, Hour = 3600000;

        public Server Server { get; }
        public CompositionHost Host { get; private set; }
        public IEventAggregator Events => Get<IEventAggregator>();
        public IStorageService Storage => Get<IStorageService>();

        public ProgramFixture()
        {
            Server = new Server(Server.DefaultDataPath, speed: 20);
            // A day of many sessions, so that its list does not fit one datagram.
            for (ulong i = 0; i < 120; i++)
            {
                ulong start = Day + 24 * Hour + i * 60000;
                Server.Data.sessions.Add(new SessionData
                {
                    id = 5000 + i, name = "Chunked session " + i, type = 2, priority = 2, receiver_id = 502, sender_id = 2,
                    bursts = new List<BurstData> { new BurstData { talker = 2, start = start, end = start + 2000 } }
                });
            }
            Server.Start();
            // NAudio's WaveOut takes a function callback only on a thread with no synchronization context.
            Task.Run(Compose).Wait();

            // What AuthenticationService.HandleLoginResult does with a good reply; it holds a LoginView,
            // so it can't load under Mono.
            var reply = Login(User, Password);
            Storage.SaveToken(reply.GetToken());
            Storage.SetServerAndIPRSVersions(reply.server_version, reply.iprs_version, reply.archiver_ip, reply.archiver_secondary_ip, reply.archiver_port);
            Events.GetEvent<LoginAuthorized>().Publish();
            for (int i = 0; i < 100 && !Storage.IsArchiveConnected(); i++)
                System.Threading.Thread.Sleep(50);
        }

        public T Get<T>() where T : class => ServiceLocator.Current.TryResolve<T>();

        /// <summary>
        /// App.Init's conventions and service locator over the app folder's assemblies. Init hands the
        /// assemblies to MEF whole; under Mono the types that need WPF don't load, so only the
        /// loadable ones are handed on.
        /// </summary>
        private void Compose()
        {
            Type allServiceLocator = typeof(Skin).Assembly.GetType("PlayerClient.AllServiceLocator");
            var builder = new ConventionBuilder();
            builder.ForTypesDerivedFrom<IModule>().Export().ExportInterfaces().Shared();
            builder.ForType(allServiceLocator).ExportInterfaces().Shared();
            builder.ForType<RegionManager>().Export().ExportInterfaces().Shared();
            builder.ForType<EventAggregator>().ExportInterfaces().Shared();
            builder.ForType<ModuleCatalog>().ExportInterfaces().Shared();
            builder.ForType<ModuleManager>().ExportInterfaces().Shared();
            builder.ForType<IContainerExtension>().ExportInterfaces().Shared();
            builder.ForType<ModuleInitializer>().ExportInterfaces().Shared();
            builder.ForType<RegionNavigationJournalEntry>().ExportInterfaces().Shared();
            builder.ForType<RegionViewRegistry>().ExportInterfaces().Shared();
            builder.ForType<RegionNavigationJournal>().ExportInterfaces().Shared();
            builder.ForType<RegionNavigationContentLoader>().ExportInterfaces().Shared();
            builder.ForType<RegionBehaviorFactory>().ExportInterfaces().Shared();

            var types = new List<Type>();
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Concat(new[] { typeof(Skin).Assembly.Location }))
            {
                try { types.AddRange(Assembly.LoadFile(dll).GetTypes()); }
                catch (ReflectionTypeLoadException e) { types.AddRange(e.Types.Where(t => t != null)); }
                catch (BadImageFormatException) { }
            }
            Host = new ContainerConfiguration().WithParts(types.Where(Loads), builder).CreateContainer();
            allServiceLocator.GetField("Host").SetValue(null, Host);
            IServiceLocator locator = Host.GetExport<IServiceLocator>();
            ServiceLocator.SetLocatorProvider(() => locator);
            // What the modules' view models resolve at start (DownloadService aside, see LoginTests).
            Get<IRequestService>();
            Get<IArchiverService>();
            Get<IPlayerService>();
        }

        /// <summary>False for a type that needs WPF to load: its fields, or what MEF reads of it.</summary>
        private static bool Loads(Type type)
        {
            try
            {
                typeof(IModule).IsAssignableFrom(type);
                type.GetConstructors();
                type.GetProperties();
                return true;
            }
            catch (TypeLoadException) { return false; }
            catch (FileNotFoundException) { return false; }
        }

        /// <summary>An AUTHORIZE request built and encrypted as AuthenticationService.Login builds it.</summary>
        public AuthenticationResponsePacket Login(string user, string password)
        {
            var udp = Get<IUDPService>();
            Assert.True(udp.StartService());
            var packet = new AuthenticationRequestPacket();
            packet.SetPassword(Convert.ToBase64String(EncryptionHandler.Encrypt(Encoding.UTF8.GetBytes(password), Storage.GetServerNonce())));
            packet.SetUsername(user);
            packet.SetVersion(Assembly.GetEntryAssembly().GetName().Version.ToString());
            return (AuthenticationResponsePacket)Next<ResponseReceived, ResponsePacket>(p => p.command == APICommands.AUTHORIZE, () => udp.Send(packet));
        }

        /// <summary>Runs act and returns the first payload of TEvent that matches, published within the time.</summary>
        public T Next<TEvent, T>(Func<T, bool> match, Action act, int milliseconds = 10000) where TEvent : PubSubEvent<T>, new()
        {
            var seen = Collect<TEvent, T>(match);
            act();
            Assert.True(seen.TryTake(out T value, milliseconds), typeof(TEvent).Name + " was not published");
            return value;
        }

        /// <summary>Runs act and waits for TEvent to be published.</summary>
        public void Next<TEvent>(Action act, int milliseconds = 10000) where TEvent : PubSubEvent, new()
        {
            var seen = new System.Threading.ManualResetEventSlim();
            Events.GetEvent<TEvent>().Subscribe(seen.Set);
            act();
            Assert.True(seen.Wait(milliseconds), typeof(TEvent).Name + " was not published");
        }

        /// <summary>Every payload of TEvent that matches, from now on.</summary>
        public BlockingCollection<T> Collect<TEvent, T>(Func<T, bool> match) where TEvent : PubSubEvent<T>, new()
        {
            var seen = new BlockingCollection<T>();
            Events.GetEvent<TEvent>().Subscribe(x => { if (match(x)) seen.Add(x); });
            return seen;
        }

        /// <summary>A session loaded as SessionsByDateViewModel loads it from a bursts reply (of one user's bursts, but for 0).</summary>
        public Session LoadSession(ulong sessionId, ulong from, ulong to, ulong userId = 0)
        {
            var info = ((AllSessionsResponsePacket)Next<ResponseReceived, ResponsePacket>(p => p.command == APICommands.GET_SESSIONS_BY_DATES,
                () => Get<IRequestService>().GetSessionsByDates(Storage.GetToken(), from, to))).sessions.Single(s => s.session_id == sessionId);
            var bursts = (BurstsResponsePacket)Next<ResponseReceived, ResponsePacket>(
                p => p.command == (userId == 0 ? APICommands.GET_ALL_BURSTS_SESSION : APICommands.GET_BURSTS_BY_USER), () =>
                {
                    if (userId == 0)
                        Get<IRequestService>().GetBurstsFromOneSessionRecord(Storage.GetToken(), sessionId, info.session_type, info.time_start, to, info.receiver_id);
                    else
                        Get<IRequestService>().GetBurstsByUser(Storage.GetToken(), sessionId, info.session_type, info.receiver_id, info.time_start, to, userId);
                });
            var session = new Session();
            session.Initialize(info, bursts.next_start_time, bursts.time_end, bursts.AddData());
            session.SetBursts(bursts.bursts);
            return session;
        }

        public void Dispose()
        {
            Get<IPlayerService>()?.Stop();
            Server.Stop();
        }
    }
}
