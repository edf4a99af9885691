// Stand-in for the power manager's battery informer (PWMUICtl.dll, loaded by name from the power
// manager's folder) on Linux: the main and second battery of the machine named by WINDOWS_MACHINE,
// read from its battery.xml, as the texts the power manager shows. Only what Business reads is here.
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Lenovo.PowerManager.PWMUICtl
{
    /// <summary>
    /// The batteries as battery.xml holds them when the informer is made.
    /// </summary>
    public class BatteryInformer
    {
        public BatteryInformer()
        {
            XmlDocument document = new XmlDocument();
            string file = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_MACHINE") ?? "", "battery.xml");
            if (File.Exists(file))
                document.Load(file);
            MainBattery = new Battery(document.SelectSingleNode("/batteries/battery[@slot='1']") as XmlElement);
            SecondBattery = new Battery(document.SelectSingleNode("/batteries/battery[@slot='2']") as XmlElement);
        }

        public Battery MainBattery { get; private set; }

        public Battery SecondBattery { get; private set; }
    }

    /// <summary>
    /// One battery slot; "-" stands for what is not known, as for every value of an empty slot.
    /// </summary>
    public class Battery
    {
        readonly XmlElement battery;

        public Battery(XmlElement battery)
        {
            this.battery = battery;
            Condition = new BatteryCondition(battery == null ? "NotInstalled" : battery.GetAttribute("health"));
        }

        public BatteryCondition Condition { get; private set; }

        public string BarCodingNumber { get { return Text("barCode"); } }

        public string DeviceName { get { return Text("name"); } }

        /// <summary>
        /// E.g. "85 %".
        /// </summary>
        public string RemainingPercent { get { return Text("remainingPercent", "{0} %"); } }

        public string RemainingTime { get { return Text("remainingTime"); } }

        /// <summary>
        /// E.g. "47.52 Wh".
        /// </summary>
        public string DesignCapacity { get { return Text("designCapacity", "{0} Wh"); } }

        public string FullChargeCapacity { get { return Text("fullChargeCapacity", "{0} Wh"); } }

        /// <summary>
        /// The short date of the current culture.
        /// </summary>
        public string ManufactureDate { get { return Date("manufactureDate"); } }

        public string FirstUsedDate { get { return Date("firstUsedDate"); } }

        public string Status { get { return Text("status"); } }

        string Text(string name, string format = "{0}")
        {
            string text = battery == null ? "" : battery.GetAttribute(name);
            return text == "" ? "-" : string.Format(format, text);
        }

        string Date(string name)
        {
            string text = Text(name);
            return text == "-" ? text : DateTime.Parse(text, CultureInfo.InvariantCulture).ToShortDateString();
        }
    }

    /// <summary>
    /// The health colour (Green, Yellow, Red) or NotInstalled.
    /// </summary>
    public class BatteryCondition
    {
        public BatteryCondition(string myCondition)
        {
            MyCondition = myCondition;
        }

        public string MyCondition { get; private set; }
    }
}
