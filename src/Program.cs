/*
 * Reads connection settings from config.XML, connects an EdgeAgent, registers one device per
 * configured count (MC-01, MC-02, …) with four tags each, then loops forever sending randomly
 * generated tag values. Main runs the steps in order: load the settings, build the device names,
 * connect, upload the configuration, and only then start the send loop. The static _edgeAgent is
 * shared by Main, the message handler and SendM2IResultToWisePaas. dataGenerator keeps the last
 * status per device in prev_Status and calls SendM2IResultToWisePaas only when that status
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WISEPaaS.SCADA.DotNet.SDK;
using WISEPaaS.SCADA.DotNet.SDK.Model;
using System.Xml;




namespace iDirectConverter001
{
    class Program
    { 
        /// <summary>
        /// Null until Main constructs it, and the event handlers are attached only after that, so
        /// no handler sees it unset.
        /// </summary>
        private static EdgeAgent _edgeAgent;
        private static string _wisepaasHost = "";
        private static string _wisepaasUserName = "";
        private static string _wisepaasPassword = "";
        private static string _wisepaasScadaID = "";
        /// <summary>
        /// Stays 0 if no Setting element is found, in which case no devices are configured and each
        /// pass of the send loop has nothing to send.
        /// </summary>
        private static int _deviceCount = 0;

        private static string _CredentialKey = "";
        private static string _APIUrl = "";

        static void Main(string[] args)
        {
            
            XmlDocument Doc = new XmlDocument();
            //讀入XML檔案
            Doc.Load("config.XML");

            // The path is relative to the document node, so this matches only a root element named
            // Setting; any other root leaves every field at its default.
            XmlNodeList nl = Doc.SelectNodes("Setting");

            foreach (XmlNode n in nl)
            {
                // A missing child element makes SelectSingleNode return null, and reading
                // InnerText then throws.
                _wisepaasHost = n.SelectSingleNode("WisePaasHost").InnerText;
                _wisepaasUserName = n.SelectSingleNode("WisePaasUserName").InnerText;
                _wisepaasPassword = n.SelectSingleNode("WisePaasPassword").InnerText;
                _wisepaasScadaID = n.SelectSingleNode("WisePaasScadaID").InnerText;
                // Int32.Parse throws on non-numeric text; a negative value parses but then throws
                // when the device array is allocated.
                _deviceCount = Int32.Parse(n.SelectSingleNode("WisePaasDeviceCount").InnerText);

                _CredentialKey = n.SelectSingleNode("WisePaasSCADACredentialKey").InnerText;
                _APIUrl = n.SelectSingleNode("WisePaasSCADAAPIUrl").InnerText;

                System.Console.WriteLine(_wisepaasHost);
                System.Console.WriteLine(_wisepaasUserName);
                // Printed in place of the password so the secret does not reach the console.
                System.Console.WriteLine("********");
                System.Console.WriteLine(_wisepaasScadaID);
                System.Console.WriteLine(_deviceCount);

                // Masks the credential key in the same way.
                System.Console.WriteLine("********");
                System.Console.WriteLine(_APIUrl);

            }




            String[] deviceList = new String[_deviceCount];

            for(int m = 0; m < _deviceCount; m++)
            {
                // The "00" format pads to at least two digits: m=0 gives MC-01, m=9 gives MC-10,
                // m=99 gives MC-100. These names become the device Id, Name and the prefix of
                // every tag name.
                deviceList[m] = "MC-" + (m + 1).ToString("00");
                System.Console.WriteLine(deviceList[m]);
            }




            

            // The DCCS credential key and API URL are supplied together with the MQTT host, port
            // and login read from the XML.
            EdgeAgentOptions options=new EdgeAgentOptions() {

                ConnectType = WISEPaaS.SCADA.DotNet.SDK.ConnectType.DCCS,
                DCCS = new DCCSOptions()
                {

                    CredentialKey = _CredentialKey,
                    APIUrl = _APIUrl
                },
                MQTT = new MQTTOptions()
                {
                    HostName = _wisepaasHost,
                    Port = 1883,
                    Username = _wisepaasUserName,
                    Password = _wisepaasPassword,
                    ProtocolType = Protocol.TCP
                },
                UseSecure = false,
                AutoReconnect = true,
                ReconnectInterval = 1000,
                ScadaId = _wisepaasScadaID,
                Heartbeat = 60000,
                DataRecover = true
            };

            _edgeAgent = new WISEPaaS.SCADA.DotNet.SDK.EdgeAgent(options);
            



            // Handlers are attached before Connect so the Connected event is not missed.
            _edgeAgent.Connected += new EventHandler<EdgeAgentConnectedEventArgs>(_edgeAgent_Connected);
            _edgeAgent.Disconnected += new EventHandler<DisconnectedEventArgs>(_edgeAgent_Disconnected);
            _edgeAgent.MessageReceived += new EventHandler<MessageReceivedEventArgs>(_edgeAgent_MessageReceived);
        
    
             _edgeAgent.Connect();
            System.Console.WriteLine(" Connect to Wise-PaaS");
            // Fixed three-second wait between Connect and the configuration upload.
            System.Threading.Thread.Sleep(3000);
        

        //Config Part
        EdgeConfig config = new EdgeConfig();

         

            // Uses the same SCADA id as the agent options.
            config.Scada=new EdgeConfig.ScadaConfig() {

                Id = _wisepaasScadaID,
                Name = "m2iDataWorkerTest",
                Description = ""
            };
            // The list must exist before the loop below adds devices to it.
            config.Scada.DeviceList = new List<EdgeConfig.DeviceConfig>();

            //Analog Tag setup


            for (int s = 0; s < _deviceCount;s++)
            {
                // Each device gets four tags: Status and AlmCode (analog), AlmMsg (text) and
                // IsAlarm (discrete).
                EdgeConfig.DeviceConfig deviceConfig = new EdgeConfig.DeviceConfig()
                {
                    Id = deviceList[s],
                    Name = deviceList[s],
                    Type = "",
                    Description = "This is Device " + deviceList[s]

                };

                deviceConfig.TextTagList = new List<EdgeConfig.TextTagConfig>();
                deviceConfig.AnalogTagList = new List<EdgeConfig.AnalogTagConfig>();
                deviceConfig.DiscreteTagList = new List<EdgeConfig.DiscreteTagConfig>();

                System.Console.WriteLine("device " + deviceList[s] + " setup done");

                
                

                // Span is 0 to 10000, while dataGenerator only produces the values 0 to 3.
                deviceConfig.AnalogTagList.Add(new EdgeConfig.AnalogTagConfig
                {
                    Name = deviceList[s] + ":Status",
                    Description = "status",
                    ReadOnly = false,
                    ArraySize = 0,
                    AlarmStatus = false,
                    SpanHigh = 10000,
                    SpanLow = 0,
                    EngineerUnit = "V",
                    IntegerDisplayFormat = 4,
                    FractionDisplayFormat = 2,
                    HHPriority = 0,
                    HHAlarmLimit = 0,
                    HighPriority = 0,
                    HighAlarmLimit = 0,
                    LowPriority = 0,
                    LowAlarmLimit = 0,
                    LLPriority = 0,
                    LLAlarmLimit = 0

                });

                System.Console.WriteLine("Add Status Tag done");


                // Declared with ArraySize 5; SendM2IResultToWisePaas fills only the elements keyed
                // "0", "1" and "2".
                deviceConfig.AnalogTagList.Add(new EdgeConfig.AnalogTagConfig
                {
                    Name = deviceList[s] + ":AlmCode",
                    Description = "alarm code",
                    ReadOnly = false,
                    ArraySize = 5,
                    AlarmStatus = false,
                    SpanHigh = 10000,
                    SpanLow = 0,
                    EngineerUnit = "V",
                    IntegerDisplayFormat = 4,
                    FractionDisplayFormat = 2,
                    HHPriority = 0,
                    HHAlarmLimit = 0,
                    HighPriority = 0,
                    HighAlarmLimit = 0,
                    LowPriority = 0,
                    LowAlarmLimit = 0,
                    LLPriority = 0,
                    LLAlarmLimit = 0

                });


                System.Console.WriteLine("Add AlmCode Tag done");


                // Receives strings such as "Alarm Message from code 1004".
                deviceConfig.TextTagList.Add(new EdgeConfig.TextTagConfig
                {
                    Name = deviceList[s] + ":AlmMsg",
                    Description = "Text",
                    ReadOnly = false,

                    ArraySize = 0,
                    AlarmStatus = false,


                });


                // Assume IsAlarm is discrete tag

                
                deviceConfig.DiscreteTagList.Add(new EdgeConfig.DiscreteTagConfig
                {
                    Name = deviceList[s] + ":IsAlarm",
                    Description = "is alarm ",
                    ReadOnly = false,
                    ArraySize = 0,
                    AlarmStatus = false,

                    State0 = "0",
                    State1 = "1",
                    State2 = "",
                    State3 = "",
                    State4 = "",
                    State5 = "",
                    State6 = "",
                    State7 = "",


                    State0AlarmPriority = 0,
                    State1AlarmPriority = 0,
                    State2AlarmPriority = 0,
                    State3AlarmPriority = 0,
                    State4AlarmPriority = 0,
                    State5AlarmPriority = 0,
                    State6AlarmPriority = 0,
                    State7AlarmPriority = 0,


                 });


                System.Console.WriteLine("Add IsAlarm Tag done");

                config.Scada.DeviceList.Add(deviceConfig);
            }

            System.Console.WriteLine("Add Device in Device List done");

            // .Result blocks Main until the Create upload finishes; the returned value is not
            // used.
            var result = _edgeAgent.UploadConfig(WISEPaaS.SCADA.DotNet.SDK.ActionType.Create, config).Result;
            System.Console.WriteLine("Upload Config done");
            System.Threading.Thread.Sleep(2000);

            Console.WriteLine("# Program Started\n");
            // Each pass visits every device with a 5 s pause after each, so three devices take
            // about 15 s per pass even when nothing is sent.
            while (true)
            {

                for (int n = 0; n < _deviceCount;n++)
                {
                    
                    dataGenerator(deviceList[n]);
                    System.Threading.Thread.Sleep(5000);
                    
                }
            }
        }

        private static void _edgeAgent_Connected(object sender, EdgeAgentConnectedEventArgs e)
        {
            Console.WriteLine("Wise-PaaS Connect Success !\n");

        }

        private static void _edgeAgent_Disconnected(object sender, DisconnectedEventArgs e)
        {
            Console.WriteLine("Disconnected...");
        }

        private static void _edgeAgent_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Only WriteValue, Data and ConfigAck do any work; the other message types fall
            // through with no action.
            switch (e.Type)
            {
                case WISEPaaS.SCADA.DotNet.SDK.MessageType.WriteValue:
                    WriteValueCommandMessage writeValueMessage = (WriteValueCommandMessage)e.Message;
                    // The write payload must be a Dictionary<string, object>, or the cast throws.
                    // The values are only printed, not applied to any tag.
                    foreach (KeyValuePair<string, Object> item in (Dictionary<string, Object>)writeValueMessage.D.Val)
                    {
                        Console.Write("Tag: {0}, ", item.Key);
                        Console.WriteLine("Value: {0}", item.Value);
                    }

                    break;
                case WISEPaaS.SCADA.DotNet.SDK.MessageType.WriteFile:
                    break;
                case WISEPaaS.SCADA.DotNet.SDK.MessageType.Data:
                    // Replies with an empty EdgeData and blocks the event thread on .Result until
                    // the send completes.
                    EdgeData eData = new EdgeData();
                    var result = _edgeAgent.SendData(eData).Result;
                    break;
                case WISEPaaS.SCADA.DotNet.SDK.MessageType.DataOff:
                    break;
                case WISEPaaS.SCADA.DotNet.SDK.MessageType.ConfigAck:
                    ConfigAckMessage configAckMessage = (ConfigAckMessage)e.Message;
                    Console.WriteLine("Upload Config Result: {0}", configAckMessage.D.Cfg.ToString());
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// prev_Status holds the last status generated for each device, keyed by device name.
        /// </summary>
        private static Dictionary<string, string> prev_Status = new Dictionary<string, string>();
        private static string prev_isAlarm = "";
        private static string prev_AlmCode = "";

        /// <summary>
        /// Builds one EdgeData for a single device from the tag dictionary, appends a three-element
        /// AlmCode array, stamps it with the current UTC time and blocks until SendData reports
        /// success or failure.
        /// </summary>
        private static void SendM2IResultToWisePaas(Dictionary<string, string> Dic_Tag, string DeviceName)
        {
            
            EdgeData edgeData = new EdgeData();
            EdgeData.Device device = new EdgeData.Device() { Id = DeviceName, TagList = new List<EdgeData.Tag>() };

            Console.Write("{ ");
            foreach (KeyValuePair<string, string> item in Dic_Tag)
            {
                EdgeData.Tag tag = new EdgeData.Tag();
                 // Status is the only tag converted to an integer; every other tag value is sent
                 // as the string it arrived as.
                 if (item.Key.Equals(DeviceName + ":Status"))
                {
                    tag.Name = item.Key;
                    // Parses safely for values coming from dataGenerator, which are always "0" to
                    // "3".
                    tag.Value = Int32.Parse(item.Value);

                }

                else
                {
                    tag.Name = item.Key;
                    tag.Value = item.Value;
                }

                device.TagList.Add(tag);
                Console.Write(item.Key + ":" + item.Value + ",");
            }
            Console.WriteLine(" }");

            //Add a mock array value, assume three array elements
            Dictionary<String, String> test_array_text = new Dictionary<string, string>();
            EdgeData.Tag test_tag = new EdgeData.Tag();

            // Seeding from a new GUID's hash gives each call its own seed instead of the default
            // one.
            Random random_array = new Random(Guid.NewGuid().GetHashCode());

            // The upper bound is exclusive, so each element is between 1000 and 1009.
            test_array_text.Add("0", random_array.Next(1000, 1010).ToString());
            test_array_text.Add("1", random_array.Next(1000, 1010).ToString());
            test_array_text.Add("2", random_array.Next(1000, 1010).ToString());

            test_tag.Name = DeviceName + ":AlmCode";
            // The array value is a dictionary keyed by element index.
            test_tag.Value = test_array_text;
            device.TagList.Add(test_tag);

            edgeData.DeviceList.Add(device);

            edgeData.Timestamp = DateTime.UtcNow;



            // Blocks the caller, and with it the send loop, until the send task completes.
            bool r_result = _edgeAgent.SendData(edgeData).Result;

            Console.WriteLine("#Device : " + DeviceName + " MQTT Send Data Result : " + r_result);


        }

        /// <summary>
        /// Draws a random status for the device and sends a full set of tag values only when that
        /// status differs from the previous one.
        /// </summary>
        private static void dataGenerator(string deviceName)
        {
            /*Random Mock Part */
            Dictionary<string, string> Dic_Tag = new Dictionary<string, string>();

            Random random = new Random(Guid.NewGuid().GetHashCode());

           

            // Next(0, 4) yields "0", "1", "2" or "3".
            string status = random.Next(0, 4).ToString();

            // The "" default means a device's first call always sends. After that, a repeat draw
            // skips the send: with a previous status of "2", drawing "2" again sends nothing,
            // which happens about one time in four.
            if (status != prev_Status.GetValueOrDefault(deviceName, ""))
            {
                prev_Status[deviceName] = status;
                Dic_Tag.Add(deviceName+":Status", status);

                // Yields "0" or "1", matching the two IsAlarm states.
                string isAlarm = random.Next(0, 2).ToString();

                // Used only in the message text; the AlmCode array values are drawn separately in
                // SendM2IResultToWisePaas.
                string AlmCode = random.Next(1000, 1010).ToString();

              
                Dic_Tag.Add(deviceName + ":IsAlarm", isAlarm);
                Dic_Tag.Add(deviceName + ":AlmMsg", "Alarm Message from code " + AlmCode);
               



                // Called only on a status change, so IsAlarm and AlmMsg are resent only when
                // Status changes.
                SendM2IResultToWisePaas(Dic_Tag, deviceName);

            }

        }

    }
}
