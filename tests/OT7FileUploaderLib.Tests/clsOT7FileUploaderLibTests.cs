/*
 * Runs clsOT7FileUploaderLib against a clsOT7Device on loopback and against hand-made TCP peers.
 * It checks the report sequence the progress callback receives, the files that arrive and the
 * codes UpdateOT7 returns. Each test object makes a random temporary folder, which Dispose
 * deletes, and Upload is the shared driver that collects the reports until Disconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using OT7Device;
using Xunit;
using static OT7FileUploaderLib.clsOT7FileUploaderLib;

namespace OT7FileUploaderLib.Tests
{
	// Each test has its own folder and its own OT7 stand-in on a port of its own
	public class clsOT7FileUploaderLibTests : IDisposable
	{
		/// <summary>
		/// Tests that need a wrong key change a copy of this one.
		/// </summary>
		static readonly byte[] Key = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
		readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string ReceivedFolder;
		readonly clsOT7Device Device;

		public clsOT7FileUploaderLibTests()
		{
			ReceivedFolder = Directory.CreateDirectory(Path.Combine(Folder, "received")).FullName;
			// Tests connect to Device.Port, not to the 0 given here.
			Device = new clsOT7Device(0, Key, ReceivedFolder);
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		string WriteFile(string Name, byte[] Data)
		{
			string path = Path.Combine(Folder, Name);
			File.WriteAllBytes(path, Data);
			return path;
		}

		static byte[] RandomBytes(int Len)
		{
			byte[] data = new byte[Len];
			// Seeding with the length gives the same data for a given size on every run.
			new Random(Len).NextBytes(data);
			return data;
		}

		/// <summary>
		/// Starts an upload and returns its reports as "Status nbr/total" once Disconnected is reported.
		/// The uploader reports Disconnected just before it lets go of its socket, so a refusal as AlreadyConnected is retried for a second.
		/// </summary>
		static List<string> Upload(clsOT7FileUploaderLib Uploader, int Port, byte[] ControllerKey, string FileName, Func<string, bool> QuitAt = null, string Address = "127.0.0.1")
		{
			List<string> reports = new List<string>();
			ManualResetEvent disconnected = new ManualResetEvent(false);
			UpdateOT7ProgressDelegate progress = (enuOT7UpdateStatus Status, int nbr, int total, ref bool Quit) =>
			{
				string report = Status + " " + nbr + "/" + total;
				// The callback may run on another thread, so the list is only touched under its
				// lock, and a copy is returned.
				lock (reports)
					reports.Add(report);
				// Setting the ref parameter Quit is how a test ends an upload from inside the
				// callback.
				if (null != QuitAt && QuitAt(report))
					Quit = true;
				if (Status == enuOT7UpdateStatus.Disconnected)
					disconnected.Set();
			};

			enuUpdateResult result = enuUpdateResult.AlreadyConnected;
			// Repeats UpdateOT7 for up to 1000 ms while it answers AlreadyConnected; any other
			// answer but Started then fails the test.
			SpinWait.SpinUntil(() => (result = Uploader.UpdateOT7(Address, (ushort)Port, ControllerKey, FileName, progress)) != enuUpdateResult.AlreadyConnected, 1000);
			Assert.Equal(enuUpdateResult.Started, result);
			Assert.True(disconnected.WaitOne(40000), "Disconnected is not reported");
			lock (reports)
				return new List<string>(reports);
		}

		[Fact]
		public void UploadsAPlainFileBlockByBlock()
		{
			string file = WriteFile("data.bin", RandomBytes(2500));

			List<string> reports = Upload(new clsOT7FileUploaderLib(), Device.Port, Key, file);

			// 2500 bytes give a total of 3, so each Progress report counts one block, and
			// Connecting and Connected already carry nbr 1 and the total.
			Assert.Equal(new[] { "Connecting 1/3", "Connected 1/3", "Progress 1/3", "Progress 2/3", "Progress 3/3", "Disconnected 3/3" }, reports);
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(ReceivedFolder, "data.bin")));
			// The upload has closed the file
			File.WriteAllBytes(file, new byte[1]);
		}

		[Fact]
		public void UploadsAFirmwarePackageAsItsImageAndRefusesOneWithAWrongMD5()
		{
			byte[] payload = RandomBytes(1500);
			// The package is a 28-byte header before the payload: "OT7F", the type byte, the bytes
			// 1, 2, 0, the 16-byte MD5 of the payload and its length in four big-endian bytes,
			// here 0, 0, 5, 220 for 1500.
			byte[] header = new byte[] { (byte)'O', (byte)'T', (byte)'7', (byte)'F', (byte)enuUploadFileType.system_img, 1, 2, 0 }
				.Concat(MD5.Create().ComputeHash(payload))
				.Concat(new byte[] { 0, 0, 1500 >> 8, 1500 & 0xFF }).ToArray();
			string package = WriteFile("update.ot7f", header.Concat(payload).ToArray());

			// A host name is accepted in place of an address, and the 1500-byte payload goes as
			// two blocks.
			Assert.Equal("Disconnected 2/2", Upload(new clsOT7FileUploaderLib(), Device.Port, Key, package, null, "localhost").Last());
			// A system_img package arrives as system.img holding only the payload.
			Assert.Equal(payload, File.ReadAllBytes(Path.Combine(ReceivedFolder, "system.img")));

			// A package of type other is received under its own name, the header left out as well
			header[4] = (byte)enuUploadFileType.other;
			string other = WriteFile("other.ot7f", header.Concat(payload).ToArray());
			Upload(new clsOT7FileUploaderLib(), Device.Port, Key, other);
			Assert.Equal(payload, File.ReadAllBytes(Path.Combine(ReceivedFolder, "other.ot7f")));

			// Index 8 is the first MD5 byte, so the stored hash no longer matches the payload and
			// UpdateOT7 refuses the package at once.
			header[8] ^= 0xFF;
			WriteFile("update.ot7f", header.Concat(payload).ToArray());
			Assert.Equal(enuUpdateResult.UnableToOpenFile, new clsOT7FileUploaderLib().UpdateOT7("127.0.0.1", (ushort)Device.Port, Key, package, null));
			// The refusal has closed the file
			File.WriteAllBytes(package, payload);
		}

		[Fact]
		public void ReportsAWrongKeyThenUploadsWithTheRightOne()
		{
			string file = WriteFile("data.bin", RandomBytes(100));
			byte[] wrongKey = (byte[])Key.Clone();
			// Flipping one bit of the first byte is enough for the device to answer InvalidKey.
			wrongKey[0] ^= 1;
			clsOT7FileUploaderLib uploader = new clsOT7FileUploaderLib();

			Assert.Equal(new[] { "Connecting 1/1", "Connected 1/1", "InvalidKey 1/1", "Disconnected 1/1" }, Upload(uploader, Device.Port, wrongKey, file));
			Assert.False(File.Exists(Path.Combine(ReceivedFolder, "data.bin")));

			Upload(uploader, Device.Port, Key, file);
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(ReceivedFolder, "data.bin")));
		}

		[Fact]
		public void QuitInTheProgressCallbackEndsTheUpload()
		{
			string file = WriteFile("data.bin", RandomBytes(5000));

			// Quit is set on the first Progress report, so no second block is sent and
			// Disconnected follows with nbr still 1.
			List<string> reports = Upload(new clsOT7FileUploaderLib(), Device.Port, Key, file, r => r == "Progress 1/5");

			Assert.Equal(new[] { "Connecting 1/5", "Connected 1/5", "Progress 1/5", "Disconnected 1/5" }, reports);
		}

		[Fact]
		public void RefusesAShortKeyAMissingFileAndASecondUpload()
		{
			string file = WriteFile("data.bin", RandomBytes(100));
			clsOT7FileUploaderLib uploader = new clsOT7FileUploaderLib();
			enuUpdateResult second = enuUpdateResult.Started;

			// A 15-byte key is refused as UnableToConnect, not by an exception.
			Assert.Equal(enuUpdateResult.UnableToConnect, uploader.UpdateOT7("127.0.0.1", (ushort)Device.Port, new byte[15], file, null));
			Assert.Equal(enuUpdateResult.UnableToOpenFile, uploader.UpdateOT7("127.0.0.1", (ushort)Device.Port, Key, Path.Combine(Folder, "missing.bin"), null));
			Upload(uploader, Device.Port, Key, file, r =>
			{
				// This runs inside the callback while the first upload is connected, so the second
				// call must answer AlreadyConnected.
				if (r.StartsWith("Connected"))
					second = uploader.UpdateOT7("127.0.0.1", (ushort)Device.Port, Key, file, null);
				return false;
			});
			Assert.Equal(enuUpdateResult.AlreadyConnected, second);
		}

		[Fact]
		public void ReportsAPeerThatIsNoOT7AndOneThatNeverSpeaks()
		{
			string file = WriteFile("data.bin", RandomBytes(100));
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			int port = ((IPEndPoint)peer.LocalEndpoint).Port;
			// The listener accepts once and sends a 14-byte greeting without the OT7 prefix, which
			// the uploader reports as UnexpectedError.
			peer.AcceptTcpClientAsync().ContinueWith(t => t.Result.GetStream().Write(Encoding.ASCII.GetBytes("SSH-2.0-peer\r\n"), 0, 14));

			Assert.Equal(new[] { "Connecting 1/1", "Connected 1/1", "UnexpectedError 1/1", "Disconnected 1/1" }, Upload(new clsOT7FileUploaderLib(), port, Key, file));
			// The next connection waits in the backlog and is never spoken to: the keepalive times out
			Assert.Equal(new[] { "Connecting 1/1", "Connected 1/1", "UnableToConnect 1/1", "Disconnected 1/1" }, Upload(new clsOT7FileUploaderLib(), port, Key, file).Take(4));
			peer.Stop();
		}

		/// <summary>
		/// Starts a peer that sends its session ID and an ACK at once, whatever the key, then ends the connection as End does, and returns its port
		/// </summary>
		static int Peer(Action<Socket> End)
		{
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			peer.AcceptSocketAsync().ContinueWith(t =>
			{
				using (Socket s = t.Result)
				{
					// Each message is "OT7" and a type byte; the SessionID carries five more
					// bytes, and the ACK follows without waiting for the key.
					s.Send(new byte[] { (byte)'O', (byte)'T', (byte)'7', (byte)ot7MsgType.SessionID, 1, 2, 3, 4, 5, (byte)'O', (byte)'T', (byte)'7', (byte)ot7MsgType.ACK });
					End(s);
				}
				peer.Stop();
			});
			// Port 0 lets the system choose, so the port is read only after Start.
			return ((IPEndPoint)peer.LocalEndpoint).Port;
		}

		[Fact]
		public void ReportsAnOT7ThatResetsClosesOrRefusesABlock()
		{
			string file = WriteFile("data.bin", RandomBytes(2500));

			// A reset before the key is sent: the uploader waits at Connected for it
			ManualResetEvent reset = new ManualResetEvent(false);
			// A linger time of 0 makes Close reset the connection. The callback holds the uploader
			// at Connected until that reset has happened, and sets Quit only if 5 s pass without
			// it, so Disconnected alone is expected with no error report.
			Assert.Equal(new[] { "Connecting 1/3", "Connected 1/3", "Disconnected 1/3" },
				Upload(new clsOT7FileUploaderLib(), Peer(s => { s.LingerState = new LingerOption(true, 0); s.Close(); reset.Set(); }), Key, file, r => r.StartsWith("Connected") && !reset.WaitOne(5000)));
			// A close after the key, during the upload
			Assert.Equal(new[] { "Connecting 1/3", "Connected 1/3", "Progress 1/3", "SocketClosed 1/3", "Disconnected 1/3" },
				Upload(new clsOT7FileUploaderLib(), Peer(s => s.Receive(new byte[20])), Key, file));
			// A NAK for a block
			Assert.Equal(new[] { "Connecting 1/3", "Connected 1/3", "Progress 1/3", "CommError 1/3", "Disconnected 1/3" },
				Upload(new clsOT7FileUploaderLib(), Peer(s => { s.Receive(new byte[20]); s.Send(new byte[] { (byte)'O', (byte)'T', (byte)'7', (byte)ot7MsgType.NAK }); s.Receive(new byte[1]); }), Key, file));
		}

		[Fact]
		public void TellsAnIPAddressFromAHostNameAndConvertsIt()
		{
			Assert.True(IsIPAddress("127.0.0.1"));
			Assert.False(IsIPAddress("localhost"));
			Assert.Equal(0x04030201u, IPAddressToLong("1.2.3.4"));
		}
	}
}
