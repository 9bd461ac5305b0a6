/*
 * Reads and writes a versioned binary profile file, and separately runs a byte sequence as native
 * code through CpuID.Invoke. BinaryFileWriter and BinaryFileReader store each value in
 * BitConverter's byte order, and each string as an Int32 byte count followed by UTF-8 bytes.
 * ProfileManager.Read takes a leading version number and passes it to every Profile and Server.
 * Their Read and Write methods check the same thresholds in the same order, so a file read at one
 * version is written back at that version. Favorite-server edits apply to every loaded profile,
 * and Save then rewrites the whole structure.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace cRPGLauncher {
	public static class CpuID {
		[Flags]
		private enum AllocationType : uint {
			COMMIT = 0x1000,
			RESERVE = 0x2000,
			RESET = 0x80000,
			LARGE_PAGES = 0x20000000,
			PHYSICAL = 0x400000,
			TOP_DOWN = 0x100000,
			WRITE_WATCH = 0x200000,
		}

		[Flags]
		private enum MemoryProtection : uint {
			EXECUTE = 0x0010,
			EXECUTE_READ = 0x0020,
			EXECUTE_READWRITE = 0x0040,
			EXECUTE_WRITECOPY = 0x0080,
			NOACCESS = 0x0001,
			READONLY = 0x0002,
			READWRITE = 0x0004,
			WRITECOPY = 0x0008,
			GUARD_Modifierflag = 0x0100,
			NOCACHE_Modifierflag = 0x0200,
			WRITECOMBINE_Modifierflag = 0x0400
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void CpuIDDelegate(int level, byte[] buffer);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize,
			AllocationType flAllocationType, MemoryProtection flProtect);

		[System.Runtime.InteropServices.DllImport("kernel32")]
		private static extern bool VirtualFree(IntPtr lpAddress, uint dwSize, uint dwFreeType);
		
		/// <summary>
		/// Copies the byte array into a new read-write-execute allocation and wraps it as a cdecl
		/// delegate taking the level and a 16-byte buffer. It returns whatever the native code
		/// leaves in that buffer. The outer finally releases the allocation even if the call
		/// throws, and the inner finally unpins the buffer.
		/// </summary>
		public static byte[] Invoke(int level) {
			var ptr = IntPtr.Zero;
			try {
				var code = new byte[] { 0x55, 0x8B, 0xEC, 0x53, 0x57, 0x8B, 0x45, 0x08, 0x0F, 0xA2, 0x8B, 0x7D, 0x0C, 0x89, 0x07, 0x89, 0x5F, 0x04, 0x89, 0x4F, 0x08, 0x89, 0x57, 0x0C, 0x5F, 0x5B, 0x8B, 0xE5, 0x5D, 0xC3 };
				// The allocation is exactly code.Length bytes, reserved and committed in a single
				// call.
				ptr = VirtualAlloc(IntPtr.Zero, new UIntPtr((uint)code.Length), AllocationType.COMMIT | AllocationType.RESERVE, MemoryProtection.EXECUTE_READWRITE);
				Marshal.Copy(code, 0, ptr, code.Length);
				var function = (CpuIDDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(CpuIDDelegate));
				// default(GCHandle) marks that no pin was taken, so the finally frees only a
				// handle that Alloc actually produced.
				var handle = default(GCHandle);
				try {
					var buffer = new byte[16];
					// Pinning stops the garbage collector from moving the array while native code
					// writes into it.
					handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
					function(level, buffer);
					return buffer;
				} finally {
					if (handle != default(GCHandle))
						handle.Free();
				}

			} finally {
				if (ptr != IntPtr.Zero) {
					VirtualFree(ptr, 0, 0x8000);
					ptr = IntPtr.Zero;
				}
			}
		}
	}

	/// <summary>
	/// Creates or truncates the target file and appends values in call order. Nothing frames the
	/// data except the length prefix on strings, so a reader must call the matching methods in the
	/// same order.
	/// </summary>
	public class BinaryFileWriter {
		private FileStream _stream;
		public BinaryFileWriter(string file) {
			_stream = new FileStream(file, FileMode.Create);
		}

		private void WriteBytes(byte[] value, int count) {
			_stream.Write(value, 0, count);
		}

		/// <summary>
		/// A bool becomes one byte: 1 for true and 0 for false.
		/// </summary>
		public void Bool(bool value) { WriteBytes(BitConverter.GetBytes(value), 1); }
		public void Int32(int value) { WriteBytes(BitConverter.GetBytes(value), 4); }
		public void UInt32(uint value) { WriteBytes(BitConverter.GetBytes(value), 4); }
		public void Int64(long value) { WriteBytes(BitConverter.GetBytes(value), 8); }
		public void UInt64(ulong value) { WriteBytes(BitConverter.GetBytes(value), 8); }
		public void Float(float value) { WriteBytes(BitConverter.GetBytes(value), 4); }
		public void Double(double value) { WriteBytes(BitConverter.GetBytes(value), 8); }

		/// <summary>
		/// Example: "hé" encodes to 3 UTF-8 bytes, so the output is the Int32 3 followed by those
		/// bytes. The prefix counts bytes, not characters.
		/// </summary>
		public void String(string value) {
			var bytes = Encoding.UTF8.GetBytes(value);
			Int32(bytes.Length);
			WriteBytes(bytes, bytes.Length);
		}

		public void Close(bool assertEmpty = true) {
			_stream.Close();
		}

	};

	/// <summary>
	/// Opens an existing file and consumes it strictly in order, so each typed read must match the
	/// writer's call at the same position.
	/// </summary>
	public class BinaryFileReader {
		private FileStream _stream;
		public BinaryFileReader(string file) {
			_stream = new FileStream(file, FileMode.Open);
		}

		/// <summary>
		/// Fail always throws, so callers continue only when the value matched.
		/// </summary>
		private void Fail(object expected, object value) {
			throw new Exception(string.Format("Expected {0}, got {1}.", expected, value));
		}

		/// <summary>
		/// Any Read that returns fewer than count bytes throws EndOfStreamException; no second Read
		/// is attempted.
		/// </summary>
		private byte[] ReadBytes(int count) {
			var bytes = new byte[count];
			if (_stream.Read(bytes, 0, count) != count)
				throw new EndOfStreamException();
			return bytes;
		}

		public bool Bool() {
			var bytes = ReadBytes(1);
			// Only 0 and 1 are accepted; any other byte goes to Fail.
			if (bytes[0] < 0 || bytes[0] > 1)
				Fail("bool", bytes[0]);
			return bytes[0] != 0;
		}

		public Int32 Int32() { return BitConverter.ToInt32(ReadBytes(4), 0); }
		public UInt32 UInt32() { return BitConverter.ToUInt32(ReadBytes(4), 0); }
		public Int64 Int64() { return BitConverter.ToInt64(ReadBytes(8), 0); }
		public UInt64 UInt64() { return BitConverter.ToUInt64(ReadBytes(8), 0); }

		public float Float() { return BitConverter.ToSingle(ReadBytes(4), 0); }
		public double Double() { return BitConverter.ToDouble(ReadBytes(8), 0); }

		/// <summary>
		/// The Int32 prefix is a byte count, matching BinaryFileWriter.String. A negative size
		/// makes the array allocation throw.
		/// </summary>
		public string String() {
			var size = Int32();
			return Encoding.UTF8.GetString(ReadBytes(size));
		}

		/// <summary>
		/// AssertBool and AssertInt32 read one value and throw through Fail if it differs; the
		/// value is consumed either way.
		/// </summary>
		public void AssertBool(bool expected) {
			var value = Bool();
			if (value != expected)
				Fail(expected, value);
		}

		public void AssertInt32(int expected) {
			var value = Int32();
			if (value != expected)
				Fail(expected, value);
		}

		public void Close(bool assertEmpty = true) {
			// With assertEmpty, unread bytes after the last value are an error. The stream is left
			// open when this throws.
			if (assertEmpty && _stream.Position != _stream.Length)
				throw new Exception("Stream is not empty.");
			_stream.Close();
		}

	}

	/// <summary>
	/// Describes one server entry. Read and Write must stay in lockstep, because each optional
	/// field appears only above its version threshold and nothing in the stream marks which fields
	/// were written.
	/// </summary>
	class Server {
		private string _ip = "";
		private int _ping;
		private int _port;
		private string _name = "";
		private string _moduleName = "";
		private string _siteName = "";
		private string _gameTypeName = "";
		private int _siteNo;
		private ulong _steamId;
		private int _missionTemplateNo;
		private int _numPlayers;
		private int _maxNumPlayers;
		private int _passworded;
		private int _dedicated;

		private int _gameVersion;
		private int _moduleVersion;
		private int _lastTryTime;
		private int _numTries;

		/// <summary>
		/// Module settings are stored as a counted list of Int32 values.
		/// </summary>
		private System.Collections.Generic.List<int> _moduleSettings = new System.Collections.Generic.List<int>();


		public void Read(BinaryFileReader r, int version) {
			_ip = r.String();
			_ping = r.Int32();
			_port = r.Int32();
			_siteNo = r.Int32();
			// Example: at version 8 the UInt64 sits between the site number and the mission
			// template number. At version 7 it is absent, and _steamId keeps its previous value.
			if (version > 7) _steamId = r.UInt64();
			_missionTemplateNo = r.Int32();
			_name = r.String();
			_moduleName = r.String();
			_siteName = r.String();
			_gameTypeName = r.String();
			_numPlayers = r.Int32();
			_maxNumPlayers = r.Int32();
			_passworded = r.Int32();
			_dedicated = r.Int32();
			if (version > 4) {
				_gameVersion = r.Int32();
				_moduleVersion = r.Int32();
			}
			// The thresholds are not in ascending order in the stream: the fields gated above 9
			// come before the list gated above 3. Write must keep the same placement.
			if (version > 9) {
				_lastTryTime = r.Int32();
				_numTries = r.Int32();
			}
			if (version > 3) {
				// Clearing first stops a repeated Read on the same object from appending to old
				// settings.
				_moduleSettings.Clear();
				var count = r.Int32();
				for (var i = 0; i < count; ++i)
					_moduleSettings.Add(r.Int32());
			}
		}

		public void Write(BinaryFileWriter w, int version) {
			w.String(_ip);
			w.Int32(_ping);
			w.Int32(_port);
			w.Int32(_siteNo);
			if (version > 7) w.UInt64(_steamId);
			w.Int32(_missionTemplateNo);
			w.String(_name);
			w.String(_moduleName);
			w.String(_siteName);
			w.String(_gameTypeName);
			w.Int32(_numPlayers);
			w.Int32(_maxNumPlayers);
			w.Int32(_passworded);
			w.Int32(_dedicated);
			if (version > 4) {
				w.Int32(_gameVersion);
				w.Int32(_moduleVersion);
			}
			if (version > 9) {
				w.Int32(_lastTryTime);
				w.Int32(_numTries);
			}
			if (version > 3) {
				w.Int32(_moduleSettings.Count);
				foreach (var setting in _moduleSettings) {
					w.Int32(setting);
				}
			}
		}

		public string Ip {
			get {
				return _ip;
			}
			set {
				_ip = value;
			}
		}
		public int Port {
			get {
				return _port;
			}
			set {
				_port = value;
			}
		}
	}


	/// <summary>
	/// Describes one profile with two server lists and a block of filter values, all gated by the
	/// file version passed in.
	/// </summary>
	class Profile {
		private string _name = "";
		private int _gender;
		private int _bannerNo;
		private ulong _faceKey1;
		private ulong _faceKey2;
		private ulong _faceKey3;
		private ulong _faceKey4;

		private System.Collections.Generic.List<Server> _favoriteServers = new System.Collections.Generic.List<Server>();
		private System.Collections.Generic.List<Server> _listedServers = new System.Collections.Generic.List<Server>();

		private int _serverListType;

		private int _filterServers;
		private int _filterPlayerCount;
		private int _filterPassword;
		private int _filterPing;
		private int _filterGameType;
		private int _filterVersion;

		/// <summary>
		/// The version gates mirror Write field for field. Gender and banner number exist only from
		/// versions 6 and 7, while the four face keys are read at every version.
		/// </summary>
		public void Read(BinaryFileReader r, int version) {
			_name = r.String();
			if (version > 5) _gender = r.Int32();
			if (version > 6) _bannerNo = r.Int32();
			_faceKey1 = r.UInt64();
			_faceKey2 = r.UInt64();
			_faceKey3 = r.UInt64();
			_faceKey4 = r.UInt64();
			// Favorites exist above version 1 and listed servers above version 2. Each Server is
			// read with the same file version.
			if (version > 1) {
				_favoriteServers.Clear();
				var count = r.Int32();
				for (var i = 0; i < count; ++i) {
					var server = new Server();
					server.Read(r, version);
					_favoriteServers.Add(server);
				}
			}
			if (version > 2) {
				_listedServers.Clear();
				_serverListType = r.Int32();
				var count = r.Int32();
				for (var i = 0; i < count; ++i) {
					var server = new Server();
					server.Read(r, version);
					_listedServers.Add(server);
				}
			}
			if (version > 8) {
				_filterServers = r.Int32();
				_filterPlayerCount = r.Int32();
				// Two Int32 slots in the filter block are read and discarded. Write fills those
				// positions with 0, so the block keeps its eight-value layout.
				r.Int32();
				_filterPassword = r.Int32();
				r.Int32();
				_filterPing = r.Int32();
				_filterGameType = r.Int32();
				_filterVersion = r.Int32();
			}
		}

		public void Write(BinaryFileWriter w, int version) {
			w.String(_name);
			if (version > 5) w.Int32(_gender);
			if (version > 6) w.Int32(_bannerNo);
			w.UInt64(_faceKey1);
			w.UInt64(_faceKey2);
			w.UInt64(_faceKey3);
			w.UInt64(_faceKey4);
			if (version > 1) {
				w.Int32(_favoriteServers.Count);
				foreach (var server in _favoriteServers) {
					server.Write(w, version);
				}
			}
			if (version > 2) {
				w.Int32(_serverListType);
				w.Int32(_listedServers.Count);
				foreach (var server in _listedServers) {
					server.Write(w, version);
				}
			}
			if (version > 8) {
				w.Int32(_filterServers);
				w.Int32(_filterPlayerCount);
				w.Int32(0);
				w.Int32(_filterPassword);
				w.Int32(0);
				w.Int32(_filterPing);
				w.Int32(_filterGameType);
				w.Int32(_filterVersion);
			}
		}

		/// <summary>
		/// Adds the entry without checking whether the same ip and port are already a favorite.
		/// </summary>
		public void AddFavoriteServer(string ip, int port) {
			_favoriteServers.Add(new Server { Ip = ip, Port = port });
		}

		/// <summary>
		/// If the new ip and port are already a favorite, every entry matching the old pair is
		/// removed so no duplicate appears; otherwise every matching entry is updated in place.
		/// Example: with favorites A and B, replacing A with B removes A and leaves one B, while
		/// replacing A with C turns A into C.
		/// </summary>
		public void ReplaceFavoriteServer(string oldIp, int oldPort, string newIp, int newPort) {
			var contains = false;
			foreach (var favoriteServer in _favoriteServers) {
				if (favoriteServer.Ip == newIp && favoriteServer.Port == newPort) {
					contains = true;
					break;
				}
			}

			if (contains) {
				// Iterating backwards keeps the remaining indices valid while RemoveAt shifts
				// later entries down.
				for (var i = _favoriteServers.Count - 1; i >= 0; --i) {
					if (_favoriteServers[i].Ip == oldIp && _favoriteServers[i].Port == oldPort) {
						_favoriteServers.RemoveAt(i);
					}
				}
			} else {
				foreach (var favoriteServer in _favoriteServers) {
					if (favoriteServer.Ip == oldIp && favoriteServer.Port == oldPort) {
						favoriteServer.Ip = newIp;
						favoriteServer.Port = newPort;
					}
				}
			}
		}
	}

	/// <summary>
	/// Holds the file's version, the selected profile index and all profiles. Write reuses the
	/// version Read found, so Read or Load must run before Write, Save or the favorite methods,
	/// which otherwise find _profiles null.
	/// </summary>
	class ProfileManager {
		private int _version;
		private int _profileNo;
		private System.Collections.Generic.List<Profile> _profiles;

		public void Read(BinaryFileReader r) {
			// Resetting first means a failed read leaves only the profiles finished before the
			// failure, not those from an earlier load.
			_profileNo = -1;
			_profiles = new System.Collections.Generic.List<Profile>();
			_version = r.Int32();
			_profileNo = r.Int32();
			var count = r.Int32();
			for (var i = 0; i < count; ++i) {
				var profile = new Profile();
				profile.Read(r, _version);
				_profiles.Add(profile);
			}
		}

		public void Write(BinaryFileWriter w) {
			w.Int32(_version);
			w.Int32(_profileNo);
			w.Int32(_profiles.Count);
			foreach (var profile in _profiles) {
				profile.Write(w, _version);
			}
		}

		public void AddFavoriteServer(string ip, int port) {
			foreach (var profile in _profiles) {
				profile.AddFavoriteServer(ip, port);
			}
		}

		public void ReplaceFavoriteServer(string oldIp, int oldPort, string newIp, int newPort) {
			foreach (var profile in _profiles) {
				profile.ReplaceFavoriteServer(oldIp, oldPort, newIp, newPort);
			}
		}

		/// <summary>
		/// Close() requires that the whole file was consumed. The finally then closes without that
		/// check, which also covers an exception from Read or from the check itself.
		/// </summary>
		public void Load(string path) {
			var r = new BinaryFileReader(path);
			try {
				Read(r);
				r.Close();
			} finally {
				r.Close(false);
			}
		}

		/// <summary>
		/// FileMode.Create truncates an existing file before anything is written.
		/// </summary>
		public void Save(string path) {
			var w = new BinaryFileWriter(path);
			Write(w);
			w.Close();
		}
	}
}
