/*
 * Exercises Flasher end to end. Some tests start the stubs/device process, talk to it through a
 * real RS232 or FTDI protocol, then compare the device's flash file with the image. Others feed
 * scripted replies through ScriptedProto to reach the error and resend paths. The Write helper
 * turns the event-driven flash into a blocking call with a 30 second limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FenraVio;
using Xunit;
using ZennoRix;

public class FlasherTests
{
	// The device stand-in, stubs/device, started for one test and killed at its end.
	sealed class Device : IDisposable
	{
		public readonly string Tty, FlashFile = Path.GetTempFileName();
		readonly Process process;

		/// <summary>
		/// Walks up from the test binary's directory until a stubs/device file exists. It starts
		/// that file with a name, a version, the flash file path and an optional app flag, and
		/// takes the first line it prints as the port to open.
		/// </summary>
		public Device(bool application)
		{
			DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "stubs", "device")))
				root = root.Parent;
			process = Process.Start(new ProcessStartInfo(Path.Combine(root.FullName, "stubs", "device"),
				"Demo 1.0 " + FlashFile + (application ? " app" : "")) { UseShellExecute = false, RedirectStandardOutput = true });
			Tty = process.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			// Kills the process before deleting the flash file it writes to.
			process.Kill();
			File.Delete(FlashFile);
		}
	}

	// Answers Read with queued replies and records what is sent, for answers the device never gives.
	sealed class ScriptedProto : IProto
	{
		readonly Queue<string> replies;
		public readonly List<string> Sent = new List<string>();
		public ScriptedProto(params string[] aReplies) { replies = new Queue<string>(aReplies); }
		public event NewData OnNewData { add { } remove { } }
		public string[] GetPortNames() { return new string[0]; }
		public void SetPortName(string aName) { }
		public bool Connected { get; private set; }
		public bool Connect() { return Connected = true; }
		public void Disconnect() { Connected = false; }
		public void Flush() { }
		public void SetTimeOut(int aTimeOut) { }
		/// <summary>
		/// An empty queue throws TimeoutException, so a flasher that reads more replies than were
		/// scripted sees a timeout.
		/// </summary>
		public bool Read(out string data) { data = replies.Count > 0 ? replies.Dequeue() : throw new TimeoutException(); return true; }
		public byte ReadByte() { throw new NotSupportedException(); }
		public char ReadChar() { throw new NotSupportedException(); }
		public void Send(string Str) { Sent.Add(Str); }
		public void Dispose() { }
	}

	static readonly byte[] Image = new byte[5000]; // a multiple of 8 bytes, not of 1024

	static FlasherTests()
	{
		// A fixed seed gives the same 5000 bytes on every run.
		new Random(1).NextBytes(Image);
	}

	/// <summary>
	/// Each call adds another OnComplete handler to the flasher, and the assert fails if completion
	/// takes more than 30 seconds.
	/// </summary>
	static bool Write(Flasher flasher, byte[] image, List<string> errors = null)
	{
		bool result = false;
		ManualResetEvent completed = new ManualResetEvent(false);
		flasher.OnComplete += success => { result = success; completed.Set(); };
		if (errors != null)
			flasher.OnError += errors.Add;
		flasher.Write(image);
		Assert.True(completed.WaitOne(30000));
		return result;
	}

	static Flasher Connect(IProto proto)
	{
		Flasher flasher = new Flasher();
		flasher.SetProto(proto);
		return flasher;
	}

	[Fact]
	public void FlashesAnApplicationOverRS232()
	{
		using (Device device = new Device(true))
		{
			ProtoRS232 proto = new ProtoRS232();
			proto.SetPortName(device.Tty);
			Flasher flasher = Connect(proto);
			List<int> left = new List<int>();
			flasher.OnFlashProgress += (total, bytesLeft) => left.Add(bytesLeft);

			Assert.True(Write(flasher, Image));
			flasher.Close();
			// Bytes left drops by 1024 per block: 5000, 3976, 2952, 1928 and 904, then 0 once the
			// last 904 bytes are sent; the final 5000 is one more report after that.
			Assert.Equal(new[] { 5000, 3976, 2952, 1928, 904, 0, 5000 }, left);
			Assert.Equal(Image, File.ReadAllBytes(device.FlashFile));
		}
	}

	[Fact]
	public void FlashesOverFTDI()
	{
		using (Device device = new Device(false))
		{
			// The next assertion shows that ProtoFTDI takes devices from this variable as
			// description|serial|port and lists each one as description (serial).
			Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "Demo cable|DEMO0001|" + device.Tty);
			ProtoFTDI proto = new ProtoFTDI();
			Assert.Equal(new[] { "Demo cable (DEMO0001)" }, proto.GetPortNames());
			proto.SetPortName("Demo cable (DEMO0001)");
			Flasher flasher = Connect(proto);

			Assert.Equal("1.0", flasher.BLVersion("Demo"));
			Assert.True(Write(flasher, Image));
			Assert.Equal(Image, File.ReadAllBytes(device.FlashFile));

			// 5003 bytes: the last 3 are written too, padded with zeros to a multiple of 8.
			byte[] odd = Image.Concat(new byte[] { 1, 2, 3 }).ToArray();
			Assert.True(Write(flasher, odd));
			flasher.Close();
			// 5003 bytes round up to 5008, the next multiple of 8, so the file ends with 5 zero
			// bytes.
			Assert.Equal(odd.Concat(new byte[5]), File.ReadAllBytes(device.FlashFile));
		}
	}

	[Fact]
	public void ReadsTheBootloaderVersionOverRS232()
	{
		using (Device device = new Device(false))
		{
			ProtoRS232 proto = new ProtoRS232();
			proto.SetPortName(device.Tty);
			Flasher flasher = Connect(proto);

			Assert.Equal("1.0", flasher.BLVersion("Demo"));
			// An unknown device name yields an empty string rather than an exception.
			Assert.Equal("", flasher.BLVersion("Other"));
			flasher.Close();
		}
	}

	[Fact]
	public void ReportsTheBootloadersErrorNumber()
	{
		List<string> errors = new List<string>();
		// The fourth reply is the number that appears in the reported error message.
		Flasher flasher = Connect(new ScriptedProto("Bootloader for Demo: 1.0", "Flash 262144 bytes", "0", "2"));

		Assert.False(Write(flasher, Image, errors));
		Assert.Equal(new[] { "Ошибка номер 2!" }, errors);
	}

	[Fact]
	public void RefusesAControllerThatIsNeitherApplicationNorBootloader()
	{
		List<string> errors = new List<string>();
		// Neither reply is one the flasher accepts from an application or a bootloader, so Write
		// fails with the single error below.
		Flasher flasher = Connect(new ScriptedProto("Hello", "World"));

		Assert.False(Write(flasher, Image, errors));
		Assert.Equal(new[] { "Неверный ответ контроллера!" }, errors);
	}

	[Fact]
	public void ResendsABlockUpToThreeTimes()
	{
		byte[] image = new byte[48]; // a full line of 45 bytes, then 'C' 'a' 't'
		image[45] = (byte)'C';
		image[46] = (byte)'a';
		image[47] = (byte)'t';
		string[] ready = { "Bootloader for Demo: 1.0", "Flash 262144 bytes", "0", "0" };

		// With one RESEND and then OK, the counted line goes out twice and the write succeeds.
		ScriptedProto once = new ScriptedProto(ready.Concat(new[] { "RESEND", "OK" }).ToArray());
		Assert.True(Write(Connect(once), image));
		Assert.Equal(2, once.Sent.Count(line => line == "#0V%T\r"));

		// Three RESENDs use up the attempts, so the line is sent three times and Write fails.
		ScriptedProto always = new ScriptedProto(ready.Concat(new[] { "RESEND", "RESEND", "RESEND", "OK" }).ToArray());
		Assert.False(Write(Connect(always), image));
		Assert.Equal(3, always.Sent.Count(line => line == "#0V%T\r"));
		Assert.DoesNotContain("S\r", always.Sent); // a block that failed is not started
	}

	[Fact]
	public void FTDIDoesNotConnectToAnUnlistedName()
	{
		using (Device device = new Device(false))
		{
			Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "Demo cable|DEMO0001|" + device.Tty);
			ProtoFTDI proto = new ProtoFTDI();
			// Port names are listed before one is chosen, as Program does for FTDI; DEMO0002 is
			// not among them, so Connect returns false.
			proto.GetPortNames();
			proto.SetPortName("Demo cable (DEMO0002)");

			Assert.False(proto.Connect());
		}
	}
}
