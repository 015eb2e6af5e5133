/*
 * Reads an address, a port, a 32-hex-digit key and a file path from the command line, starts an
 * upload with UpdateOT7 and prints each progress report. When the upload has started, the main
 * thread waits on an event that the callback sets on Disconnected, so the process stays alive
 * while reports still arrive.
 */
using System;
using System.Linq;
using System.Threading;
using OT7FileUploaderLib;

namespace OT7Upload
{
	// Uploads a file or an .ot7f firmware package to an OT7 and prints each progress report
	class OT7Upload
	{
		static void Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.WriteLine("usage: OT7Upload <address> <port> <controller key: 32 hex digits> <file>");
				return;
			}
			// Each byte comes from two hex digits, so "0a0b..." gives 0x0A, 0x0B and so on. A
			// string shorter than 32 digits makes Substring throw.
			byte[] key = Enumerable.Range(0, 16).Select(i => Convert.ToByte(args[2].Substring(2 * i, 2), 16)).ToArray();
			ManualResetEvent disconnected = new ManualResetEvent(false);

			clsOT7FileUploaderLib uploader = new clsOT7FileUploaderLib();
			clsOT7FileUploaderLib.enuUpdateResult result = uploader.UpdateOT7(args[0], ushort.Parse(args[1]), key, args[3],
				(clsOT7FileUploaderLib.enuOT7UpdateStatus Status, int nbr, int total, ref bool Quit) =>
				{
					Console.WriteLine("{0} {1}/{2}", Status, nbr, total);
					if (Status == clsOT7FileUploaderLib.enuOT7UpdateStatus.Disconnected)
						disconnected.Set();
				});

			if (result != clsOT7FileUploaderLib.enuUpdateResult.Started)
				Console.WriteLine(result);
			else
				disconnected.WaitOne();
		}
	}
}
