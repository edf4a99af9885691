/*
 * Holds one serializable record of a software change: the item's name and identifying number, the
 * command, which property changed with its old and new values, and when it changed.
 */
using System;
namespace Business
{
    [Serializable]
    public class SoftwareChangeLOG
    {
        private string _name;
        private string _identifyingNumber;
        private string _command;
        private string _namePropertieChanged;
        private string _oldValue;
        private string _newValue;
        private DateTime _date;

        public string Name { get => _name; set => _name = value; }
        public string IdentifyingNumber { get => _identifyingNumber; set => _identifyingNumber = value; }
        public string Command { get => _command; set => _command = value; }
        public string NamePropertieChanged { get => _namePropertieChanged; set => _namePropertieChanged = value; }
        public string OldValue { get => _oldValue; set => _oldValue = value; }
        public string NewValue { get => _newValue; set => _newValue = value; }
        public DateTime Date { get => _date; set => _date = value; }

        /// <summary>
        /// Joins the name and command with " - ", so a Name of "App" and a Command of "Remove"
        /// print "App - Remove".
        /// </summary>
        public override string ToString()
        {
            return Name + " - " + Command;
        }
    }
}
