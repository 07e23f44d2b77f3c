/*
 * Converts values to and from the encrypted text kept in the registry. Objects are serialized to
 * JSON and then DES-encrypted as strings with one fixed key and IV, and decryption reverses the
 * same two steps.
 */
using System;
using System.Web.Script.Serialization;

namespace UpdateProcess
{
    /// <summary>
    /// The update job record that RegistryHelper stores encrypted; Program reads PackageName and
    /// writes Upgraded, IsFail and Exceipton back.
    /// </summary>
    public class UpgradeInfoDataModel
    {
        public DateTimeOffset? ExecuteTime { get; set; }
        public string PackageName { get; set; }
        public string RemoteFilePath { get; set; }
        public bool ExecuteNow { get; set; }
        public bool Downloaded { get; set; }
        public bool Upgraded { get; set; }
        public bool JobDone { get; set; }
        public int JobMappingID { get; set; }
        public bool IsFail { get; set; }
        public string Exceipton { get; set; }
    }
    internal class EncryptHelper
    {
        static JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Both are passed to the string overloads of DES, so each must stay 8 ASCII characters,
        /// and changing either makes existing stored values unreadable.
        /// </summary>
        private static string EncryptKey = "CHANGEME";
        private static string EncryptIV = "CHANGEME";
        public static T DecryptModel<T>(string encryptionData)
        {
            return serializer.Deserialize<T>(DES.Decrypt(encryptionData, EncryptKey, EncryptIV));
        }

        public static string EncryptModel(object data)
        {
            return DES.Encrypt(serializer.Serialize(data), EncryptKey, EncryptIV);
        }

        public static string DecryptString(string encryptionData)
        {
            return DES.Decrypt(encryptionData, EncryptKey, EncryptIV);
        }


        public static string EncryptString(string data)
        {
            return DES.Encrypt(data, EncryptKey, EncryptIV);
        }



    }
}
