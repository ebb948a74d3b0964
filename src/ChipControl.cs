/*
 * Wraps a native device-scanning library and exposes the scanned devices as an observable
 * collection that a UI can bind to. Init starts the native scan and turns on AutoUpdate, which
 * registers Update as a native callback. Each refresh in Update reads up to 100 records into a
 * shared buffer, removes items whose serial number is gone, and replaces or adds items keyed by
 * physical address. DevConf sends the selected item's record back to the library and waits,
 * through later callback refreshes, until that device shows up again. The shared flags _busy,
 * _auto, _once and _config decide what each refresh does and when the callback is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.ExceptionServices;

namespace ChipControl
{
	/// <summary>
	/// Besides the collection itself, the class raises property changes through the base
	/// OnPropertyChanged. IsItemSelected is derived from _busy and _selectedItem, so both of their
	/// setters raise it as well.
	/// </summary>
	public class ChipControl : ObservableCollection<ChipControl.DevDataItem>, IDisposable
	{
		/// <summary>
		/// Holds the callback delegate while native code keeps its function pointer, so the garbage
		/// collector cannot collect the delegate in the meantime. AutoUpdate allocates it when
		/// turning on and frees it when turning off, and Dispose frees it too.
		/// </summary>
		GCHandle cbf;

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern UInt16 CCGetVersion();

		/// <summary>
		/// Native bools cross as a single byte (I1), not the default four-byte Win32 BOOL.
		/// </summary>
		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern bool CCInit();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern bool CCDeinit();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern Int32 CCStartScan();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern Int32 CCScan();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern Int32 CCStopScan();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern bool CCScanActive();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern bool CCModifiedDevice();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCSetScanIntv(int i);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int CCGetScanIntv();

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void CCModifiedCallBack();

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCRegisterModifiedCallback(IntPtr cbf);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCForceClearScanList([MarshalAs(UnmanagedType.I1)] bool force_clear);

		public enum CC_CONFIGURE_DEVICE : int {
			RESULT_OK = 0,							// OK, no errors
			INVALID_ARGUMENT = 1,					// illegal argument values
			RESULT_NOT_FOUND = 2,					// device not found -> cant be configured
			RESULT_WRONG_PASSWORD = 3,				// device requires password
			RESULT_FAILED = 4,						// configuration failed
			RESULT_SNR_CONFLICT = 5,			// device SNR is already in the local device list (with different network settings)
			PSEUDO_SNR_CONFLICT = 6,			// receiving device has same pseudo serial number --> settings written to wrong device or locate flash anyway
			RESULT_NO_REPLY = 7,					// sent the config datagram but did not get a reply (off-subnet configuration)
			RESULT_WRONG_USERNAME = 8,				// device requires legacy username
		};

		/// <summary>
		/// Field order and sizes must match the native layout; with Ansi chars each ByValTStr size
		/// counts bytes. The fields add up to 4+256+4+3·24+4+256+24+4+4+4·24+4+2·24+4+24+4 = 808
		/// bytes, and Size pads the struct out to 1040.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 1040, CharSet = CharSet.Ansi)]
		public struct DevDataRecord
		{
			public UInt32 snr;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public String name;
			public Int32 dhcp;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String ip; 
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String netmask;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String gateway;
			public Int32 signature;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public String targetname;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String id;
			public Int32 devindex;
			public Int32 devmhomeidx;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String rtosversion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String rtosmodel;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String bootloaderversion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String hwrevision;
			public Int32 devicetype;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String physicaladdress;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String beckname;
			public UInt32 becksnr;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
			public String beckhwrevision;
			public Int32 dataFlags;
		};

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U4)]
		static extern CC_CONFIGURE_DEVICE CCConfigureDeviceByDevDataRecord(DevDataRecord ddr, [MarshalAs(UnmanagedType.LPStr)] String password);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U4)]
		static extern CC_CONFIGURE_DEVICE CCConfigureDeviceByDevDataRecord_Ext(DevDataRecord ddr, [MarshalAs(UnmanagedType.LPStr)] String password, [MarshalAs(UnmanagedType.LPStr)] String username);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCSetupDistributedScan([MarshalAs(UnmanagedType.I1)] bool enable, UInt16 localPort);

		/// <summary>
		/// SizeParamIndex = 1 makes the marshaller size the output array from maxDevices. The
		/// return value is the device count, which Update clamps to the buffer length.
		/// </summary>
		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int CCGetAllDevsByArray([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] DevDataRecord[] dda, int maxDevices);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCSetupDevDataRecord(out DevDataRecord ddr, [MarshalAs(UnmanagedType.I1)] bool  dhcp, String ip, String netmask, String gateway, String id, Int32 devindex, Int32 devmhomeidx);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCSetupScanDontSort([MarshalAs(UnmanagedType.I1)] bool dontSort);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCSetupBootloadOverwriteMode([MarshalAs(UnmanagedType.I1)] bool allowed);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int CCGetProgramTransferErrorCount(out UInt32 udpTimeoutErrors, out UInt32 udpCommErrs);

		[DllImport("ChipControl.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void CCProgramTCPSignalAbort();


		/// <summary>
		/// IsVisible matches this regular expression against each record's beckname. Regex.Match is
		/// unanchored, so a pattern matches anywhere in the name, and the default ".*" matches
		/// every name.
		/// </summary>
		public string DeviceFilter { get; set; } = ".*";

		/// <summary>
		/// Keeps its own copy of a record, since DevDataRecord is a struct. Each editing setter
		/// changes that copy, raises PropertyChanged for the property and then sets IsDirty.
		/// </summary>
		public class DevDataItem : INotifyPropertyChanged
		{
			private DevDataRecord _ddr;
			public event PropertyChangedEventHandler PropertyChanged;

			private bool _dirty = false;

			public DevDataItem()
			{
				_ddr = new DevDataRecord();
			}
			public DevDataItem(DevDataRecord ddr)
			{
				_ddr = ddr;
			}
			/// <summary>
			/// Returns a copy of the struct, so changing the result does not reach the item;
			/// DevConf passes it to the native configure call.
			/// </summary>
			public DevDataRecord Ddr
			{
				get { return _ddr; }
			}
			public override String ToString()
			{
				return this._ddr.id + "  " + this._ddr.name;
			}

			public string buildUriString()
			{
				return "http://" + _ddr.ip;
			}


			public string Name
			{
				get 
				{
					return _ddr.name;
				}
				set 
				{
					_ddr.name = value;
					this.OnPropertyChanged("Name");
					this.IsDirty = true;
				}
			}

			public UInt32 Snr
			{
				get 
				{
					return _ddr.snr;
				}
				set 
				{
					_ddr.snr = value;
					this.OnPropertyChanged("Snr");
					this.IsDirty = true;
				}
			}
			public String Physicaladdress
			{
				get 
				{
					return _ddr.physicaladdress;
				}
				set 
				{
					_ddr.physicaladdress = value;
					this.OnPropertyChanged("Physicaladdress");
					this.IsDirty = true;
				}
			}
			public String Ip
			{
				get
				{
					return _ddr.ip;
				}
				set
				{
					_ddr.ip = value;
					this.OnPropertyChanged("Ip");
					this.IsDirty = true;
				}
			}

			public String Netmask
			{
				get
				{
					return _ddr.netmask;
				}
				set
				{
					_ddr.netmask = value;
					this.OnPropertyChanged("Netmask");
					this.IsDirty = true;
				}
			}

			public String Gateway
			{
				get
				{
					return _ddr.gateway;
				}
				set
				{
					_ddr.gateway = value;
					this.OnPropertyChanged("Gateway");
					this.IsDirty = true;
				}
			}
			/// <summary>
			/// Any nonzero native value reads as true; setting writes back exactly 1 or 0.
			/// </summary>
			public bool Dhcp
			{
				get
				{
					return _ddr.dhcp != 0;
				}
				set
				{
					_ddr.dhcp = value ? 1 : 0 ;
					this.OnPropertyChanged("Dhcp");
					this.IsDirty = true;
				}
			}
			/// <summary>
			/// Only the editing setters set this to true. Update replaces an item with a fresh
			/// instance, which starts out not dirty.
			/// </summary>
			public bool IsDirty
			{ 
				get
				{
					return _dirty;
				} 
				set
				{
					_dirty = value;
					this.OnPropertyChanged("IsDirty");
				}
			}

			/// <summary>
			/// Copying the event into a local first means a handler removed between the null check
			/// and the call cannot cause a null dereference.
			/// </summary>
			protected void OnPropertyChanged(string name)
			{
				PropertyChangedEventHandler handler = PropertyChanged;
				if (handler != null)
				{
					handler(this, new PropertyChangedEventArgs(name));
				}
			}
		}


		DevDataItem _selectedItem = null;
		public DevDataItem SelectedItem
		{
			get
			{
				return _selectedItem;
			}
			set
			{
				_selectedItem = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));
				OnPropertyChanged(new PropertyChangedEventArgs("IsItemSelected"));
			}
		}
		/// <summary>
		/// Stays false while busy, so anything bound to it is off during a scan or configuration.
		/// </summary>
		public bool IsItemSelected
		{
			get
			{
				return !_busy && _selectedItem != null;
			}
		}
		string _statusText = "Welcome!";

		public string StatusText
		{
			get
			{
				return _statusText;
			}
			set
			{
				_statusText = value;
				OnPropertyChanged(new PropertyChangedEventArgs("StatusText"));
			}
		}

		/// <summary>
		/// _count stays -1 until the first refresh. _dda is the shared buffer, so one refresh reads
		/// at most 100 records.
		/// </summary>
		int _refreshCount = 0;
		int _count = -1;
		DevDataRecord[] _dda = new DevDataRecord[100];

		/// <summary>
		/// _auto means the native callback is registered. _once marks the initial scan as pending.
		/// _force makes one refresh happen regardless of the modified flag, and Update clears it.
		/// _config is the item whose configuration waits for it to reappear.
		/// </summary>
		bool _busy = false;
		bool _auto = false;
		bool _once = false;  
		bool _force = false;
		DevDataItem _config = null;

		public ChipControl()
		{


		}

		/// <summary>
		/// _once is set before AutoUpdate so the setter skips its immediate Update. The initial
		/// scan then ends at the first refresh driven by the callback.
		/// </summary>
		public void Init()
		{
			CCInit ();
			CCStartScan ();
			StatusText = "Scanning...";
			_once = true;
			IsCCBusy = true;
			AutoUpdate = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Runs from both Dispose and the finalizer; SuppressFinalize keeps it from running twice
		/// after an explicit Dispose. The callback is unregistered before the handle is freed, so
		/// native code never holds a pointer to a delegate that could be collected.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_auto)
			{
				CCRegisterModifiedCallback(IntPtr.Zero);
				cbf.Free();
				_auto = false;
			}
			CCStopScan();
			CCDeinit ();
			_dda = null;
		}

		~ChipControl()
		{
			Dispose(false);
		}


		/// <summary>
		/// A full refresh happens when polling without the callback, when forced, or when the
		/// library reports a change. Otherwise only the status text is rewritten.
		/// </summary>
		public void Update()
		{
			if (!_auto || _force || CCModifiedDevice())
			{
				_refreshCount++;
				_count = CCGetAllDevsByArray(_dda, _dda.Length);
				if (_count > _dda.Length)	// to be safe, should never happen
				{
					_count = _dda.Length;
				}

				bool configFound = false;

				bool delete = true;
				// Removing an item inside foreach would break the enumerator, so each removal
				// breaks out and the while loop starts a new pass. A pass that removes nothing
				// ends with delete false. With A, B, C and B missing, the first pass removes B and
				// the second pass keeps all items and ends the loop.
				while (this.Count > 0 && delete)
				{
					// remove all the device that is not in the current list
					foreach (DevDataItem item in this)
					{
						delete = true;

						for (int i = 0; i < _count; i++)
						{
							if (!IsVisible(_dda[i]))
							{
								continue;
							}
							// Removal matches by serial number here, while the add step below
							// matches by physical address.
							UInt32 snr = _dda[i].snr;
							if (snr == item.Snr) // found
							{
								delete = false;
								break;
							}
						}
						// The item being configured is never removed here, even when the scan
						// lacks it; configFound records whether it is present again, which marks
						// the configuration as done. Keeping it is no removal, so the pass can end.
						if (item == _config)
						{
							configFound = !delete;
							delete = false;
						}
						else if (delete)
						{
							this.Remove(item);
							break;
						}
					}
				}

				// add or replace with a new item
				for (int i = 0; i < _count; i++)
				{
					if (!IsVisible(_dda[i]))
					{
						continue;
					}

					// see if record exists already
					int j = -1;
					// j becomes the index of the first item with the same physical address, or
					// stays -1.
					foreach (DevDataItem item in this)
					{
						if (item.Physicaladdress == _dda[i].physicaladdress)
						{
							j = this.IndexOf(item);
							break;
						}
					}

					DevDataItem new_item = new DevDataItem(_dda[i]);

					if (j >= 0) // already there, replace
					{
						// The replacement is built from the fresh scan record, so unsaved edits
						// and IsDirty on the old item are dropped. A selection moves to it.
						bool selected = this[j] == _selectedItem;
						this[j] = new_item;
						if (selected)
							SelectedItem = new_item;
					}
					else // not in the list, add
					{
						this.Add(new_item);

						// Each newly added item becomes the selection unless a configuration is
						// pending. Starting from an empty list with three devices, the third one
						// ends up selected.
						if (_config == null)
							SelectedItem = new_item;
					}
				}
				// Turning AutoUpdate off also clears _config and _once and unregisters the
				// callback, so later refreshes come only from explicit Update calls.
				if (_config != null && configFound)
				{
					AutoUpdate = false;
					IsCCBusy = false;
					StatusText = "Configuration completed.";
				}
				else if (_force)
				{
					// Consumes the forced refresh and leaves the status text unchanged.
					_force = false;
				}
				else
					StatusText = string.Format("{0} {1}(s) found.", this.Count,DeviceName);
				// The first refresh after Init ends the initial scan: once the list is refreshed,
				// busy clears and the callback is unregistered.
				if (_once)
				{
					IsCCBusy = false;
					AutoUpdate = false;
				}
			}
			else
				StatusText = string.Format("{0} {1}(s) found.", this.Count, DeviceName);
		}
		/// <summary>
		/// A new Regex is built from DeviceFilter on every call, so a change to the filter takes
		/// effect on the next refresh.
		/// </summary>
		public bool IsVisible(DevDataRecord ddr)
		{
			System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(DeviceFilter);
			if (regex.Match(ddr.beckname).Success)
				return true;
			return false;
		}
		
		public override event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

		/// <summary>
		/// Handlers run inside a BlockReentrancy scope. A handler whose target is a
		/// DispatcherObject owned by another thread runs synchronously through that dispatcher at
		/// DataBind priority; all others run directly on the calling thread.
		/// </summary>
		protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			using (BlockReentrancy())
			{
				System.Collections.Specialized.NotifyCollectionChangedEventHandler eh = this.CollectionChanged;
				if (eh != null)
				{
					Delegate[] dlgs = eh.GetInvocationList();
					foreach (System.Collections.Specialized.NotifyCollectionChangedEventHandler del in dlgs)
					{
						System.Windows.Threading.DispatcherObject dispObj = del.Target as System.Windows.Threading.DispatcherObject;
						if (dispObj != null && !dispObj.CheckAccess())
						{
							dispObj.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, del, this, e);
						}
						else
							del(this, e);
					}
				}
			}
		}

		public bool IsCCBusy
		{
			get
			{
				return _busy;
			}
			set
			{
				_busy = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsCCBusy"));
				OnPropertyChanged(new PropertyChangedEventArgs("IsItemSelected"));
			}
		}

		/// <summary>
		/// Setting the current value again does nothing. When turning on, Update runs while _auto
		/// is still false, so it does a full refresh, unless the initial scan or a configuration is
		/// pending. The delegate is then pinned with a GCHandle and registered. When turning off,
		/// the pending flags are cleared, the callback is unregistered and the handle is freed.
		/// _auto is assigned only after these steps.
		/// </summary>
		public bool AutoUpdate
		{
			get
			{
				return _auto;
			}
			set
			{
				if (value == _auto)
					return;

				if (!_auto)
				{
					if (!_once && _config == null)
						Update();

					CCModifiedCallBack c = new CCModifiedCallBack(this.Update);

					cbf = GCHandle.Alloc(c);
					CCRegisterModifiedCallback(Marshal.GetFunctionPointerForDelegate(c));
				}
				else
				{
					_once = false;
					_config = null;
					CCRegisterModifiedCallback(IntPtr.Zero);
					cbf.Free();
				}

				_auto = value;
				OnPropertyChanged(new PropertyChangedEventArgs("AutoUpdate"));
			}
		}

		string _deviceName = "";
		/// <summary>
		/// Used in the status line; with three items and "module", Update shows "3 module(s)
		/// found.".
		/// </summary>
		public string DeviceName
		{
			get
			{
				return _deviceName;
			}
			set
			{
				_deviceName = value;
				OnPropertyChanged(new PropertyChangedEventArgs("DeviceName"));
			}
		}

		/// <summary>
		/// Returns null when nothing is selected.
		/// </summary>
		public string DevEnterHttp()
		{
			DevDataItem selectedDevice = SelectedItem;

			if (selectedDevice == null)
				return null;
			return selectedDevice.buildUriString();
		}

		/// <summary>
		/// With no selection it returns RESULT_OK and does nothing. AutoUpdate is switched off
		/// first so callback refreshes cannot replace items during the native call. A non-empty
		/// username selects the _Ext variant.
		/// </summary>
		public CC_CONFIGURE_DEVICE DevConf(String password, String username)
		{
			DevDataItem selectedDevice = SelectedItem;

			if (selectedDevice == null)
				return CC_CONFIGURE_DEVICE.RESULT_OK;

			AutoUpdate = false;
			IsCCBusy = true;
			StatusText = "Configuring...";
			CC_CONFIGURE_DEVICE result = CC_CONFIGURE_DEVICE.RESULT_FAILED;
			if (username.Length > 0)
				result = CCConfigureDeviceByDevDataRecord_Ext(selectedDevice.Ddr, password, username);
			else
				result = CCConfigureDeviceByDevDataRecord(selectedDevice.Ddr, password);

			// Only RESULT_OK and RESULT_NO_REPLY set _config again. They turn AutoUpdate back on
			// without an immediate refresh, and Update ends the wait once the device reappears.
			_config = null;

			switch (result)
			{
				case CC_CONFIGURE_DEVICE.RESULT_OK:
				case CC_CONFIGURE_DEVICE.RESULT_NO_REPLY:
					_config = selectedDevice;
					AutoUpdate = true;
					break;
				case CC_CONFIGURE_DEVICE.INVALID_ARGUMENT:
					StatusText = "Configuration failed: invalid argument.";
					break;
				case CC_CONFIGURE_DEVICE.RESULT_NOT_FOUND:
					StatusText = "Configuration failed: device not found.";
					break;
				case CC_CONFIGURE_DEVICE.RESULT_WRONG_PASSWORD:
					StatusText = "Configuration failed: wrong/missing password.";
					break;
				case CC_CONFIGURE_DEVICE.RESULT_WRONG_USERNAME:
					StatusText = "Configuration failed: wrong/missing username.";
					break;
				case CC_CONFIGURE_DEVICE.RESULT_FAILED:
					StatusText = "Configuration failed.";
					break;
				case CC_CONFIGURE_DEVICE.RESULT_SNR_CONFLICT:
					StatusText = "Configuration failed: serial number conflict.";
					break;
				case CC_CONFIGURE_DEVICE.PSEUDO_SNR_CONFLICT:
					StatusText = "Configuration failed: pseudo serial number conflict.";
					break;
			}

			// Every failure clears busy here, while a pending configuration stays busy until
			// Update sees the device.
			if (_config == null)
			{
				IsCCBusy = false;
			}
			return result;
		}
	}
}
