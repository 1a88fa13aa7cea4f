/*
 * Holds request timeout values, each taking the constructor argument when given and otherwise a
 * built-in default: Connection 2000, GetShort and PostShort 3000, GetLong 60000, GetVeryLong
 * 120000, PostVeryLong 600000, HealthCheck 500, Block 10000.
 */
namespace Valnovo.ESales.Connector
{
    internal class Timeouts
    {
        public Timeouts(int? connectionTimeout = null, int? getShortTimeout = null, int? getLongTimeout = null, int? getVeryLongTimeout = null, int? postShortTimeout = null, int? postVeryLongTimeout = null, int? healthCheckTimeout = null, int? blockTimeout = null)
        {
            // Only null falls back to a default, so passing 0 stores 0.
            Connection = connectionTimeout ?? 2000;
            GetShort = getShortTimeout ?? 3000;
            GetLong = getLongTimeout ?? 60000;
            GetVeryLong = getVeryLongTimeout ?? 120000;
            PostShort = postShortTimeout ?? 3000;
            PostVeryLong = postVeryLongTimeout ?? 600000;
            HealthCheck = healthCheckTimeout ?? 500;
            Block = blockTimeout ?? 10000;
        }

        public int Connection { get; }

        public int GetShort { get; }

        public int GetLong { get; }

        public int GetVeryLong { get; }

        public int PostVeryLong { get; }

        public int PostShort { get; }

        public int HealthCheck { get; }

        public int Block { get; }
    }
}
