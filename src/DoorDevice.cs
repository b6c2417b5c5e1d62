/*
 * Drives a network door controller through the zkemkeeper COM client and reports its activity
 * through the base device's upload methods. connect opens or re-checks the link, registers
 * realtime events once, caches the controller's user IDs and names, and reports the current door
 * state. The event handlers turn card, fingerprint, password and door-sensor events into forced
 * status uploads that carry a JSON door record, looking names up in the cached map. Ctrl unlocks
 * the door on request, and close drops the link.
 */
using System;
using System.Collections.Generic;
using zkemkeeper;

using MYLog;
using DeviceUtil;
using DeviceUtil.Parameter;
using DeviceUtil.Common;
using Newtonsoft.Json;
namespace ZKDoor
{
    public partial class DoorDevice : IDevice
    {
        protected CZKEMClass _zkem = new CZKEMClass();
        /// <summary>
        /// Maps each trimmed user ID to its display name. readUser replaces the whole map rather
        /// than editing it, so a lookup sees either the old map or the complete new one.
        /// </summary>
        Dictionary<string, string> _userNameMaps = new Dictionary<string, string>();
        /// <summary>
        /// Set once the handlers are attached, so they are never added to the COM object twice.
        /// </summary>
        bool isRegiseterEvent = false;
        public DoorDevice()
        {
            this._pollInterval = 30000;
        }

        public override void init()
        {
            base.init();
            // The machine number passed to every SDK call falls back to 1 when it is unset or not
            // positive.
            this._addr = _addr > 0 ? _addr : 1;
        }

        public override UploadCtrlResult Ctrl(CtrlDeviceParameter parameter)
        {
            // The parameter is not read, so every control request becomes an unlock. The result is
            // 0 when the SDK reports success and -1 otherwise.
            bool ret = this._zkem.ACUnlock(this._addr, 10);
            UploadCtrlResult result = new UploadCtrlResult();
            result.deviceStatus = new UploadDeviceStatus();
            result.deviceStatus.deviceStatus = new DeviceStatus();
            result.deviceStatus.deviceStatus.isForceUpdate = 1;
            // The record has no user name because the unlock comes from the remote side, not from
            // someone at the door.
            result.deviceStatus.deviceStatus.jsonData = getDoorRecordJson("", "远程开门");
            result.result = ret ? 0 : -1;
            return result;
        }

        public override void connect()
        {
            // An existing link is probed by reading the door state. A good probe returns at once,
            // while a failed one reports the door closed and the device offline, then falls
            // through to reconnect.
            if (this._isConnected)
            {
                int ret = -1;
                if (!this._zkem.GetDoorState(this._addr, ref ret))
                {
                    this.updateOpenStatus(0);
                    this.uploadConnectStutas(false);
                }
                else
                    return;

            }
           

            this._isConnected = this._zkem.Connect_Net(this.DevInfo.connectInfo.ip, this.DevInfo.connectInfo.port);

            uploadConnectStutas(this._isConnected);
            if (this._isConnected)
            {
                // Events are registered before users are read, so a new-user event during the read
                // still triggers a refresh.
                regiseterEvent();
                readUser();
                int ret = -1;
                if (this._zkem.GetDoorState(this._addr, ref ret))
                {
                    this.updateOpenStatus(ret);
                }

            }

        }

        /// <summary>
        /// Registers the controller for all its realtime events on every connect; the handlers are
        /// added only once, so a reconnect does not upload each event twice.
        /// </summary>
        private void regiseterEvent()
        {
            this._zkem.RegEvent(this._addr, 65535);
            if (isRegiseterEvent)
                return;
            isRegiseterEvent = true;
            this._zkem.OnAttTransactionEx += _zkem_OnAttTransactionEx;
            this._zkem.OnDoor += _zkem_OnDoor;
            this._zkem.OnNewUser += _zkem_OnNewUser;
            this._zkem.OnDisConnected += _zkem_OnDisConnected;
            this._zkem.OnVerify += _zkem_OnVerify;
            this._zkem.OnAlarm += _zkem_OnAlarm;
        }

        private void _zkem_OnNewUser(int EnrollNumber)
        {
            readUser();
        }

        private void readUser()
        {
            if (this._zkem.ReadAllUserID(this._addr))
            {
                Dictionary<string, string> userNameMaps = new Dictionary<string, string>();
                string sName = "";
                string sPassword = "";
                string sUserID = "";
                int iPrivilege = 0;
                bool bEnabled = false;

                while (this._zkem.SSR_GetAllUserInfo(this._addr, out sUserID, out sName, out sPassword, out iPrivilege, out bEnabled))
                {
                    // Names come back padded with NUL characters, so only the text before the
                    // first one is kept. For example, "Ann\0\0" becomes "Ann".
                    sName = sName.Split('\0')[0];
                    // If an ID appears twice, the later entry overwrites the earlier one.
                    userNameMaps[sUserID.Trim()] = sName;
                    Log.d("获取人员Id:" + sUserID + "姓名" + sName);
                }

                // When ReadAllUserID fails, the previous map stays in place.
                this._userNameMaps = userNameMaps;
            }

        }

        private string getUserName(string userId)
        {
            // Copying the reference keeps ContainsKey and the indexer on the same map even if
            // readUser swaps it in between. An unknown ID yields an empty name.
            Dictionary<string, string> userNameMaps = this._userNameMaps;
            if (userNameMaps.ContainsKey(userId))
                return userNameMaps[userId];
            else
                return "";
        }

        private void _zkem_OnDisConnected()
        {
            // Clearing the flag makes the next connect skip the probe and go straight to
            // Connect_Net.
            this._isConnected = false;
        }

        private void _zkem_OnAttTransactionEx(string sEnrollNumber,
        int iIsInValid, int iAttState, int iVerifyMethod, int iYear,
        int iMonth, int iDay, int iHour, int Minute, int iSecond, int iWorkCode)
        {
            Log.d(string.Format("{0}:_zkem_OnAttTransactionEx(),iIsInValid={1}sEnrollNumber={2};iAttState={3};iVerifyMethod={4}"
                , DevInfo.devName, iIsInValid, sEnrollNumber, iAttState, iVerifyMethod));

            string openType = "开门";
            // Verify methods 0, 1 and 2 get password, fingerprint and card labels. Any other
            // method keeps the generic "open door" label.
            if (iVerifyMethod == 0)
                openType = "密码开门";
            else if (iVerifyMethod == 1)
                openType = "指纹开门";
            else if (iVerifyMethod == 2)
                openType = "卡开门";

            string name = getUserName(sEnrollNumber);
            // Every transaction is reported as an open door, whatever iIsInValid holds.
            uploadDoorRecord(name, 1, openType);

        }

        private void _zkem_OnVerify(int userId)
        {
            Log.d(this.DevInfo.devName + "事件onVerify：" + userId);
        }

        private void uploadDoorRecord(string name, int isOpen, string openType)
        {
            UploadDeviceStatus status = getDefaultDeviceStatus(this.DevInfo);
            status.deviceStatus.status = new List<StatusInfo>();
            // Forced so that repeated identical open events are still uploaded, each with its own
            // record.
            status.deviceStatus.isForceUpdate = 1;
            StatusInfo info = new StatusInfo();
            info.key = (int)EnumDeviceStatusAddr.Open;
            info.intvalue = isOpen;
            status.deviceStatus.status.Add(info);

            status.deviceStatus.jsonData = getDoorRecordJson(name, openType);
            uploadStutas(status);
        }

        private string getDoorRecordJson(string name, string openType)
        {
            TRecordDoor doorRecord = new TRecordDoor();
            doorRecord.createTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            doorRecord.name = name;
            doorRecord.openType = openType;
            doorRecord.deviceId = this.DevInfo.devId;
            doorRecord.deviceName = this.DevInfo.devName;
           // The JSON is prefixed with "TRecordDoor=". createTime is local time, such as
           // "2000-01-31 08:05:09".
           return "TRecordDoor=" + JsonConvert.SerializeObject(doorRecord);


        }
        private void updateOpenStatus(int isOpen)
        {
            // Unlike uploadDoorRecord, this carries no record JSON and does not force an update.
            UploadDeviceStatus status = getDefaultDeviceStatus(this.DevInfo);
            status.deviceStatus.status = new List<StatusInfo>();
            status.deviceStatus.status.Add(getStatus(EnumDeviceStatusAddr.Open, isOpen));
            uploadStutas(status);
        }

        private void updateAlarmStatus(EnumDeviceStatusAddr alarmStatus)
        {
            UploadDeviceStatus status = getDefaultDeviceStatus(this.DevInfo);
            status.deviceStatus.status = new List<StatusInfo>();
            status.deviceStatus.status.Add(getStatus(alarmStatus, 1));
            uploadStutas(status);
        }

        private void _zkem_OnAlarm(int alarmType, int enrollNumber, int verified)
        {
            Log.d("_zkem_OnAlarm() alarmType=" + alarmType + ",verified=" + verified);
        }

        private void _zkem_OnDoor(int eventType)
        {
            Log.d("_zkem_OnDoor:" + eventType);
            string openType = "";
            int isOpen = -1;
            // Only three event types are reported: 53 and 1 as open, 5 as closed. For any other
            // type isOpen stays -1 and nothing is uploaded.
            if (eventType == 53)
            {
                isOpen = 1;
                openType = "出门按钮";
            }
            else if (eventType == 1)
            {
                isOpen = 1;
                openType = "门被意外打开";
            }
            else if (eventType == 5)
            {
                isOpen = 0;
                openType = "门已关闭";
            }

            if (isOpen >= 0)
                uploadDoorRecord("", isOpen, openType);

        }

        public override void close()
        {
            this._zkem.Disconnect();
        }

        public override void poll()
        {
        }
    }
}
