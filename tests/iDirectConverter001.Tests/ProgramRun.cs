/*
 * Runs the built program as a child process against an MQTT broker hosted in the test process on
 * loopback port 1883, and records what happens. The constructor starts the broker first, then
 * writes config.XML with the requested device count into a fresh temporary folder and launches the
 * program there. Standard output and error go into one locked buffer. The broker's publish
 * interceptor appends every topic and payload to a locked list. WaitFor and WaitForMessage poll
 * those records through Until every 100 ms and fail after 30 s, printing everything the program
 * wrote. Dispose kills the program and then stops the broker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using MQTTnet;
using MQTTnet.Server;
using Xunit;

// Program.cs fixes port 1883, so the tests that start it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iDirectConverter001.Tests
{
    /// <summary>
    /// Starts the built program as a user does, in a folder of its own holding a config.XML, against
    /// a broker run in the test process on 127.0.0.1:1883, and records what it prints and publishes.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// The element text "Count&gt;2&lt;" occurs only in WisePaasDeviceCount, which is what the
        /// constructor's Replace relies on. The two values containing "secret" must never reach the
        /// output, which ProgramTests checks.
        /// </summary>
        public const string Config = @"<Setting>
  <WisePaasHost>127.0.0.1</WisePaasHost>
  <WisePaasUserName>tester</WisePaasUserName>
  <WisePaasPassword>secret-password</WisePaasPassword>
  <WisePaasScadaID>test-scada</WisePaasScadaID>
  <WisePaasDeviceCount>2</WisePaasDeviceCount>
  <WisePaasSCADACredentialKey>secret-key</WisePaasSCADACredentialKey>
  <WisePaasSCADAAPIUrl>http://127.0.0.1/api</WisePaasSCADAAPIUrl>
</Setting>";

        /// <summary>
        /// Written by the process's output and error handler threads and read by the test thread,
        /// so every access takes the lock.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Filled by the broker's interceptor and read by Messages. It is a field that StartBroker
        /// never replaces, so messages from before and after a broker restart stay in one ordered
        /// list.
        /// </summary>
        private readonly List<(string Topic, string Payload)> _published = new List<(string, string)>();
        private readonly Process _process;
        /// <summary>
        /// Public so tests can stop the broker and start a new one, which replaces this reference.
        /// </summary>
        public MqttServer Broker { get; private set; }

        public ProgramRun(int devices = 2)
        {
            // The broker must be listening before the program starts, so that its first connect
            // can succeed.
            StartBroker();
            string dir = Directory.CreateTempSubdirectory().FullName;
            // With devices 8, for example, the element becomes
            // "<WisePaasDeviceCount>8</WisePaasDeviceCount>".
            File.WriteAllText(Path.Combine(dir, "config.XML"), Config.Replace("Count>2<", "Count>" + devices + "<"));
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "iDirectConverter001.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = Process.Start(start);
            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
            // reading, so no early line is missed. At end of stream e.Data is null, which
            // AppendLine turns into an empty line.
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void StartBroker()
        {
            // Binds to loopback only, on the fixed port the program uses.
            var options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(1883).Build();
            Broker = new MqttServerFactory().CreateMqttServer(options);
            Broker.InterceptingPublishAsync += e =>
            {
                lock (_published) _published.Add((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
                return System.Threading.Tasks.Task.CompletedTask;
            };
            // Blocks until the server is started, so callers can rely on it accepting connections
            // when this returns.
            Broker.StartAsync().Wait();
        }

        /// <summary>
        /// Injects the message from the broker itself onto the cmd topic of the configured ScadaId
        /// "test-scada", as if a server had sent a command.
        /// </summary>
        public void Command(string json) =>
            Broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
                new MqttApplicationMessageBuilder().WithTopic("scada/test-scada/cmd").WithPayload(json).Build())).Wait();

        /// <summary>Waits until the program has printed <paramref name="text"/> <paramref name="times"/> times.</summary>
        public string WaitFor(string text, int times = 1)
        {
            // A text found n times splits the output into n + 1 parts. With times = 2, "a X b X
            // c".Split("X") gives 3 parts, which is more than 2, so the wait ends.
            Until(() => Output.Split(text).Length > times, "\"" + text + "\" printed");
            return Output;
        }

        /// <summary>The messages published so far on the topic scada/test-scada/<paramref name="kind"/>, in order.</summary>
        public JsonElement[] Messages(string kind)
        {
            // Payloads are parsed again on each call, and an unparsable payload makes this throw.
            lock (_published)
                return _published.Where(m => m.Topic == "scada/test-scada/" + kind)
                    .Select(m => JsonDocument.Parse(m.Payload).RootElement).ToArray();
        }

        /// <summary>Waits for a message published on the topic scada/test-scada/<paramref name="kind"/> that matches.</summary>
        public JsonElement WaitForMessage(string kind, Func<JsonElement, bool> match)
        {
            JsonElement found = default;
            // The match lambda stores each candidate in found. Any stops at the first true result,
            // so after the wait found holds the first matching message.
            Until(() => Messages(kind).Any(m => match(found = m)), "a matching message on " + kind);
            return found;
        }

        private void Until(Func<bool> done, string what)
        {
            // The condition is checked before each 100 ms sleep. Assert.Fail throws, which ends
            // the loop once 30 s have passed.
            for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
                if (watch.Elapsed > TimeSpan.FromSeconds(30))
                    Assert.Fail("No " + what + " within 30 s. The program printed:\n" + Output);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Waiting for the exit before stopping the
            // broker leaves no running program when the broker closes.
            _process.Kill(true);
            _process.WaitForExit();
            Broker.StopAsync().Wait();
        }
    }
}
