/*
 * Drives the built program end to end through ProgramRun and checks two things: what it prints,
 * and the JSON it publishes on the scada/test-scada topics. The tests cover the echo of its
 * settings with secrets masked and the config upload's device and tag layout. They also cover the
 * per-device data messages, a broker that stops and comes back, and the handling of commands
 * injected on the cmd topic.
 */
using System;
using System.Linq;
using System.Text.Json;
using MQTTnet.Server;
using Xunit;

namespace iDirectConverter001.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Returns the Name of each tag in the given list property of a device element, in
        /// published order.
        /// </summary>
        private static string[] Names(JsonElement device, string list) =>
            device.GetProperty(list).EnumerateArray().Select(t => t.GetProperty("Name").GetString()).ToArray();

        [Fact]
        public void Echoes_the_settings_masked_and_names_the_devices()
        {
            using var run = new ProgramRun();
            string output = run.WaitFor("MC-02");

            // The expected lines are: host, user name, a mask for the password, ScadaId, device
            // count, a mask for the credential key, and API URL. These are followed by one name
            // per device, MC-01 and MC-02 for a count of 2.
            string[] expected = { "127.0.0.1", "tester", "********", "test-scada", "2", "********", "http://127.0.0.1/api", "MC-01", "MC-02" };
            // '\r' is trimmed so that lines ending in "\r\n" also compare equal. Only the first
            // nine lines are checked.
            Assert.Equal(expected, output.Split('\n').Select(l => l.TrimEnd('\r')).Take(expected.Length));
            // Covers both "secret-password" and "secret-key" from ProgramRun.Config.
            Assert.DoesNotContain("secret", output);
        }

        [Fact]
        public void Connects_and_uploads_four_tags_for_each_device()
        {
            using var run = new ProgramRun();
            run.WaitFor("Wise-PaaS Connect Success !");
            // Takes the first config message published, whatever it holds.
            JsonElement config = run.WaitForMessage("config", m => true);

            Assert.Equal("Create", config.GetProperty("Action").GetString());
            JsonElement scada = config.GetProperty("Scada");
            Assert.Equal("test-scada", scada.GetProperty("Id").GetString());
            var devices = scada.GetProperty("DeviceList").EnumerateArray().ToArray();
            Assert.Equal(new[] { "MC-01", "MC-02" }, devices.Select(d => d.GetProperty("Id").GetString()));
            foreach (JsonElement device in devices)
            {
                string id = device.GetProperty("Id").GetString();
                // Each tag name is the device Id, a colon and the tag's own name. Each device has
                // two analog tags, one text tag and one discrete tag, four in all.
                Assert.Equal(new[] { id + ":Status", id + ":AlmCode" }, Names(device, "AnalogTagList"));
                // The second analog tag, AlmCode, is declared as an array of 5.
                Assert.Equal(5, device.GetProperty("AnalogTagList")[1].GetProperty("ArraySize").GetInt32());
                Assert.Equal(new[] { id + ":AlmMsg" }, Names(device, "TextTagList"));
                Assert.Equal(new[] { id + ":IsAlarm" }, Names(device, "DiscreteTagList"));
            }
        }

        /// <summary>
        /// Reads only the first device of a data message.
        /// </summary>
        private static string DeviceId(JsonElement data) => data.GetProperty("DeviceList")[0].GetProperty("Id").GetString();

        [Fact]
        public void Sends_readings_of_a_device()
        {
            using var run = new ProgramRun(devices: 8);
            // Waits for a data message that carries at least one device.
            JsonElement data = run.WaitForMessage("data", m => m.GetProperty("DeviceList").GetArrayLength() > 0);
            run.WaitFor("MQTT Send Data Result : True");

            // Each device's status is compared with its own last one, so every device's first turn sends.
            // MC-08's first turn comes 35 s after MC-01's; waiting at MC-04 keeps each wait within its 30 s.
            run.WaitForMessage("data", m => DeviceId(m) == "MC-04");
            run.WaitForMessage("data", m => DeviceId(m) == "MC-08");
            string[] devices = Enumerable.Range(1, 8).Select(n => "MC-0" + n).ToArray();
            // The first eight data messages must name MC-01 to MC-08 in that order.
            Assert.Equal(devices, run.Messages("data").Select(DeviceId).Take(8));

            JsonElement device = data.GetProperty("DeviceList")[0];
            string id = device.GetProperty("Id").GetString();
            var tags = device.GetProperty("TagList").EnumerateArray()
                .ToDictionary(t => t.GetProperty("Name").GetString(), t => t.GetProperty("Value"));
            Assert.InRange(tags[id + ":Status"].GetInt32(), 0, 3);
            Assert.Contains(tags[id + ":IsAlarm"].GetString(), new[] { "0", "1" });
            // The message text must end in the same kind of code, from 1000 to 1009, as AlmCode
            // holds.
            Assert.Matches("^Alarm Message from code 100[0-9]$", tags[id + ":AlmMsg"].GetString());
            // The array value of AlmCode is expected as a JSON object keyed by index, holding
            // three codes as strings.
            var codes = tags[id + ":AlmCode"].EnumerateObject().ToArray();
            Assert.Equal(new[] { "0", "1", "2" }, codes.Select(c => c.Name));
            Assert.All(codes, c => Assert.InRange(int.Parse(c.Value.GetString()), 1000, 1009));
            // A timestamp ending in "Z" parses to a UTC DateTime, and that is what Kind checks. It
            // must also fall within the last minute.
            DateTime timestamp = data.GetProperty("Timestamp").GetDateTime();
            Assert.Equal(DateTimeKind.Utc, timestamp.Kind);
            Assert.InRange(timestamp, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Fact]
        public void Reports_a_lost_broker_sends_nothing_then_connects_again()
        {
            using var run = new ProgramRun();
            run.WaitFor("# Program Started");
            // With the broker gone, the agent's disconnect handler fires, and publishing is
            // expected to report False.
            run.Broker.StopAsync().Wait();
            run.WaitFor("Disconnected...");
            run.WaitFor("MQTT Send Data Result : False");

            run.StartBroker();
            // The count includes the first connect, so a second success must be printed after the
            // new broker starts.
            run.WaitFor("Wise-PaaS Connect Success !", 2);
        }

        [Fact]
        public void Shows_written_values_and_the_config_result_and_answers_data_on()
        {
            using var run = new ProgramRun();
            run.WaitFor("Wise-PaaS Connect Success !");
            // DataOff and WriteFile have no command type in the agent, so they arrive with a null
            // Message. The later checks pass only if the program keeps going after them.
            run.Command("{\"Type\":\"DataOff\"}");
            run.Command("{\"Type\":\"WriteFile\"}");
            // Val holds mixed values, a number and a string, and the test expects each printed by
            // tag without JSON quotes.
            run.Command("{\"Type\":\"WriteValue\",\"D\":{\"Val\":{\"MC-01:Status\":5,\"MC-02:AlmMsg\":\"stop\"}}}");
            run.Command("{\"Type\":\"ConfigAck\",\"D\":{\"Cfg\":true}}");
            run.Command("{\"Type\":\"Data\"}");

            // The Data command is expected to be answered with a data message whose DeviceList is
            // empty.
            run.WaitForMessage("data", m => m.GetProperty("DeviceList").GetArrayLength() == 0);
            string output = run.WaitFor("Upload Config Result: True");
            Assert.Contains("Tag: MC-01:Status, Value: 5\n", output);
            Assert.Contains("Tag: MC-02:AlmMsg, Value: stop\n", output);
        }
    }
}
