/*
 * Persists the three keys of a KeyValues object in a JSON file under the bridge data folder, and
 * parses dotted version strings. StoreKeys passes each key through PepperKey before serializing.
 * LoadKeys reads the file and reverses each stored value with UnPepperKey into the caller's
 * object. It then fills any still-empty key with a newly generated one and calls StoreKeys if the
 * file was absent or a key was generated. Both methods report failure by returning false rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaLin.Api;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace KeeperDirectoryServices.DataAccess
{
    public static class ServiceSettingsExtensions
    {
        /// <summary>
        /// Public and mutable, so assigning it redirects both LoadKeys and StoreKeys to another
        /// file name in the same folder.
        /// </summary>
        public static string KeeperValuesFile = "KeeperSvcValues.json";
        static readonly System.Runtime.Serialization.Json.DataContractJsonSerializer KeyValuesSerializer =
            new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(KeyValues), ApiCommands.JsonSerializationSettings);

        /// <summary>
        /// Encodes the key as UTF-8, passes the bytes to KeeperService.Encrypt and returns the
        /// result as base64url text; a null key makes GetBytes throw, which StoreKeys turns into a
        /// false result.
        /// </summary>
        public static string PepperKey(string key)
        {
            var inb = System.Text.Encoding.UTF8.GetBytes(key);
            var ctext = ZenviFen.KeeperService.Encrypt(inb);
            return KeeperSecurity.Utils.CryptoUtils.Base64UrlEncode(ctext);
        }
        /// <summary>
        /// Chooses by length: over 60 characters, the text is base64url-decoded and passed to
        /// KeeperService.Decrypt; 10 to 60 characters lose the three characters at positions 7 to
        /// 9, so a 20-character value comes back with 17; 9 or fewer are returned unchanged.
        /// </summary>
        public static string UnPepperKey(string key)
        {
            if (key.Length > 60)
            {
                var ctext = KeeperSecurity.Utils.CryptoUtils.Base64UrlDecode(key);
                var inb = ZenviFen.KeeperService.Decrypt(ctext);
                return System.Text.Encoding.UTF8.GetString(inb);
            }
            if (key.Length > 9)
            {
                return key.Remove(7, 3);
            }
            return key;
        }
        
        public static bool StoreKeys(this KeyValues plainKeys)
        {
            try
            {
                var peppered = new KeyValues
                {
                    TransmissionKeyKey = PepperKey(plainKeys.TransmissionKeyKey),
                    AdPasswordKey = PepperKey(plainKeys.AdPasswordKey),
                    ConfigKey = PepperKey(plainKeys.ConfigKey),
                };

                BrivaLin.Settings.EnsureDataFolderExists();
                var fileName = Path.Combine(BrivaLin.Settings.BridgeDataFolder, KeeperValuesFile);
                // FileMode.Create truncates an existing file, so all three keys are rewritten
                // together.
                using (var fs = File.Open(fileName, FileMode.Create, FileAccess.Write))
                {
                    KeyValuesSerializer.WriteObject(fs, peppered);
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Fills plainKeys in place; returns false if reading or parsing throws or if the save
        /// fails.
        /// </summary>
        public static bool LoadKeys(this KeyValues plainKeys)
        {
            bool success = true;
            try
            {
                var save = false;

                var fileName = Path.Combine(BrivaLin.Settings.BridgeDataFolder, KeeperValuesFile);
                // With no file, save is set so the keys get written even when plainKeys already
                // held all three.
                if (File.Exists(fileName))
                {
                    using (var fs = File.OpenRead(fileName))
                    {
                        var peppered = (KeyValues) KeyValuesSerializer.ReadObject(fs);

                        // Each field is decoded in its own try, so one bad value leaves only that
                        // field of plainKeys unchanged; if it was empty, a new key is generated
                        // below and the save replaces the stored value.
                        if (!string.IsNullOrEmpty(peppered.TransmissionKeyKey))
                        {
                            try
                            {
                                plainKeys.TransmissionKeyKey = UnPepperKey(peppered.TransmissionKeyKey);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (!string.IsNullOrEmpty(peppered.AdPasswordKey))
                        {
                            try
                            {
                                plainKeys.AdPasswordKey = UnPepperKey(peppered.AdPasswordKey);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (!string.IsNullOrEmpty(peppered.ConfigKey))
                        {
                            try
                            {
                                plainKeys.ConfigKey = UnPepperKey(peppered.ConfigKey);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                else
                {
                    save = true;
                }

                // Any key still empty after loading gets a newly generated key from
                // GenerateEncryptionKey, base64url-encoded.
                if (string.IsNullOrEmpty(plainKeys.AdPasswordKey))
                {
                    plainKeys.AdPasswordKey = KeeperSecurity.Utils.CryptoUtils.Base64UrlEncode(KeeperSecurity.Utils.CryptoUtils.GenerateEncryptionKey());
                    save = true;
                }
                if (string.IsNullOrEmpty(plainKeys.TransmissionKeyKey))
                {
                    plainKeys.TransmissionKeyKey = KeeperSecurity.Utils.CryptoUtils.Base64UrlEncode(KeeperSecurity.Utils.CryptoUtils.GenerateEncryptionKey());
                    save = true;
                }
                if (string.IsNullOrEmpty(plainKeys.ConfigKey))
                {
                    plainKeys.ConfigKey = KeeperSecurity.Utils.CryptoUtils.Base64UrlEncode(KeeperSecurity.Utils.CryptoUtils.GenerateEncryptionKey());
                    save = true;
                }

                // StoreKeys calls EnsureDataFolderExists, so a missing folder is created here
                // before the file is written.
                if (save)
                {
                    success = StoreKeys(plainKeys);
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }
    }

    public  class AppVersion
    {
        public AppVersion()
        {
            Major = 0;
            Minor = 0;
            Revision = 0;
        }

        /// <summary>
        /// A null version throws from Trim outside the try. At least three dot-separated parts are
        /// needed; empty parts are dropped and extra parts ignored, so "1..2.3.9" gives 1, 2, 3.
        /// "1.2", a part such as "x", or a part too large for Int32 gives 0.0.0.
        /// </summary>
        public AppVersion(string version)
        {
            if (version.Trim() == string.Empty)
            {
                Major = 0;
                Minor = 0;
                Revision = 0;
            }
            else
            {

                try
                {
                    var versionStrs = version.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    if (versionStrs.Count() > 2)
                    {
                        Major = Convert.ToInt32(versionStrs[0]);
                        Minor = Convert.ToInt32(versionStrs[1]);
                        Revision = Convert.ToInt32(versionStrs[2]);
                    }
                    else
                    {
                        Major = 0;
                        Minor = 0;
                        Revision = 0;
                    }

                }
                catch
                {
                    Major = 0;
                    Minor = 0;
                    Revision = 0;
                }
            }
        }

        public int Major { get; set; }
        public int Minor { get; set; }
        public int Revision { get; set; }
        /// <summary>
        /// Hides rather than overrides object.ToString, so it runs only through an AppVersion-typed
        /// reference; Major 1, Minor 2, Revision 3 gives "1.2.3".
        /// </summary>
        public new string ToString()
        {
            return Major + "." + Minor + "." + Revision;
        }
    }
  
}
