using NLog;
using DorlaTor.Core.EventReporter;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace EventLogRecovery
{
    /// <summary>
    /// Reads a JSON array of ReportingEvent objects and keeps the leading run of events that
    /// deserialize completely; reading stops at the first event that does not.
    /// </summary>
    internal static class EventLogReader
    {
        /// <summary>
        /// Returns the recovered events in document order. A missing file, or a document that does
        /// not start with an array, yields an empty queue.
        /// </summary>
        public static Queue<ReportingEvent> ReadRecoverableEvents(string path, Logger logger)
        {
            // Callers always get a queue. Events recovered before a failure are kept.
            var salvaged = new Queue<ReportingEvent>();

            try
            {
                // FileShare.Read lets other readers open the file. Writers are blocked while
                // reading.
                using var fileStream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);
                using var streamReader = new StreamReader(fileStream);
                using var jsonReader = new JsonTextReader(streamReader);

                var serializer = new JsonSerializer();
                if (!jsonReader.Read() || jsonReader.TokenType != JsonToken.StartArray)
                {
                    return salvaged;
                }

                // Each loop step leaves the reader on the next event's first token, which
                // Deserialize consumes. A truncated file ends the loop through Read returning
                // false.
                while (jsonReader.Read() && jsonReader.TokenType != JsonToken.EndArray)
                {
                    ReportingEvent reportingEvent;
                    try
                    {
                        reportingEvent = serializer.Deserialize<ReportingEvent>(jsonReader);
                    }
                    catch (JsonException)
                    {
                        // Stop at the first unreadable event rather than guess at a resync.
                        break;
                    }

                    // JSON null entries are skipped without ending the read.
                    if (reportingEvent != null)
                    {
                        salvaged.Enqueue(reportingEvent);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                return salvaged;
            }
            catch (DirectoryNotFoundException)
            {
                return salvaged;
            }
            catch (Exception e)
            {
                logger?.Warn(e, "EventReporters: streaming repair aborted; continuing with what was recovered");
            }

            return salvaged;
        }
    }
}
