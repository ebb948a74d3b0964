using System;
using System.Threading;

namespace ChipControl.Example
{
	/// <summary>
	/// Lists the devices on the network; given NEW_IP PASSWORD [USERNAME], it then gives the
	/// selected device the new address.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			using (ChipControl cc = new ChipControl())
			{
				cc.DeviceName = "device";
				cc.Init();
				WaitWhileBusy(cc);
				PrintDevices(cc);
				Console.WriteLine("Web page of the selected device: " + cc.DevEnterHttp());

				if (args.Length >= 2 && cc.SelectedItem != null)
				{
					cc.SelectedItem.Ip = args[0];
					ChipControl.CC_CONFIGURE_DEVICE result = cc.DevConf(args[1], args.Length > 2 ? args[2] : "");
					WaitWhileBusy(cc);
					Console.WriteLine(result);
					PrintDevices(cc);
				}
			}
		}

		static void WaitWhileBusy(ChipControl cc)
		{
			while (cc.IsCCBusy)
				Thread.Sleep(100);
		}

		static void PrintDevices(ChipControl cc)
		{
			Console.WriteLine(cc.StatusText);
			foreach (ChipControl.DevDataItem item in cc)
				Console.WriteLine("  {0}  {1}", item, item.Ip);
		}
	}
}
