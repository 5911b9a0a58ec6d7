/*
 * Base class for data objects stored as JSON, either plain, GZip-compressed, or GZip-compressed
 * and then Rijndael-CBC encrypted. Loaders buffer the source in memory and deserialize it. They
 * reject data whose VersionNumber is above the subclass's VersionNumberDefault, and they pass
 * older data with its raw bytes to a virtual upgrade hook. Savers write to a uniquely named temp
 * file and then copy it over the target. Subclasses plug in through VersionNumberDefault,
 * UpgradeToCurrentVersion, OnSerializing, OnLoadFromFile and OnSaveToFile.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Jaldevan.Core.Data
{
    /// <summary>JSON data file base class.</summary>
	public class JData
	{
		/// <summary>
		/// Filled from the stored VersionNumber during deserialization, and set to
		/// VersionNumberDefault after a successful upgrade.
		/// </summary>
		private int _versionNumber;
		private int _originalVersionNumber;
		/// <summary>
		/// Changed only by UpgradeToCurrentVersion(byte[]). The matching properties have no
		/// setters, so the resolver leaves them out of the saved JSON.
		/// </summary>
		private bool _isUpgraded;
		private int _preUpgradeVersionNumber;

		/// <summary>
		/// The key is built by PasswordDeriveBytes from the passphrase and salt, using the named
		/// hash for PWITERATIONS rounds. KEYSIZE / 8 = 32 bytes become the Rijndael key, and the
		/// ASCII bytes of INITVECTOR are the CBC IV. These must not change, or data saved earlier
		/// can no longer be decrypted.
		/// </summary>
		private const string SALTVALUE = "SALT_PLACEHOLDER";
		private const string HASHALGO = "SHA1";
		private const string INITVECTOR = "@1B2c3D4e5F6g7H8";
		private const int KEYSIZE = 256;

		private const int PWITERATIONS = 2;
		private const string PASSPHRASE = "PASSPHRASE_PLACEHOLDER";

		/// <summary>
		/// Reads the virtual VersionNumberDefault, so a subclass override sets the starting version
		/// of newly created objects.
		/// </summary>
		public JData()
		{
			this._versionNumber = VersionNumberDefault;
			this._originalVersionNumber = VersionNumberDefault;
			this._isUpgraded = false;
			this._preUpgradeVersionNumber = 0;
		}

		/// <summary>Data version number.</summary>
		[System.ComponentModel.Description("Version number.")]
		[System.ComponentModel.Browsable(false)]
		public int VersionNumber
		{
			get
			{
				return _versionNumber;
			}
			set
			{
				_versionNumber = value;
			}
		}

		[System.ComponentModel.Description("Original Version number.")]
		[System.ComponentModel.Browsable(false)]
		public int OriginalVersionNumber
		{
			get
			{
				return _originalVersionNumber;
			}
			set
			{
				_originalVersionNumber = value;
			}
		}

		/// <summary>Is data upgraded.</summary>
		[System.ComponentModel.Browsable(false)]
		public bool IsUpgraded
		{
			get
			{
				return _isUpgraded;
			}
		}

		/// <summary>Version prior to last upgrade.</summary>
		[System.ComponentModel.Browsable(false)]
		public int PreUpgradeVersionNumber
		{
			get
			{
				return _preUpgradeVersionNumber;
			}
		}

		/// <summary>Load JData-descended object from file.</summary>
		public static void LoadFromFile<T>(string filePath, out T data) where T : JData, new()
		{
			// The file is first parsed as a JObject only to inspect VersionNumber. Files below
			// version 4 are patched in memory before deserializing. All other files, including
			// those with no VersionNumber, are reopened and deserialized directly.
			bool versionOld = false;
			data = null;
			try
			{
				JObject LegacyJO;
				using (StreamReader file = new StreamReader(filePath))
				{
					LegacyJO = JObject.Parse(file.ReadToEnd());
					JToken version = LegacyJO["VersionNumber"];
					if (version != null)
					{
						// The Decimal cast throws on a non-numeric token, and the general catch
						// below wraps that exception.
						if ((Decimal)version < 4)
						{
							versionOld = true;
						}
					}
				}

				if (versionOld)
				{

					// Legacy files must contain an Analytes array. Each non-array CurveData object
					// becomes a one-element array and gains AssaySet "1", e.g. {"CurveData":{...}}
					// becomes {"CurveData":[{...,"AssaySet":"1"}]}.
					int analytesJAcount = LegacyJO["Analytes"].Count();
					for (int i = 0; i < analytesJAcount; i++)
					{
						var _CurveDataObject = LegacyJO["Analytes"][i]["CurveData"];
						if (_CurveDataObject != null && _CurveDataObject.Type != JTokenType.Array)
						{
							JArray arr = new JArray();
							_CurveDataObject["AssaySet"] = "1";
							arr.Add(_CurveDataObject);
							// Replace swaps the token inside its parent Analytes item, so the
							// change shows up in LegacyJO.
							_CurveDataObject.Replace(arr);
						}
					}
					// The patched tree goes back through the normal Deserialize path, so the
					// version check and upgrade still apply.
					Deserialize(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(LegacyJO.ToString())), out data);
				}
				else
				{
					using (FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read))
					{
						Deserialize(s, out data);
					}
				}

				// Runs only after deserialization and any upgrade have succeeded. The byte-array
				// loaders never call it.
				data.OnLoadFromFile(filePath);
			}
			catch (UnexpectedDataVersionException)
			{
				// This catch comes before the general one so that a file from a newer version gets
				// its own message; the caught exception is not attached.
				throw new ApplicationException(String.Format("Loading data file '{0}' failed, the file was created with a newer version of software (try updating this software to resolve).", filePath));
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("Loading data file '{0}' failed.", filePath), ex);
			}
		}

		/// <summary>Load JData-descended object from compressed file.</summary>
		public static void LoadFromFileCompressed<T>(string filePath, out T data) where T : JData, new()
		{
			try
			{
				using (FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
					{
						Deserialize<T>(gz, out data);
					}
				}

				data.OnLoadFromFile(filePath);
			}
			catch (UnexpectedDataVersionException)
			{
				throw new ApplicationException(String.Format("Loading data file '{0}' failed, the file was created with a newer version of software (try updating this software to resolve).", filePath));
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("Loading data file '{0}' failed.", filePath), ex);
			}
		}

		/// <summary>Load JData-descended object from compressed and encyrpted file.</summary>
		public static void LoadFromFileCompressedAndEncrypted<T>(string filePath, out T data) where T : JData, new()
		{
			// The key and decryptor are built outside the try, so exceptions from them are not
			// wrapped in ApplicationException.
			byte[] keyBytes = new PasswordDeriveBytes(Encoding.ASCII.GetBytes(PASSPHRASE), Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS).GetBytes(KEYSIZE / 8);
			ICryptoTransform decryptor = new RijndaelManaged() { Mode = CipherMode.CBC }.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(INITVECTOR));

			try
			{
				using (FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					// The streams are unwrapped in the reverse of the save order: decrypt first,
					// then decompress.
					using (CryptoStream cs = new CryptoStream(s, decryptor, CryptoStreamMode.Read))
					{
						using (GZipStream gz = new GZipStream(cs, CompressionMode.Decompress))
						{
							Deserialize(gz, out data);
						}
					}
				}

				data.OnLoadFromFile(filePath);
			}
			catch (UnexpectedDataVersionException)
			{
				throw new ApplicationException(String.Format("Loading data file '{0}' failed, the file was created with a newer version of software (try updating this software to resolve).", filePath));
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("Loading data file '{0}' failed.", filePath), ex);
			}
		}

		/// <summary>Load JData-descended object from byte array.</summary>
		public static void LoadFromByteArray<T>(byte[] buffer, out T data) where T : JData, new()
		{
			try
			{
				using (MemoryStream s = new MemoryStream(buffer))
				{
					Deserialize(s, out data);
				}
			}
			catch (UnexpectedDataVersionException)
			{
				throw new ApplicationException("Loading data from buffer failed, the contents were created with a newer version of software (try updating this software to resolve).");
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Loading data from buffer failed.", ex);
			}
		}

		/// <summary>
		/// Same as LoadFromByteArray, except that the buffer must hold GZip data.
		/// </summary>
		public static void LoadFromByteArrayCompressed<T>(byte[] buffer, out T data) where T : JData, new()
		{
			try
			{
				using (MemoryStream s = new MemoryStream(buffer))
				{
					using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
					{
						Deserialize(gz, out data);
					}
				}
			}
			catch (UnexpectedDataVersionException)
			{
				throw new ApplicationException("Loading data from buffer failed, the contents were created with a newer version of software (try updating this software to resolve).");
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Loading data from buffer failed.", ex);
			}
		}

		public static void LoadFromByteArrayCompressedAndEncrypted<T>(byte[] buffer, out T data) where T : JData, new()
		{
			byte[] keyBytes = new PasswordDeriveBytes(Encoding.ASCII.GetBytes(PASSPHRASE), Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS).GetBytes(KEYSIZE / 8);
			ICryptoTransform decryptor = new RijndaelManaged() { Mode = CipherMode.CBC }.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(INITVECTOR));

			try
			{
				using (MemoryStream s = new MemoryStream(buffer))
				{
					using (CryptoStream cs = new CryptoStream(s, decryptor, CryptoStreamMode.Read))
					{
						using (GZipStream gz = new GZipStream(cs, CompressionMode.Decompress))
						{
							Deserialize(gz, out data);
						}
					}
				}
			}
			catch (UnexpectedDataVersionException)
			{
				throw new ApplicationException("Loading data from buffer failed, the contents were created with a newer version of software (try updating this software to resolve).");
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Loading data from buffer failed.", ex);
			}
		}

		/// <summary>Make deep copy of object.</summary>
		public static T MakeDeepCopy<T>(T source) where T : JData, new()
		{
			T copy;
			// Copies by a round trip through uncompressed JSON. Only what the serializer writes
			// survives (IsUpgraded, for example, is not carried over), and the copy goes through
			// the same version check and upgrade as a load.
			LoadFromByteArray(source.SaveToByteArray(), out copy);
			return copy;
		}

		/// <summary>Save object to file.</summary>
		public void SaveToFile(string filePath, bool makeReadOnly = true)
		{
			SaveToFileUsingCopy(filePath, makeReadOnly, false /*compressed*/, false /*encrypted*/);
			// Reached only if the copy succeeded, because a failed save throws before the hook
			// runs.
			OnSaveToFile(filePath);
		}

		/// <summary>Save object to compressed file.</summary>
		public void SaveToFileCompressed(string filePath, bool makeReadOnly = true)
		{
			SaveToFileUsingCopy(filePath, makeReadOnly, true /*compressed*/, false /*encrypted*/);
			OnSaveToFile(filePath);
		}

		/// <summary>Save object to compressed and encrypted file.</summary>
		public void SaveToFileCompressedAndEncrypted(string filePath, bool makeReadOnly = true)
		{
			SaveToFileUsingCopy(filePath, makeReadOnly, true /*compressed*/, true /*encrypted*/);
			OnSaveToFile(filePath);
		}

		/// <summary>Save object to byte array.</summary>
		public byte[] SaveToByteArray()
		{
			using (MemoryStream s = new MemoryStream())
			{
				Serialize(s);
				// MemoryStream.ToArray still works after the StreamWriter in SerializeNS has
				// closed the stream.
				return s.ToArray();
			}
		}

		public byte[] SaveToByteArrayCompressedAndEncrypted()
		{
			byte[] keyBytes = new PasswordDeriveBytes(Encoding.ASCII.GetBytes(PASSPHRASE), Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS).GetBytes(KEYSIZE / 8);
			ICryptoTransform encryptor = new RijndaelManaged() { Mode = CipherMode.CBC }.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(INITVECTOR));

			using (MemoryStream s = new MemoryStream())
			{
				using (CryptoStream cs = new CryptoStream(s, encryptor, CryptoStreamMode.Write))
				{
					using (GZipStream gzip = new GZipStream(cs, CompressionMode.Compress))
					{
						Serialize(gzip);
					}
				}
				// The GZip and crypto streams are disposed before this point, so the compressed
				// tail and the final padded cipher block are already in the buffer.
				return s.ToArray();
			}
		}

		/// <summary>Upgrade data to most current version (if required) and keep copy of past version(s).</summary>
		public void UpgradeToCurrentVersion(byte[] buffer)
		{
			// Only older data is upgraded; equal or newer versions leave every field unchanged. If
			// the override throws, VersionNumber and IsUpgraded stay as they were.
			if (_versionNumber < VersionNumberDefault)
			{
				_preUpgradeVersionNumber = _versionNumber;
				UpgradeToCurrentVersion(_versionNumber, buffer);
				VersionNumber = VersionNumberDefault;
				_isUpgraded = true;
			}
		}


		////////////////////////
		// Protected

		/// <summary>Data version number for this release.</summary>
		protected virtual int VersionNumberDefault
		{
			get
			{
				// Base value. Every version comparison in this class uses the subclass override.
				return 1;
			}
		}

		/// <summary>Upgrade data to most current version (override CAN throw exception, which inhibits loading data and puts it in read only mode).</summary>
		protected virtual void UpgradeToCurrentVersion(int prevFormatVersionNumber, byte[] prevFormatData)
		{
		}

		/// <summary>
		/// Called after a file load, with the path that was read.
		/// </summary>
		protected virtual void OnLoadFromFile(string filePath)
		{
		}

		/// <summary>Called when save to file request is received.</summary>
		protected virtual void OnSaveToFile(string filePath)
		{
		}

		/// <summary>Represent data as a string (just JSON text).</summary>
		public override string ToString()
		{
			byte[] _bytes = SaveToByteArray();
			return System.Text.Encoding.UTF8.GetString(_bytes);
		}



		////////////////////////
		// Private

		private void SaveToFileUsingCopy(string filePath, bool makeReadOnly, bool compressed, bool encrypted)
		{
			string tempFilePath;

			// For example, a filePath named run.jdat gives run.<guid>.jdat in the temp folder. All
			// the data is written there first, so the target is only replaced by a finished file.
			string tempPath = Path.GetTempPath();
			string fileName = Path.GetFileNameWithoutExtension(filePath);
			string dir = ".";
			tempFilePath = Path.Combine(tempPath,
				fileName + dir + Guid.NewGuid().ToString() + Path.GetExtension(filePath));

			string parentFolder = Path.GetDirectoryName(tempFilePath);
			if (!System.IO.Directory.Exists(parentFolder))
				System.IO.Directory.CreateDirectory(parentFolder);

			if (compressed)
			{
				if (encrypted)
				{
					SaveToFileDirectCompressedAndEncrypted(tempFilePath, makeReadOnly);
				}
				else
				{
					SaveToFileDirectCompressed(tempFilePath, makeReadOnly);
				}
			}
			else
			{
				if (encrypted)
				{
					// This check runs before anything is written and outside the try below, so the
					// exception is not rewrapped.
					throw new ApplicationException(String.Format("Saving file '{0}' failed. Encryption without compression is not currently supported.", filePath));
				}
				else
				{
					SaveToFileDirect(tempFilePath, makeReadOnly);
				}
			}

			try
			{
				if (File.Exists(filePath))
				{
					FileInfo fi = new FileInfo(filePath);
					// File.Copy with overwrite fails on a read-only destination, and files saved
					// with makeReadOnly are read-only, so the flag is cleared first.
					fi.Attributes &= ~FileAttributes.ReadOnly;
				}
				File.Copy(tempFilePath, filePath, true);
				// The temp file may itself be read-only. Any failure to delete it is ignored,
				// because the target has already been written.
				try
				{
					if (File.Exists(tempFilePath))
					{
						FileInfo fi = new FileInfo(tempFilePath);
						fi.Attributes &= ~FileAttributes.ReadOnly;
					}
					File.Delete(tempFilePath);
				}
				catch
				{
				}
			}
			catch (Exception ex)
			{
				// Network failures are recognised only by this substring of the exception message.
				if(ex.Message.Contains("network path was not found"))
				{
					throw new ApplicationException(String.Format("Saving file '{0}' failed. It's possible there are problems with your network connection (retry or save file locally).", filePath), ex);
				}
				throw new ApplicationException(String.Format("Saving file '{0}' failed.", filePath), ex);
			}
		}


		private void SaveToFileDirect(string filePath, bool makeReadOnly = true)
		{
			if (filePath == null || filePath == "")
			{
				throw new ApplicationException("Failed to save data file , file path was not specified.");
			}

			// The read-only flag must be cleared because FileMode.Create truncates an existing
			// file.
			if (File.Exists(filePath))
			{
				FileInfo fi = new FileInfo(filePath);
				fi.Attributes &= ~FileAttributes.ReadOnly;
			}

			using (Stream s = new FileStream(filePath, FileMode.Create))
			{
				Serialize(s);
			}

			// Marks the result read-only when asked, which is why every writer and the copy step
			// clear the flag first.
			if (makeReadOnly && File.Exists(filePath))
			{
				FileInfo fi = new FileInfo(filePath);
				fi.Attributes |= FileAttributes.ReadOnly;
			}
		}


		private void SaveToFileDirectCompressed(string filePath, bool makeReadOnly = true)
		{
			if (filePath == null || filePath == "")
			{
				throw new ApplicationException("Failed to save data file , file path was not specified.");
			}

			if (File.Exists(filePath))
			{
				FileInfo fi = new FileInfo(filePath);
				fi.Attributes &= ~FileAttributes.ReadOnly;
			}

			using (FileStream s = new FileStream(filePath, FileMode.Create))
			{
				using (GZipStream gz = new GZipStream(s, CompressionMode.Compress))
				{
					Serialize(gz);
				}
			}

			if (makeReadOnly && File.Exists(filePath))
			{
				FileInfo fi = new FileInfo(filePath);
				fi.Attributes |= FileAttributes.ReadOnly;
			}
		}


		private void SaveToFileDirectCompressedAndEncrypted(string filePath, bool makeReadOnly = true)
		{
			if (filePath == null || filePath == "")
			{
				throw new ApplicationException("Failed to save data file , file path was not specified.");
			}

			if (File.Exists(filePath))
			{
				FileInfo fi = new FileInfo(filePath);
				fi.Attributes &= ~FileAttributes.ReadOnly;
			}

			// Writes in the order JSON, GZip, encryption, file, which is the reverse of the chain
			// in the encrypted loaders.
			byte[] keyBytes = new PasswordDeriveBytes(Encoding.ASCII.GetBytes(PASSPHRASE), Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS).GetBytes(KEYSIZE / 8);
			ICryptoTransform encryptor = new RijndaelManaged() { Mode = CipherMode.CBC }.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(INITVECTOR));

			using (FileStream s = new FileStream(filePath, FileMode.Create))
			{
				using (CryptoStream cs = new CryptoStream(s, encryptor, CryptoStreamMode.Write))
				{
					using (GZipStream gz = new GZipStream(cs, CompressionMode.Compress))
					{
						Serialize(gz);
					}
				}
			}

			if (makeReadOnly && File.Exists(filePath))
			{
				FileInfo fi = new FileInfo(filePath);
				fi.Attributes |= FileAttributes.ReadOnly;
			}
		}


		/// <summary>Called before object is serialized.</summary>
		protected virtual void OnSerializing()
		{
		}

		private void Serialize(Stream stream)
		{
			// Gives subclasses a chance to prepare state before every save, byte-array export and
			// ToString.
			OnSerializing();
			SerializeNS(stream);
		}

		private void SerializeNS(Stream stream)
		{
			// Uses the shared resolver, which fixes the property order and drops properties that
			// cannot be written, and omits null-valued properties. Loading uses a plain
			// JsonSerializer instead.
			JsonSerializer settings = new JsonSerializer
			{
				ContractResolver = JDataContractResolver.Instance,
				NullValueHandling = NullValueHandling.Ignore,
			};

			// Disposing the StreamWriter also closes the wrapped stream, and that flushes any GZip
			// or crypto stream underneath.
			using (var sw = new StreamWriter(stream))
				settings.Serialize(sw, this);
		}

		private static T Deserialize<T>(MemoryStream stream) where T : JData, new()
		{
			return DeserializeNS<T>(stream);
		}

		private static T DeserializeNS<T>(MemoryStream stream) where T : JData, new()
		{
			// Disposing the reader also closes the MemoryStream it reads.
			using (var sr = new StreamReader(stream))
				return (T)new JsonSerializer().Deserialize(sr, typeof(T));
		}

		/// <summary>
		/// Buffers the whole source in memory so it can be read again and handed to the upgrade
		/// hook.
		/// </summary>
		private static void Deserialize<T>(Stream s, out T data) where T : JData, new()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				s.CopyTo(stream);

				bool versionHigh = false;
				try
				{
					stream.Seek(0, SeekOrigin.Begin);
					data = Deserialize<T>(stream);
					// For example, with VersionNumberDefault 5, a stored version 6 raises
					// UnexpectedDataVersionException, while a stored version 3 triggers an upgrade
					// with the raw bytes.
					versionHigh = (data._versionNumber > data.VersionNumberDefault);
				}
				catch
				{
					// After a deserialization failure, a fresh T supplies VersionNumberDefault for
					// the version check below.
					T JD = new T();
					// Special case to avoid recursion
					if (JD.GetType() == typeof(JData))
						throw;
					// Any failure in this second read is swallowed, so the original exception is
					// rethrown unless a higher version was established.
					try
					{
						stream.Seek(0, SeekOrigin.Begin);
						versionHigh = Deserialize<T>(stream)._versionNumber > JD.VersionNumberDefault;
					}
					catch
					{
					}
					if (versionHigh)
						throw new UnexpectedDataVersionException();
					else
						throw;
				}

				if (versionHigh)
					throw new UnexpectedDataVersionException();

				if (data._versionNumber < data.VersionNumberDefault)
				{
					// Hands the raw JSON bytes to the subclass. ToArray still works even though
					// the reader has closed the stream.
					data.UpgradeToCurrentVersion(stream.ToArray());
				}
			}
		}
	}


}
