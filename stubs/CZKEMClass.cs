// Stand-in for the door controller's SDK class: the controller is a device, so this keeps one
// simulated controller in memory (its users, door state, link and whether it answers). Its calls
// fail while it is not connected or does not answer. The events are plain delegate fields, so a
// test can fire each one as the controller would.
using System;
using System.Collections.Generic;

namespace zkemkeeper
{
    public class CZKEMClass
    {
        public bool Answers = true;
        public bool Connected;
        public int DoorState;
        public Dictionary<string, string> Users = new Dictionary<string, string>();
        List<KeyValuePair<string, string>> _read = new List<KeyValuePair<string, string>>();
        int _next;

        public Action<string, int, int, int, int, int, int, int, int, int, int> OnAttTransactionEx;
        public Action<int> OnDoor;
        public Action<int> OnNewUser;
        public Action OnDisConnected;
        public Action<int> OnVerify;
        public Action<int, int, int> OnAlarm;

        bool ready => Connected && Answers;

        public bool Connect_Net(string ip, int port)
        {
            return Connected = Answers;
        }

        public void Disconnect()
        {
            Connected = false;
        }

        public bool GetDoorState(int machineNumber, ref int state)
        {
            if (ready)
                state = DoorState;
            return ready;
        }

        public bool ACUnlock(int machineNumber, int delay)
        {
            return ready;
        }

        public bool RegEvent(int machineNumber, int eventMask)
        {
            return ready;
        }

        public bool ReadAllUserID(int machineNumber)
        {
            if (ready)
            {
                _read = new List<KeyValuePair<string, string>>(Users);
                _next = 0;
            }
            return ready;
        }

        public bool SSR_GetAllUserInfo(int machineNumber, out string userId, out string name,
            out string password, out int privilege, out bool enabled)
        {
            enabled = ready && _next < _read.Count;
            userId = enabled ? _read[_next].Key : "";
            name = enabled ? _read[_next++].Value : "";
            password = "";
            privilege = 0;
            return enabled;
        }
    }
}
