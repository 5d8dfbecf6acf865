/*
 * Provides helpers for a licensing client: turning server error text into ErrCode values and
 * readable messages, MD5 hex hashing with a check of whether hashing works under the Windows FIPS
 * policy, and reading or writing product registration data under HKEY_CURRENT_USER. The registry
 * methods build key paths from manufacturer, locale, product name and version. Each product record
 * is read from the same values: TypeID, BuildDate as a string of a DateTime.ToBinary long,
 * BuildId, Version, Locale and InstallDir. Apart from ToErrCode, ToMessage and HashString, the
 * methods catch the exceptions they handle, log them, and return a fallback value instead of
 * throwing. GetLastLicenseHelperStart and SetLastLicenseHelperStart share the
 * LastLicenseHelperStart value.
 */
using InstGlobal.UserAuth;
using InstInterface;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SupportLib
{
	public static class Utils
	{
		/// <summary>
		/// Normalizes the text before matching it: trims, lowercases, keeps only the part before
		/// the first '\r', and drops every character except letters, digits, whitespace, hyphens
		/// and quotes. For example, "  No Such User.\r\nat ..." becomes "no such user" and maps to
		/// NoSuchUser. Any non-empty text is passed to ReportBug first. Text that matches no case
		/// is logged with the raw input and yields UnknownError. A null argument throws at Trim.
		/// </summary>
		public static ErrCode ToErrCode(this string errorText)
		{
			var trimmedText = errorText.Trim().ToLower();
			if (trimmedText != string.Empty)
			{
				UserAreaFunctions.Instance.ReportBug(trimmedText);
			}
			string errorTextFixed = trimmedText;
			if (trimmedText != string.Empty)
			{
				// Only '\r' ends the kept part. A lone '\n' counts as whitespace, so it survives
				// the filter and stays in the text.
				var splitted = trimmedText.Split('\r');
				errorTextFixed = splitted[0];
				errorTextFixed = new string(errorTextFixed.Where(c => c.Equals('-') || Char.IsLetterOrDigit(c) || Char.IsWhiteSpace(c) || c == '\'' || c == '"').ToArray());
			}
			switch (errorTextFixed)
			{
				case "":
					return ErrCode.None;
				case "Woller.":
					return ErrCode.NoSuchUser;
				case "no such user":
					return ErrCode.NoSuchUser;
				case "product-99-en-us-0.1.1.1":
					return ErrCode.NoSuchProduct;
				case "48a7475f632b9db6ec27cc15d5a62ef2":
					return ErrCode.ThisHardwareIsVirtualPc;
				case "46199cd8cf430a098ec8b31704e11046":
					return ErrCode.CanNotDeleteHardware;
				case "15219708d573d024aa098733012f6685":
					return ErrCode.DemoExpired;
				case "2175a13997309f1346a70c6c87ef418d":
					return ErrCode.UserAlreadyExists;
				case "422b45ca63abbec67b494bd8cd817634":
					return ErrCode.NoSuchHardwareForThisSale;
				case "145ea7ca086668abe0428a093ef8a133":
					return ErrCode.InvalidHardwareFile;
				case "d6bfdcb12ef59aeb1ce7f3a2598bb360":
					return ErrCode.UntrustedIp;
				case "b33ba1879d37d9196891c4f48b8edb9c":
					return ErrCode.CannotActivateThisHardware;
				case "389ce0afd78d8375171f203136a09437":
					return ErrCode.BlockedIp;
			}
			Logger.WriteE(string.Format("Unknown errorText ({0}) sent from LicSrv+serverTime.", errorText));
			return ErrCode.UnknownError;
		}

		public static string ToMessage(ErrCode errCode)
		{
			// Finds the enum field with the same name as the value and returns its Description
			// attribute, or the member name if there is none. The result is also passed to
			// ReportBug. A number with no named enum member gives a null field, and
			// GetCustomAttribute throws on it.
			var descAttr = (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(errCode.GetType().GetField(errCode.ToString()), typeof(System.ComponentModel.DescriptionAttribute));
			string result = descAttr == null ? errCode.ToString() : descAttr.Description;
			UserAreaFunctions.Instance.ReportBug(result);
			return result;
		}

		/// <summary>
		/// Encodes the text as ASCII, so any non-ASCII character becomes '?'. It then hashes it
		/// with MD5 and returns 32 lowercase hex digits, two per byte; for example, byte 0x0A
		/// becomes "0a".
		/// </summary>
		public static string HashString(this string value)
		{
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] data = Encoding.ASCII.GetBytes(value);
			data = md5.ComputeHash(data);
			string ret = string.Empty;
			for (int i = 0; i < data.Length; i++)
			{
				ret += data[i].ToString("x2");
			}
			return ret;
		}

		/// <summary>
		/// Returns true if hashing a sample string succeeds. After an InvalidOperationException, it
		/// retries only when the message names the FIPS restriction and the Lsa key holds a
		/// non-zero FIPSAlgorithmPolicy. Every other path returns false, and exception types other
		/// than InvalidOperationException propagate.
		/// </summary>
		public static bool TestHashString()
		{
			try
			{
				HashString("tes");
				return true;
			}
			catch (InvalidOperationException intrError)
			{
				Logger.Write(string.Empty, intrError);
				// When the Windows FIPS policy is enforced, the MD5 provider throws
				// InvalidOperationException. The policy value under HKLM is only read, never
				// changed, and when it is set the hash is tried once more.
				if (intrError.Message.Contains("This implementation is not part of the Windows Platform FIPS"))
				{
					RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa");
					if (key != null)
					{
						// A missing or non-integer value counts as 0, so the method returns false
						// without retrying.
						var policy = key.GetValue("FIPSAlgorithmPolicy") as int? ?? 0;
						key.Close();
						if (policy != 0)
						{
							try
							{
								HashString("tes");
								return true;
							}
							catch (InvalidOperationException error)
							{
								Logger.Write(string.Empty, error);
							}
						}
						return false;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Returns true only when the key for this exact version exists and every resign target
		/// under its InstallDir exists. When that key is missing, it returns false and collects
		/// older registrations with the same locale and name, ignoring case, into
		/// otherDescriptions. It looks in two places: sibling version subkeys under the product
		/// key, and a single old-style key. Any exception is logged and gives false, and
		/// otherDescriptions may then be partly filled.
		/// </summary>
		public static bool CheckProductRegistration(string manufacturer, string locale, string name, string version,
			out ProductDescription desc, out List<ProductDescription> otherDescriptions)
		{
			desc = new ProductDescription();
			otherDescriptions = new List<ProductDescription>();
			try
			{
				string registryPath = string.Format(@"SOFTWARE\{0}\{1}\{2}\{3}", manufacturer, locale, name, version);
				// Parsing here sends a malformed version string to the catch before any registry
				// read. The parsed value is also the upper bound for older versions.
				var otherVersion = new Version(version);
				Logger.Write(@"Найдена версия " + registryPath + @"...");
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
				{
					bool ret = true;
					if (key != null)
					{
						desc.Name = name;
						desc.TypeID = (string)key.GetValue("TypeID");
						// A missing BuildDate makes long.Parse throw, which sends the whole check
						// to the catch and returns false.
						desc.BuildDate = DateTime.FromBinary(long.Parse((string)key.GetValue("BuildDate")));
						desc.BuildId = key.GetValue("BuildId") as string ?? string.Empty;
						desc.Version = (string)key.GetValue("Version");
						desc.Locale = (string) key.GetValue("Locale");
						desc.Manufacturer = "GNU GPL";
						desc.RegistryPath = registryPath;
						desc.InstallDir = (string)key.GetValue("InstallDir");
						var resignTarget = new List<FileSystemInfo>();
						string installDir = key.GetValue("InstallDir") as string;
						using (RegistryKey rsub = key.OpenSubKey("ResignTarget", false))
						{
							if (rsub != null)
							{
								var resignTargetFile = rsub.GetValue(null) as string;
								if (!string.IsNullOrEmpty(resignTargetFile))
								{
									if (File.Exists(resignTargetFile))
									{
										var lines = File.ReadAllLines(resignTargetFile);
										// The file holds pairs of lines: a path, then a marker
										// where "D" means a directory and anything else a file.
										// For example, "C:\App\data" followed by "D" gives a
										// DirectoryInfo. Only lines containing ":\" are taken as
										// paths. A path on the last line has no marker, so reading
										// the marker throws and the check returns false.
										for (int lineIndex = 0; lineIndex < lines.Length; lineIndex += 2)
										{
											if (lines[lineIndex].Contains(@":\"))
											{
												resignTarget.Add(lines[lineIndex + 1] == "D" ? (FileSystemInfo)new DirectoryInfo(lines[lineIndex]) : new FileInfo(lines[lineIndex]));
											}
										}
									}
								}
								else
								{
									// Without a list file, each value name is a path and its data
									// is the "D" marker.
									foreach (string value in new List<string>(rsub.GetValueNames()).FindAll(s => s.Contains(@":\")))
									{
										resignTarget.Add(rsub.GetValue(value) as string == "D" ? (FileSystemInfo)new DirectoryInfo(value) : new FileInfo(value));
									}
								}
							}
						}
						// Keeps targets whose path still starts with a backslash once the
						// installDir text is removed. With InstallDir "C:\App", "C:\App\bin\x.dll"
						// becomes "\bin\x.dll" and is kept, while "D:\Tools\y" is unchanged and
						// skipped. With no kept targets, ret stays true.
						foreach (FileSystemInfo info in resignTarget.FindAll(info => info.FullName.Replace(installDir, string.Empty).StartsWith(@"\")))
						{
							ret &= info.Exists;
						}
					}
					else
					{
						ret = false;
						string registryPathOne = string.Format(@"SOFTWARE\{0}\{1}\{2}", manufacturer, locale, name);
						string registryPathTwo = string.Format(@"SOFTWARE\{0}\{1}SytaVik", manufacturer, name);
						using (RegistryKey key_one = Registry.CurrentUser.OpenSubKey(registryPathOne))
						{
							if (key_one != null)
							{
								foreach (string ver_one in key_one.GetSubKeyNames())
								{
									using (RegistryKey key_one_sub = key_one.OpenSubKey(ver_one))
									{
										if (key_one_sub != null)
										{
											ProductDescription desc_one = new ProductDescription
											{
												Name = name,
												TypeID = (string)key_one_sub.GetValue("TypeID"),
												BuildDate = DateTime.FromBinary(long.Parse((string)key_one_sub.GetValue("BuildDate"))),
												BuildId = key_one_sub.GetValue("BuildId") as string ?? string.Empty,
												Version = (string)key_one_sub.GetValue("Version"),
												Locale = (string)key_one_sub.GetValue("Locale"),
												Manufacturer = "GNU GPL",
												RegistryPath = string.Format(@"{0}\{1}", registryPathOne, ver_one),
												InstallDir = (string)key_one_sub.GetValue("InstallDir")
											};
											var desc_one_version = new Version(desc_one.Version);
											// Uses System.Version ordering, so requesting "2.0"
											// adds a "1.5.3" entry, while equal or newer entries
											// are skipped.
											if (otherVersion > desc_one_version
												&& locale.ToLower() == desc_one.Locale.ToLower()
												&& name.ToLower() == desc_one.Name.ToLower())
											{
												otherDescriptions.Add(desc_one);
											}
										}
									}
								}
							}
						}
						using (RegistryKey key_two = Registry.CurrentUser.OpenSubKey(registryPathTwo))
						{
							if (key_two != null)
							{
								ProductDescription desc_two = new ProductDescription
								{
									Name = name,
									TypeID = (string)key_two.GetValue("TypeID"),
									BuildDate = DateTime.FromBinary(long.Parse((string)key_two.GetValue("BuildDate"))),
									BuildId = key_two.GetValue("BuildId") as string ?? string.Empty,
									Version = (string)key_two.GetValue("Version"),
									Locale = (string)key_two.GetValue("Locale"),
									Manufacturer = "GNU GPL",
									RegistryPath = registryPathTwo,
									InstallDir = string.Format(@"{0}\{1}", key_two.GetValue("InstallDir"), name),
									OldInstallStyle = true
								};
								var desc_two_version = new Version(desc_two.Version);
								if (otherVersion > desc_two_version
									&& locale.ToLower() == desc_two.Locale.ToLower()
									&& name.ToLower() == desc_two.Name.ToLower())
								{
									otherDescriptions.Add(desc_two);
								}
							}
						}
					}
					return ret;
				}
			}
			catch (Exception error)
			{
				Logger.Write("Ошибка проверки регистрации продукта в системном реестре.\r\r\n" + error, error);
			}
			return false;
		}

		/// <summary>
		/// Returns default(DateTime) when the value is absent. Returns DateTime.Now on any error,
		/// including a missing key, where key is null and the call throws.
		/// </summary>
		public static DateTime GetLastLicenseHelperStart(string manufacturer, string locale, string product,
			string version)
		{
			try
			{
				string registryPath = string.Format(@"SOFTWARE\{0}\{1}\{2}\{3}", manufacturer, locale, product, version);
				DateTime dateTime = new DateTime();
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
				{
					if (key.GetValue("LastLicenseHelperStart") == null) return dateTime;
					// The value is read back as the ToBinary long that SetLastLicenseHelperStart
					// writes.
					dateTime = DateTime.FromBinary(Convert.ToInt64(key.GetValue("LastLicenseHelperStart")));
				}
				return dateTime;
			}
			catch (Exception error)
			{
				Logger.Write("Ошибка проверки регистрации продукта в системном реестре.\r\r\n" + error, error);
				return DateTime.Now;
			}
		}

		public static void SetLastLicenseHelperStart(string manufacturer, string locale, string product, string version,
			DateTime dateTime)
		{
			try
			{
				string registryPath = string.Format(@"SOFTWARE\{0}\{1}\{2}\{3}", manufacturer, locale, product, version);
				// The key must already exist; if it does not, key is null, the exception is
				// logged, and nothing is written.
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true))
				{
					key.SetValue("LastLicenseHelperStart", dateTime.ToBinary());
				}
			}
			catch (Exception error)
			{
				Logger.Write("Ошибка записи данных в системный реестр.\r\r\n" + error, error);
			}
		}

		/// <summary>
		/// Treats each subkey under the fixed vendor key plus manufacturer as one product. It
		/// returns false if that key is absent or if any product fails to read; after a failure,
		/// products holds only the entries read before it. Manufacturer and RegistryPath are left
		/// unset here.
		/// </summary>
		public static bool GetInstalledProducts(string manufacturer, out List<ProductDescription> products)
		{
			products = new List<ProductDescription>();
			try
			{
				Logger.Write("Идет чтение списка установленных продуктов из реестра, разработанных " + manufacturer + "...");
				var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\RaldaDex\" + manufacturer);
				if (key == null) return false;
				foreach (string name in new List<string>(key.GetSubKeyNames()))
				{
					var key2 = key.OpenSubKey(name);
					var desc = new ProductDescription
					{
						Name = name,
						TypeID = (string)key2.GetValue("TypeID"),
						BuildDate = DateTime.FromBinary(long.Parse((string)key2.GetValue("BuildDate"))),
						BuildId = key2.GetValue("BuildId") as string ?? string.Empty,
						Version = (string)key2.GetValue("Version"),
						Locale = (string)key2.GetValue("Locale"),
						InstallDir = (string)key2.GetValue("InstallDir")
					};
					key2.Close();
					products.Add(desc);
				}
				key.Close();
				return true;
			}
			catch (Exception error)
			{
				Logger.Write("Ошибка проверки регистрации продукта в системном реестре.\r\r\n" + error, error);
				return false;
			}
		}
	}
}
