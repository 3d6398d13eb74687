using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;

namespace EvdeVo
{
    /// <summary>
    /// Keeps grouped settings in memory and writes them, encrypted for the current user, to the
    /// local file on Dispose; call LoadNetwork before LoadLocal so the timestamp comparison has
    /// both dates.
    /// </summary>
    internal class SecureSettingsFile : IDisposable
    {
        private const String NETWORK_CONFIG_FILE = "\\\\fileserver.example\\network\\TelviVel.conf";
        private const String TEST_CONFIG_FILE = "\\\\fileserver.example\\network\\Test\\TelviVel.conf";
        private const String LOCAL_CONFIG_FILE = "\\Test2.conf";
        private const String UPDATE_EXE_LOCATION = "\\\\fileserver.example\\network\\TelviVel.exe";
        private const String TEST_UPDATE_EXE_LOCATION = "\\\\fileserver.example\\network\\test\\TelviVel.exe";

        private byte[] _entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
        private bool _updateRequired;
        private DateTime _networkUpdated, _localUpdated;

        private Dictionary<String, Dictionary<String, String>> _settings;

        public bool NetworkSettingsExist { get; private set; }
        public bool LocalSettingsExist { get; private set; }
        public String UpdateLocation { get { return UPDATE_EXE_LOCATION; } }

        /// <summary>
        /// Connects to the network share and prepares an empty in-memory settings store.
        /// </summary>
        public SecureSettingsFile()
        {
            _localUpdated = DateTime.MinValue;
            _networkUpdated = DateTime.MinValue;
            _settings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            // Blocks until net.exe exits so the share is mapped before any later file access; a
            // failed mapping is not detected here and only shows as NetworkSettingsExist being
            // false.
            Process p = Process.Start("net.exe",
                "use \\\\fileserver.example\\network PASSWORD_PLACEHOLDER /USER:fileserver\\USERNAME_PLACEHOLDER");
            p.WaitForExit();
            p.Dispose();
        }

        /// <summary>
        /// Loads the settings file located on the local machine.
        /// </summary>
        public void LoadLocal()
        {
            FileInfo local = new FileInfo(LOCAL_CONFIG_FILE);
            LocalSettingsExist = local.Exists;
            // FileInfo reports a fixed 1601 date for a missing file, which is earlier than any
            // real network timestamp.
            _localUpdated = local.LastWriteTime;

            if (LocalSettingsExist)
            {
                // Takes the local copy when the network copy is absent or older.
                if (!NetworkSettingsExist)
                {
                    LoadSettings(false);
                }
                else if (NetworkSettingsExist && _localUpdated > _networkUpdated)
                {
                    LoadSettings(false);
                    _updateRequired = true;
                }
            }
        }

        /// <summary>
        /// Loads the settings file located on the network.
        /// </summary>
        public void LoadNetwork()
        {
            FileInfo network = new FileInfo(NETWORK_CONFIG_FILE);
            NetworkSettingsExist = network.Exists;
            _networkUpdated = network.LastWriteTime;

            if (NetworkSettingsExist)
            {
                // Takes the network file when there is no local copy or it is newer;
                // LocalSettingsExist is only set once LoadLocal has run.
                if (!LocalSettingsExist || (LocalSettingsExist && _networkUpdated > _localUpdated))
                {
                    LoadSettings(true);
                    // Forces Dispose to refresh the encrypted local copy from the network
                    // contents.
                    _updateRequired = true;
                }
            }
        }

        /// <summary>
        /// Writes the specified setting to the in-memory settings. The file will be overwritten on disk
        /// when the settings file is closed.
        /// </summary>
        /// <param name="pGroup">The group to which the setting belongs.</param>
        /// <param name="pSetting">The name of the setting.</param>
        /// <param name="pValue">The value to assign to the setting.</param>
        public void WriteSetting(String pGroup, String pSetting, String pValue)
        {
            // The group does not exist in the file
            if (!_settings.ContainsKey(pGroup))
            {
                // Groups made here use the default case-sensitive comparer, unlike the
                // case-insensitive outer group lookup.
                _settings.Add(pGroup, new Dictionary<string, string>());
            }

            // The setting does not already exist
            if (!_settings[pGroup].ContainsKey(pSetting))
            {
                _settings[pGroup].Add(pSetting, pValue);
            }

            // The setting does exist
            else
            {
                _settings[pGroup][pSetting] = pValue;
            }

            // Any write, even of an unchanged value, causes the local file to be rewritten on
            // Dispose.
            _updateRequired = true;
        }

        /// <summary>
        /// Gets the group from the server settings file with all of its underlying settings.
        /// </summary>
        /// <param name="pGroup">The name of the group.</param>
        /// <returns>The settings in that group, or an empty dictionary.</returns>
        public Dictionary<String, String> GetGroup(String pGroup)
        {
            if (!_settings.ContainsKey(pGroup))
            {
                return new Dictionary<string, string>();
            }

            // Returns the live inner dictionary, so changes by the caller alter the stored
            // settings without setting the update flag.
            return _settings[pGroup];
        }

        /// <summary>
        /// Gets a particular setting from the given group.
        /// </summary>
        /// <param name="pGroup">The name of the group.</param>
        /// <param name="pSetting">The name of the setting.</param>
        /// <returns>The value of the group, or null if the setting/group does not exist.</returns>
        public String GetSetting(String pGroup, String pSetting)
        {
            if (_settings.ContainsKey(pGroup) && _settings[pGroup].ContainsKey(pSetting))
            {
                return _settings[pGroup][pSetting];
            }
            
            return null;
        }

        /// <summary>
        /// Parses a settings file into memory from either the network or local file system.
        /// </summary>
        private void LoadSettings(bool pNetwork)
        {
            // Load network file
            _settings.Clear();
            String currentGroup = "";
            String rawSettings;
            if (pNetwork)
            {
                rawSettings = File.ReadAllText(NETWORK_CONFIG_FILE);
            }

            // Load local file
            else
            {
                byte[] rawLocal = File.ReadAllBytes(LOCAL_CONFIG_FILE);

                // Decrypt
                rawLocal = ProtectedData.Unprotect(rawLocal, _entropy, DataProtectionScope.CurrentUser);
                // Reverses GetBytes: the plaintext is raw UTF-16 code units, not an encoded text
                // format.
                rawSettings = GetString(rawLocal);
            }

            // Process settings line by line
            using (StringReader reader = new StringReader(rawSettings))
            {
                while (true)
                {
                    String line = reader.ReadLine();

                    // Reached end of file
                    if (line == null)
                    {
                        break;
                    }

                    // Remove whitespace
                    line = line.Trim();

                    // Ignore comments and empty lines
                    if (String.IsNullOrEmpty(line) || line[0] == '#')
                    {
                        continue;
                    }

                    // We are dealing with a group
                    else if (line[0] == '!')
                    {
                        // Everything after '!' names the group; a repeated group name makes Add
                        // throw.
                        currentGroup = line.Substring(1);
                        _settings.Add(currentGroup, new Dictionary<string, string>());
                        continue;
                    }

                    // We are dealing with a setting
                    else
                    {
                        // A setting before any '!' line is rejected.
                        if (String.IsNullOrEmpty(currentGroup))
                        {
                            throw new Exception("Configuration error: invalid group");
                        }

                        // The first ';' ends the key, so values may contain ';'; a repeated key
                        // in a group makes Add throw.
                        String[] subKey = line.Split(new Char[] { ';' }, 2);
                        if (subKey.Length != 2)
                        {
                            throw new Exception("Configuration error: incorrect setting " + line);
                        }

                        _settings[currentGroup].Add(subKey[0].Trim(), subKey[1].Trim());
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current settings into the file on the local machine if necessary.
        /// </summary>
        public void Dispose()
        {
            // This instance changed the settings list and the file hasn't been updated
            if (_updateRequired)
            {
                // Formulate data to write to file
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<String, Dictionary<String, String>> group in _settings)
                {
                    sb.Append("!" + group.Key + Environment.NewLine);

                    foreach (KeyValuePair<String, String> setting in group.Value)
                    {
                        sb.Append(setting.Key + ";" + setting.Value + Environment.NewLine);
                    }
                }

                // Any failure to encrypt or write is swallowed, leaving the previous local file
                // unchanged.
                try
                {
                    // Encrypt
                    byte[] rawLocal = ProtectedData.Protect(GetBytes(sb.ToString()), _entropy, 
                        DataProtectionScope.CurrentUser);

                    // Write bytes to file
                    using (FileStream output = new FileStream(LOCAL_CONFIG_FILE, FileMode.Create))
                    {
                        output.Write(rawLocal, 0, rawLocal.Length);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Encodes a string into a byte array.
        /// </summary>
        /// <param name="str">The string source.</param>
        /// <returns></returns>
        private static byte[] GetBytes(string str)
        {
            // Two bytes per char in machine byte order, e.g. "ab" becomes 4 bytes.
            byte[] bytes = new byte[str.Length * 2];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Decodes a byte array into a string.
        /// </summary>
        /// <param name="bytes">The byte array to parse.</param>
        /// <returns></returns>
        private static string GetString(byte[] bytes)
        {
            // An odd byte count drops the last byte, e.g. 5 bytes give 2 chars.
            char[] chars = new char[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }
    }
}
