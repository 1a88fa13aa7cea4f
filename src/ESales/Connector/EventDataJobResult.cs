/*
 * Holds a job id and a raw status string from a JSON reply, and maps that string onto the Status
 * enum. The mapping uses a static table built once from the lowercased enum names. Parse builds
 * results from JSON text. Mock builds them from an enum value written in the same lowercase form,
 * so GetStatus reads it back unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valnovo.ESales.Connector
{
    public class EventDataJobResult
    {
        /// <summary>
        /// Keys are lowercased enum names, so "not_found" maps to NOT_FOUND. Lookups use the
        /// default case-sensitive comparer, so "DONE" finds nothing.
        /// </summary>
        private static Dictionary<string, Status> STATUS_MAP;

        static EventDataJobResult()
        {
            STATUS_MAP = new Dictionary<string, Status>();
            foreach (Status status in System.Enum.GetValues(typeof(Status)).Cast<Status>())
            {
                STATUS_MAP.Add(System.Enum.GetName(typeof(Status), status).ToLowerInvariant(), status);
            }
        }

        private string jid;
        private string status;

        private EventDataJobResult(string jid, string status)
        {
            this.jid = jid;
            this.status = status;
        }

        public string GetJobID()
        {
            return jid;
        }

        public Status GetStatus()
        {
            Status stat;
            // Any string not in the table, including one with different casing, yields UNKOWN
            // instead of throwing. The raw text stays available through GetStatusString.
            if (!STATUS_MAP.TryGetValue(status, out stat))
                return Status.UNKOWN;
            return stat;
        }

        public string GetStatusString()
        {
            return status;
        }

        public static EventDataJobResult Parse(string s)
        {
            object obj = JsonParser.Parse(s);
            if (!(obj is Dictionary<string, object>))
            {
                throw new JsonParser.MalformedJsonException("Expected JSON object.");
            }

            Dictionary<string, object> jsonMap = (Dictionary<string, object>)obj;
            object jid;
            object status;
            jsonMap.TryGetValue("jid", out jid);
            jsonMap.TryGetValue("status", out status);
            // TryGetValue leaves null for a missing key, and null fails the string test. So an
            // absent field and a non-string value both end in MalformedJsonException.
            if (!(jid is string) || !(status is string))
            {
                throw new JsonParser.MalformedJsonException("Expected jid and status in object.");
            }

            return new EventDataJobResult((string)jid, (string)status);
        }

        public static EventDataJobResult Mock(string jid, Status status)
        {
            return new EventDataJobResult(jid, System.Enum.GetName(typeof(Status), status).ToLowerInvariant());
        }

        public enum Status
        {
            UNKOWN,
            NOT_FOUND,
            CREATED,
            WAITING,
            RUNNING,
            DONE,
            ERROR
        }
    }
}
