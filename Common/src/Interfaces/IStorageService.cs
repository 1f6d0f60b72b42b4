/*
 * Contract for storing and reading back session lists, users, login details, server and archiver
 * settings, encryption keys and audio-saving options. Most of these values have a setter and a
 * matching getter, and the lists are passed as List of BasicSessionInfo or User.
 */
using Common.Models;
using System.Collections.Generic;

namespace Common.Interfaces
{
    public interface IStorageService
    {
        void SaveAllSessions(List<BasicSessionInfo> sessions, bool addData);

        List<BasicSessionInfo> GetAllSessions();

        bool IsMissingInfo();

        void SetIsMissing(bool missing);

        void SaveSessionInfo(List<BasicSessionInfo> sessions, bool addData);

        void SaveUsers(List<User> users, bool addData);

        List<User> GetUsers();

        void SaveToken(string t);

        void ClearSessions();

        string GetToken();

        void SetUsername(string s);

        void SetPassword(string p);
        void ResetSessionNames();
        string GetPassword();

        string GetUsername();

        void SetServerIP(string ip);

        string GetServerIP();

        int GetPort();

        string GetAudioPath();

        string GetAudioBinaryPath();

        void SetAudioPath(string path);

        List<Language> GetLanguages();

        Language GetCurrentLanguage();

        /// <summary>
        /// ContainsUser and GetUserNameFromID both look a user up by numeric id.
        /// </summary>
        bool ContainsUser(ulong user_id);

        string GetUserNameFromID(ulong user_id);

        string GetServerVersion();

        void SetServerTimeout(int timeout);

        int GetServerTimeout();

        string GetIPRSVersion();
        /// <summary>
        /// Sets the server version, IPRS version, both archiver addresses and the archiver port in
        /// one call; GetServerVersion, GetIPRSVersion, GetArchiverIP, GetSecondArchiverIP and
        /// GetArchiverPort are the matching reads.
        /// </summary>
        void SetServerAndIPRSVersions(string sv, string iprsv, string arch_ip ,string arch_secondary_ip, int arch_port);

        void AddUsers(List<Burst> bursts);

        void SetArchiverToken(string token);

        string GetArchiverToken();

        /// <summary>
        /// The key bytes come with times s and e, which GetEncryptionKeyStartTime and
        /// GetEncryptionKeyEndTime return as ulong.
        /// </summary>
        void SetEncryptionKey(byte[] enc, ulong s, ulong e);

        byte[] GetEncryptionKey();

        string GetServerNonce();

        string GetArchiverNonce();

        ulong GetEncryptionKeyEndTime();

        ulong GetEncryptionKeyStartTime();

        string GetArchiverIP();

        string GetSecondArchiverIP();

        int GetArchiverPort();

        bool IsArchiveConnected();

        void ArchiverConnected(bool v);

        bool GetIsSaveAudio();

        bool GetIsSaveMultifile();

        void SetIsSaveAudio(bool value);

        void SetIsSaveMultifile(bool value);
    }
}
