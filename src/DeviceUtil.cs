/*
 * Describes a device's connection and identity, provides the IDevice base that runs a device
 * through repeated rounds on a timer, and defines the status shapes it uploads. The host fills
 * DevInfo, calls init() to copy the address, then calls start(). Each round calls the subclass's
 * connect() and then poll(), then arms a one-shot timer for the next round. Status changes leave
 * through OnUploadStatus as an UploadDeviceStatus tagged with devId, whose StatusInfo entries are
 * keyed by EnumDeviceStatusAddr.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DeviceUtil.Common;
using DeviceUtil.Parameter;

namespace DeviceUtil
{
    public class ConnectInfo
    {
        public string ip;
        public int port;
        public int addr;
    }

    public class DevInfo
    {
        public string devId;
        public string devName;
        public ConnectInfo connectInfo;
    }

    /// <summary>
    /// A device of the gateway: the host sets DevInfo, calls init() and start(), sends Ctrl and
    /// takes every status the device uploads through OnUploadStatus.
    /// </summary>
    public abstract class IDevice
    {
        protected int _addr;
        /// <summary>
        /// Milliseconds from the end of one round to the start of the next; if it stays 0, the
        /// timer fires again at once.
        /// </summary>
        protected int _pollInterval;
        protected bool _isConnected;
        Timer _timer;

        public DevInfo DevInfo { get; set; }

        public event Action<UploadDeviceStatus> OnUploadStatus;

        public virtual void init()
        {
            // DevInfo and its connectInfo must be set before this runs, or the read throws
            // NullReferenceException.
            this._addr = this.DevInfo.connectInfo.addr;
        }

        public abstract UploadCtrlResult Ctrl(CtrlDeviceParameter parameter);
        public abstract void connect();
        public abstract void close();
        public abstract void poll();

        // Runs a round of connect() and poll() now, then again every _pollInterval ms.
        public void start()
        {
            // Created stopped and before the first round, because round() rearms this timer and
            // would hit a null reference without it.
            this._timer = new Timer(_ => round(), null, Timeout.Infinite, Timeout.Infinite);
            round();
        }

        private void round()
        {
            connect();
            poll();
            // The due time is set once with an Infinite period, so the next round is scheduled
            // only after this one ends; a slow connect or poll delays the next round rather than
            // overlapping it.
            this._timer.Change(this._pollInterval, Timeout.Infinite);
        }

        protected UploadDeviceStatus getDefaultDeviceStatus(DevInfo info)
        {
            UploadDeviceStatus status = new UploadDeviceStatus();
            status.devId = info.devId;
            // The status list is left null, so callers must create it, as uploadConnectStutas
            // does.
            status.deviceStatus = new DeviceStatus();
            return status;
        }

        protected StatusInfo getStatus(EnumDeviceStatusAddr addr, int value)
        {
            StatusInfo info = new StatusInfo();
            // The key is the enum's numeric value: Open gives 0 and Connect gives 1.
            info.key = (int)addr;
            info.intvalue = value;
            return info;
        }

        protected void uploadStutas(UploadDeviceStatus status)
        {
            // With no subscribers, the status is dropped.
            this.OnUploadStatus?.Invoke(status);
        }

        protected void uploadConnectStutas(bool isConnected)
        {
            UploadDeviceStatus status = getDefaultDeviceStatus(this.DevInfo);
            status.deviceStatus.status = new List<StatusInfo>();
            status.deviceStatus.status.Add(getStatus(EnumDeviceStatusAddr.Connect, isConnected ? 1 : 0));
            uploadStutas(status);
        }
    }
}

namespace DeviceUtil.Parameter
{
    public class CtrlDeviceParameter
    {
    }

    public class UploadCtrlResult
    {
        public UploadDeviceStatus deviceStatus;
        public int result;
    }

    public class UploadDeviceStatus
    {
        public string devId;
        public DeviceStatus deviceStatus;
    }

    public class DeviceStatus
    {
        public int isForceUpdate;
        public string jsonData;
        public List<StatusInfo> status;
    }

    public class StatusInfo
    {
        public int key;
        public int intvalue;
    }
}

namespace DeviceUtil.Common
{
    public enum EnumDeviceStatusAddr
    {
        Open,
        Connect
    }

    public class TRecordDoor
    {
        public string createTime;
        public string name;
        public string openType;
        public string deviceId;
        public string deviceName;
    }
}
