using Prism.Events;
using System.Composition;
using System.IO;
using System.Reflection;
using log4net;
using Common.Models;
using NAudio.Wave;
using System;
using Common.Interfaces;
using Common.Converters;

namespace Common.Services
{
    [Export(typeof(IFileService)), Shared]
    internal class FileService : BaseService, IFileService
    {
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        IStorageService storage;

        [ImportingConstructor]
        public FileService()
        {
            // Configure the log
            log4net.Config.XmlConfigurator.Configure();
            storage = service_locator.GetService<IStorageService>();
        }

        /// <summary> 
        /// Reads a binary file and writes it to the given output path in WAV format
        /// </summary>
        /// <param name="bin_path">path to the input binary file</param>
        /// <param name="wav_path">path to a wave file</param>
        /// <returns>Whether the file created successfully</returns>
        public bool BinToWavFile(string bin_path, string wav_path)
        {
            // Any read or write failure is logged and reported as false, so the caller can keep
            // the binary file.
            try
            {
                //Read the binary file; the streams are disposed on failure too
                using (FileStream fs = new FileStream(bin_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    BinaryReader reader = new BinaryReader(fs);

                    //Convert to PCM format
                    using (RawSourceWaveStream audioContent = new RawSourceWaveStream(new MemoryStream(reader.ReadBytes((int)fs.Length)), new WaveFormat(8000, 16, 1)))
                    {
                        //Convert stream to WAV and save
                        WaveFileWriter.CreateWaveFile(wav_path, audioContent);
                    }
                }
                logger.Error("Created wave file");
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Failed to create wave file: " + e);
                return false;
            }
        }

        /// <summary>
        /// Clears the contents of a given file path
        /// </summary>
        public void ClearFile(string path)
        {
            File.WriteAllText(path, string.Empty);
        }

        /// <summary>
        /// Creates a Wav file out of the binary array and saves it to the specified location
        /// </summary>
        public void CreateWavFile(string path, byte[] binary)
        {
            //Convert to PCM format
            RawSourceWaveStream audioContent = new RawSourceWaveStream(new MemoryStream(binary), new WaveFormat(8000, 16, 1));

            //Convert stream to WAV and save
            WaveFileWriter.CreateWaveFile(path, audioContent);
        }

        public void DeleteFile(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Formats the output wave file path based on the burst data
        /// </summary>
        public string FormatBurstFilePath(string talker, string sessionName, SESSION_TYPE type, ulong start)
        {
            TypeConverter converter = new TypeConverter();
            Console.WriteLine(">> Create the wav file with the folder that user pressed.");
            // Spaces are removed and the session name is cut at the first '<'. For example "Ops
            // Room<x>" becomes "OpsRoom".
            string file_name = "speaker-" + talker.Replace(" ", "")
                    + "-time-" + FormatDate(start)
                    + "-sessName-" + sessionName.Split('<')[0].Replace(" ","")
                    + "-sessType-" + converter.Convert(type, null, null, null);
            // Invalid characters are removed, not replaced, so distinct names can collapse into
            // the same file name.
            file_name = RemoveInvalidFileNameChars(file_name);
            return storage.GetAudioPath() + "\\" + file_name + ".wav";
        }

        /// <summary>
        /// Formats the output wave file path for a call recording
        /// </summary>
        public string FormatCallFilePath(string sessionName, SESSION_TYPE type, ulong start)
        {
            TypeConverter converter = new TypeConverter();
            string file_name = sessionName.Split('<')[0].Replace(" ","") 
                + "-" + converter.Convert(type, null, null, null) 
                + "-" + FormatDate(start);
            file_name = RemoveInvalidFileNameChars(file_name);
            return storage.GetAudioPath() + "\\" + file_name + ".wav";
        }

        private static string RemoveInvalidFileNameChars(string name)
        {
            return string.Join(string.Empty, name.Split(Path.GetInvalidFileNameChars()));
        }

        private string FormatDate(ulong time)
        {
            // The value is read as milliseconds since 1970-01-01 UTC and shown in local time. For
            // example 86400000 gives 02-01-1970_00-00-00 UTC before local conversion.
            TimeSpan fromMilliseconds = TimeSpan.FromMilliseconds(time);
            DateTime date = (new DateTime(1970, 1, 1) + fromMilliseconds).ToLocalTime();
            // The format has no ':' or '/', so the date is valid in a file name. Second precision
            // means two bursts in the same second get the same path.
            return date.ToString("dd-MM-yyyy_HH-mm-ss");
        }

        /// <summary>
        /// Load the contents of the file at the given path to a byte array
        /// </summary>
        public byte[] GetBinary(string path)
        {
            try
            {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader reader = new BinaryReader(fs);
                byte[] data = reader.ReadBytes((int)fs.Length);
                fs.Close();
                return data;
            }
            catch (Exception)
            {
                // Null, not an empty array, signals a read failure.
                return null;
            }
        }

        /// <summary>
        /// Writes binary data to a given path
        /// </summary>
        public void WriteBinary(string path, byte[] binary)
        {
            try
            {
                // Append mode creates the file if it is missing and adds to the end otherwise.
                // Failures are only logged, so a gap in the audio is not reported to the caller.
                using (BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Append)))
                    writer.Write(binary);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

        }
    }
}
