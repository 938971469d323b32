/*
 * Contract for a socket that dispatches messages by event key. On registers a handler per key, Off
 * removes one key's handlers or all of them, Emit sends a JSON string under a key, and
 * ConnectionStateChanged reports connection changes.
 */
using System;
using System.Collections.Generic;

namespace NebulaCommunication.WebSocket
{
    public interface IWebSocket
    {
        void On(string key, Action action);

        void On(string key, Action<object> action);

        void Off(string key);

        void Off();

        void Connect(Uri endpoint);

        void Connect(Uri endpoint, IEnumerable<KeyValuePair<string, string>> headers);

        void Disconnect();

        void Emit(string key, string json);

        bool IsReady();

        bool IsConnected { get; }

        bool AutoReconnect { get; set; }

        int AutoReconnectDelayInSeconds { get; set; }

        event EventHandler<SocketConnectionStateChangedEvent> ConnectionStateChanged;
    }
}
