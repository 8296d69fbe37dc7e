/*
 * Flashes a firmware image from the command line. It picks an RS232 port at 115200 baud or an FTDI
 * device, prints the bootloader version for DEVICE, then writes the file and blocks until the
 * flasher reports completion. It exits with 0 on success, 1 on failure and 2 on bad usage.
 */
using System;
using System.IO;
using System.Threading;
using FenraVio;
using ZennoRix;

namespace Flash
{
	// Flash rs232 PORT DEVICE IMAGE | Flash ftdi NAME DEVICE IMAGE
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("usage: Flash rs232 PORT DEVICE IMAGE | Flash ftdi NAME DEVICE IMAGE");
				return 2;
			}

			IProto proto;
			// Any first argument other than rs232 takes the FTDI path.
			if (args[0] == "rs232")
			{
				ProtoRS232 rs232 = new ProtoRS232();
				rs232.SetPortName(args[1]);
				rs232.SetBaudRate(115200);
				proto = rs232;
			}
			else
			{
				proto = new ProtoFTDI();
				foreach (string name in proto.GetPortNames())
					Console.WriteLine("FTDI port: " + name);
				proto.SetPortName(args[1]);
			}

			Flasher flasher = new Flasher();
			flasher.SetProto(proto);
			Console.WriteLine("BLVersion: \"" + flasher.BLVersion(args[2]) + "\"");

			bool result = false;
			ManualResetEvent completed = new ManualResetEvent(false);
			flasher.OnFlashProgress += (total, left) => Console.WriteLine("Progress: " + left + " of " + total + " bytes left");
			flasher.OnError += error => Console.WriteLine("Error: " + error);
			flasher.OnComplete += success => { result = success; completed.Set(); };
			flasher.Write(File.ReadAllBytes(args[3]));
			// Waits with no timeout, so the program exits only after OnComplete fires.
			completed.WaitOne();
			flasher.Close();

			Console.WriteLine("Complete: " + result);
			return result ? 0 : 1;
		}
	}
}
