/*
 * Persists objects derived from CyData as XML with XmlSerializer: plain, gzip-compressed, or
 * compressed and then Rijndael-encrypted, to files or byte arrays, and loads them back. Every save
 * stamps the version number with VersionNumberDefault just before serializing. Every load funnels
 * its stream into Deserialize, which buffers the whole payload and rejects data whose version is
 * higher than the subclass default. Older payloads go to the subclass upgrade override together
 * with their raw bytes. Saves to files go through a uniquely named temp file that is then copied
 * over the destination. Subclasses customise behaviour through the virtual version default, the
 * upgrade method and the load/save hooks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Jaldevan.Core.Data
{
    /// <summary>
    /// Base class for data Objects that have all the persistence methods
    /// </summary>
    public class CyData
    {
        /// <summary>
        /// Starts at VersionNumberDefault and is re-stamped on every save. After a load it holds
        /// the value read from the XML until an upgrade replaces it.
        /// </summary>
        private int _versionNumber;
        /// <summary>
        /// Round-trips through XML via its public read/write property. Nothing in this class
        /// changes it after construction.
        /// </summary>
        private int _originalVersionNumber;
        /// <summary>
        /// Set only by the public UpgradeToCurrentVersion. Its property is get-only, so
        /// XmlSerializer neither writes nor reads it, and it reflects only upgrades done since this
        /// instance was loaded.
        /// </summary>
        private bool _isUpgraded;
        /// <summary>
        /// Stays 0 unless an upgrade ran, in which case it holds the version read from the data
        /// before the upgrade.
        /// </summary>
        private int _preUpgradeVersionNumber;

        /// <summary>
        /// These constants feed the key derivation and cipher setup in all four encrypt/decrypt
        /// paths. Saving and loading must use identical values, so changing any of them makes
        /// previously written encrypted data unreadable.
        /// </summary>
        private const string SALTVALUE = "SALT_PLACEHOLDER";
        private const string HASHALGO = "SHA1";
        private const int PWITERATIONS = 2;   // can be any number
        /// <summary>
        /// Its ASCII bytes are used directly as the CBC IV, so the string must be exactly 16
        /// characters to match Rijndael's default 128-bit block.
        /// </summary>
        private const string INITVECTOR = "IV_PLACEHOLDER16"; //  must be 16 bytes
        /// <summary>
        /// Divided by 8 to get the derived key length in bytes: 256 / 8 = 32.
        /// </summary>
        private const int KEYSIZE = 256; // can be 192 or 128
        private const string PASSPHRASE = "PASSPHRASE_PLACEHOLDER";

        /// <summary>
        /// VersionNumberDefault is virtual, so a derived override supplies the starting version
        /// even here in the base constructor.
        /// </summary>
        public CyData()
        {
            _versionNumber = VersionNumberDefault;
            _originalVersionNumber = VersionNumberDefault;
            _isUpgraded = false;
            _preUpgradeVersionNumber = 0;
        }

        /// <summary>
        /// Public read/write, so XmlSerializer writes it on save and restores it on load.
        /// Deserialize then compares it against VersionNumberDefault.
        /// </summary>
        [Description("Version number.")]
        [Browsable(false)]
        public int VersionNumber
        {
            get { return _versionNumber; }
            set { _versionNumber = value; }
        }

        [Description("Original Version number.")]
        [Browsable(false)]
        public int OriginalVersionNumber
        {
            get { return _originalVersionNumber; }
            set { _originalVersionNumber = value; }
        }

        /// <summary>
        /// Get-only properties are skipped by XmlSerializer, so neither this nor
        /// PreUpgradeVersionNumber is persisted.
        /// </summary>
        [Browsable(false)]
        public bool IsUpgraded { get { return _isUpgraded; } }

        [Browsable(false)]
        public int PreUpgradeVersionNumber { get { return _preUpgradeVersionNumber; } }

        /// <summary>
        /// Opens the file read-only, deserializes it (including any upgrade), closes it, then calls
        /// the OnLoadFromFile hook. A newer-version file becomes an ApplicationException with an
        /// explanatory message and no inner exception. Any other failure, including one thrown by
        /// the hook, is wrapped with the original as the inner exception.
        /// </summary>
        public static void LoadFromFile<T>(string filePath, out T data) where T : CyData, new()
        {
            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    Deserialize(fileStream, out data);
                }
                data.OnLoadFromFile(filePath);
            }
            catch (UnexpectedDataVersionException)
            {
                throw new ApplicationException(string.Format("Loading data file '{0}' failed, the file was created with a newer version of software (try updating this software to resolve).", filePath));
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Loading data file '{0}' failed.", filePath), ex);
            }
        }

        /// <summary>
        /// Same flow as LoadFromFile, with a gzip decompression layer between the file and the XML
        /// reader.
        /// </summary>
        public static void LoadFromFileCompressed<T>(string filePath, out T data) where T : CyData, new()
        {
            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (GZipStream compressStream = new GZipStream(fileStream, CompressionMode.Decompress))
                {
                    Deserialize(compressStream, out data);
                }
                data.OnLoadFromFile(filePath);
            }
            catch (UnexpectedDataVersionException)
            {
                throw new ApplicationException(string.Format("Loading data file '{0}' failed, the file was created with a newer version of software (try updating this software to resolve).", filePath));
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Loading data file '{0}' failed.", filePath), ex);
            }
        }

        /// <summary>
        /// Derives the same 32-byte key and IV as the encrypted save paths and reads the layers in
        /// reverse order of writing: file, then decryption, then decompression, then XML.
        /// </summary>
        public static void LoadFromFileCompressedAndEncrypted<T>(string filePath, out T data) where T : CyData, new()
        {
            // rebuild key and IV bytes
            PasswordDeriveBytes Password = new PasswordDeriveBytes(PASSPHRASE, Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS);
            byte[] currentKey = Password.GetBytes(KEYSIZE / 8);

            RijndaelManaged RM = new RijndaelManaged();
            RM.Mode = CipherMode.CBC;

            // The decryptor is created outside the try, so failures in key or cipher setup
            // propagate unwrapped rather than as ApplicationException.
            ICryptoTransform currentDecryptot = RM.CreateDecryptor(currentKey, Encoding.ASCII.GetBytes(INITVECTOR));


            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (CryptoStream cryptoStream = new CryptoStream(fileStream, currentDecryptot, CryptoStreamMode.Read))
                using (GZipStream compressStream = new GZipStream(cryptoStream, CompressionMode.Decompress))
                {
                    Deserialize(compressStream, out data);
                }
                data.OnLoadFromFile(filePath);
            }
            catch (UnexpectedDataVersionException)
            {
                throw new ApplicationException(string.Format("Loading data file '{0}' failed, the file was created with a newer version of software (try updating this software to resolve).", filePath));
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Loading data file '{0}' failed.", filePath), ex);
            }
        }

        /// <summary>
        /// Byte-array loads call no OnLoadFromFile hook because there is no path. A null buffer
        /// makes the MemoryStream constructor throw, and that exception is wrapped like any other
        /// failure.
        /// </summary>
        public static void LoadFromByteArray<T>(byte[] buffer, out T data) where T : CyData, new()
        {
            try
            {
                using (MemoryStream memStream = new MemoryStream(buffer))
                {
                    Deserialize(memStream, out data);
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
        /// Expects a gzip stream of XML, as produced by the compressed save paths.
        /// </summary>
        public static void LoadFromByteArrayCompressed<T>(byte[] buffer, out T data) where T : CyData, new()
        {
            try
            {
                using (MemoryStream memStream = new MemoryStream(buffer))
                using (GZipStream compressStream = new GZipStream(memStream, CompressionMode.Decompress))
                {
                    Deserialize(compressStream, out data);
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
        /// Expects the output of SaveToByteArrayCompressedAndEncrypted: decrypt first, then
        /// decompress, then parse.
        /// </summary>
        public static void LoadFromByteArrayCompressedAndEncrypted<T>(byte[] buffer, out T data) where T : CyData, new()
        {
            // rebuild key and IV bytes
            PasswordDeriveBytes Password = new PasswordDeriveBytes(PASSPHRASE, Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS);
            byte[] currentKey = Password.GetBytes(KEYSIZE / 8);

            RijndaelManaged RM = new RijndaelManaged();
            RM.Mode = CipherMode.CBC;

            ICryptoTransform currentDecryptot = RM.CreateDecryptor(currentKey, Encoding.ASCII.GetBytes(INITVECTOR));


            try
            {
                using (MemoryStream memStream = new MemoryStream(buffer))
                using (CryptoStream cryptoStream = new CryptoStream(memStream, currentDecryptot, CryptoStreamMode.Read))
                using (GZipStream compressStream = new GZipStream(cryptoStream, CompressionMode.Decompress))
                {
                    Deserialize<T>(compressStream, out data);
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
        /// Copies by round-tripping through XML, so only members XmlSerializer handles are copied.
        /// The data is written with the source's runtime type and read back as T, so those two are
        /// expected to match. As a side effect, the source's VersionNumber is re-stamped to the
        /// current default.
        /// </summary>
        public static T MakeDeepCopy<T>(T source) where T : CyData, new()
        {
            T data;

            // make a deep copy by converting to a byte string and back into a new Object.
            byte[] storage = source.SaveToByteArray();
            LoadFromByteArray<T>(storage, out data);

            return data;
        }

        /// <summary>
        /// OnSaveToFile runs only after the temp-file write and copy both succeed; any exception
        /// skips it.
        /// </summary>
        public void SaveToFile(string filePath, bool makeReadOnly = true)
        {
            // Use a temp file then overwrite the destination file.
            // This avoids destination files getting corrupt if write fails.

            SaveToFileUsingCopy(filePath, makeReadOnly, false, false);
            OnSaveToFile(filePath);
        }

        public void SaveToFileCompressed(string filePath, bool makeReadOnly = true)
        {
            // Use a temp file then overwrite the destination file.
            // This avoids destination files getting corrupt if write fails.

            SaveToFileUsingCopy(filePath, makeReadOnly, true, false);
            OnSaveToFile(filePath);
        }

        public void SaveToFileCompressedAndEncrypted(string filePath, bool makeReadOnly = true)
        {
            // Use a temp file then overwrite the destination file.
            // This avoids destination files getting corrupt if write fails.

            SaveToFileUsingCopy(filePath, makeReadOnly, true, true);
            OnSaveToFile(filePath);
        }

        /// <summary>
        /// Produces uncompressed XML and, like every save, mutates this object's version before
        /// writing.
        /// </summary>
        public byte[] SaveToByteArray()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                // So it deserializes as requested version.
                XmlSerializer wrt = new XmlSerializer(this.GetType());
                // Stamping the current version means a later load takes the no-upgrade path,
                // because the saved data now claims the current format.
                _versionNumber = VersionNumberDefault;

                wrt.Serialize(memStream, this);
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// The inner using blocks close the gzip stream first, which flushes its last block into
        /// the CryptoStream, which then writes its final padded block. ToArray is called only after
        /// both are closed; MemoryStream.ToArray still works once the stream is closed.
        /// </summary>
        public byte[] SaveToByteArrayCompressedAndEncrypted()
        {
            // rebuild key and IV bytes
            PasswordDeriveBytes Password = new PasswordDeriveBytes(PASSPHRASE, Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS);
            byte[] currentKey = Password.GetBytes(KEYSIZE / 8);

            RijndaelManaged RM = new RijndaelManaged();
            RM.Mode = CipherMode.CBC;

            ICryptoTransform currentEncryptor = RM.CreateEncryptor(currentKey, Encoding.ASCII.GetBytes(INITVECTOR));
            using (MemoryStream memStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memStream, currentEncryptor, CryptoStreamMode.Write))
                using (GZipStream compressStream = new GZipStream(cryptoStream, CompressionMode.Compress))
                {
                    // So it deserializes as requested version.
                    XmlSerializer wrt = new XmlSerializer(this.GetType());
                    _versionNumber = VersionNumberDefault;

                    wrt.Serialize(compressStream, this);


                }
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// Does nothing unless the data is older than the current default. Example: data at version
        /// 1 with a default of 3 records 1 as PreUpgradeVersionNumber, passes (1, buffer) to the
        /// override, then sets VersionNumber to 3 and IsUpgraded to true. If the override throws,
        /// the version and flag are left unchanged.
        /// </summary>
        public void UpgradeToCurrentVersion(byte[] buffer)
        {
            if (_versionNumber < VersionNumberDefault)
            {
                _preUpgradeVersionNumber = _versionNumber;

                UpgradeToCurrentVersion(_versionNumber, buffer);
                this.VersionNumber = VersionNumberDefault;
                _isUpgraded = true;
            }
        }


        #region Virtual Members

        /// <summary>
        /// The current format version. Saves stamp it, loads reject anything higher, and anything
        /// lower is upgraded. The base value is 1.
        /// </summary>
        protected virtual int VersionNumberDefault { get { return 1; } }

        /// <summary>
        /// prevFormatData is the whole decrypted, decompressed XML payload. This lets an override
        /// re-read fields that the current type no longer maps.
        /// </summary>
        protected virtual void UpgradeToCurrentVersion(int prevFormatVersionNumber, byte[] prevFormatData) { }

        protected virtual void OnLoadFromFile(string filePath) { }

        protected virtual void OnSaveToFile(string filePath) { }

        #endregion


        #region Private Members

        /// <summary>
        /// Builds the temp path from the name without extension, a dot, a new Guid and the original
        /// extension; for example "run.xml" becomes "&lt;temp&gt;\run.&lt;guid&gt;.xml". The temp
        /// file is written with makeReadOnly applied, then copied over the destination and deleted
        /// on a best-effort basis. Exceptions from writing the temp file propagate as thrown; only
        /// the copy stage is wrapped in ApplicationException.
        /// </summary>
        private void SaveToFileUsingCopy(string filePath, bool makeReadOnly, bool compressed, bool encrypted)
        {
            string tempDir = Path.GetTempPath();
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string extension = ".";
            string tempFilePath;
            string tempFileDir;


            Guid guid = Guid.NewGuid();
            tempFilePath = Path.Combine(tempDir, fileName + extension + guid.ToString() + Path.GetExtension(filePath));
            tempFileDir = Path.GetDirectoryName(tempFilePath);
            // Recreates the temp directory if it is missing so the write below does not fail on a
            // path that does not exist.
            if (!Directory.Exists(tempFileDir))
                Directory.CreateDirectory(tempFileDir);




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
                    // Rejected before anything is written, so the destination file is left
                    // untouched.
                    throw new ApplicationException(string.Format("Saving file '{0}' failed. Encryption without compression is not currently supported.", filePath));
                }
                else
                {
                    SaveToFileDirect(tempFilePath, makeReadOnly);
                }
            }

            try
            {
                // File.Copy with overwrite fails on a read-only destination, so the flag is
                // cleared first.
                if (File.Exists(filePath))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    fileInfo.Attributes &= ~FileAttributes.ReadOnly; //clear readonly attribute if present
                }

                // copy tempfile to destination file path.
                File.Copy(tempFilePath, filePath, true);

                // Attempt to delete the temp file.
                try
                {
                    // The temp file may carry the read-only flag that the write step applied, and
                    // File.Delete fails on read-only files.
                    if (File.Exists(tempFilePath))
                    {
                        FileInfo fileInfo = new FileInfo(tempFilePath);
                        fileInfo.Attributes &= ~FileAttributes.ReadOnly; //clear readonly attribute if present
                    }
                    File.Delete(tempFilePath);
                }
                catch
                {
                    // It's in temp so not much to do if we can't delete.
                }
            }
            catch (Exception ex)
            {
                // Both branches keep the original exception as inner; the network branch only
                // chooses a different message when that phrase appears in the error text.
                if (ex.Message.Contains("network path was not found"))
                {
                    throw new ApplicationException(string.Format("Saving file '{0}' failed. It's possible there are problems with your network connection (retry or save file locally).", filePath), ex);
                }
                else
                {
                    throw new ApplicationException(string.Format("Saving file '{0}' failed.", filePath), ex);
                }
            }
        }

        /// <summary>
        /// Clears read-only so StreamWriter can overwrite an existing file, writes the XML, then
        /// sets read-only again only when requested.
        /// </summary>
        private void SaveToFileDirect(string filePath, bool makeReadOnly = true)
        {
            if (filePath == null || filePath == "")
            {
                throw new ApplicationException("Failed to save data file , file path was not specified.");
            }


            if (File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Attributes &= ~FileAttributes.ReadOnly; //clear readonly attribute if present
            }

            using (var outWriter = new StreamWriter(filePath))
            {
                // So it deserializes as requested version.
                XmlSerializer wrt = new XmlSerializer(this.GetType());
                _versionNumber = VersionNumberDefault;

                wrt.Serialize(outWriter, this);
            }

            if (makeReadOnly == true && File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Attributes |= FileAttributes.ReadOnly; // Set readonly attribute
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so no stale trailing bytes survive a shorter
        /// write.
        /// </summary>
        private void SaveToFileDirectCompressed(string filePath, bool makeReadOnly = true)
        {
            if (filePath == null || filePath == "")
            {
                throw new ApplicationException("Failed to save data file , file path was not specified.");
            }


            if (File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Attributes &= ~FileAttributes.ReadOnly; //clear readonly attribute if present
            }

            using (var fileStream = new FileStream(filePath, FileMode.Create))
            using (var compressStream = new GZipStream(fileStream, CompressionMode.Compress))
            {
                // So it deserializes as requested version.
                XmlSerializer wrt = new XmlSerializer(this.GetType());
                _versionNumber = VersionNumberDefault;

                wrt.Serialize(compressStream, this);
            }

            if (makeReadOnly == true && File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Attributes |= FileAttributes.ReadOnly; // Set readonly attribute
            }
        }

        /// <summary>
        /// The using order matters: XML goes into gzip, gzip into the CryptoStream, and the
        /// CryptoStream into the file. Disposing them innermost-first flushes the compressed tail
        /// before the final cipher block is written.
        /// </summary>
        private void SaveToFileDirectCompressedAndEncrypted(string filePath, bool makeReadOnly = true)
        {
            if (filePath == null || filePath == "")
            {
                throw new ApplicationException("Failed to save data file , file path was not specified.");
            }


            if (File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Attributes &= ~FileAttributes.ReadOnly; //clear readonly attribute if present
            }

            // rebuild key and IV bytes
            PasswordDeriveBytes Password = new PasswordDeriveBytes(PASSPHRASE, Encoding.ASCII.GetBytes(SALTVALUE), HASHALGO, PWITERATIONS);
            byte[] currentKey = Password.GetBytes(KEYSIZE / 8);

            RijndaelManaged RM = new RijndaelManaged();
            RM.Mode = CipherMode.CBC;

            ICryptoTransform currentEncryptor = RM.CreateEncryptor(currentKey, Encoding.ASCII.GetBytes(INITVECTOR));
            using (var fileStream = new FileStream(filePath, FileMode.Create))
            using (CryptoStream cryptoStream = new CryptoStream(fileStream, currentEncryptor, CryptoStreamMode.Write))
            using (GZipStream compressStream = new GZipStream(cryptoStream, CompressionMode.Compress))
            {
                // So it deserializes as requested version.
                XmlSerializer wrt = new XmlSerializer(this.GetType());
                _versionNumber = VersionNumberDefault;

                wrt.Serialize(compressStream, this);
            }

            if (makeReadOnly == true && File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Attributes |= FileAttributes.ReadOnly; // Set readonly attribute
            }
        }

        /// <summary>
        /// The stream is copied into memory because gzip and crypto streams are forward-only, while
        /// the bytes may need a second parse for a version probe and a third use for the upgrade. A
        /// successful typed parse is checked for a version that is too new. A failed parse leads to
        /// a base-type probe that only reads the version. Older data is upgraded with the raw
        /// bytes.
        /// </summary>
        private static void Deserialize<T>(Stream s, out T data) where T : CyData, new()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                // need to read in  all data to byte[]
                // because data will be lost when closing stream, in cases where derived
                // classes need the data for the new file version upgrade process.
                // Reading in full file should be okay, since file size is limited to device memory size.
                s.CopyTo(memStream);

                bool unexpectedFileVersion = false;

                try
                {
                    memStream.Seek(0, SeekOrigin.Begin);
                    XmlSerializer xsData = new XmlSerializer(typeof(T));
                    // CheckCharacters = false lets characters outside the XML character range pass
                    // through instead of aborting the parse.
                    XmlReader xmlDataReader = XmlReader.Create(memStream, new XmlReaderSettings { CheckCharacters = false });
                    data = (T)xsData.Deserialize(xmlDataReader);

                    // Checked inside the try but thrown only after it, so that the newer-version
                    // case is not swallowed by the catch below.
                    unexpectedFileVersion = (data._versionNumber > data.VersionNumberDefault);
                }
                catch
                {
                    //if we get here the file either has a newer version number or a different format for T

                    T blank = new T();

                    // When T is CyData itself, the probe would repeat the parse that just failed,
                    // so the original error is rethrown.
                    if (blank.GetType() == typeof(CyData))
                        throw;

                    try
                    {
                        memStream.Seek(0, SeekOrigin.Begin);
                        // At this point, we do not have actual user Object type so just use base CyData.
                        string rootName = blank.GetType().Name;
                        XmlRootAttribute rootAttribute = Attribute.GetCustomAttribute(blank.GetType(), typeof(XmlRootAttribute)) as XmlRootAttribute;
                        if (rootAttribute != null && !string.IsNullOrEmpty(rootAttribute.ElementName))
                            rootName = rootAttribute.ElementName;


                        // As the base type, this serializer maps only VersionNumber and
                        // OriginalVersionNumber; XmlSerializer skips unknown elements rather than
                        // throwing on them.
                        XmlSerializer xsData = new XmlSerializer(typeof(CyData), new XmlRootAttribute(rootName));

                        XmlReader xmlDataReader = XmlReader.Create(memStream, new XmlReaderSettings { CheckCharacters = false });

                        unexpectedFileVersion = ((CyData)xsData.Deserialize(xmlDataReader)).VersionNumber > blank.VersionNumberDefault;
                    }
                    catch
                    {
                    }

                    if (unexpectedFileVersion)
                        throw new UnexpectedDataVersionException();

                    // Inside the outer catch, a bare throw rethrows the original typed-parse
                    // exception with its stack trace, not the probe's.
                    throw;
                }

                // A newer-format payload that still parsed as T is rejected as well.
                if (unexpectedFileVersion)
                    throw new UnexpectedDataVersionException();

                // ToArray returns the full buffer regardless of the stream's current position.
                if (data._versionNumber < data.VersionNumberDefault)
                {
                    data.UpgradeToCurrentVersion(memStream.ToArray());
                }
            }
        }
        #endregion
    }
}
