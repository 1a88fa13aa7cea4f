/*
 * Holds the connector's immutable settings: timeouts, certificate checking, compression, attempt
 * limit, the extra request header flag, async refresh, and the raw parameter string they came
 * from. The defaults differ: cloud turns on gzip and the extra header, while on-premise turns on
 * neither. Updating never mutates an instance; the nested builder copies the current values,
 * applies name=value parameters, and builds a new instance. Strict updates reject unknown names
 * and unparsable values, while lenient updates keep the previous value and go on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valnovo.Util.Http;
using Valnovo.Util.Java;
using Timeouts = Valnovo.ESales.Connector.Timeouts;

namespace Valnovo.ESales.Connector {
    internal class ConnectorSettings {
        /// <summary>
        /// Used whenever a caller gives no async flag; Cluster then runs refreshes after the first
        /// on a pool thread.
        /// </summary>
        internal static readonly bool ASYNC_REQUESTS_DEFAULT = true;

        internal ConnectorSettings(Timeouts timeouts, bool ignoreCertificates, CompressionMode compression,
            int maximumAttempts, bool sendExtraRequestHeader, bool useAsyncRequests, string parameters) {
            Timeouts = timeouts;
            IgnoreCertificates = ignoreCertificates;
            Compression = compression;
            MaximumAttempts = maximumAttempts;
            SendExtraRequestHeader = sendExtraRequestHeader;
            UseAsyncRequests = useAsyncRequests;
            Parameters = parameters;
        }

        public static ConnectorSettings DefaultsForOnPrem() {
            return DefaultsForOnPrem(ASYNC_REQUESTS_DEFAULT);
        }

        public static ConnectorSettings DefaultsForOnPrem(bool useAsyncRequests) {
            return new ConnectorSettings(
                new Timeouts(), 
                false, 
                CompressionMode.None,
                5, // Maximum attempts
                false, // Send extra request header
                useAsyncRequests,
                ""
            );
        }

        public static ConnectorSettings DefaultsForCloud() {
            return DefaultsForCloud(ASYNC_REQUESTS_DEFAULT);
        }

        public static ConnectorSettings DefaultsForCloud(bool useAsyncRequests) {
            return new ConnectorSettings(
               new Timeouts(), 
                false,
                CompressionMode.Gzip,
                5, // Maximum attempts
                true, // Send extra request header
                useAsyncRequests, 
                ""
            );
        }

        public Timeouts Timeouts { get; private set; }
        public bool IgnoreCertificates { get; private set; }
        public CompressionMode Compression { get; private set; }
        public int MaximumAttempts { get; private set; }
        public bool SendExtraRequestHeader { get; private set; }
        public bool UseAsyncRequests { get; private set; }
        public string Parameters { get; private set; }

        /// <summary>
        /// Strict, but a bad value surfaces as IllegalArgumentException rather than as
        /// UriFormatException; unknown names still give UriFormatException.
        /// </summary>
        internal ConnectorSettings Update(Dictionary<string, string> parameters) {
            return Update(parameters, true);
        }

        /// <summary>
        /// For URL parameters, where every rejection surfaces as UriFormatException.
        /// </summary>
        public ConnectorSettings UpdateStrict(Dictionary<string, string> parameters) {
            try
            {
                return Update(parameters, true);
            }
            catch (IllegalArgumentException e)
            {
                throw new UriFormatException(e.Message);
            }
        }

        /// <summary>
        /// Cluster uses this for parameters from a fetched configuration, so bad values there are
        /// dropped instead of failing the refresh.
        /// </summary>
        internal ConnectorSettings UpdateLenient(Dictionary<string, string> parameters) {
            return Update(parameters, false);
        }

        private ConnectorSettings Update(Dictionary<string, string> parameters, bool strict) {
            // Null or empty input returns this same instance, which keeps its old Parameters
            // string.
            if (parameters == null || parameters.Count == 0) {
                return this;
            }
            // The result's Parameters holds only the pairs given here, joined with '&', and is not
            // merged with the earlier string.
            var builder = new ConnectorSettingsBuilder(this);
            builder.HandleParameters(parameters, strict);
            return builder.Build();
        }

        internal class ConnectorSettingsBuilder {
            /// <summary>
            /// The lookup is case-sensitive, so only these exact spellings are accepted.
            /// </summary>
            private static readonly IDictionary<string, CompressionMode> compressionModes = new Dictionary<string, CompressionMode>
             {
                 { "none", CompressionMode.None },
                 { "pre_compressed_gzip", CompressionMode.PreCompressedGzip },
                 { "gzip", CompressionMode.Gzip }
             };

            private int _connectionTimeout;
            private int _queryTimeout;
            private int _exportTimeout;
            private int _reportTimeout;
            private int _importTimeout;
            private int _notificationTimeout;
            private int _healthCheckTimeout;
            private int _blockTimeout;
            private bool _ignoreCertificates;
            private CompressionMode _compressionMode;
            private int _maximumAttempts;
            private bool _sendExtraRequestHeader;
            private bool _useAsyncRequests;
            /// <summary>
            /// Starts empty whatever Parameters the source settings had.
            /// </summary>
            private StringBuilder _parametersBuilder = new StringBuilder();

            public ConnectorSettingsBuilder(ConnectorSettings settings) {
                Timeouts timeouts = settings.Timeouts;
                _connectionTimeout = timeouts.Connection;
                _queryTimeout = timeouts.GetShort;
                _exportTimeout = timeouts.GetLong;
                _reportTimeout = timeouts.GetVeryLong;
                _importTimeout = timeouts.PostVeryLong;
                _notificationTimeout = timeouts.PostShort;
                _healthCheckTimeout = timeouts.HealthCheck;
                _blockTimeout = timeouts.Block;
                _ignoreCertificates = settings.IgnoreCertificates;
                _compressionMode = settings.Compression;
                _maximumAttempts = settings.MaximumAttempts;
                _sendExtraRequestHeader = settings.SendExtraRequestHeader;
                // UseAsyncRequests is carried over unchanged, since no parameter name sets it.
                _useAsyncRequests = settings.UseAsyncRequests;
            }

            /// <summary>
            /// Every pair, known or not, is first recorded in the parameter string. Lenient
            /// example: {query_timeout=abc, foo=1} keeps the old query timeout, ignores foo, and
            /// records "query_timeout=abc&amp;foo=1". In strict mode a bad value throws at once,
            /// while unknown names are gathered and reported together after the loop.
            /// </summary>
            public void HandleParameters(Dictionary<string, string> parameters, bool strict) {
                var invalidParameters = new List<string>();
                var firstParameter = true;
                foreach (var parameter in parameters) {
                    var name = parameter.Key;
                    var value = parameter.Value;
                    if (firstParameter) {
                        firstParameter = false;
                    } else {
                        _parametersBuilder.Append('&');
                    }
                    _parametersBuilder.Append(name)
                            .Append('=')
                            .Append(value);
                    // Names map onto timeouts as read in the constructor: query to GetShort,
                    // export to GetLong, report to GetVeryLong, import to PostVeryLong, and
                    // notification to PostShort.
                    switch (name) {
                            case "connection_timeout":
                                _connectionTimeout = ParseInt(name, value, strict, _connectionTimeout);
                                break;
                            case "query_timeout":
                                _queryTimeout = ParseInt(name, value, strict, _queryTimeout);
                                break;
                            case "export_timeout":
                                _exportTimeout = ParseInt(name, value, strict, _exportTimeout);
                                break;
                            case "report_timeout":
                                _reportTimeout = ParseInt(name, value, strict, _reportTimeout);
                                break;
                            case "import_timeout":
                                _importTimeout = ParseInt(name, value, strict, _importTimeout);
                                break;
                            case "notification_timeout":
                                _notificationTimeout = ParseInt(name, value, strict, _notificationTimeout); 
                                break;
                            case "health_check_timeout":
                                _healthCheckTimeout = ParseInt(name, value, strict, _healthCheckTimeout);
                                break;
                            case "block_timeout":
                                _blockTimeout = ParseInt(name, value, strict, _blockTimeout);
                                break;
                            case "ignore_certificates":
                                _ignoreCertificates = ParseBoolean(name, value, strict, _ignoreCertificates);
                                break;
                            case "compression_mode":
                                _compressionMode = ParseCompressionMode(name, value, strict, _compressionMode);
                                break;
                            case "maximum_attempts":
                                _maximumAttempts = ParseInt(name, value, strict, _maximumAttempts);
                                break;
                            case "send_extra_request_header":
                                _sendExtraRequestHeader = ParseBoolean(name, value, strict, _sendExtraRequestHeader);
                                break;
                            default:
                                if (strict) {
                                    invalidParameters.Add(name);
                                }
                                break;
                    }
                }
                if (invalidParameters.Count > 0) {
                    throw new UriFormatException("Invalid parameter(s): " + string.Join(", ", invalidParameters.ToArray()));
                }
            }

            /// <summary>
            /// int.TryParse decides the result; on failure this throws in strict mode and otherwise
            /// returns the current value.
            /// </summary>
            private static int ParseInt(string name, string value, bool strict, int defaultValue) {
                int result;
                if(int.TryParse(value, out result)) {
                    return result;
                } 
                if (strict) {
                    throw new IllegalArgumentException("Couldn't parse " + name + ". Expected int got '" + value + "'.");
                }
                return defaultValue;
            }

            /// <summary>
            /// bool.TryParse accepts true or false in any letter case; other input follows the same
            /// strict-or-keep rule as ParseInt.
            /// </summary>
            internal static bool ParseBoolean(string name, string value, bool strict, bool defaultValue) {
                bool result;
                if (bool.TryParse(value, out result)) {
                    return result;
                }
                if (strict) {
                    throw new IllegalArgumentException("Couldn't parse " + name + ". Expected boolean got '" + value + "'.");
                }
                return defaultValue;
            }

            private static CompressionMode ParseCompressionMode(string name, string value, bool strict, CompressionMode defaultValue)
            {
                CompressionMode result;
                if (compressionModes.TryGetValue(value, out result))
                {
                    return result;
                }
                if (strict)
                {
                    throw new IllegalArgumentException("Couldn't parse " + name + ". Got '" + value + "'.");
                }
                return defaultValue;
            }

            /// <summary>
            /// Timeouts receives these values by position, so their order here must match the
            /// Timeouts constructor's parameters.
            /// </summary>
            public ConnectorSettings Build() {
                return new ConnectorSettings(
                    new Timeouts(
                        _connectionTimeout,
                        _queryTimeout,
                        _exportTimeout,
                        _reportTimeout,
                        _notificationTimeout,
                        _importTimeout,
                        _healthCheckTimeout,
                        _blockTimeout
                    ),
                    _ignoreCertificates,
                    _compressionMode,
                    _maximumAttempts,
                    _sendExtraRequestHeader,
                    _useAsyncRequests,
                    _parametersBuilder.ToString()
                );
            }
        }
    }
}
