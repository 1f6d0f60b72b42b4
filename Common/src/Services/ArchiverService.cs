/*
 * Checks whether an archive server answers over HTTP and downloads a decryption key file for a
 * given date, recording the results in the shared storage service. A LoginAuthorized event starts
 * AsyncVerify against the primary address and falls back to a secondary one. A successful check
 * sets is_connected, which GetEncryptionKey requires before it requests keys. An
 * EncryptionKeyModification event with modify set to true makes GetEncryptionKey fetch a key for
 * the event's start value. Every path in GetEncryptionKey that returns stores a key and range and
 * publishes EncryptionKeyModification with modify false, which this service's own handler ignores,
 * so those publications never trigger another request here.
 */
using Common.Interfaces;
using Common.Models;
using Common.Converters;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using log4net;
using log4net.Config;

using System.Composition;

namespace Common.Services
{
    /// <summary>
    /// System.Composition export; Shared makes the container hand out a single instance for
    /// IArchiverService.
    /// </summary>
    [Export(typeof(IArchiverService)), Shared]
    public class ArchiverService : BaseService, IArchiverService
    {
        private IStorageService storage;
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool AppRunning;
        /// <summary>
        /// Set to true by a successful check in Verify or HandleResponse; GetEncryptionKey will not
        /// contact the server while it is false.
        /// </summary>
        private bool is_connected;
        /// <summary>
        /// One HttpClient reused by every AsyncVerify call.
        /// </summary>
        private HttpClient client;

        [ImportingConstructor]
        public ArchiverService()
        {
            XmlConfigurator.Configure();

            // service_locator comes from the BaseService constructor, which runs before this body.
            storage = service_locator.GetService<IStorageService>();
            AppRunning = true;
            client = new HttpClient();
            // Handlers are registered last so that storage and the HTTP client they use are
            // already set.
            SubscribeToEvents();
        }

       /// <summary>
       /// Synchronous check that GETs the server root and expects the archiver's status message. On
       /// a wrong message or any exception it tries the secondary address on the same port, unless
       /// that address is empty, and returns true only when one of the servers answered correctly.
       /// </summary>
       public bool Verify()
       {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + storage.GetArchiverIP() + ":" + storage.GetArchiverPort() + "/");
            request.Method = "GET";

            ArchiverAuthenticationPacket response;
            string json = string.Empty;

            // Get first archiver response
            try
            {
                // The nested usings dispose the reader, the stream and the response in reverse
                // order once the body has been read.
                using (HttpWebResponse http_response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = http_response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            json = sr.ReadToEnd();
                        }
                    }
                }
                
                // Only the message field of the parsed packet is compared, and it must equal the
                // expected text exactly.
                response = new ArchiverResponseConverter<ArchiverAuthenticationPacket>().Convert(json);
                if (response.message == "Archive service is up and running")
                {
                    logger.Info(response.message);
                    is_connected = true;
                    storage.ArchiverConnected(true);
                    return true;
                }
                else
                {
                    // There is no return here, so control falls through to the secondary attempt
                    // below.
                    logger.Error("Failed to verify primary Archive Server...Trying secondary");
                }
            }
            catch (Exception exc)
            {
                logger.Error("Failed to verify Archive Server...Will not decrypt audio");
                logger.Error(exc);
                // Marks the archiver as disconnected before the fallback; a later success
                // overwrites this with true.
                storage.ArchiverConnected(false);
            }

            // Return false if secondary archiver IP not set
            if (storage.GetSecondArchiverIP() != "")
            {
                // If secondary archiver IP IS set, get the response from it
                request = (HttpWebRequest)WebRequest.Create("http://" + storage.GetSecondArchiverIP() + ":" + storage.GetArchiverPort() + "/");
                // The secondary request keeps HttpWebRequest's default method, which is GET, so it
                // matches the primary request.
                json = string.Empty;

                try
                {
                    using (HttpWebResponse http_response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream stream = http_response.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(stream))
                            {
                                json = sr.ReadToEnd();
                            }
                        }
                    }

                    response = new ArchiverResponseConverter<ArchiverAuthenticationPacket>().Convert(json);
                    if (response.message == "Archive service is up and running")
                    {
                        logger.Info(response.message);
                        is_connected = true;
                        storage.ArchiverConnected(true);
                        return true;
                    }
                    else
                    {
                        logger.Error("Failed to verify secondary Archive Server...Will not decrypt audio");
                        // Not connected, can't get encryption key
                        storage.ArchiverConnected(false);
                        return false;
                    }
                }
                catch (Exception exc)
                {
                    logger.Error("Failed to verify secondary Archive Server...Will not decrypt audio");
                    logger.Error(exc);
                    storage.ArchiverConnected(false);
                    return false;
                }
            }
            else
            {
                // If secondary archiver IP is not set, then return false
                logger.Error("No secondary Archive Server IP provided...Will not decrypt audio");
                storage.ArchiverConnected(false);
                return false;
            }
        }

        /// <summary>
        /// This will assign the key and nonce for encryption once audio is received
        /// </summary>
        public bool GetEncryptionKey(ulong start_date)
        {
            // start_date is sent unchanged as the date query value, and the stored token is sent
            // as api_key.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + storage.GetArchiverIP() + ":" + storage.GetArchiverPort() + "/getKeys?api_key=" + storage.GetToken() + "&date=" + start_date);
            request.Method = "GET";

            string json = string.Empty;
            byte[] input;
            ulong start;
            ulong end;
            // Only WebException is handled below; other exceptions, such as a FormatException from
            // a non-numeric date header, propagate to the caller without storing a key.
            try
            {
                // Without a prior successful verification no request is sent, and the else branch
                // stores the fallback key.
                if (is_connected)
                {
                    byte[] output;
                    // Retrieve the start and end date ranges for the decryption key
                    using (HttpWebResponse http_response = (HttpWebResponse)request.GetResponse())
                    {
                        string version_header = http_response.GetResponseHeader("version");
                        // A version header of "0" short-circuits the method: it stores the
                        // one-byte fallback key, valid from 0 to ulong.MaxValue, and returns true,
                        // the only fallback path that reports success.
                        if (version_header == "0")
                        {
                            // If the user's Organization has no keys available, then notify that any files generated should not be saved
                            logger.Info("No key file found for organization - Will set default key set");
                            storage.SetEncryptionKey(new byte[1], 0, ulong.MaxValue);
                            eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = false });
                            return true;
                        }
                        string start_date_header = http_response.GetResponseHeader("start");
                        string end_date_header = http_response.GetResponseHeader("end");
                        if (string.IsNullOrEmpty(start_date_header) || string.IsNullOrEmpty(end_date_header))
                        {
                            logger.Info("No date range for key provided.");
                        }

                        // A missing bound leaves the key's range open on that side.
                        start = string.IsNullOrEmpty(start_date_header) ? 0 : ulong.Parse(start_date_header);
                        // For example, a start header of "100" with no end header gives the range
                        // 100 to 18446744073709551615, which is ulong.MaxValue.
                        end = string.IsNullOrEmpty(end_date_header) ? ulong.MaxValue : ulong.Parse(end_date_header);

                        // Convert the response stream to a byte array
                        using (Stream stream = http_response.GetResponseStream())
                        {
                            // The stream starts with a capacity of 32768 bytes and is copied 4096
                            // bytes at a time until Read returns 0, so a body of any size is
                            // collected and the array holds exactly the bytes read.
                            using (var ms = new MemoryStream(4096*8))
                            {
                                var chunk = new byte[4096];
                                int bytesRead;
                                while ((bytesRead = stream.Read(chunk, 0, chunk.Length)) > 0)
                                {
                                    ms.Write(chunk, 0, bytesRead);
                                }
                                input = ms.ToArray();
                            }
                        }
                    }

                    // Decrypt the incoming key file
                    output = EncryptionHandler.Decrypt(input, storage.GetArchiverNonce());

                    // Worked cases: 32 bytes pass both checks as two 16-byte keys; 20 bytes fail
                    // here because 20 % 16 is 4; 0 bytes pass this check but fail the next one.
                    if (output.Length % 16 != 0)
                    {
                        // If this is ever true, the incoming key is invalid. DO NOT SAVE ANYTHING
                        logger.Info("Unable to divide into 16-bit keys.");
                        storage.SetEncryptionKey(new byte[1], 0, ulong.MaxValue);
                        eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = false });
                        return false;
                    }
                    else if (output.Length < 16)
                    {
                        // If the length is less than 16, then the key is definitely invalid
                        logger.Info("Empty key file.");
                        storage.SetEncryptionKey(new byte[1], 0, ulong.MaxValue);
                        eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = false});
                        return false;
                    }
                    else
                    {
                        // Only if the key is divisible by 16 and has a length of at least 16 do we consider it valid
                        logger.Info("Encryption key received and decrypted");
                        // Only this path stores the decrypted key with the range taken from the
                        // headers; every other path stores the one-byte fallback over the full
                        // range.
                        storage.SetEncryptionKey(output, start, end);
                        eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = false });
                        return true;
                    }
                }
                else
                {
                    logger.Error("Archiver not connected...Cannot request key");
                    storage.SetEncryptionKey(new byte[1], 0, ulong.MaxValue);
                    eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = false });
                    return false;
                }
            }
            catch (System.Net.WebException exc)
            {
                // There is no key file set to recognize the incoming audio
                logger.Error(exc);
                // A failed request lands here, including an HTTP error status, which
                // HttpWebRequest reports as a WebException.
                storage.SetEncryptionKey(new byte[1], 0, ulong.MaxValue);
                eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = false });
                return false;
            }
        }

        /// <summary>
        /// Subscribe to all events needed
        /// </summary>
        private void SubscribeToEvents()
        {
            // Request new encryption key because key date range doesn't have incoming time range
            eventService.GetEvent<EncryptionKeyModification>().Subscribe((options) =>
            {
                // The key request runs synchronously on the publishing thread, because
                // GetEncryptionKey blocks on GetResponse.
                if (options.modify == true)
                {
                    logger.Info("Event to modify encryption key");
                    GetEncryptionKey(options.start);
                }
            });

            // Verify the Archiver is up on login
            eventService.GetEvent<LoginAuthorized>().Subscribe(() =>
            {
                // AsyncVerify is async void, so this handler returns at its first await without
                // waiting, and the result arrives later through storage.ArchiverConnected.
                AsyncVerify();
            });
        }

        /// <summary>
        /// Asynchronous counterpart of Verify, started at login. A wrong status message from the
        /// primary server marks it disconnected without trying the secondary. Only a request
        /// failure other than WebException leads to the fallback.
        /// </summary>
        public async void AsyncVerify()
        {
            try
            {
                string response = await this.client.GetStringAsync("http://" + storage.GetArchiverIP() + ":" + storage.GetArchiverPort() + "/");
                HandleResponse(response);
            }
            catch (System.Net.WebException exc)
            {
                // HttpClient reports failed requests as HttpRequestException rather than
                // WebException, so network failures usually reach the general handler below and
                // get the secondary attempt.
                logger.Error(exc);
                storage.ArchiverConnected(false);
            }
            catch (Exception exc)
            {
                logger.Error(exc);
                // An empty secondary address means there is no fallback; any other value is tried
                // on the primary server's port.
                if (storage.GetSecondArchiverIP() == "")
                {
                    logger.Info("No IP provided for second Archive server.");
                    storage.ArchiverConnected(false);
                }
                else
                {
                    logger.Info("Attempting to connect to second Archive server.");
                    try
                    {
                        string response = await this.client.GetStringAsync("http://" + storage.GetSecondArchiverIP() + ":" + storage.GetArchiverPort() + "/");
                        HandleResponse(response);
                    }
                    catch (System.Net.WebException ex)
                    {
                        logger.Error(ex);
                        storage.ArchiverConnected(false);
                    }
                    catch (Exception ex)
                    {
                        storage.ArchiverConnected(false);
                        logger.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Check if primary archiver is connected
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public bool HandleResponse(string response)
        {
            // Shared by both AsyncVerify attempts. As in Verify, the message must match the status
            // text exactly, and any other value records the archiver as disconnected. An exception
            // from the converter propagates, which in AsyncVerify sends the primary case on to the
            // secondary attempt.
            ArchiverAuthenticationPacket packet = new ArchiverResponseConverter<ArchiverAuthenticationPacket>().Convert(response);
            if (packet.message == "Archive service is up and running")
            {
                logger.Info(packet.message);
                is_connected = true;
                storage.ArchiverConnected(true);
                return true;
            }
            else
            {
                logger.Error("Failed to verify Archive Server...");
                storage.ArchiverConnected(false);
                return false;
            }
        }
    }
}
