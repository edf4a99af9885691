/*
 * Holds one recorded hardware change: the device name and id, a command and status, a timestamp,
 * and which property changed with its old and new values. Apart from plain get/set properties, it
 * derives a USB flag from the device id and a short display string.
 */
using System;
namespace Business
{
	[Serializable]
	public class HardwareChangeLOG
	{
		string name;

		string deviceId;

		string command;

		string status;

		DateTime date;

		string namePropertieChanged;

		string newValue;

		string oldValue;

		public string Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}

		public string DeviceId {
			get {
				return deviceId;
			}
			set {
				deviceId = value;
			}
		}

		public string Command {
			get {
				return command;
			}
			set {
				command = value;
			}
		}

		public string Status {
			get {
				return status;
			}
			set {
				status = value;
			}
		}

		public DateTime Date {
			get {
				return date;
			}
			set {
				date = value;
			}
		}

		public string NamePropertieChanged {
			get {
				return namePropertieChanged;
			}
			set {
				namePropertieChanged = value;
			}
		}

		public string NewValue {
			get {
				return newValue;
			}
			set {
				newValue = value;
			}
		}

		public string OldValue {
			get {
				return oldValue;
			}
			set {
				oldValue = value;
			}
		}
		/// <summary>
		/// True when DeviceId contains USB in any letter case, since it is upper-cased before the
		/// search; DeviceId must be set before this is read.
		/// </summary>
		public bool IsUSB {
			get {
				if(DeviceId.ToUpper().IndexOf("USB") > -1)
					return true;
				return false;
			}
		}

		public override string ToString()
		{
			return this.Name + " - " +this.Command;
		}
	}
}
