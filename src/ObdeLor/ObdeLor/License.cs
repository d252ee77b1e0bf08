/*
 * Restricts selected methods to machines holding a valid per-device license. LoadDeviceLicense
 * reads a JSON license from the given path, or else from any *.dlic2 file in the current
 * directory. It decrypts the license's hash field with a key derived from its text and a hashed
 * device ID, verifies that against the embedded RSA public key, and turns the function mask into
 * 128 bits. It then fills BoolRF.brainFuck with a fixed result for every method tagged with
 * LicenseOrBlock or LicenseOrSlow. On entry, those aspects read that dictionary. Unlicensed
 * methods are slowed, get an argument replaced, or are blocked once X.watch.ElapsedMsFromStart
 * passes a threshold.
 */
using FundamentalLib;
using MethodBoundaryAspect.Fody.Attributes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
namespace ObdeLor
{
    /// <summary>
    /// Lets the write into arg.Arguments in OnEntry change what the woven method receives.
    /// </summary>
    [AllowChangingInputArguments]
	public class LicenseOrSlowAttribute : OnMethodBoundaryAspect
	{
		/// <summary>
		/// Calls the stored function, stores the successor it returns back under the method, and
		/// reports its boolean. A method with no entry, for example before any license has loaded,
		/// counts as unlicensed.
		/// </summary>
		internal static bool Licensed(MethodBase method)
		{
			if (License.BoolRF.brainFuck.TryGetValue(method, out var value))
			{
				var item = value!.func!();
				License.BoolRF.brainFuck[method] = item.Item2;
				if (item.Item1)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Before the threshold an unlicensed call runs normally. Past it, the call either has one
		/// argument overwritten or sleeps first.
		/// </summary>
		public override void OnEntry(MethodExecutionArgs arg)
		{
			if (Licensed(arg.Method))
			{
				return;
			}
			// Without a SlowAttribute the defaults apply: a 3600000 ms threshold, a 500 ms sleep
			// and index -1, which selects the sleep branch.
			SlowAttribute customAttribute = arg.Method.GetCustomAttribute<SlowAttribute>() ?? new SlowAttribute();
			if (X.watch.ElapsedMsFromStart > customAttribute.timeout)
			{
				// A non-negative index replaces that argument with OnBadLicenseArg, which is null
				// unless set, and skips the sleep.
				if (customAttribute.OnBadLicenseArgI >= 0)
				{
					arg.Arguments[customAttribute.OnBadLicenseArgI] = customAttribute.OnBadLicenseArg;
				}
				else
				{
					Thread.Sleep(customAttribute.OnBadLicenseSleepTime);
				}
			}
		}
	}
	public class LicenseOrBlockAttribute : OnMethodBoundaryAspect
	{
		public override void OnEntry(MethodExecutionArgs arg)
		{
			if (LicenseOrSlowAttribute.Licensed(arg.Method))
			{
				return;
			}
			// With no LicenseDetailAttribute the trial lasts 60 minutes and the power level is 0.
			LicenseDetailAttribute customAttribute = arg.Method.GetCustomAttribute<LicenseDetailAttribute>() ?? new LicenseDetailAttribute();
			// The long literal makes the multiplication 64-bit, so large trialMinutes values
			// cannot wrap. The default 60 gives 3600000 ms.
			if (X.watch.ElapsedMsFromStart > customAttribute.trialMinutes * 60000L)
			{
				// The name in the message is the same lower-cased key that LoadDeviceLicense
				// hashes to choose this method's bits.
				string signature = License.GetSignature(arg.Method);
				License.OnMessage!("The trial of " + signature + " is over, please get a license!");
				throw new Exception("No license for " + signature + ", the call is blocked!");
			}
		}
	}
	public class SlowAttribute : Attribute
	{
		public int timeout = 3600000;
		public int OnBadLicenseSleepTime = 500;
		public object? OnBadLicenseArg = null;
		public int OnBadLicenseArgI = -1;
	}
	/// <summary>
	/// powerLevel is compared with the number after the last 'x' in Content. The default 0 lets a
	/// license of any power qualify.
	/// </summary>
	public sealed class LicenseDetailAttribute : Attribute
	{
		public int powerLevel;
		public int trialMinutes = 60;
	}
	/// <summary>
	/// A non-null name replaces the method name in GetSignature. Every method of the class then
	/// shares one signature and one licensing decision.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class Feature : Attribute
	{
		public string name;
	}
	public class License
	{
		/// <summary>
		/// Each call yields a value plus the RecursiveFunc to use next, and callers store that
		/// successor in place of the one they called.
		/// </summary>
		internal class RecursiveFunc<BVal, T> where T : RecursiveFunc<BVal, T>
		{
			public Func<(BVal, T)> func;
		}
		internal class StringRF : RecursiveFunc<string, StringRF>
		{
			public static Dictionary<MethodBase, StringRF?> brainFuck = new Dictionary<MethodBase, StringRF>();
		}
		internal class BoolRF : RecursiveFunc<bool, BoolRF>
		{
			/// <summary>
			/// Filled by LoadDeviceLicense and consumed by Licensed, keyed by the reflected method.
			/// </summary>
			public static Dictionary<MethodBase, BoolRF?> brainFuck = new Dictionary<MethodBase, BoolRF>();
		}
		public class LicenseData
		{
			public byte[] signature;
			public byte[] payload;
		}
		/// <summary>
		/// functions holds "hexmask&gt;label". hash holds AES-encrypted bytes that must decrypt to
		/// a SHA-256 hash signed with PKCS#1 padding.
		/// </summary>
		public class DeviceLicenseData
		{
			public string activator;
			public string functions;
			public byte[] signature;
			public byte[] hash;
		}
		public static class DiskSerial
		{
			/// <summary>
			/// Field layouts passed to DeviceIoControl, following the Win32 structures of the same
			/// names.
			/// </summary>
			private struct STORAGE_PROPERTY_QUERY
			{
				public int PropertyId;
				public int QueryType;
				public byte AdditionalParameters;
			}
			private struct DISK_EXTENT
			{
				public int DiskNumber;
				public long StartingOffset;
				public long ExtentLength;
			}

			private struct VOLUME_DISK_EXTENTS
			{
				public int NumberOfDiskExtents;
				public DISK_EXTENT Extents;
			}
			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			private static extern nint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

			[DllImport("kernel32.dll", SetLastError = true)]
			private static extern bool DeviceIoControl(nint hDevice, uint dwIoControlCode, nint lpInBuffer, int nInBufferSize, nint lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, nint lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			private static extern bool DeviceIoControl(nint hDevice, uint dwIoControlCode, ref STORAGE_PROPERTY_QUERY lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, nint lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			private static extern bool CloseHandle(nint hObject);

			private const uint GENERIC_READ = 2147483648u;

			private const uint FILE_SHARE_READ = 1u;

			private const uint FILE_SHARE_WRITE = 2u;

			private const uint OPEN_EXISTING = 3u;

			private const uint FILE_ATTRIBUTE_NORMAL = 128u;

			private const uint IOCTL_STORAGE_QUERY_PROPERTY = 2954240u;

			private const int StorageDeviceProperty = 0;

			private const int PropertyStandardQuery = 0;

			private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 5636096u;

			/// <summary>
			/// The root of the Windows folder, such as "C:\", becomes the volume device "\\.\C:".
			/// That volume is mapped to its physical disk, whose serial is returned.
			/// </summary>
			public static string GetSystemDrivePhysicalSerial()
			{
				string pathRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
				int diskNumberFromVolume = GetDiskNumberFromVolume("\\\\.\\" + pathRoot.TrimEnd('\\'));
				if (diskNumberFromVolume < 0)
				{
					throw new IOException("Failed to map system volume to a physical drive.");
				}
				return GetPhysicalDriveSerial(diskNumberFromVolume);
			}

			private static int GetDiskNumberFromVolume(string volumePath)
			{
				nint handle = CreateFile(volumePath, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, nint.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, nint.Zero);
				// CreateFile reports failure as -1; zero is rejected as well.
				if (handle == nint.Zero || handle.ToInt64() == -1)
				{
					throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateFile on " + volumePath + " failed.");
				}
				try
				{
					// Leaves room for sixteen extents beyond the header, so the call also fits a
					// volume spread over several disks.
					int size = Marshal.SizeOf<VOLUME_DISK_EXTENTS>() + 16 * Marshal.SizeOf<DISK_EXTENT>();
					nint buffer = Marshal.AllocHGlobal(size);
					try
					{
						if (!DeviceIoControl(handle, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, nint.Zero, 0, buffer, size, out var _, nint.Zero))
						{
							throw new Win32Exception(Marshal.GetLastWin32Error(), "IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS failed.");
						}
						int extentCount = Marshal.ReadInt32(buffer, 0);
						if (extentCount <= 0)
						{
							return -1;
						}
						return Marshal.ReadInt32(buffer + 4, 0);
					}
					finally
					{
						Marshal.FreeHGlobal(buffer);
					}
				}
				finally
				{
					CloseHandle(handle);
				}
			}

			private static string GetPhysicalDriveSerial(int driveIndex)
			{
				string drivePath = $"\\\\.\\PhysicalDrive{driveIndex}";
				nint handle = CreateFile(drivePath, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, nint.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, nint.Zero);
				if (handle == nint.Zero || handle.ToInt64() == -1)
				{
					throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateFile on " + drivePath + " failed.");
				}
				try
				{
					STORAGE_PROPERTY_QUERY query = new STORAGE_PROPERTY_QUERY
					{
						PropertyId = StorageDeviceProperty,
						QueryType = PropertyStandardQuery,
						AdditionalParameters = 0
					};
					byte[] buffer = new byte[4096];
					if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(), buffer, buffer.Length, out var bytesReturned, nint.Zero))
					{
						throw new Win32Exception(Marshal.GetLastWin32Error(), "IOCTL_STORAGE_QUERY_PROPERTY failed.");
					}
					// 36 bytes is the fixed header of a storage device descriptor. Offset 24 in it
					// holds the byte offset of the serial string, or 0 when there is none.
					if (bytesReturned < 36)
					{
						throw new IOException("Descriptor too small.");
					}
					int offset = BitConverter.ToInt32(buffer, 24);
					string serial = ExtractNullTerminatedString(buffer, offset);
					if (!string.IsNullOrWhiteSpace(serial))
					{
						return serial.Trim();
					}
					// Reached when the offset is 0 or out of range, or the string is blank.
					return "Unknown";
				}
				finally
				{
					CloseHandle(handle);
				}
			}

			private static string? ExtractNullTerminatedString(byte[] buf, int offset)
			{
				if (offset <= 0 || offset >= buf.Length)
				{
					return null;
				}
				// Zero bytes at offset+1 and offset+3 are taken to mean UTF-16LE text, read up to
				// a double zero. For example 'A',0,'B',0,0,0 gives "AB". Otherwise the bytes are
				// read as ASCII up to the first zero.
				if (offset + 3 < buf.Length && buf[offset + 1] == 0 && buf[offset + 3] == 0)
				{
					int i = offset;
					while (i + 1 < buf.Length && (buf[i] != 0 || buf[i + 1] != 0))
					{
						i += 2;
					}
					int count = Math.Max(0, i - offset);
					string s = Encoding.Unicode.GetString(buf, offset, count);
					return CleanSerial(s);
				}
				int j = offset;
				while (j < buf.Length && buf[j] != 0)
				{
					j++;
				}
				int count2 = Math.Max(0, j - offset);
				string s2 = Encoding.ASCII.GetString(buf, offset, count2);
				return CleanSerial(s2);
			}

			/// <summary>
			/// Trims the string and drops control characters. Null or empty input is returned
			/// unchanged.
			/// </summary>
			private static string? CleanSerial(string? s)
			{
				if (string.IsNullOrEmpty(s))
				{
					return s;
				}
				StringBuilder stringBuilder = new StringBuilder(s.Length);
				string text = s.Trim();
				for (int i = 0; i < text.Length; i++)
				{
					char c = text[i];
					if (!char.IsControl(c))
					{
						stringBuilder.Append(c);
					}
				}
				return stringBuilder.ToString();
			}
		}
		/// <summary>
		/// Returned by GetDeviceID when no hardware serial is found or the computed ID is on the
		/// blacklist.
		/// </summary>
		public const string BAD_SERIAL = "1234567890ABCDEF";
		/// <summary>
		/// Only Modulus and Exponent are set, so rsaAlg can verify signatures but not create them.
		/// </summary>
		public static string publicKey = "{\"D\":null,\"DP\":null,\"DQ\":null,\"Exponent\":\"AQAB\",\"InverseQ\":null,\"Modulus\":\"toKCWPyXLtTQy0HBfdG+4tTLJac/H1OB2KUYQ+YLzUKMXYG7XYnJmW2W02tkdx2umpE1CSW97zwtOkgA3D2A0MU8sRWDg5nKIEVo7G6nWhCsoFz8w0DxfHHMCKbZkIEoOcbC1bWP3TJj2fz6uNyXpAGo8EU1rSYoMeZOGEIqP5hpK/S4A69Ou0JJimzUnUxxkKLqUTibC9+YP9XHLADiXUdgxOpts8GGzkM7cuF1lD2zTGFNQpYs/nqYywu/Xb0MgHOwuaTxisp8lFz+S07nwT31y1Q/zmscbaOvNOVj6rFm8D6UleheeyDWEN8Tft89RWVEFEF/WGUD2TQP56mGlQ==\",\"P\":null,\"Q\":null}";

		/// <summary>
		/// IncludeFields is required because RSAParameters exposes public fields, not properties.
		/// Its byte arrays are read from base64 strings.
		/// </summary>
		private static RSAParameters publicParams = JsonSerializer.Deserialize<RSAParameters>(publicKey, new JsonSerializerOptions
		{
			IncludeFields = true
		});
		public static RSA rsaAlg = RSA.Create();

		/// <summary>
		/// Device IDs listed here are replaced by BAD_SERIAL.
		/// </summary>
		private static string[] blacklist = new string[2] { "2FCBEA7A3FE34980", "0FBC1916FBD5E73E" };

		private static uint[] hddSBlack = new uint[1];

		/// <summary>
		/// Set on success to the path argument of LoadDeviceLicense.
		/// </summary>
		public static string LoadedLicensePath = "/";

		/// <summary>
		/// Uses contentRF once if a license load has set it, otherwise the declared slot, whose
		/// default chain yields "Trial". The successor goes into the slot and contentRF is cleared,
		/// so later reads keep the loaded value. For example, functions "…&gt;Pro" loaded at power
		/// 2 reads "Prox2".
		/// </summary>
		public static string Content
		{
			get
			{
				ref StringRF reference = ref FundamentalLib.Utilities.Statics<StringRF>.Declare(() => ContentOrDefault("Trial"));
				var x = contentRF?.func() ?? reference.func();
				var item = x.Item1;
				reference = x.Item2;
				contentRF = null;
				return item;
			}
		}
		/// <summary>
		/// Works like Content, but the value is the activator text and the fallback is "Unknown".
		/// </summary>
		public static string Source
		{
			get
			{
				ref StringRF reference = ref FundamentalLib.Utilities.Statics<StringRF>.Declare(() => SourceOrDefault("Unknown"));
				var next = sourceRF?.func() ?? reference.func();
				var item = next.Item1;
				reference = next.Item2;
				sourceRF = null;
				return item;
			}
		}

		private static StringRF contentRF;
		private static StringRF sourceRF;
		/// <summary>
		/// OnMessage receives licensing failures and OnInformation receives progress. Both start as
		/// defaultHandler and may be replaced.
		/// </summary>
		public static Action<string> OnMessage;

		public static Action<string> OnInformation;

		private static void defaultHandler(string str)
		{
			Console.ForegroundColor = ConsoleColor.Red;
			Console.WriteLine(str);
			Console.ResetColor();
		}

		/// <summary>
		/// The key must be imported here, before LoadDeviceLicense can call VerifyHash.
		/// </summary>
		static License()
		{
			Console.WriteLine("ObdeLor, Version=" + Calvanex.ObdeLorInfo);
			rsaAlg.ImportParameters(publicParams);
			OnMessage = defaultHandler;
			OnInformation = defaultHandler;
		}

		/// <summary>
		/// Scans only assemblies already loaded whose full name does not start with "System". When
		/// an assembly fails to load its types, the types it did load are kept.
		/// </summary>
		public static Type[] GetTypesFromCompany()
		{
			return (from p in AppDomain.CurrentDomain.GetAssemblies()
				where !p.FullName.StartsWith("System")
				select p).SelectMany(delegate(Assembly asm)
			{
				try
				{
					return asm.GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					return ex.Types;
				}
			}).ToArray();
		}

		/// <summary>
		/// The device ID is the first 8 bytes of SHA-1 over the UTF-8 hardware serial, written as
		/// 16 uppercase hex characters.
		/// </summary>
		public static string GetDeviceID()
		{
			return FundamentalLib.Utilities.Statics<string>.Declare(() =>
			{
				Console.WriteLine("Generating hardware fingerprint...");
				string hardwareSerial = GetHardwareSerial();
				if (hardwareSerial == null)
				{
					return BAD_SERIAL;
				}
				string item = string.Join("", (from p in SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(hardwareSerial))
					select $"{p:X2}").Take(8));
				if (!blacklist.Contains(item))
				{
					return item;
				}
				return BAD_SERIAL;
			});
		}

		/// <summary>
		/// Applies the same 8-byte SHA-1 truncation power times. Power 0 returns deviceId
		/// unchanged.
		/// </summary>
		public static string PowerUp(string deviceId, int power)
		{
			for (int i = 0; i < power; i++)
			{
				deviceId = string.Join("", (from p in SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(deviceId))
					select $"{p:X2}").Take(8));
			}
			return deviceId;
		}

		public static void LoadDeviceLicense(string path)
		{
			string deviceID = GetDeviceID();
			// Tries one decoded license at one power and returns false on any mismatch, so the
			// caller can try the next power.
			bool ActualLoadDeviceLicense(DeviceLicenseData json, int power)
			{
				byte[] array;
				using (AesManaged val = new AesManaged())
				{
					val.Mode = CipherMode.ECB;
					val.Padding = PaddingMode.Zeros;
					val.BlockSize = 128;
					val.KeySize = 256;
					// The key text is "activator:functions:poweredID", and the first 16 bytes of
					// its SHA-1 become the key passed to CreateDecryptor.
					string s = json.activator + ":" + json.functions + ":" + PowerUp(deviceID, power);
					AesManaged obj = val;
					byte[] array2 = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(s)).Take(16).ToArray();
					ReadOnlySpan<byte> readOnlySpan = "1234123412341234"u8;
					ICryptoTransform val2 = obj.CreateDecryptor(array2, readOnlySpan.ToArray());
					using MemoryStream memoryStream = new MemoryStream(json.hash);
					using CryptoStream cryptoStream = new CryptoStream(memoryStream, val2, CryptoStreamMode.Read);
					using MemoryStream memoryStream2 = new MemoryStream();
					cryptoStream.CopyTo(memoryStream2);
					array = memoryStream2.ToArray();
					// The decrypted bytes themselves are checked as the signed SHA-256 hash.
					if (!rsaAlg.VerifyHash(array, json.signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
					{
						return false;
					}
					SHA1 sHA = SHA1.Create();
					// The part before '>' is the hex mask. The part after it, with "x" and the
					// power appended, becomes Content.
					string text = json.functions.Split(new char[1] { '>' })[0];
					contentRF = ConstantString(json.functions.Split(new char[1] { '>' })[1] + $"x{power}");
					sourceRF = ConstantString(json.activator);
					BitArray bitArray = new BitArray(128);
					int num = 0;
					int num2 = 0;
					// Each hex byte is XORed with the matching decrypted byte and spread into
					// bits, least significant first. For example, "F0" against 0x0F gives 0xFF,
					// which sets eight bits. Fewer than 32 hex digits leave some bits false.
					while (num < text.Length / 2)
					{
						int num3 = Convert.ToInt32(string.Format("{0}{1}", text[num * 2], text[num * 2 + 1]), 16) ^ array[num];
						for (int i = 0; i < 8; i++)
						{
							bitArray[num2] = (num3 & (1 << i)) != 0;
							num2++;
						}
						num++;
					}
					// All 128 bits must be set, or this power is rejected.
					for (int j = 0; j < bitArray.Length; j++)
					{
						if (!bitArray[j])
						{
							return false;
						}
					}
					// This first read of Content moves the new contentRF chain into its slot, so
					// the Content reads below see the licensed value.
					OnInformation($"Valid license, content={Content}");
					MethodInfo[] array3 = FundamentalLib.Utilities.Statics<MethodInfo[]>.Declare(() => (from ct in GetTypesFromCompany()
						from cu in ct.GetMethods()
						where cu.GetCustomAttributes().Any((Attribute ch) => ch is LicenseOrBlockAttribute || ch is LicenseOrSlowAttribute)
						select cu).ToArray());
					HashSet<string> hashSet = new HashSet<string>();
					MethodInfo[] array4 = array3;
					foreach (MethodInfo methodInfo in array4)
					{
						string signature = GetSignature(methodInfo);
						LicenseDetailAttribute licenseDetailAttribute = methodInfo.GetCustomAttribute<LicenseDetailAttribute>() ?? new LicenseDetailAttribute();
						// Reads the power appended at the end of Content. "Prox2" gives 2, so a
						// method needing powerLevel 3 is skipped and its entry is left untouched.
						if (int.Parse(Content.Substring(Content.LastIndexOf('x') + 1)) < licenseDetailAttribute.powerLevel)
						{
							continue;
						}
						// The first four bytes of SHA-1 over the signature, read as an int.
						int num4 = BitConverter.ToInt32(sHA.ComputeHash(Encoding.UTF8.GetBytes(signature)), 0);
						// Each index is computed as hash times constant plus offset, cast to uint
						// so negative products still reduce to 0–127. For example, with num4 = 1
						// the first index is 488338 % 128 = 18.
						if (bitArray[(int)((uint)(num4 * 267431 + 220907) % 128u)] && bitArray[(int)((uint)(num4 * 167779 + 267431) % 128u)] && bitArray[(int)((uint)(num4 * 626009 + 167779) % 128u)] && bitArray[(int)((uint)(num4 * 331841 + 626009) % 128u)] && bitArray[(int)((uint)(num4 * 687977 + 331841) % 128u)] && bitArray[(int)((uint)(num4 * 673979 + 687977) % 128u)] && bitArray[(int)((uint)(num4 * 922463 + 673979) % 128u)] && bitArray[(int)((uint)(num4 * 220907 + 922463) % 128u)])
						{
							// A constant chain, so every later Licensed call gives the same
							// answer.
							BoolRF.brainFuck![methodInfo] = ConstantBool(true);
							hashSet.Add(signature);
						}
						else
						{
							BoolRF.brainFuck![methodInfo] = ConstantBool(false);
						}
					}
					OnInformation("Allow the following features:" + string.Join(",", hashSet));
					LoadedLicensePath = path;
					return true;
				}
			}
			OnInformation("Loading device license for " + deviceID);
			if (File.Exists(path))
			{
				string text = File.ReadAllText(path);
				DeviceLicenseData json = null;
				bool parsed;
				try
				{
					json = JsonSerializer.Deserialize<DeviceLicenseData>(text, new JsonSerializerOptions
					{
						IncludeFields = true
					});
					parsed = true;
				}
				catch
				{
					parsed = false;
				}
				if (parsed)
				{
					// Powers 0 through 10 are tried, and the first that validates wins.
					for (int i2 = 0; i2 <= 10; i2++)
					{
						if (ActualLoadDeviceLicense(json, i2))
						{
							return;
						}
					}
				}
			}
			// Reached when the path is missing or none of its powers validated.
			string[] files = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.dlic2");
			string[] array5 = files;
			foreach (string text2 in array5)
			{
				string text3 = File.ReadAllText(text2);
				// An empty file is reported, then rejected by the deserializer, which sends it to
				// the catch below.
				if (string.IsNullOrEmpty(text3))
				{
					Console.WriteLine("License file " + text2 + " is corrupted, please check.");
				}
				DeviceLicenseData json;
				try
				{
					json = JsonSerializer.Deserialize<DeviceLicenseData>(text3, new JsonSerializerOptions
					{
						IncludeFields = true
					});
				}
				catch
				{
					continue;
				}
				for (int j = 0; j <= 10; j++)
				{
					if (ActualLoadDeviceLicense(json, j))
					{
						return;
					}
				}
			}
			// Reached only when no file validated at any power.
			OnMessage!("No valid license for " + deviceID + ", please put only the highest right license into the program folder and retry!");
			throw new Exception("License file " + path + " not valid!");
		}
		/// <summary>
		/// Takes the Feature name of the reflected type, or else the method name, lower-cased. For
		/// example, Export in a class marked Feature "Reports" gives "reports".
		/// </summary>
		public static string GetSignature(MethodBase t)
		{
			Type reflectedType = t.ReflectedType;
			return (((reflectedType != null) ? reflectedType.GetCustomAttribute<Feature>()?.name : null) ?? t.Name ?? "").ToLower();
		}
		/// <summary>
		/// Returns contentRF if one is set. Otherwise it builds a chain that yields str, and each
		/// successor checks contentRF again.
		/// </summary>
		internal static StringRF ContentOrDefault(string str)
		{
			StringRF stringRF = contentRF;
			if (stringRF == null)
			{
				stringRF = new StringRF();
				stringRF.func = () => (str, ContentOrDefault(str));
			}
			return stringRF;
		}
		internal static StringRF SourceOrDefault(string str)
		{
			StringRF stringRF = sourceRF;
			if (stringRF == null)
			{
				stringRF = new StringRF();
				stringRF.func = () => (str, SourceOrDefault(str));
			}
			return stringRF;
		}
		/// <summary>
		/// Linux and Mono use the NIC MAC address and Windows uses the system disk serial. Any
		/// other platform gets null, which GetDeviceID turns into BAD_SERIAL.
		/// </summary>
		internal static string? GetHardwareSerial()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || Type.GetType("Mono.Runtime") != null)
			{
				return GetOnboardMacAddress();
			}
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// Keeps the text before the first run of two or more whitespace characters. For
				// example, "ABC  DEF" gives "ABC".
				return Regex.Split(DiskSerial.GetSystemDrivePhysicalSerial(), "\\s\\s+")[0];
			}
			return null;
		}
		/// <summary>
		/// Skips loopback, virtual, USB and zero-address adapters, then scores the rest. For
		/// example, eno1 on PCI scores 180, enp3s0 170, eth0 150 and wlan0 50. Ties go to the lower
		/// name.
		/// </summary>
		internal static string? GetOnboardMacAddress()
		{
			try
			{
				string[] directories = Directory.GetDirectories("/sys/class/net");
				List<(string path, string name, int score)> candidates = new List<(string, string, int)>();
				foreach (string fullPath in directories)
				{
					string fileName = Path.GetFileName(fullPath);
					if (fileName == "lo" || fileName.StartsWith("veth") || fileName.StartsWith("docker") || fileName.StartsWith("br-") || fileName.StartsWith("virbr") || fileName.StartsWith("tun") || fileName.StartsWith("tap") || fileName.StartsWith("vmnet") || fileName.StartsWith("vboxnet"))
					{
						continue;
					}
					string addressPath = Path.Combine(fullPath, "address");
					if (!File.Exists(addressPath))
					{
						continue;
					}
					string address = File.ReadAllText(addressPath).Trim();
					// A MAC address written as "aa:bb:cc:dd:ee:ff" is 17 characters long, so
					// shorter text is skipped.
					if (string.IsNullOrEmpty(address) || address == "00:00:00:00:00:00" || address.Length < 17)
					{
						continue;
					}
					string devicePath = Path.Combine(fullPath, "device");
					if (!Directory.Exists(devicePath))
					{
						continue;
					}
					string realDevicePath = ResolveRealPath(devicePath);
					if (realDevicePath.Contains("/usb"))
					{
						continue;
					}
					int score = 0;
					if (realDevicePath.Contains("/pci"))
					{
						score += 100;
					}
					if (fileName.StartsWith("eth"))
					{
						score += 50;
					}
					if (fileName.StartsWith("eno"))
					{
						score += 80;
					}
					else if (fileName.StartsWith("enp"))
					{
						score += 70;
					}
					if (fileName.StartsWith("wl") || fileName.StartsWith("wlan"))
					{
						score -= 50;
					}
					candidates.Add((fullPath, fileName, score));
				}
				var best = (from c in candidates
					orderby c.score descending, c.name
					select c).FirstOrDefault();
				// FirstOrDefault on an empty list gives the default tuple. A real candidate always
				// has a path, so a score of 0 alone does not match here.
				if (best.path == null && best.name == null && best.score == 0)
				{
					return null;
				}
				string mac = File.ReadAllText(Path.Combine(best.path, "address")).Trim();
				Console.WriteLine("Selected onboard NIC: " + best.name + " (MAC: " + mac + ")");
				return mac;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error detecting network adapter: " + ex.Message);
				return null;
			}
		}
		/// <summary>
		/// Follows symlinks by running readlink -f. If that throws, it falls back to the full path
		/// of an existing directory, then to an empty string, which matches neither "/usb" nor
		/// "/pci".
		/// </summary>
		internal static string ResolveRealPath(string path)
		{
			try
			{
				ProcessStartInfo startInfo = new ProcessStartInfo("readlink", "-f \"" + path.Replace("\"", "\\\"") + "\"")
				{
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};
				Process process = new Process
				{
					StartInfo = startInfo
				};
				process.Start();
				string result = process.StandardOutput.ReadToEnd().Trim();
				process.WaitForExit();
				return result;
			}
			catch
			{
				try
				{
					if (Directory.Exists(path))
					{
						return Path.GetFullPath(path);
					}
				}
				catch
				{
				}
				return string.Empty;
			}
		}
		/// <summary>
		/// Builds a chain that yields str forever, each call returning a new link with the same
		/// value.
		/// </summary>
		internal static StringRF ConstantString(string str)
		{
			return new StringRF
			{
				func = () => (str, ConstantString(str))
			};
		}
		internal static BoolRF ConstantBool(bool good)
		{
			return new BoolRF
			{
				func = () => (good, ConstantBool(good))
			};
		}
	}
}
