// Stand-in for the WISEPaaS.SCADA.DotNet.SDK package, which no registry here serves: only the members
// src/Program.cs uses, doing real MQTT through MQTTnet over plain TCP. ConnectType.DCCS names a
// credential service (a sign-in service, not rebuilt): the agent connects with the MQTT options given
// beside it. Heartbeat and DataRecover are kept as settings that the stand-in does not act on.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Exceptions;
using WISEPaaS.SCADA.DotNet.SDK.Model;

namespace WISEPaaS.SCADA.DotNet.SDK
{
    public enum ConnectType { DCCS }
    public enum Protocol { TCP }
    public enum ActionType { Create }
    public enum MessageType { WriteValue, WriteFile, Data, DataOff, ConfigAck }

    public class DCCSOptions
    {
        public string CredentialKey { get; set; }
        public string APIUrl { get; set; }
    }

    public class MQTTOptions
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public Protocol ProtocolType { get; set; }
    }

    public class EdgeAgentOptions
    {
        public ConnectType ConnectType { get; set; }
        public DCCSOptions DCCS { get; set; }
        public MQTTOptions MQTT { get; set; }
        public bool UseSecure { get; set; }
        public bool AutoReconnect { get; set; }
        public int ReconnectInterval { get; set; }
        public string ScadaId { get; set; }
        public int Heartbeat { get; set; }
        public bool DataRecover { get; set; }
    }

    public class EdgeAgentConnectedEventArgs : EventArgs { }

    public class DisconnectedEventArgs : EventArgs { }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageType Type { get; set; }
        public object Message { get; set; }
    }

    /// <summary>
    /// Publishes on scada/{ScadaId}/config and scada/{ScadaId}/data, and takes commands on
    /// scada/{ScadaId}/cmd as JSON with a "Type" named after MessageType.
    /// </summary>
    public class EdgeAgent
    {
        private static readonly Dictionary<MessageType, Type> CommandTypes = new Dictionary<MessageType, Type>
        {
            [MessageType.WriteValue] = typeof(WriteValueCommandMessage),
            [MessageType.ConfigAck] = typeof(ConfigAckMessage)
        };

        private readonly EdgeAgentOptions _options;
        private IMqttClient _client;

        public event EventHandler<EdgeAgentConnectedEventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public EdgeAgent(EdgeAgentOptions options)
        {
            _options = options;
        }

        private string Topic(string kind) => "scada/" + _options.ScadaId + "/" + kind;

        public Task Connect()
        {
            var mqtt = new MqttClientOptionsBuilder()
                .WithTcpServer(_options.MQTT.HostName, _options.MQTT.Port)
                .WithCredentials(_options.MQTT.Username, _options.MQTT.Password)
                .Build();
            _client = new MqttClientFactory().CreateMqttClient();
            _client.ConnectedAsync += async e =>
            {
                await _client.SubscribeAsync(Topic("cmd"));
                Connected?.Invoke(this, new EdgeAgentConnectedEventArgs());
            };
            _client.DisconnectedAsync += async e =>
            {
                if (e.ClientWasConnected)
                    Disconnected?.Invoke(this, new DisconnectedEventArgs());
                if (!_options.AutoReconnect)
                    return;
                await Task.Delay(_options.ReconnectInterval);
                // A failed try raises DisconnectedAsync again, which tries once more.
                try { await _client.ConnectAsync(mqtt); } catch (Exception) { }
            };
            _client.ApplicationMessageReceivedAsync += e =>
            {
                string json = e.ApplicationMessage.ConvertPayloadToString();
                var type = Enum.Parse<MessageType>(JsonDocument.Parse(json).RootElement.GetProperty("Type").GetString());
                object message = CommandTypes.TryGetValue(type, out Type t) ? JsonSerializer.Deserialize(json, t) : null;
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs { Type = type, Message = message });
                return Task.CompletedTask;
            };
            return _client.ConnectAsync(mqtt);
        }

        public Task<bool> UploadConfig(ActionType action, EdgeConfig config) =>
            Publish("config", new { Action = action.ToString(), config.Scada });

        public Task<bool> SendData(EdgeData data) => Publish("data", data);

        private async Task<bool> Publish(string kind, object body)
        {
            if (_client == null || !_client.IsConnected)
                return false;
            try
            {
                await _client.PublishStringAsync(Topic(kind), JsonSerializer.Serialize(body));
                return true;
            }
            catch (MqttCommunicationException)
            {
                // The connection went while publishing.
                return false;
            }
        }
    }
}
