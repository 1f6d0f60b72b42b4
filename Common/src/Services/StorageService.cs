/*
 * Holds the client's settings and lookup tables as one shared service. Server address, port,
 * credentials, audio folder and save flags are read from an ini file named after the entry
 * assembly's product name, and the setters write their values back to that file. Session and user
 * lists arrive through the Save methods, which also fill maps from (session id, type) to name,
 * from session id to priority and from user id to name; ResetSessionNames then copies those names
 * onto the stored sessions. Tokens, archiver address, encryption key with its time window, and
 * versions are kept in memory only. Priorities come from the map, so SaveSessionInfo has to run
 * before SaveAllSessions for them to appear.
 */
using Common.Interfaces;
using Common.Models;
using IniParser;
using log4net;
using log4net.Config;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Composition;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Common.Services
{
    [Export(typeof(IStorageService))]
    [Shared]
    public class StorageService : BaseService, IStorageService
    {
        /// <summary>
        /// Stored sessions plus the moment until which SaveAllSessions may append to them instead
        /// of replacing them.
        /// </summary>
        private BasicSessionsWithExpiration basic_sessions;
        private IDictionary<ulong, UserSessionsWithExpiration> user_sessions;
        /// <summary>
        /// Private session names keyed by id and type together, so the same id under two types
        /// keeps two separate names.
        /// </summary>
        private IDictionary<(ulong, SESSION_TYPE), string> session_names;
        /// <summary>
        /// User names by id, filled from saved users and from bursts; used to label sessions by
        /// their receiver.
        /// </summary>
        private IDictionary<ulong, string> user_names;
        /// <summary>
        /// First priority seen for each session id; a session seen again keeps this value even if
        /// its new priority differs.
        /// </summary>
        private IDictionary<ulong, SESSION_PRIORITY> session_priorities;

        private string username;
        private string password;
        private HashSet<User> users;
        private string token;
        private string archiver_token;
        private byte[] encryption_key;
        private string audio_path;
        private string server_version;
        private string ip;
        private bool save_audio;
        private bool save_multifile;
        private int port;
        private string iprs_version;
        private FileIniDataParser parser;
        /// <summary>
        /// Set when a stored session has no known name; the constructor starts it as true.
        /// </summary>
        private bool missing_info;
        private string server_encryption_key;
        private string archiver_encryption_key;
        private List<Language> languages;
        private ulong encryption_key_end;
        private ulong encryption_key_start;
        private string archiver_ip;
        private string archiver_secondary_ip;
        private int archiver_port;
        private bool archiver_connected;
        private readonly static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds 60 times the value passed to SetServerTimeout.
        /// </summary>
        private int server_timeout;

        [ImportingConstructor]
        public StorageService()
        {
            // Loads log4net settings from the application configuration before anything logs.
            XmlConfigurator.Configure();
            user_sessions = new Dictionary<ulong, UserSessionsWithExpiration>();
            session_names = new Dictionary<(ulong, SESSION_TYPE), string>();
            user_names = new Dictionary<ulong, string>();
            session_priorities = new Dictionary<ulong, SESSION_PRIORITY>();
            // The holder starts with an empty list, so SaveAllSessions takes its append-or-replace
            // path rather than the null path.
            basic_sessions = new BasicSessionsWithExpiration(null);
            // The parser has to exist before InitializeUserSettings reads the ini below.
            parser = new FileIniDataParser();
            SetIsMissing(true);
            // Publishes ServerTimeoutModified, so the event service from the base class must
            // already be usable here; 5 is stored as 300.
            SetServerTimeout(5);
            // These defaults are kept only when the ini has no server_nonce or archiver_nonce
            // entry.
            server_encryption_key = "YOUR_SERVER_NONCE";
            archiver_encryption_key = "YOUR_ARCHIVER_NONCE";
            encryption_key_end = int.MaxValue;
            encryption_key_start = 0;
            FillLanguages();
            // Fills the fields from the ini; values it lacks keep the defaults above or, for the
            // folder and save flags, are written back by their setters.
            InitializeUserSettings();
            // On first start the folder is created here, and SetAudioPath then records it in the
            // ini.
            if (!System.IO.Directory.Exists(audio_path))
            {
                System.Console.WriteLine(">> Directory is not exists, Create a new one: " + audio_path);
                System.IO.Directory.CreateDirectory(audio_path);
                SetAudioPath(audio_path);
            }

        }

        /// <summary>
        /// Fixed set returned by GetLanguages; each entry pairs a display name with a culture code.
        /// </summary>
        private void FillLanguages()
        {
            languages = new List<Language>();
            languages.Add(new Language("English", "en-US"));
            languages.Add(new Language("עברית", "he-IL"));
            languages.Add(new Language("Español", "es-ES"));
        }
        private void Dispose()
        {
            basic_sessions.sessions.Clear();
            user_names.Clear();
            languages.Clear();
        }
        /// <summary>
        /// Empties the list in place and keeps the expiration, so a later SaveAllSessions with
        /// addData may still append.
        /// </summary>
        public void ClearSessions()
        {
            basic_sessions.sessions.Clear();
        }

        /// <summary>
        /// Reads the [Settings] section of the product-named ini, resolved against the current
        /// directory. A key absent from the file comes back null and leaves its field unchanged,
        /// except where a setter supplies a default.
        /// </summary>
        private void InitializeUserSettings()
        {
            string default_folder = "C:\\Recordings-Player";
            try
            {
                // The entry assembly's product name gives the file name, e.g. a product called
                // Player reads Player.ini.
                string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
                IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
                string save_ip = data["Settings"]["server_ip"];
                string save_port = data["Settings"]["server_port"];
                string save_username = data["Settings"]["username"];
                string save_password = data["Settings"]["password"];
                string save_multifile = data["Settings"]["save_multifile"];
                string save_audio = data["Settings"]["save_audio"];
                string save_server_nonce = data["Settings"]["server_nonce"];
                string save_archiver_nonce = data["Settings"]["archiver_nonce"];
                Console.WriteLine(">> default folder from ini: " + data["Settings"]["audio_path"]);
                string save_path = data["Settings"]["audio_path"];
                if (save_ip != null)
                {
                    ip = save_ip;
                }
                if (save_username != null) { username = save_username; }
                // An unparsable port leaves port at 0, since TryParse writes its default on
                // failure.
                if (save_port != null) { int.TryParse(save_port, out port); }
                if (save_password != null) { password = Unprotect(save_password); }
                if (save_path != null) { audio_path = save_path; }
                else { SetAudioPath(default_folder); }
                // An unparsable flag reads as false. Each save setter also sets the other flag to
                // its opposite and writes both, so when save_audio is missing,
                // SetIsSaveAudio(false) leaves multifile true whatever save_multifile said.
                if (save_multifile != null) { bool.TryParse(save_multifile, out this.save_multifile); }
                else { SetIsSaveMultifile(true); }
                if (save_audio != null) { bool.TryParse(save_audio, out this.save_audio); }
                else { SetIsSaveAudio(false); }
                if (save_server_nonce != null) { server_encryption_key = save_server_nonce; }
                if (save_archiver_nonce != null) { archiver_encryption_key = save_archiver_nonce; }
            }
            catch (Exception e)
            {
                logger.Error(e);
                // A missing or unreadable ini still leaves a folder for the audio.
                if (audio_path == null) { audio_path = default_folder; }
            }
        }

        /// <summary>
        /// Hands out the stored list itself, so changes the caller makes appear here too.
        /// </summary>
        public List<BasicSessionInfo> GetAllSessions()
        {
            return basic_sessions?.sessions;
        }

        public string GetToken()
        {
            return token;
        }

        /// <summary>
        /// Drops repeats by user_id through UserComparer and sorts by name; returns null before any
        /// SaveUsers.
        /// </summary>
        public List<User> GetUsers()
        {
            return users?.Distinct(new UserComparer()).OrderBy(x => x.user_name).ToList();
        }

        /// <summary>
        /// Three cases: with no holder a new one is made, addData before the expiration appends,
        /// and anything else replaces the contents. Afterwards each session still at NONE takes the
        /// priority recorded by SaveSessionInfo.
        /// </summary>
        public void SaveAllSessions(List<BasicSessionInfo> sessions, bool addData)
        {
            if (basic_sessions == null)
            {
                basic_sessions = new BasicSessionsWithExpiration(sessions);
            }
            else if (addData && basic_sessions.expiration > DateTime.Now)
            {
                // The expiration is one day after the holder was built, so after that even addData
                // replaces the list.
                basic_sessions.sessions.AddRange(sessions);
            }
            else
            {
                basic_sessions.sessions.Clear();
                basic_sessions.sessions.AddRange(sessions);
            }
            // Every stored session is visited, including ones appended by earlier calls.
            foreach (BasicSessionInfo session in basic_sessions.sessions)
            {

                try
                {
                    // An id missing from session_priorities throws KeyNotFoundException, caught
                    // below, so that session stays at NONE.
                    if (session.session_priority == SESSION_PRIORITY.NONE)
                        session.session_priority = session_priorities[session.session_id];
                }
                catch (Exception)
                {
                    session.session_priority = SESSION_PRIORITY.NONE;
                }
            }
        }

        private void RemoveEmptySessions()
        {
            // Iterates over a copy because removing from the list being enumerated would throw;
            // only names equal to the empty string are removed, null names stay.
            var copy = new List<BasicSessionInfo>(basic_sessions.sessions);
            foreach (BasicSessionInfo session in copy)
            {
                if (session.session_name == "")
                {
                    basic_sessions.sessions.Remove(session);
                }
            }
        }

        /// <summary>
        /// Labels depend on the maps, so this is called after SaveSessionInfo and SaveUsers to
        /// relabel sessions stored before the maps were filled.
        /// </summary>
        public void ResetSessionNames()
        {
            if (basic_sessions != null)
            {
                SetSessionNames(basic_sessions.sessions);
                SetUserNames(basic_sessions.sessions);
            }
        }

        public void SaveSessionInfo(List<BasicSessionInfo> sessions, bool addData)
        {
            CreateSessionIDMap(sessions);
        }

        public void SaveToken(string t)
        {
            token = t;
        }

        public void SaveUsers(List<User> u, bool addData)
        {
            // Empty names become the id as text, e.g. id 42 with "" is shown as "42"; null names
            // are left as they are.
            foreach (var user in u) { if (user.user_name != null && user.user_name.Length == 0) { user.user_name = user.user_id.ToString(); } }

            // With addData the new users join the existing set under the set's equality for User;
            // otherwise the set is rebuilt from this list alone.
            if (users != null & addData)
            {
                foreach (var user in u) { users.Add(user); }
            }
            else
            {
                users = new HashSet<User>(u);
            }
            // The map is rebuilt from the whole set, so when two users share an id, whichever
            // comes later in the set sets the name.
            CreateUserIDMap();
        }

        private void CreateSessionIDMap(List<BasicSessionInfo> sessions)
        {
            foreach (var session in sessions)
            {
                // Remove followed by Add replaces an existing entry, so the newest name for an id
                // and type wins.
                if (!session_names.ContainsKey((session.session_id, session.session_type)))
                {
                    session_names.Add((session.session_id, session.session_type), session.session_name_private);
                }
                else
                {
                    session_names.Remove((session.session_id, session.session_type));
                    session_names.Add((session.session_id, session.session_type), session.session_name_private);
                }
                if (!session_priorities.ContainsKey(session.session_id))
                {
                    session_priorities.Add(session.session_id, session.session_priority);
                }
            }
        }

        private void CreateUserIDMap()
        {
            foreach (var user in users)
            {
                if (!user_names.ContainsKey(user.user_id))
                {
                    user_names.Add(user.user_id, user.user_name);
                }
                else
                {
                    user_names.Remove(user.user_id);
                    user_names.Add(user.user_id, user.user_name);
                }
            }
        }

        /// <summary>
        /// A session whose id and type were never saved gets the undefined title from the resources
        /// and sets missing_info, which IsMissingInfo reports.
        /// </summary>
        private void SetSessionNames(List<BasicSessionInfo> sessions)
        {
            foreach (var session in sessions)
            {
                try
                {
                    session.session_name = session_names[(session.session_id, session.session_type)];
                }
                catch (Exception)
                {
                    missing_info = true;
                    session.session_name = Properties.Resources.title_undefined;
                }
            }
        }

        /// <summary>
        /// Unknown receivers show their id as text, and receiver 0 shows the undefined title.
        /// </summary>
        private void SetUserNames(List<BasicSessionInfo> sessions)
        {
            foreach (var session in sessions)
            {
                try
                {
                    session.user_name = user_names[session.receiver_id];
                }
                catch (Exception)
                {
                    if (session.receiver_id != 0)
                        session.user_name = session.receiver_id.ToString();
                    else
                        session.user_name = Properties.Resources.title_undefined;
                }
            }
        }

        /// <summary>
        /// Saved in three places: the field, the application settings and the ini; a failure in the
        /// ini step is only logged, leaving the first two updated.
        /// </summary>
        public void SetUsername(string s)
        {
            try
            {
                this.username = s;
                Properties.Settings.Default.username = s;
                Properties.Settings.Default.Save();
                string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
                IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
                data["Settings"]["username"] = s;
                parser.WriteFile(proName + ".ini", data);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

        }

        /// <summary>
        /// The field is set first. The ini gets the password protected with DPAPI for the current
        /// Windows user and base64-encoded, which Unprotect reverses. With no try block here, a
        /// failed read or write of the ini reaches the caller.
        /// </summary>
        public void SetPassword(string p)
        {
            this.password = p;

            string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
            IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
            data["Settings"]["password"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(p), null, DataProtectionScope.CurrentUser));
            parser.WriteFile(proName + ".ini", data);
        }

        /// <summary>
        /// The ini keeps the password protected for the current Windows user; a value that does not
        /// unprotect, as one saved in plain text by an earlier version, is taken as it stands.
        /// </summary>
        private static string Unprotect(string saved)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return saved;
            }
        }


        public string GetPassword()
        {
            return password;
        }
        public string GetUsername()
        {
            return username;
        }

        /// <summary>
        /// The field changes only after the ini write succeeds; on failure it falls back to the
        /// application settings value, which was saved just before.
        /// </summary>
        public void SetServerIP(string save_ip)
        {
            try
            {
                Properties.Settings.Default.server_ip = save_ip;
                Properties.Settings.Default.Save();
                string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
                IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
                data["Settings"]["server_ip"] = save_ip;
                parser.WriteFile(proName + ".ini", data);
                ip = save_ip;
            }
            catch (Exception e)
            {
                ip = Properties.Settings.Default.server_ip;
                logger.Error(e);
            }

        }
        /// <summary>
        /// Never returns null; an unset address comes back as the empty string.
        /// </summary>
        public string GetServerIP()
        {
            if (ip == null) return "";
            else
                return ip;
        }

        public int GetPort()
        {
            return port;
        }

        public bool GetIsSaveAudio()
        {
            return save_audio;
        }

        public bool GetIsSaveMultifile()
        {
            return save_multifile;
        }

        /// <summary>
        /// The two save flags are kept opposite: enabling audio disables multifile and the reverse,
        /// and both are written so the ini holds a matching pair.
        /// </summary>
        public void SetIsSaveAudio(bool value)
        {
            this.save_audio = value;
            save_multifile = !save_audio;
            try
            {
                string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
                IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
                data["Settings"]["save_audio"] = save_audio.ToString();
                data["Settings"]["save_multifile"] = save_multifile.ToString();
                parser.WriteFile(proName + ".ini", data);
            }
            catch (Exception e) { logger.Error(e); }
        }

        public void SetIsSaveMultifile(bool value)
        {
            this.save_multifile = value;
            save_audio = !save_multifile;
            try
            {
                string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
                IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
                data["Settings"]["save_multifile"] = save_multifile.ToString();
                data["Settings"]["save_audio"] = save_audio.ToString();
                parser.WriteFile(proName + ".ini", data);
            }
            catch (Exception e) { logger.Error(e); }
        }

        /// <summary>
        /// The field changes even if the ini write fails; the folder itself is not created here.
        /// </summary>
        public void SetAudioPath(string path)
        {
            try
            {
                this.audio_path = path;
                string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
                IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
                data["Settings"]["audio_path"] = path;
                parser.WriteFile(proName + ".ini", data);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Recreates the folder if it has gone since start-up and writes the path back to the ini,
        /// so callers get a directory that exists unless creation throws.
        /// </summary>
        public string GetAudioPath()
        {
            if (!System.IO.Directory.Exists(audio_path))
            {
                Console.WriteLine(">> Directory is not exists, Create a new one: " + audio_path);
                System.IO.Directory.CreateDirectory(audio_path);
                SetAudioPath(audio_path);
            }
            return audio_path;
        }

        public List<Language> GetLanguages()
        {
            return languages;
        }

        /// <summary>
        /// Read from the [Language] section on each call with its own parser; the display name is
        /// left empty, and any failure falls back to en-US.
        /// </summary>
        public Language GetCurrentLanguage()
        {
            try
            {
                FileIniDataParser parser = new FileIniDataParser();
                string proName = ((AssemblyProductAttribute)
                    Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    (typeof(AssemblyProductAttribute)), false)).Product;
                IniParser.Model.IniData data = parser.ReadFile(proName + ".ini");
                return new Language("", data["Language"]["language"]);
            }
            catch (Exception e)
            {
                logger.Error(e);
                return new Language("", "en-US");
            }
        }

        /// <summary>
        /// Checks the users set, not user_names, so names learned only from bursts do not count
        /// here.
        /// </summary>
        public bool ContainsUser(ulong user_id)
        {
            foreach (var user in users)
            {
                if (user_id == user.user_id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ids outside the users set come back as their decimal text, and 0 as the empty string.
        /// </summary>
        public string GetUserNameFromID(ulong user_id)
        {
            if (ContainsUser(user_id))
            {
                return user_names[user_id];
            }
            else
            {
                if (user_id != 0)
                    return user_id.ToString();
                else
                    return "";
            }
        }

        public string GetServerVersion()
        {
            return server_version;
        }

        public string GetIPRSVersion()
        {
            return iprs_version;
        }

        /// <summary>
        /// Also records where the archiver is reached, read back by GetArchiverIP,
        /// GetSecondArchiverIP and GetArchiverPort.
        /// </summary>
        public void SetServerAndIPRSVersions(string sv, string iprsv, string arch_ip, string arch_secondary_ip, int arch_port)
        {
            this.server_version = sv;
            this.iprs_version = iprsv;
            this.archiver_ip = arch_ip;
            this.archiver_secondary_ip = arch_secondary_ip;
            this.archiver_port = arch_port;
        }

        /// <summary>
        /// Roaming application data folder plus audio\binary\, created on demand; the trailing
        /// backslash lets callers append a file name directly.
        /// </summary>
        public string GetAudioBinaryPath()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            String binary_path = path + "\\audio\\binary\\";
            if (!System.IO.Directory.Exists(binary_path))
            {
                logger.Info("Creating audio\\binary directory");
                System.IO.Directory.CreateDirectory(binary_path);
            }
            return binary_path;
        }

        /// <summary>
        /// Unlike the overload for basic sessions, an unknown receiver 0 becomes "0" here rather
        /// than the undefined title.
        /// </summary>
        private void SetUserNames(List<UserSessionInfo> sessions)
        {
            foreach (var session in sessions)
            {
                try
                {
                    session.user_name = user_names[session.receiver_id];
                }
                catch (Exception)
                {
                    session.user_name = session.receiver_id.ToString();
                }
            }
        }


        public bool IsMissingInfo()
        {
            return missing_info;
        }

        public void SetIsMissing(bool missing)
        {
            missing_info = missing;
        }

        /// <summary>
        /// Burst names fill only ids not yet known; an existing name is never overwritten.
        /// </summary>
        public void AddUsers(List<Burst> bursts)
        {
            foreach (Burst burst in bursts)
            {
                if (!user_names.ContainsKey(burst.sender_id))
                {
                    user_names.Add(burst.sender_id, burst.talker_name);
                }
            }
        }

        public void SetArchiverToken(string token)
        {
            archiver_token = token;
        }

        public string GetArchiverToken()
        {
            return archiver_token;
        }

        /// <summary>
        /// An equal start and end are treated as a key with no end, stored as long.MaxValue.
        /// </summary>
        public void SetEncryptionKey(byte[] enc, ulong s, ulong e)
        {
            encryption_key = enc;
            encryption_key_start = s;
            if (s == e)
                encryption_key_end = long.MaxValue;
            else
                encryption_key_end = e;
        }

        public byte[] GetEncryptionKey()
        {
            return encryption_key;
        }

        public string GetServerNonce()
        {
            return server_encryption_key;
        }

        public string GetArchiverNonce()
        {
            return archiver_encryption_key;
        }

        public ulong GetEncryptionKeyEndTime()
        {
            return encryption_key_end;
        }

        public ulong GetEncryptionKeyStartTime()
        {
            return encryption_key_start;
        }

        public string GetArchiverIP()
        {
            return archiver_ip;
        }

        public string GetSecondArchiverIP()
        {
            return archiver_secondary_ip;
        }

        public int GetArchiverPort()
        {
            return archiver_port;
        }

        public bool IsArchiveConnected()
        {
            return archiver_connected;
        }

        public void ArchiverConnected(bool v)
        {
            archiver_connected = v;
        }

        /// <summary>
        /// Stored multiplied by 60, e.g. 5 gives 300; publishing ServerTimeoutModified tells
        /// subscribers to read it again.
        /// </summary>
        public void SetServerTimeout(int timeout)
        {
            server_timeout = timeout * 60;
            eventService.GetEvent<ServerTimeoutModified>().Publish();
        }

        public int GetServerTimeout()
        {
            return server_timeout;
        }
    }

    internal class UserSessionsWithExpiration
    {
        public List<BasicSessionInfo> sessions { get; set; }
        public DateTime expiration { get; set; }
    }

    internal class BasicSessionsWithExpiration
    {
        public List<BasicSessionInfo> sessions { get; set; }
        public DateTime expiration { get; set; }

        /// <summary>
        /// Starts with an empty list and an expiration one day after construction.
        /// </summary>
        public BasicSessionsWithExpiration(List<BasicSessionInfo> s)
        {
            sessions = new List<BasicSessionInfo>();
            expiration = DateTime.Now.AddDays(1);
        }
    }

    /// <summary>
    /// Two users are equal when their user_id matches, whatever their names; GetUsers uses this to
    /// drop repeats.
    /// </summary>
    class UserComparer : IEqualityComparer<User>
    {
        public bool Equals(User x, User y)
        {
            return x.user_id == y.user_id;
        }

        public int GetHashCode(User obj)
        {
            return obj.user_id.GetHashCode();
        }
    }

    /// <summary>
    /// Two sessions are equal when their session_id matches, regardless of their type.
    /// </summary>
    class SessionComparer : IEqualityComparer<BasicSessionInfo>
    {
        public bool Equals(BasicSessionInfo x, BasicSessionInfo y)
        {
            return x.session_id == y.session_id;
        }

        public int GetHashCode(BasicSessionInfo obj)
        {
            return obj.session_id.GetHashCode();
        }
    }
}
