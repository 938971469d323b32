/*
 * Wraps a Socket.IO client behind IWebSocket, keeping one socket at a time and tracking whether it
 * is connected. Connect builds options and headers, drops any earlier socket, registers logging
 * and state handlers, then starts the connection. The IsConnected setter raises
 * ConnectionStateChanged only on a real change. When the token store reports new tokens, the
 * socket is torn down and, if a connection had been started, rebuilt so that the new Authorization
 * header is sent.
 */
using System;
using Common.Logging;
using System.Collections.Generic;
using NebulaCommunication.Auth;
using Quobject.SocketIoClientDotNet.Client;

namespace NebulaCommunication.WebSocket
{
    public class IOSocketWrapper : IWebSocket
    {
        private static readonly ILog log = LogManager.GetLogger("IOSocketWrapper");
        private readonly AuthTokenStore authTokenStore;
        /// <summary>
        /// Null until Connect and again after Disconnect; every public call checks it before use.
        /// </summary>
        private Socket socket;

        // used to keep track
        private bool connectionInitiated;

        /// <summary>
        /// Backing field for IsConnected; write it only through the property so the event fires.
        /// </summary>
        private bool connected;

        // endpoint
        private Uri endpoint;

        // Event Handler
        public event EventHandler<SocketConnectionStateChangedEvent> ConnectionStateChanged;

        public IOSocketWrapper(AuthTokenStore authTokenStore)
        {
            this.authTokenStore = authTokenStore;
            this.authTokenStore.TokensChanged += AuthTokenStore_TokensChanged;
        }

        /// <summary>
        /// Reconnects through the one-argument Connect with the last endpoint, so only the new
        /// Authorization header is sent, not extra headers from an earlier call.
        /// </summary>
        private void AuthTokenStore_TokensChanged(object sender, EventArgs e)
        {
            log.Info("AuthTokenStore_TokensChanged");

            //need to reconnect with the new header
            var wasReady = connectionInitiated;
            // Disconnect clears connectionInitiated, so its value is saved first.
            Disconnect();

            if (wasReady)
            {
                //reconnect if the connection was active before
                Connect(endpoint);
            }
        }

        public void Connect(Uri endpoint)
        {
            Connect(endpoint, null);
        }

        /// <summary>
        /// A null endpoint is logged and ignored, leaving any current socket in place.
        /// </summary>
        public void Connect(Uri endpoint, IEnumerable<KeyValuePair<string, string>> headers)
        {
            if (endpoint == null)
            {
                log.Info("Could not connect, No endpoint provided");
                return;
            }

            this.endpoint = endpoint;

            // AutoConnect is off so every handler is attached before socket.Connect starts the
            // link. Delays are in milliseconds: with AutoReconnectDelayInSeconds 5, the first
            // retry waits 5000 ms and later ones wait at most 10000 ms.
            var opts = new IO.Options
            {
                Upgrade = true,
                AutoConnect = false,
                ReconnectionDelay = AutoReconnectDelayInSeconds * 1000,
                Reconnection = AutoReconnect,
                RememberUpgrade = true,
                ReconnectionDelayMax = AutoReconnectDelayInSeconds * 2000
            };

            // Set the Authorization header on connection.
            if (authTokenStore.AuthToken != null)
            {
                // Read from the token store at connect time; a later token change reaches the
                // server only through the reconnect in AuthTokenStore_TokensChanged.
                opts.ExtraHeaders.Add("Authorization", string.Format("Bearer {0}", authTokenStore.AuthToken.Token));
            }
            if(headers != null)
            {
                foreach(var h in headers)
                {
                    opts.ExtraHeaders.Add(h.Key, h.Value);
                }
            }

            // create the socket instance, in place of any earlier one
            Disconnect();
            // The new socket carries only the handlers registered here; handlers added earlier
            // through On belonged to the old socket.
            socket = IO.Socket(endpoint, opts);
            socket.On(Socket.EVENT_CONNECT, () =>
            {
                log.Info("Socket Connected.");
                // Connection state changes only in these callbacks and in Disconnect, each going
                // through the IsConnected setter.
                IsConnected = true;
            });
            socket.On(Socket.EVENT_DISCONNECT, (reason) =>
            {
                log.Info($"Socket Disconnected. {reason}");
                IsConnected = false;
            });
            socket.On(Socket.EVENT_CONNECT_ERROR, (e) =>
            {
                log.Info("Socket Connect Error.");
                log.Debug($"Socket Connect Error.{e}");
                IsConnected = false;
                // Without AutoReconnect a connect error drops the socket and clears
                // connectionInitiated, so a later token change will not reconnect on its own; with
                // it the socket is kept and tries again.
                if (!AutoReconnect)
                {
                    Disconnect();
                }
            });
            socket.On(Socket.EVENT_CONNECT_TIMEOUT, () =>
            {
                log.Debug("Socket Connect Timeout.");
                IsConnected = false;
            });

            socket.On(Socket.EVENT_ERROR, (error) =>
            {
                log.Debug($"Socket Error. {error}");
            });
            // action register
            socket.On(Socket.EVENT_MESSAGE, () =>
            {
                log.Debug("Socket message.");
            });

            socket.On(Socket.EVENT_RECONNECT, () =>
            {
                log.Debug("Socket Reconnect.");
            });

            socket.On(Socket.EVENT_RECONNECTING, () =>
            {
                log.Debug("Socket Reconnecting.");
            });
            socket.On(Socket.EVENT_RECONNECT_ATTEMPT, () =>
            {
                log.Debug("Socket Reconnect Attempt.");
            });

            socket.On(Socket.EVENT_RECONNECT_ERROR, () =>
            {
                log.Debug("Socket Reconnect Error.");
                IsConnected = false;
            });

            socket.On(Socket.EVENT_RECONNECT_FAILED, () =>
            {
                log.Debug("Socket Reconnect Failed.");
            });

            // start the connection
            log.Info("Connecting...");
            socket.Connect();
            // Set after the connect starts; the token-change handler reads it to decide whether to
            // rebuild the socket.
            connectionInitiated = true;
        }

        /// <summary>
        /// Clears connectionInitiated even when there is no socket, then removes every handler
        /// before disconnecting, so the disconnect callback registered in Connect does not run.
        /// </summary>
        public void Disconnect()
        {
            connectionInitiated = false;
            if (socket != null)
            {
                log.Info("Disconnecting...");
                socket.Off();
                socket.Disconnect();
                socket = null;
                // Set here because Off above removed the disconnect handler.
                IsConnected = false;
            }
        }

        /// <summary>
        /// Does nothing when no socket exists.
        /// </summary>
        public void Emit(string key, string json)
        {
            if (socket != null)
            {
                socket.Emit(key, json);
            }
        }

        /// <summary>
        /// True as soon as a socket exists, even before it has connected; IsConnected gives the
        /// link state.
        /// </summary>
        public bool IsReady()
        {
            return socket != null;
        }

        // just defines an facade to ensure the event is also fired
        public bool IsConnected
        {
            get { return connected; }
            private set
            {
                // Raises ConnectionStateChanged only when the value flips, so repeated false from
                // several error callbacks yields one event.
                var changed = connected != value;
                connected = value;
                if (changed)
                {
                    ConnectionStateChanged?.Invoke(this, new SocketConnectionStateChangedEvent()
                    {
                        IsConnectionAvailable = connected,
                        When = DateTime.Now
                    });
                }
            }
        }

        /**
         * Defines if the connection should automatically reconnect when getting disconnected.
         */
        public bool AutoReconnect { get; set; }


        /**
         * Defines the time (in seconds) to wait before attempting to automatically reconnect.
         */
        public int AutoReconnectDelayInSeconds { get; set; }

        public void Off()
        {
            if (socket != null)
            {
                socket.Off();
            }
        }

        public void Off(string key)
        {
            if (socket != null)
            {
                socket.Off(key);
            }
        }

        /// <summary>
        /// Removes any handler for key first, so each key holds just one handler; with no socket
        /// yet nothing is registered, so this takes effect only after Connect.
        /// </summary>
        public void On(string key, Action<object> action)
        {
            if (socket != null)
            {
                socket.Off(key);
                socket.On(key, action);
            }
        }

        /// <summary>
        /// Same single-handler rule as the overload above, for handlers that take no payload.
        /// </summary>
        public void On(string key, Action action)
        {
            if (socket != null)
            {
                socket.Off(key);
                socket.On(key, action);
            }
        }


    }

    /**
     * Wrapper around connection states.
     */
    public class SocketConnectionStateChangedEvent : EventArgs
    {
        /// <summary>
        /// False when the link was lost, true when it came up.
        /// </summary>
        public bool IsConnectionAvailable { get; set; }
        /// <summary>
        /// Local time of the change, from DateTime.Now.
        /// </summary>
        public DateTime When { get; set; }
    }
}
