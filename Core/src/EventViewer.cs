/*
 * Watches a Windows event log for new entries and reports selected ones through the injected
 * logger. The constructor attaches to the "Security" log. The handler keeps only success-audit
 * entries with instance ID 4657 or 4660 whose message mentions the Tcpip or Tcpip6 Parameters key.
 * It turns the message's "key: value" lines into a dictionary and logs it as JSON at debug level.
 * When that conversion fails, it logs a warning and then the raw text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Core
{
    public class EventViewer
    {
        private System.Diagnostics.EventLog _eventlog;

        private readonly ILogging _logger;
        
        /// <summary>
        /// Subscribing here means entries are handled as soon as the object is constructed, with no
        /// separate start call.
        /// </summary>
        public EventViewer(ILogging logger)
        {
            _logger = logger;
            createandreferenceEventViewer("Security");
            
        }

       

        /// <summary>
        /// Makes sure an event source named after the log exists, then opens the log and subscribes
        /// to its EntryWritten event. Events arrive only once EnableRaisingEvents is set. Each call
        /// replaces the _eventlog field.
        /// </summary>
        public void createandreferenceEventViewer(string logName)
        {
            // create the source, if it does not already exist.
            if (!System.Diagnostics.EventLog.SourceExists(logName))
            {            
                // The source and the log it belongs to are given the same name.
                System.Diagnostics.EventLog.CreateEventSource(logName, logName);                
                Thread.Sleep(500);                
            }

            //create your event log component
            _eventlog = new System.Diagnostics.EventLog(logName);
            _eventlog.Source = logName;
            _eventlog.EntryWritten += new System.Diagnostics.EntryWrittenEventHandler(this.WrittenEntryEventHandler);
            
           _eventlog.EnableRaisingEvents = true;
        }

        private void WrittenEntryEventHandler(object source, System.Diagnostics.EntryWrittenEventArgs e)
        {
            if (e.Entry.InstanceId == 4657 || e.Entry.InstanceId == 4660)
            {
                if (e.Entry.EntryType == System.Diagnostics.EventLogEntryType.SuccessAudit)
                {
                    if (e.Entry.Message.Contains("Tcpip\\Parameters") || e.Entry.Message.Contains("Tcpip6\\Parameters"))
                    {
                        string eventMessage = e.Entry.Message;
                        string eventMessageAsJSON = "ERROR";

                        try
                        {
                            char[] delimiterChars = { ':'};
                            Dictionary<string, string> eventDictionary = new Dictionary<string, string>();
                            foreach (string eventMessageLine in eventMessage.Split('\n'))
                            {
                                // Splits on the first colon only, so values that contain colons
                                // stay whole. For example, "\tAccount Name:\tx:y\r" gives key
                                // "Account Name" and value "x:y" after trimming.
                                string[] eventDictionaryParts = eventMessageLine.Split(delimiterChars, 2, StringSplitOptions.None);

                                string keyPart = eventDictionaryParts[0].Trim('\n', '\r', '\t', ' ');
                                string valuePart = "";
                                if (eventDictionaryParts.Length > 1)
                                {
                                    valuePart = eventDictionaryParts[1].Trim('\n', '\r', '\t', ' ');
                                }
                                // A blank line gives an empty key and is dropped; a line with no
                                // colon is kept with an empty value.
                                if (! String.IsNullOrEmpty(keyPart))
                                {
                                    // Add throws on a repeated key, which sends control to the
                                    // catch, so the raw message is logged instead of JSON.
                                    eventDictionary.Add(keyPart, valuePart);
                                }
                            }

                            System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(eventDictionary.GetType());
                            using (MemoryStream ms = new MemoryStream())
                            {
                                ser.WriteObject(ms, eventDictionary);
                                // Rewinds after writing so the reader starts at the beginning of
                                // the serialized bytes.
                                ms.Position = 0;
                                using (StreamReader sr = new StreamReader(ms))
                                {
                                    eventMessageAsJSON = sr.ReadToEnd();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarn("Audited Registry Event Detected - unable to parse to JSON - writing raw value: {0}", ex.Message);
                            eventMessageAsJSON = eventMessage;
                        }

                        // Runs whether or not the conversion succeeded; eventMessageAsJSON holds
                        // either the JSON or the raw message at this point.
                        _logger.LogDebug("Audited Registry Event Detected: {0}", eventMessageAsJSON);                           
                    }
                }                
            }            
        }
    }
}
