/*
 * Tracks whether one HTTP client should be skipped, using three states: active, blocked until a
 * deadline, and under health check. Block sets a deadline Timeouts.Block milliseconds ahead. The
 * first IsBlocked call after that deadline switches the client to health check and sends a GET to
 * the health check path, either inline or on the thread pool. Success makes the client active
 * again, and any failure blocks it with a new deadline. The state and deadline are shared across
 * threads through a volatile field and Interlocked operations.
 */
using System;
using System.Threading;

using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector
{
    internal class BlockableClient
    {
        internal const String HEALTH_CHECK_PATH = "/healthcheck";

        interface ClientState
        {
            bool IsBlocked(BlockableClient client);
        }

        class ActiveState : ClientState
        {
            public bool IsBlocked(BlockableClient client)
            {
                return false;
            }
        }

        class BlockedState : ClientState
        {
            public bool IsBlocked(BlockableClient client)
            {
                // Once the deadline has passed, this caller may start the health check. The client
                // reads as blocked until the check succeeds, and an inline check can succeed
                // before the return below.
                if(DateTime.Now.Ticks >= Interlocked.Read(ref client._nextHealthCheckTime))
                {
                    client.MoveToHealthCheckState();
                }
                return client._state != ACTIVE;
            }
        }

        class HealthCheckState : ClientState
        {
            public bool IsBlocked(BlockableClient client)
            {
                return client._state != ACTIVE;
            }
        }

        static readonly ClientState ACTIVE = new ActiveState();
        static readonly ClientState BLOCKED = new BlockedState();
        static readonly ClientState HEALTH_CHECK = new HealthCheckState();

        readonly ConnectorSettings _connectorSettings;
        long _nextHealthCheckTime;
        volatile ClientState _state;

        public BlockableClient(IHttpClient client, ConnectorSettings connectorSettings)
        {
            Client = client;
            _nextHealthCheckTime = DateTime.MinValue.Ticks;
            _state = ACTIVE;
            _connectorSettings = connectorSettings;
        }

        public IHttpClient Client { get; private set; }

        public void Block()
        {
            // The deadline is written before the state, so a thread that sees BLOCKED compares
            // against the new deadline, not an old one.
            Interlocked.Exchange(ref _nextHealthCheckTime, RequestNextHealthCheckTime());
            _state = BLOCKED;
        }

        public bool IsBlocked()
        {
            return _state.IsBlocked(this);
        }

        /// <summary>
        /// Virtual so a derived class can supply another deadline. The default uses local-clock
        /// ticks, matching the DateTime.Now comparison in BlockedState.
        /// </summary>
        internal virtual long RequestNextHealthCheckTime()
        {
            return (DateTime.Now + TimeSpan.FromMilliseconds(Timeouts.Block)).Ticks;
        }

        void MoveToHealthCheckState()
        {
            // Only the thread whose compare-exchange swaps BLOCKED for HEALTH_CHECK runs the
            // check, so concurrent callers past the deadline start a single check.
            if(Interlocked.CompareExchange(ref _state, HEALTH_CHECK, BLOCKED) == BLOCKED)
            {
                RunHealthCheck();
            }
        }

        internal void RunHealthCheck()
        {
            // With async requests the caller still sees the client as blocked while a pool thread
            // checks. Otherwise the check finishes first, and a success makes this IsBlocked call
            // return false.
            if(UseAsyncRequests)
            {
                ThreadPool.QueueUserWorkItem(HealthCheck);
            }
            else
            {
                HealthCheck(null);
            }
        }

        internal void HealthCheck(Object info)
        {
            var r = RequestBuilder.Create(HttpMethod.Get, HEALTH_CHECK_PATH, RequestTimeout.HealthCheck(Timeouts)).Build();
            try
            {
                Client.Send(r);
                MakeActive();
            }
            catch(Exception)
            {
                Block();
            }
        }

        bool UseAsyncRequests
        {
            get { return _connectorSettings.UseAsyncRequests; }
        }

        Timeouts Timeouts
        {
            get { return _connectorSettings.Timeouts; }
        }

        private void MakeActive()
        {
            Interlocked.Exchange(ref _state, ACTIVE);
        }
    }

}
