/*
 * Holds two telemetry switches, write-to-file and send, read from JSON through "write" and "send"
 * members. ShouldWrite treats sending as implying writing. MergeConfig takes another config's
 * settings but keeps send off whenever write is off.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Core
{
    [DataContract]
    public class TelemetryConfig
    {
        public TelemetryConfig()
        {
            Send = false;
            Write = false;
        }

        public TelemetryConfig(bool writeToFile, bool enableUpload)
        {
            Send = enableUpload;
            Write = writeToFile;
        }

        private bool _send;
        private bool _write;

        [DataMember(Name = "send")]
        public bool Send
        {
            get
            {
                return _send;
            }
            set
            {
                _send = value;
            }
        }

        [DataMember(Name = "write")]
        public bool Write
        {
            get
            {
                return _write;
            }
            set
            {
                _write = value;
            }
        }

        /// <summary>
        /// True when either switch is on; for example, Write=false with Send=true still counts as
        /// writing.
        /// </summary>
        public bool ShouldWrite
        {
            get
            {
                return _write || _send;
            }
        }

        public bool ShouldSend
        {
            get
            {
                return _send;
            }
        }

        /// <summary>
        /// Returns null both when the file does not exist and when reading or deserializing throws,
        /// so callers cannot tell these cases apart.
        /// </summary>
        public static TelemetryConfig ReadTelemetryConfig(string filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    return JSONHandler.Deserialize<Core.TelemetryConfig>(File.ReadAllText(filename));
                }
                catch (Exception) { }
            }

            return null;
        }

        /// <summary>
        /// Write is copied as given, and Send is copied only when Write is on; merging
        /// {Write=false, Send=true} leaves both switches false.
        /// </summary>
        public void MergeConfig(TelemetryConfig config)
        {
            this.Write = config.Write;

            if (!this.Write)
            {
                this.Send = false;
            }
            else
            {
                this.Send = config.Send;
            }
        }
    }
}
