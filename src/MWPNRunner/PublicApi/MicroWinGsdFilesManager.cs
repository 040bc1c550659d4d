/*
 * Manages the GSD files in the shared install directory and a JSON cache of their MD5 hashes kept
 * there. Instance methods are called over RPC: import copies a file in, registers it through
 * MicroWinGsdMgr.Instance.GsdQuery and records its hash; remove reverses that; refresh reloads the
 * cache and re-initializes files GsdQuery has no path for. The static GSDFileValidCaches list is
 * the in-memory copy of the cache file. InitializeGsdValidCachFromFile replaces it from disk,
 * repairing or dropping broken entries and falling back to InstallLog.dat. WriteValidGsdCaches
 * persists a list and then adopts it.
 */
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PNConfigLib.MicroWin;
using PNConfigLib.MicroWin.GSD;
using PNConfigLib.MicroWin.GSD.DeviceCatalog;

namespace MWPNRunner
{
    /// <summary>
    /// One entry of GSDFileValidCaches.json; Newtonsoft serializes the public fields by name.
    /// HashValueString comes from CalcGsdFileHashValue, and InstallDateTime is a "yyyy-MM-dd
    /// HH:mm:ss" string.
    /// </summary>
    class GSDFileValidCache
    {
        public string GsdName;
        public string FilePath;
        public string InstallDateTime;
        public string HashValueString;
    }
    class MicroWinGsdFilesManager
    {
        /// <summary>
        /// Attempts for reading or writing the cache file, 100 ms apart, so a locked file is waited
        /// on for about one second.
        /// </summary>
        private const int ReadWriteCacheMaxRetry = 10;

        /// <summary>
        /// Replaced, not merged, by InitializeGsdValidCachFromFile and WriteValidGsdCaches; every
        /// instance and static caller sees the same list.
        /// </summary>
        public static List<GSDFileValidCache> GSDFileValidCaches = new List<GSDFileValidCache>();

        /// <summary>
        /// A file outside the install directory is copied in first, then registered through
        /// GsdQuery.ImportGSD; on success its hash is cached. If the import fails, copy errors are
        /// merged into the result, and a file this call copied is deleted again.
        /// </summary>
        public GsdImportResult MicroWinImportGsdFile(string filePath)
        {
            GsdImportResult result = new GsdImportResult()
            {
                GsdPath = filePath,
                GsdName = string.Empty,
                IsSuccess = false,
                ErrorMessages = new List<string>()
            };
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                result.ErrorMessages.Add("GSD file does not exist or is invalid.");
            }
            result.GsdName = Path.GetFileName(filePath);
            if (!MicroWinGsdMgr.IsValidGsdFileName(result.GsdName))
            {
                result.ErrorMessages.Add("Name of GSDML does not match the claimed naming convention. E.g. 'GSDML-Vx.y-vendorname-modelname-jjjjmmdd.xml'");
                return result;
            }
            string copiedFilePath = filePath;
            string sourceDir = Path.GetDirectoryName(filePath);
            bool installed = false;
            // The path comparison ignores case; a file already in the install directory is
            // imported in place without copying.
            if (string.Compare(sourceDir, GetGSDInstallPath(), true) != 0)
            {
                try
                {
                    copiedFilePath = Path.Combine(GetGSDInstallPath(), Path.GetFileName(filePath));
                    if (!File.Exists(copiedFilePath))
                    {
                        File.Copy(filePath, copiedFilePath);
                        installed = true;
                    }
                    else
                    {
                        string gsdName = Path.GetFileName(copiedFilePath);
                        // GsdQuery already maps this name to the file in the directory, so it
                        // counts as imported and success is returned without importing again.
                        if (string.Compare(MicroWinGsdMgr.Instance.GsdQuery.GetGSDPath(gsdName), copiedFilePath, true) == 0)
                        {
                            result.IsSuccess = true;
                            result.IsValid = true;
                            result.GsdName = gsdName;
                            result.GsdPath = copiedFilePath;
                            return result;
                        }
                        result.ErrorMessages.Add("GSD file already exists in the installation directory. Please remove it first if you want to replace it.");
                    }
                }
                catch (Exception ex)
                {
                    result.ErrorMessages.Add("Failed to copy GSD file to the installation directory.");
                    result.ErrorMessages.Add(ex.Message);
                }
            }
            // ImportGSD returns a new result object, so earlier copy errors are held here and
            // appended only when the import fails.
            List<string> tempErrors = result.ErrorMessages;
            try
            {
                result = MicroWinGsdMgr.Instance.GsdQuery.ImportGSD(copiedFilePath);
                if (result.IsSuccess && result.IsValid)
                {
                    GSDFileValidCache cache = CalcGsdFileHashValue(copiedFilePath);
                    // Only a name not yet cached is added. Because the static list itself is
                    // passed, WriteValidGsdCaches skips its comparison and writes.
                    if (GSDFileValidCaches.Find(x => x.GsdName == cache.GsdName) == null)
                    {
                        GSDFileValidCaches.Add(cache);
                        WriteValidGsdCaches(GSDFileValidCaches);
                    }
                }
                else
                {
                    result.ErrorMessages.AddRange(tempErrors);
                } 
            }
            catch (Exception ex)
            {
                result.ErrorMessages.Add("An error occurred while importing the GSD file.");
                result.ErrorMessages.Add(ex.Message);
            }
            // installed is set only when this call copied the file, so a file that was already in
            // the directory is never deleted here.
            if ((!result.IsSuccess || !result.IsValid) && installed)
            {
                try
                {
                    File.Delete(copiedFilePath);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// The path is looked up before GsdQuery.RemoveGsd runs. Only when RemoveGsd succeeds is
        /// the cache entry dropped, the cache persisted and the file deleted. An exception is
        /// appended to whatever result exists at that point.
        /// </summary>
        public GsdRemoveResult MicroWinRemoveGsdFile(string gsdName)
        {
            GsdRemoveResult result = new GsdRemoveResult()
            {
                IsSuccess = false,
                ErrorMessages = new List<string>()
            };
            if (string.IsNullOrEmpty(gsdName))
            {
                result.ErrorMessages.Add("GSD name is invalid.");
                return result;
            }
            string gsdPath = MicroWinGsdMgr.Instance.GsdQuery.GetGSDPath(gsdName);
            if (string.IsNullOrEmpty(gsdPath) || !File.Exists(gsdPath))
            {
                result.ErrorMessages.Add("GSD file does not exist.");
                return result;
            }
            try
            {
                result = MicroWinGsdMgr.Instance.GsdQuery.RemoveGsd(gsdName);
                if (result.IsSuccess)
                {
                    GSDFileValidCaches.RemoveAll(x => x.GsdName == gsdName);
                    WriteValidGsdCaches(GSDFileValidCaches);
                    File.Delete(gsdPath);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessages.Add("An error occurred while removing the GSD file.");
                result.ErrorMessages.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// IsValid and ErrorMessages are exactly what MicroWinGsdMgr.ValidateGsdFileByXsd reports
        /// for the name.
        /// </summary>
        public GsdValidateResult MicroWinValidateGsdFile(string gsdName)
        {
            GsdValidateResult result = new GsdValidateResult()
            {
                IsValid = false,
                ErrorMessages = new List<string>()
            };
            if (string.IsNullOrEmpty(gsdName))
            {
                result.ErrorMessages.Add("GSD name is invalid.");
                return result;
            }
            List<string> errorMessages = new List<string>();
            bool isValid = MicroWinGsdMgr.ValidateGsdFileByXsd(gsdName, ref errorMessages);
            result.IsValid = isValid;
            result.ErrorMessages = errorMessages;
            return result;
        }

        /// <summary>
        /// Reads the cache from disk only while the list is empty, so an empty cache is re-read on
        /// every call. The wrapper views the list current at call time; a later reassignment of
        /// GSDFileValidCaches does not show in it.
        /// </summary>
        public IReadOnlyList<GSDFileValidCache> MicroWinGetInstalledGsds()
        {
            if (GSDFileValidCaches.Count == 0)
            {
                InitializeGsdValidCachFromFile();
            }
            return GSDFileValidCaches.AsReadOnly();
        }

        /// <summary>
        /// Reloads the cache from disk and collects, by name and by path, the entries GsdQuery has
        /// no path for. Both go to InitializeGsds with the default language, and the file names of
        /// the paths it returns are the result.
        /// </summary>
        public IReadOnlyList<string> MicroWinRefreshGsds()
        {
            List<string> skipInitGsdNames = new List<string>();
            List<string> gsdsNames = new List<string>();
            InitializeGsdValidCachFromFile();
            foreach (var file in GSDFileValidCaches)
            {
                if (string.IsNullOrEmpty(MicroWinGsdMgr.Instance.GsdQuery.GetGSDPath(file.GsdName)))
                {
                    skipInitGsdNames.Add(file.GsdName);
                    gsdsNames.Add(file.FilePath);
                }
            }
            skipInitGsdNames = MicroWinGsdMgr.Instance.InitializeGsds(gsdsNames, skipInitGsdNames.ToHashSet(), MicroWinGsdMgr.DefaulLanguage);
            return skipInitGsdNames.Select(x => Path.GetFileName(x)).ToList();
        }

        /// <summary>
        /// Sorts in place by name, ordinal and case-insensitive, so "B.xml" sorts after "a.xml";
        /// null or empty lists are left alone.
        /// </summary>
        public static void OrderGsdFileValidCaches(List<GSDFileValidCache> gsdFileCaches)
        {
            if (gsdFileCaches == null || gsdFileCaches.Count == 0)
            {
                return;
            }
            gsdFileCaches.Sort((x, y) =>
            {
                return string.Compare(x.GsdName, y.GsdName, StringComparison.OrdinalIgnoreCase);
            });
        }
        /// <summary>
        /// Sorts the list in place and writes it as indented JSON. A list other than the static one
        /// is written only if its JSON differs from the static list's, so an unchanged list costs
        /// no write. The written list then becomes GSDFileValidCaches.
        /// </summary>
        public static void WriteValidGsdCaches(List<GSDFileValidCache> gsdFileCaches)
        {
            if (gsdFileCaches == null)
            {
                return;
            }
            OrderGsdFileValidCaches(gsdFileCaches);
            string gsdCachesPath = Path.Combine(GetGSDInstallPath(), "GSDFileValidCaches.json");
            try
            {
                bool isRefreshedCache = gsdFileCaches == GSDFileValidCaches;
                string jsonString = JsonConvert.SerializeObject(GSDFileValidCaches, Formatting.Indented);
                if (!isRefreshedCache)
                {
                    string tempString = JsonConvert.SerializeObject(gsdFileCaches, Formatting.Indented);
                    if (tempString == jsonString)
                    {
                        return;
                    }
                    jsonString = tempString;
                }
                // FileMode.Create creates or truncates the file. A failed attempt, such as on a
                // locked file, waits 100 ms and retries.
                for (int i = 0; i < ReadWriteCacheMaxRetry; i++)
                {
                    try
                    {
                        using (FileStream stream = new FileStream(gsdCachesPath, FileMode.Create))
                        {
                            using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
                            {
                                writer.Write(jsonString);
                            }
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                }
                // Reached even when every attempt failed, so memory can then hold a list that is
                // not on disk.
                GSDFileValidCaches = gsdFileCaches;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns InstallLog.dat as a map from name to install time, or null when the file is
        /// missing, short, inconsistent or unreadable. The file starts with a UInt32 decompressed
        /// length followed by zlib data. The decompressed bytes hold an Int32 count, then per entry
        /// a UInt16 length with an ASCII name and a UInt16 length with an ASCII time, trailing NULs
        /// trimmed.
        /// </summary>
        private static Dictionary<string, string> TryReadV30GsdInstallFile()
        {
            try
            {
                string installLogPath = Path.Combine(GetGSDInstallPath(), "InstallLog.dat");
                if (File.Exists(installLogPath))
                {
                    using (FileStream stream = new FileStream(installLogPath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] buffers = new byte[stream.Length];
                        stream.Read(buffers);
                        if (buffers.Length < 4)
                        {
                            return null;
                        }
                        UInt32 decompressedLength = BitConverter.ToUInt32(buffers, 0);
                        if (decompressedLength == 0)
                        {
                            return null;
                        }
                        int startIndex = 4;
                        // Starts just past the first 0x78 0x9C pair, a zlib header, because
                        // DeflateStream expects raw deflate data; with no match it starts at byte
                        // 4.
                        for (int i = 4; i < buffers.Length - 1; i++)
                        {
                            if (buffers[i] == 0x78 && buffers[i + 1] == 0x9c)
                            {
                                startIndex = i + 2;
                                break;
                            }
                        }
                        using (var zipStream = new MemoryStream(buffers, startIndex, buffers.Length - startIndex))
                        {
                            using (var deflateStream = new DeflateStream(zipStream, CompressionMode.Decompress))
                            {
                                using (MemoryStream outStream = new MemoryStream())
                                {
                                    deflateStream.CopyTo(outStream);
                                    byte[] decompressedBytes = outStream.ToArray();
                                    // Output whose length differs from the stored length yields
                                    // null.
                                    if (decompressedBytes != null && decompressedBytes.Length == decompressedLength)
                                    {
                                        Dictionary<string, string> items= new Dictionary<string, string>();
                                        int offset = 0;
                                        int countInt = BitConverter.ToInt32(decompressedBytes, 0);
                                        offset += 4;
                                        // Example: count 1, then 05 00 and "A.xml", then 13 00 and
                                        // a 19-character time. Lengths are read at offsets 4 and
                                        // 11, text at 6 and 13, ending at 32. A duplicate name
                                        // makes Add throw, which the outer catch turns into null.
                                        for (int i = 0; i < countInt; i++)
                                        {
                                            if (offset >= decompressedLength)
                                                break;
                                            UInt16 nameLength = BitConverter.ToUInt16(decompressedBytes, offset);
                                            offset += 2;
                                            string gsdName = Encoding.ASCII.GetString(decompressedBytes, offset, nameLength).TrimEnd('\0');
                                            offset += nameLength;
                                            nameLength = BitConverter.ToUInt16(decompressedBytes, offset);
                                            offset += 2;
                                            string installDateTime = Encoding.ASCII.GetString(decompressedBytes, offset, nameLength).TrimEnd('\0');
                                            offset += nameLength;
                                            items.Add(gsdName, installDateTime);
                                        }
                                        return items;
                                    }
                                }
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Fills in missing entry fields: install time becomes now, a missing hash is computed, a
        /// missing name comes from the path and a missing path from the install directory. An entry
        /// whose file is gone is blanked, then removed. When no entry survives, entries are rebuilt
        /// from TryReadV30GsdInstallFile for files still present. Errors are swallowed, so the
        /// result can be empty or partial.
        /// </summary>
        public static List<GSDFileValidCache>? InitializeGsdValidCachFromFile()
        {
            List<GSDFileValidCache> gsdFileCaches = new List<GSDFileValidCache>();
            try
            {
                string gsdInstallDir = GetGSDInstallPath();
                string gsdCachesPath = Path.Combine(gsdInstallDir, "GSDFileValidCaches.json");
                if (File.Exists(gsdCachesPath))
                {
                    for (int i = 0; i < ReadWriteCacheMaxRetry; i++)
                    {
                        try
                        {
                            using (StreamReader reader = new StreamReader(gsdCachesPath, Encoding.UTF8))
                            {
                                // An empty or "null" JSON document gives an empty list rather than
                                // null.
                                gsdFileCaches = JsonConvert.DeserializeObject<List<GSDFileValidCache>>(reader.ReadToEnd()) ?? new List<GSDFileValidCache>();
                            }
                            break;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
                foreach (GSDFileValidCache cache in gsdFileCaches)
                {
                    if (string.IsNullOrEmpty(cache.InstallDateTime))
                    {
                        cache.InstallDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    if (string.IsNullOrEmpty(cache.HashValueString) && File.Exists(cache.FilePath))
                    {
                        GSDFileValidCache newCache = CalcGsdFileHashValue(cache.FilePath);
                        if (newCache != null)
                        {
                            cache.HashValueString = newCache.HashValueString;
                        }
                    }
                    if (string.IsNullOrEmpty(cache.GsdName) && !string.IsNullOrEmpty(cache.FilePath))
                    {
                        cache.GsdName = Path.GetFileName(cache.FilePath);
                    }
                    else if(!string.IsNullOrEmpty(cache.GsdName) && string.IsNullOrEmpty(cache.FilePath))
                    {
                        cache.FilePath = Path.Combine(gsdInstallDir, cache.GsdName);
                        if (File.Exists(cache.FilePath))
                        {
                            GSDFileValidCache newCache = CalcGsdFileHashValue(cache.FilePath);
                            if (newCache != null)
                            {
                                cache.HashValueString = newCache.HashValueString;
                            }
                        }
                        else
                        {
                            cache.GsdName = string.Empty;
                            cache.FilePath = string.Empty;
                            cache.InstallDateTime = string.Empty;
                            cache.HashValueString = string.Empty;
                        }

                    }
                }
                // File.Exists is false for a null or empty path, so entries without a usable path
                // are removed along with those whose file is missing.
                gsdFileCaches.RemoveAll(x => (string.IsNullOrEmpty(x.GsdName) && string.IsNullOrEmpty(x.FilePath)) || !File.Exists(x.FilePath));
                if (gsdFileCaches.Count == 0)
                {
                    Dictionary<string, string> basicItems = TryReadV30GsdInstallFile();
                    if (basicItems!=null && basicItems.Count > 0)
                    {
                        foreach(var item in basicItems)
                        {
                            string gsdItemPath = Path.Combine(gsdInstallDir, item.Key);
                            GSDFileValidCache fillCache = new GSDFileValidCache()
                            {
                                GsdName = item.Key,
                                FilePath = gsdItemPath,
                                InstallDateTime = item.Value,
                                HashValueString = string.Empty
                            };
                            // Log entries without a file are skipped; a present file whose hash
                            // fails is still added with an empty hash.
                            if (File.Exists(gsdItemPath))
                            {
                                GSDFileValidCache newCache = CalcGsdFileHashValue(fillCache.FilePath);
                                if (newCache != null)
                                {
                                    fillCache.HashValueString = newCache.HashValueString;
                                }

                                gsdFileCaches.Add(fillCache);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            OrderGsdFileValidCaches(gsdFileCaches);
            return GSDFileValidCaches = gsdFileCaches;
        }

        /// <summary>
        /// Hashes the file contents with MD5 and returns a new entry named after the file, stamped
        /// with the current time. The hash is uppercase hex pairs joined by dashes, 47 characters
        /// for 16 bytes. Returns null when the file can't be opened or read.
        /// </summary>
        public static GSDFileValidCache CalcGsdFileHashValue(string gsdFilePath)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream fs = File.OpenRead(gsdFilePath))
                    {
                        byte[] hashBytes = md5.ComputeHash(fs);
                        string hashValueString = BitConverter.ToString(hashBytes).ToUpperInvariant();
                        return new GSDFileValidCache()
                        {
                            GsdName = Path.GetFileName(gsdFilePath),
                            FilePath = gsdFilePath,
                            HashValueString = hashValueString,
                            InstallDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        };
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The key string's UTF-8 bytes are the AES key, so they must be 16, 24 or 32 bytes or
        /// setting Key throws. The IV is a fixed 16-byte array, the same one decryption uses.
        /// ToArray runs after the writer, and with it the CryptoStream, is disposed, so the final
        /// padded block is included.
        /// </summary>
        public static byte[] EncryptStringToBytes_AES(string plainText, string key)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.IV = new byte[16];

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }

                        return msEncrypt.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Reverses EncryptStringToBytes_AES with the same key rule and IV; exceptions from bad
        /// input reach the caller.
        /// </summary>
        public static string? DecryptStringFromBytes_AES(byte[] cipherText, string key)
        {
            string result = null;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.IV = new byte[16];
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            result = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the path under the common documents folder with backslash separators and creates
        /// it when absent. A failed create is ignored and the path is still returned.
        /// </summary>
        public static string? GetGSDInstallPath()
        {
            string gsdInstallPath = String.Format("{0}\\Siemens\\STEP 7-MicroWIN SMART\\GSDML", Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
            try
            {
                if (!Directory.Exists(gsdInstallPath))
                {
                    Directory.CreateDirectory(gsdInstallPath);
                }
            }
            catch (Exception)
            {
            }
            return gsdInstallPath;
        }

        /// <summary>
        /// Returns the SmartGSDTemplate folder beside the running assembly; unlike
        /// GetGSDInstallPath it neither checks nor creates it.
        /// </summary>
        public static string? GetSmartTemplateGSDPath()
        {
            string gsdSmartGsdTemplateDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SmartGSDTemplate");
            return gsdSmartGsdTemplateDir;
        }
    }
}
