// Stand-in for the WISEPaaS.SCADA.DotNet.SDK package's model types: only the members src/Program.cs
// uses; EdgeAgent serializes them to JSON as they stand.
using System;
using System.Collections.Generic;

namespace WISEPaaS.SCADA.DotNet.SDK.Model
{
    public class EdgeConfig
    {
        public ScadaConfig Scada { get; set; }

        public class ScadaConfig
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public List<DeviceConfig> DeviceList { get; set; }
        }

        public class DeviceConfig
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Type { get; set; }
            public string Description { get; set; }
            public List<AnalogTagConfig> AnalogTagList { get; set; }
            public List<TextTagConfig> TextTagList { get; set; }
            public List<DiscreteTagConfig> DiscreteTagList { get; set; }
        }

        public class TagConfig
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public bool ReadOnly { get; set; }
            public int ArraySize { get; set; }
            public bool AlarmStatus { get; set; }
        }

        public class TextTagConfig : TagConfig { }

        public class AnalogTagConfig : TagConfig
        {
            public double SpanHigh { get; set; }
            public double SpanLow { get; set; }
            public string EngineerUnit { get; set; }
            public int IntegerDisplayFormat { get; set; }
            public int FractionDisplayFormat { get; set; }
            public int HHPriority { get; set; }
            public double HHAlarmLimit { get; set; }
            public int HighPriority { get; set; }
            public double HighAlarmLimit { get; set; }
            public int LowPriority { get; set; }
            public double LowAlarmLimit { get; set; }
            public int LLPriority { get; set; }
            public double LLAlarmLimit { get; set; }
        }

        public class DiscreteTagConfig : TagConfig
        {
            public string State0 { get; set; }
            public string State1 { get; set; }
            public string State2 { get; set; }
            public string State3 { get; set; }
            public string State4 { get; set; }
            public string State5 { get; set; }
            public string State6 { get; set; }
            public string State7 { get; set; }
            public int State0AlarmPriority { get; set; }
            public int State1AlarmPriority { get; set; }
            public int State2AlarmPriority { get; set; }
            public int State3AlarmPriority { get; set; }
            public int State4AlarmPriority { get; set; }
            public int State5AlarmPriority { get; set; }
            public int State6AlarmPriority { get; set; }
            public int State7AlarmPriority { get; set; }
        }
    }

    public class EdgeData
    {
        public List<Device> DeviceList { get; set; } = new List<Device>();
        public DateTime Timestamp { get; set; }

        public class Device
        {
            public string Id { get; set; }
            public List<Tag> TagList { get; set; }
        }

        public class Tag
        {
            public string Name { get; set; }
            public object Value { get; set; }
        }
    }

    public class WriteValueCommandMessage
    {
        public Content D { get; set; }

        public class Content
        {
            public Dictionary<string, object> Val { get; set; }
        }
    }

    public class ConfigAckMessage
    {
        public Content D { get; set; }

        public class Content
        {
            public bool Cfg { get; set; }
        }
    }
}
