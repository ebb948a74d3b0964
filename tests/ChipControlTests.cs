/*
 * Runs ChipControl against a device table kept in a temp file. Each test writes the table, names
 * it in CHIPCONTROL_DEVICES, calls Init and polls until the scan thread is no longer busy, then
 * checks the device list, the selection, the status text and the configuration results. Later
 * changes to the table go through WriteDevices. xunit builds a new instance for each test, so
 * every test gets its own ChipControl and file, and Dispose removes both.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static ChipControl.ChipControl;

// The native library keeps one state a process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChipControl.Tests
{
	public class ChipControlTests : IDisposable
	{
		// snr;id;name;beckname;physicaladdress;dhcp;ip;netmask;gateway;password;username
		const string Devices =
			"1;A-1;Alpha;SC143;00:00:00:00:00:01;0;127.0.0.11;255.0.0.0;127.0.0.1;;\n" +
			"2;B-2;Beta;SC145;00:00:00:00:00:02;0;127.0.0.12;255.0.0.0;127.0.0.1;pw;user\n" +
			"3;C-3;Gamma;SC145;00:00:00:00:00:03;0;127.0.0.13;255.0.0.0;127.0.0.1;pw;\n";

		/// <summary>
		/// GetTempFileName creates an empty file, and the constructor then fills it with the table.
		/// </summary>
		readonly string _file = Path.GetTempFileName();
		readonly ChipControl _cc = new ChipControl { DeviceName = "device" };

		public ChipControlTests()
		{
			File.WriteAllText(_file, Devices);
			// The variable is process-wide, and each test sets it to its own file before any Init.
			Environment.SetEnvironmentVariable("CHIPCONTROL_DEVICES", _file);
		}

		public void Dispose()
		{
			// The instance is disposed before the file it scans is deleted.
			_cc.Dispose();
			File.Delete(_file);
		}

		// The scan thread reads the file at any time, so it is replaced whole.
		void WriteDevices(string devices)
		{
			File.WriteAllText(_file + ".new", devices);
			// With a null backup name, the old table is dropped, not kept.
			File.Replace(_file + ".new", _file, null);
		}

		static void WaitFor(Func<bool> condition)
		{
			// The condition is checked before each sleep, so a condition that is already true
			// costs no wait; 50 tries of 100 ms give the 5 s limit.
			for (int i = 0; !condition(); i++)
			{
				Assert.True(i < 50, "the scan thread did not get there in 5 s");
				Thread.Sleep(100);
			}
		}

		void Scan()
		{
			_cc.Init();
			WaitFor(() => !_cc.IsCCBusy);
		}

		[Fact]
		public void InitListsTheDevicesAndSelectsTheLastOne()
		{
			Scan();

			Assert.Equal(new uint[] { 1, 2, 3 }, _cc.Select(d => d.Snr));
			// Index 2 is the last of the three rows, Gamma.
			Assert.Same(_cc[2], _cc.SelectedItem);
			Assert.Equal("3 device(s) found.", _cc.StatusText);
			Assert.False(_cc.AutoUpdate);
		}

		[Fact]
		public void DeviceFilterLeavesOtherChipModelsOut()
		{
			_cc.DeviceFilter = "SC145";
			Scan();

			// Alpha is an SC143, so only rows 2 and 3 pass the SC145 filter.
			Assert.Equal(new uint[] { 2, 3 }, _cc.Select(d => d.Snr));
		}

		[Fact]
		public void UpdateRemovesReplacesAndAddsDevices()
		{
			Scan();
			_cc[1].Ip = "127.0.0.99";
			WriteDevices(
				"2;B-2;Beta;SC145;00:00:00:00:00:02;0;127.0.0.22;255.0.0.0;127.0.0.1;pw;user\n" +
				"3;C-3;Gamma;SC145;00:00:00:00:00:03;0;127.0.0.13;255.0.0.0;127.0.0.1;pw;\n" +
				"4;D-4;Delta;SC143;00:00:00:00:00:04;0;127.0.0.14;255.0.0.0;127.0.0.1;;\n");

			// AutoUpdate is off, so the list only changes when Update is called, which is why it
			// runs inside the polled condition.
			WaitFor(() => { _cc.Update(); return _cc[0].Snr == 2; });

			Assert.Equal(new uint[] { 2, 3, 4 }, _cc.Select(d => d.Snr));
			Assert.Equal("127.0.0.22", _cc[0].Ip);
			// The rescan replaces the edited item, so the local address edit and its dirty flag
			// are gone.
			Assert.False(_cc[0].IsDirty);
			Assert.Equal("3 device(s) found.", _cc.StatusText);
		}

		[Fact]
		public void AutoUpdateFollowsTheNetworkWithoutUpdateCalls()
		{
			Scan();
			_cc.AutoUpdate = true;
			// Only Gamma's address changes, and no Update call follows.
			WriteDevices(Devices.Replace("127.0.0.13", "127.0.0.23"));

			WaitFor(() => _cc[2].Ip == "127.0.0.23");
			// Disposing here and again in Dispose requires a second Dispose to be harmless.
			_cc.Dispose(); // and once more at the test's end
		}

		[Fact]
		public void DevConfSendsTheEditAndCompletesOnTheRescan()
		{
			Scan();
			_cc.Update(); // replaces every item, the selected one too
			_cc.SelectedItem.Ip = "127.0.0.33";
			Assert.True(_cc.SelectedItem.IsDirty);

			Assert.Equal(CC_CONFIGURE_DEVICE.RESULT_OK, _cc.DevConf("pw", ""));
			// After an accepted edit, the control stays busy and has no selection until the rescan
			// shows the new address.
			Assert.True(_cc.IsCCBusy);
			Assert.False(_cc.IsItemSelected);

			WaitFor(() => _cc.StatusText == "Configuration completed.");
			Assert.False(_cc.IsCCBusy);
			Assert.True(_cc.IsItemSelected);
			Assert.Equal("127.0.0.33", _cc[2].Ip);
			Assert.Contains(";127.0.0.33;", File.ReadAllText(_file));
		}

		[Fact]
		public void DevConfWaitsWhileTheDeviceIsOutOfTheScan()
		{
			Scan();
			_cc.DeviceFilter = "SC143"; // leaves the selected device, the last item, out

			Assert.Equal(CC_CONFIGURE_DEVICE.RESULT_OK, _cc.DevConf("pw", ""));
			try
			{
				WaitFor(() => _cc.StatusText == "2 device(s) found.");
			}
			finally
			{
				_cc.DeviceFilter = ".*"; // ends a refresh that would otherwise never end
			}
			Assert.True(_cc.IsCCBusy);
			Assert.Equal(new uint[] { 1, 3 }, _cc.Select(d => d.Snr));
		}

		[Fact]
		public void DevConfChecksPasswordAndUserName()
		{
			Scan();
			_cc.AutoUpdate = true;
			_cc.SelectedItem = _cc[1];
			_cc.SelectedItem.Ip = "127.0.0.32";

			// Beta stores pw and user; a rejected password returns at once and leaves nothing
			// pending.
			Assert.Equal(CC_CONFIGURE_DEVICE.RESULT_WRONG_PASSWORD, _cc.DevConf("wrong", "user"));
			Assert.Equal("Configuration failed: wrong/missing password.", _cc.StatusText);
			Assert.False(_cc.IsCCBusy);
			Assert.False(_cc.AutoUpdate);

			// Beta needs the username user, so an empty one fails even with the right password.
			Assert.Equal(CC_CONFIGURE_DEVICE.RESULT_WRONG_USERNAME, _cc.DevConf("pw", ""));
			Assert.Equal("Configuration failed: wrong/missing username.", _cc.StatusText);
			// Neither failed attempt changed the table.
			Assert.Equal(Devices, File.ReadAllText(_file));

			Assert.Equal(CC_CONFIGURE_DEVICE.RESULT_OK, _cc.DevConf("pw", "user"));
			WaitFor(() => _cc.StatusText == "Configuration completed.");
			Assert.Equal("127.0.0.32", _cc[1].Ip);
		}

		[Fact]
		public void DevConfWithNothingSelectedSendsNothing()
		{
			Scan();
			_cc.SelectedItem = null;

			// With no selection, DevConf returns RESULT_OK but leaves the status and the busy flag
			// as they were.
			Assert.Equal(CC_CONFIGURE_DEVICE.RESULT_OK, _cc.DevConf("pw", ""));
			Assert.Equal("3 device(s) found.", _cc.StatusText);
			Assert.False(_cc.IsCCBusy);
		}

		[Fact]
		public void DevEnterHttpGivesTheSelectedDevicesAddress()
		{
			Scan();
			Assert.Equal("http://127.0.0.13", _cc.DevEnterHttp());

			_cc.SelectedItem = null;
			Assert.Null(_cc.DevEnterHttp());
		}
	}
}
