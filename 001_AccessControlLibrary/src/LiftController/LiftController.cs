/*
 * Represents one elevator controller as a bindable object that LiftControlDatabaseManager reads,
 * adds and updates. Each property stores its value through Set, which assigns the field and raises
 * PropertyChanged with the property's name, so a grid showing the row refreshes when, for example,
 * isConnected changes from null to true. Set never compares the old and new values, so reassigning
 * an equal value still raises the event.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AccessControlLibrary.LiftController
{
    /// <summary>
    /// An elevator controller. isConnected and ControllerTime are not stored: they change in place
    /// while the grid shows the row, so every property raises PropertyChanged.
    /// </summary>
    public class LiftController : INotifyPropertyChanged
    {
        private int liftControllerID;
        private string description;
        private string serialNumber;
        private string ipAddress;
        private int port;
        private bool enabled;
        private bool? connected;
        private DateTime? controllerTime;
        private bool alarmOut_InvalidCard;
        private bool alarmOut_InvalidTime;
        private bool direct;
        private int duress;
        private int alarmTime;
        private int firstFloorDelay;
        private int openTime;
        private int group;
        /// <summary>
        /// Held by reference: changing a byte inside the array raises no PropertyChanged, and only
        /// assigning a new array does.
        /// </summary>
        private byte[] direction;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, for example "Port"
        /// from the Port setter, so the setters need not pass it.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int LiftControllerID { get => liftControllerID; set => Set(ref liftControllerID, value); }
        public string Description { get => description; set => Set(ref description, value); }
        public string SerialNumber { get => serialNumber; set => Set(ref serialNumber, value); }
        public string IpAddress { get => ipAddress; set => Set(ref ipAddress, value); }
        public int Port { get => port; set => Set(ref port, value); }
        public bool Enabled { get => enabled; set => Set(ref enabled, value); }
        /// <summary>
        /// Nullable, so the value can be true, false or unset.
        /// </summary>
        public bool? isConnected { get => connected; set => Set(ref connected, value); }
        public DateTime? ControllerTime { get => controllerTime; set => Set(ref controllerTime, value); }
        public bool AlarmOut_InvalidCard { get => alarmOut_InvalidCard; set => Set(ref alarmOut_InvalidCard, value); }
        public bool AlarmOut_InvalidTime { get => alarmOut_InvalidTime; set => Set(ref alarmOut_InvalidTime, value); }
        public bool Direct { get => direct; set => Set(ref direct, value); }
        public int Duress { get => duress; set => Set(ref duress, value); }
        public int AlarmTime { get => alarmTime; set => Set(ref alarmTime, value); }
        public int FirstFloorDelay { get => firstFloorDelay; set => Set(ref firstFloorDelay, value); }
        public int OpenTime { get => openTime; set => Set(ref openTime, value); }
        public int Group { get => group; set => Set(ref group, value); }
        /// <summary>One bit per floor, floor 1 the lowest bit of the first byte.</summary>
        public byte[] Direction { get => direction; set => Set(ref direction, value); }
    }
}
