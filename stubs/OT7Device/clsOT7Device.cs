// Stand-in for the OT7 device, which is hardware that can't be had here. It listens on 127.0.0.1 only
// and serves each connection with the device's side of the upload protocol of clsOT7FileUploaderLib:
// session ID, check of the encrypted session key, then file blocks written to a folder, each acknowledged.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OT7Device
{
	public class clsOT7Device
	{
		// Message types
		const byte NAK = 0;
		const byte ACK = 1;
		const byte SessionID = 2;
		const byte FileBlock = 4;

		private TcpListener Listener;
		private byte[] ControllerKey;
		private string Folder;

		public int Port { get { return ((IPEndPoint)Listener.LocalEndpoint).Port; } }

		public clsOT7Device(int Port, byte[] ControllerKey, string Folder)
		{
			this.ControllerKey = ControllerKey;
			this.Folder = Folder;
			Listener = new TcpListener(IPAddress.Loopback, Port);
			Listener.Start();
			Thread listenThread = new Thread(Listen);
			listenThread.IsBackground = true;
			listenThread.Start();
		}

		public static void Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("usage: OT7Device <port> <controller key: 32 hex digits> <folder>");
				return;
			}
			byte[] key = Enumerable.Range(0, 16).Select(i => Convert.ToByte(args[1].Substring(2 * i, 2), 16)).ToArray();
			clsOT7Device device = new clsOT7Device(int.Parse(args[0]), key, args[2]);
			Console.WriteLine("OT7 stand-in listening on 127.0.0.1:" + device.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Serves one connection after the other
		/// </summary>
		private void Listen()
		{
			while (true)
			{
				using (TcpClient client = Listener.AcceptTcpClient())
				{
					try
					{
						Serve(client.GetStream());
					}
					catch (IOException)
					{
						// The uploader has closed the connection
					}
				}
			}
		}

		private void Serve(NetworkStream stream)
		{
			// Send the session ID with 5 random session bytes
			byte[] session = new byte[5];
			new RNGCryptoServiceProvider().GetBytes(session);
			stream.Write(new byte[] { (byte)'O', (byte)'T', (byte)'7', SessionID }.Concat(session).ToArray(), 0, 9);

			// The session key is the controller key with its last 5 bytes XORed with the session bytes
			byte[] answer = Read(stream, 20);
			byte[] sessionKey = (byte[])ControllerKey.Clone();
			for (int i = 0; i < session.Length; i++)
				sessionKey[11 + i] ^= session[i];

			byte[] decrypted;
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				decrypted = aes.CreateDecryptor(sessionKey, null).TransformFinalBlock(answer, 4, 16);
			}
			if (!decrypted.Take(session.Length).SequenceEqual(session))
			{
				Reply(stream, NAK);
				return;
			}
			Reply(stream, ACK);

			// File blocks: length, block number, block count, MD5, name length, name, data
			while (true)
			{
				byte[] header = Read(stream, 8);
				if (header[3] != FileBlock)
					return;
				byte[] packet = Read(stream, BigEndian(header, 4));
				int blockNum = BigEndian(packet, 0);
				int blockCount = BigEndian(packet, 4);
				int nameLen = packet[24];
				string name = Encoding.ASCII.GetString(packet, 25, nameLen);
				string path = Path.Combine(Folder, name);

				using (FileStream file = new FileStream(path, blockNum == 1 ? FileMode.Create : FileMode.Append))
					file.Write(packet, 25 + nameLen, packet.Length - 25 - nameLen);

				if (blockNum >= blockCount)
				{
					bool md5Match = MD5.Create().ComputeHash(File.ReadAllBytes(path)).SequenceEqual(packet.Skip(8).Take(16));
					Console.WriteLine("{0}: {1} bytes, MD5 {2}", name, new FileInfo(path).Length, md5Match ? "matches" : "does not match");
				}
				Reply(stream, ACK);
			}
		}

		private static void Reply(NetworkStream stream, byte MsgType)
		{
			stream.Write(new byte[] { (byte)'O', (byte)'T', (byte)'7', MsgType }, 0, 4);
		}

		private static int BigEndian(byte[] Buff, int Offset)
		{
			return Buff[Offset] << 24 | Buff[Offset + 1] << 16 | Buff[Offset + 2] << 8 | Buff[Offset + 3];
		}

		/// <summary>
		/// Reads exactly Len bytes, throws IOException when the connection closes first
		/// </summary>
		private static byte[] Read(NetworkStream stream, int Len)
		{
			byte[] buff = new byte[Len];
			for (int got = 0, n; got < Len; got += n)
				if (0 == (n = stream.Read(buff, got, Len - got)))
					throw new IOException("Connection closed");
			return buff;
		}
	}
}
