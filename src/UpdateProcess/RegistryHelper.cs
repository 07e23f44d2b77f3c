/*
 * Reads and writes the kiosk's settings under a per-user registry key whose path comes from the
 * RegistryRoot app setting. That key is opened once, when the class is first used, and every
 * member shares it. Some values are plain text, the update job is JSON encrypted through
 * EncryptHelper, and the secret key is decrypted on read. Lookups return an empty string, null or
 * a default when a value is missing or blank.
 */
using System;
using System.Configuration;
using System.Web.Script.Serialization;

namespace UpdateProcess
{
    class RegistryHelper
    {
        static JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// CreateSubKey opens the key writable and creates it if absent, so the setters below can
        /// write without reopening it.
        /// </summary>
        static Microsoft.Win32.RegistryKey RegistryRoot = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                       ConfigurationManager.AppSettings.Get("RegistryRoot"));
        private const string configKey = "KioskClientConfiguration";
        private const string ModuleInfoKey = "KioskClientModuleInfo";
        /// <summary>
        /// 加密過後的ServerInfo
        /// </summary>
        public static string ServerInfo
        {
            get
            {
                // Returns the stored text as it is, without decrypting; a missing or whitespace
                // value becomes an empty string.
                if (RegistryRoot.GetValue("ServerInfo") != null && !string.IsNullOrWhiteSpace(RegistryRoot.GetValue("ServerInfo").ToString()))
                {
                    return RegistryRoot.GetValue("ServerInfo").ToString();
                }
                return String.Empty;
            }
            set
            {
                RegistryRoot.SetValue("ServerInfo", value);
                RegistryRoot.Flush();
            }
        }
        /// <summary>
        /// Reads the launcher path from the module-info subkey; Main starts whatever path this
        /// returns.
        /// </summary>
        public static string GetStartModulePath() => GetRegistryByKey("KioskLauncher_StartPath", ModuleInfoKey);
        public static UpgradeInfoDataModel UpdateJob
        {
            get
            {
                // The value name is UpdataJob. The stored text is decrypted and then deserialized,
                // so a value written with a different key or IV throws here.
                if (RegistryRoot.GetValue("UpdataJob") != null && !string.IsNullOrWhiteSpace(RegistryRoot.GetValue("UpdataJob").ToString()))
                {
                    return EncryptHelper.DecryptModel<UpgradeInfoDataModel>(RegistryRoot.GetValue("UpdataJob").ToString());
                }
                return null;
            }
            set
            {
                // The encrypted JSON of the whole model replaces the previous job.
                RegistryRoot.SetValue("UpdataJob", EncryptHelper.EncryptModel(value));
            }
        }

        /// <summary>
        /// Deserializes a plain JSON value; a missing or blank value gives default(T), such as null
        /// for a class or 0 for an int.
        /// </summary>
        public static T GetRegistryByKey<T>(string key)
        {
            if (RegistryRoot != null && !string.IsNullOrWhiteSpace(RegistryRoot.GetValue(key)?.ToString()))
            {
                return serializer.Deserialize<T>(RegistryRoot.GetValue(key).ToString());
            }
            return default(T);
        }


        public static string GetRegistryByKey(string key, string subKey = "")
        {
            if (RegistryRoot != null)
            {
                if (!string.IsNullOrWhiteSpace(subKey))
                {
                    // Opened read-only, and disposed right after the single read.
                    Microsoft.Win32.RegistryKey configuration = RegistryRoot.OpenSubKey(subKey);
                    object value = configuration.GetValue(key);
                    configuration.Dispose();
                    if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        return value.ToString();
                    }
                    return string.Empty;
                }
                object useValue = RegistryRoot.GetValue(key);
                if (useValue != null && !string.IsNullOrWhiteSpace(useValue.ToString()))
                    return useValue.ToString();
            }
            return string.Empty;
        }

        public static string SecretKey
        {
            get
            {
                if (RegistryRoot.GetValue("SecretKey") != null && !string.IsNullOrWhiteSpace(RegistryRoot.GetValue("SecretKey").ToString()))
                {
                    return EncryptHelper.DecryptString(RegistryRoot.GetValue("SecretKey").ToString());
                }
                return String.Empty;
            }
            set
            {
                // The setter stores the value unchanged while the getter decrypts, so callers must
                // pass text that is already encrypted.
                RegistryRoot.SetValue("SecretKey", value);
                RegistryRoot.Flush();
            }
        }
        public static void SetRegistryByKey(string key, string value, string subKey = "")
        {
            Microsoft.Win32.RegistryKey configuration = RegistryRoot;
            if (!string.IsNullOrWhiteSpace(subKey))
            {
                // Opened writable, and created below if it does not exist yet.
                configuration = RegistryRoot.OpenSubKey(subKey, true);
                if (configuration == null)
                {
                    configuration = RegistryRoot.CreateSubKey(subKey);
                }
            }
            configuration.SetValue(key, value);
            // Only a subkey handle opened here is disposed, because disposing the shared root
            // would break every later call.
            if (configuration != RegistryRoot)
            {
                configuration.Dispose();
            }
        }



    }
}
