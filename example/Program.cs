// Does the gateway's part: creates the door device, prints each upload, unlocks once, closes.
using System;
using DeviceUtil;
using DeviceUtil.Parameter;
using Newtonsoft.Json;
using ZKDoor;

DoorDevice device = new DoorDevice();
device.DevInfo = new DevInfo
{
    devId = "1",
    devName = "Front door",
    connectInfo = new ConnectInfo { ip = args.Length > 0 ? args[0] : "127.0.0.1", port = 4370, addr = 1 }
};
device.OnUploadStatus += status => Console.WriteLine("status: " + JsonConvert.SerializeObject(status));
device.init();
device.start();
Console.WriteLine("unlock: " + JsonConvert.SerializeObject(device.Ctrl(new CtrlDeviceParameter())));
device.close();
