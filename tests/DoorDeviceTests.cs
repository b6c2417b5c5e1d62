/*
 * Tests DoorDevice against the in-memory CZKEMClass controller through TestDoor, which exposes the
 * controller and address, seeds one user and records every upload. Each test drives the device by
 * calling connect() or start() directly, then fires the controller's delegate fields as the
 * hardware would. It then checks the uploaded (key, value) pairs and the TRecordDoor JSON carried
 * in jsonData. Uploads is locked on add because start() can run rounds on a timer thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceUtil;
using DeviceUtil.Common;
using DeviceUtil.Parameter;
using Newtonsoft.Json;
using Xunit;
using zkemkeeper;
using ZKDoor;

public class DoorDeviceTests
{
    class TestDoor : DoorDevice
    {
        public List<UploadDeviceStatus> Uploads = new List<UploadDeviceStatus>();
        public CZKEMClass Zkem => _zkem;
        public int Addr => _addr;

        /// <summary>
        /// pollInterval defaults to 30000 ms so tests that call start() see only the first round;
        /// init() runs last because it reads DevInfo.
        /// </summary>
        public TestDoor(int addr = 1, int pollInterval = 30000)
        {
            _pollInterval = pollInterval;
            DevInfo = new DevInfo { devId = "7", devName = "Gate", connectInfo = new ConnectInfo { ip = "127.0.0.1", port = 4370, addr = addr } };
            _zkem.Users["1"] = "Alice";
            OnUploadStatus += s => { lock (Uploads) Uploads.Add(s); };
            init();
        }

        public List<(int key, int value)> Statuses()
        {
            lock (Uploads)
                return Uploads.Select(u => (u.deviceStatus.status[0].key, u.deviceStatus.status[0].intvalue)).ToList();
        }

        public TRecordDoor Record(string json)
        {
            // A record arrives as the prefix TRecordDoor= followed by JSON, and the prefix is
            // checked before it is stripped.
            Assert.StartsWith("TRecordDoor=", json);
            return JsonConvert.DeserializeObject<TRecordDoor>(json.Substring("TRecordDoor=".Length));
        }

        public TRecordDoor Enter(string user, int verifyMethod = 1)
        {
            // Cleared first so Single() sees only what this transaction uploads; Single throws if
            // there is no upload or more than one.
            Uploads.Clear();
            Zkem.OnAttTransactionEx(user, 0, 0, verifyMethod, 2026, 1, 1, 8, 0, 0, 0);
            return Record(Uploads.Single().deviceStatus.jsonData);
        }
    }

    /// <summary>
    /// Builds the pairs Statuses() returns, with the enum value as key; for example, Connect(1) is
    /// (1, 1).
    /// </summary>
    static (int, int) Connect(int value) => ((int)EnumDeviceStatusAddr.Connect, value);
    static (int, int) Open(int value) => ((int)EnumDeviceStatusAddr.Open, value);

    [Fact]
    public void LinkUpUploadsConnectionAndDoorStateAndLoadsNames()
    {
        TestDoor door = new TestDoor();
        door.Zkem.DoorState = 1;
        door.start();
        // start() runs its first round synchronously, so both uploads are present without waiting:
        // link up first, then the door state read from the controller.
        Assert.Equal(new[] { Connect(1), Open(1) }, door.Statuses());
        Assert.Equal("Alice", door.Enter("1").name);
    }

    [Fact]
    public void LostLinkReportsDoorClosedAndLinkDownThenReconnects()
    {
        TestDoor door = new TestDoor();
        door.connect();
        door.Uploads.Clear();
        door.Zkem.Answers = false;
        door.connect();
        // With the controller silent, reconnecting on a live link is expected to report door
        // closed and link down, then link down again from the failed connect.
        Assert.Equal(new[] { Open(0), Connect(0), Connect(0) }, door.Statuses());
        door.Zkem.Answers = true;
        door.Uploads.Clear();
        door.connect();
        Assert.Equal(new[] { Connect(1), Open(0) }, door.Statuses());
    }

    [Fact]
    public void DisconnectEventMakesTheNextRoundReconnect()
    {
        TestDoor door = new TestDoor(pollInterval: 20);
        door.start();
        door.Zkem.OnDisConnected();
        // A second Connect(1) can only come from a timer round after the disconnect event; the 20
        // ms interval and 10 s limit keep the wait short but tolerant.
        Assert.True(SpinWait.SpinUntil(() => door.Statuses().Count(s => s == Connect(1)) == 2, 10000));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, -1)]
    public void RemoteUnlockAnswersResultWithRecord(bool connected, int expected)
    {
        TestDoor door = new TestDoor();
        if (connected)
            door.connect();
        UploadCtrlResult result = door.Ctrl(new CtrlDeviceParameter());
        Assert.Equal(expected, result.result);
        TRecordDoor record = door.Record(result.deviceStatus.deviceStatus.jsonData);
        // A record is expected even when the unlock fails; result is -1 when never connected and 0
        // after connect.
        Assert.Equal(("远程开门", "7", "Gate"), (record.openType, record.deviceId, record.deviceName));
    }

    [Theory]
    [InlineData(0, "密码开门")]
    [InlineData(1, "指纹开门")]
    [InlineData(2, "卡开门")]
    [InlineData(15, "开门")]
    public void EntryUploadsOpenWithNameAndOpenType(int verifyMethod, string openType)
    {
        TestDoor door = new TestDoor();
        door.connect();
        TRecordDoor record = door.Enter("1", verifyMethod);
        Assert.Equal(new[] { Open(1) }, door.Statuses());
        Assert.Equal(1, door.Uploads[0].deviceStatus.isForceUpdate);
        Assert.Equal(("Alice", openType), (record.name, record.openType));
    }

    [Theory]
    [InlineData(53, 1, "出门按钮")]
    [InlineData(1, 1, "门被意外打开")]
    [InlineData(5, 0, "门已关闭")]
    public void DoorEventsUploadOpenStateWithRecord(int eventType, int isOpen, string openType)
    {
        TestDoor door = new TestDoor();
        door.connect();
        door.Uploads.Clear();
        door.Zkem.OnDoor(eventType);
        // Event types 53 and 1 are expected to report the door open and 5 to report it closed,
        // each with its own openType.
        Assert.Equal(new[] { Open(isOpen) }, door.Statuses());
        Assert.Equal(openType, door.Record(door.Uploads[0].deviceStatus.jsonData).openType);
    }

    [Fact]
    public void OtherDoorTypesVerifyAndAlarmOnlyLog()
    {
        TestDoor door = new TestDoor();
        door.connect();
        door.Uploads.Clear();
        door.Zkem.OnDoor(8);
        door.Zkem.OnVerify(1);
        door.Zkem.OnAlarm(1, 1, 1);
        Assert.Empty(door.Uploads);
    }

    [Fact]
    public void NewUserReloadsNames()
    {
        TestDoor door = new TestDoor();
        door.connect();
        door.Zkem.Users["2"] = "Bob";
        door.Zkem.OnNewUser(2);
        Assert.Equal("Bob", door.Enter("2").name);
    }

    [Fact]
    public void CloseDisconnectsTheController()
    {
        TestDoor door = new TestDoor();
        door.connect();
        door.close();
        Assert.False(door.Zkem.Connected);
    }

    [Fact]
    public void NamesMatchPaddedIdsAndSurviveAFailedRead()
    {
        TestDoor door = new TestDoor();
        // The stored id has a trailing space and the name trailing NUL characters, yet a lookup of
        // "3" must find the name with the NULs removed.
        door.Zkem.Users["3 "] = "Carol\0\0\0";
        door.connect();
        Assert.Equal("Carol", door.Enter("3").name);
        Assert.Equal("", door.Enter("9").name);
        door.Zkem.Answers = false;
        // This reload fails because the controller does not answer, and the names loaded earlier
        // must remain.
        door.Zkem.OnNewUser(3);
        Assert.Equal("Carol", door.Enter("3").name);
    }

    [Fact]
    public void EventsAreHandledOnceAfterSeveralConnects()
    {
        TestDoor door = new TestDoor();
        door.connect();
        door.Zkem.OnDisConnected();
        door.connect();
        door.Uploads.Clear();
        door.Zkem.OnDoor(53);
        // Connecting twice must not register the handlers twice, which would show as two uploads.
        Assert.Single(door.Uploads);
    }

    [Fact]
    public void FailedConnectUploadsLinkDownOnly()
    {
        TestDoor door = new TestDoor();
        door.Zkem.Answers = false;
        door.connect();
        Assert.Equal(new[] { Connect(0) }, door.Statuses());
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(-2, 1)]
    [InlineData(4, 4)]
    public void InitFallsBackToAddressOne(int addr, int expected)
    {
        // 0 and -2 are expected to become 1 after init(), while 4 stays 4.
        Assert.Equal(expected, new TestDoor(addr).Addr);
    }
}
