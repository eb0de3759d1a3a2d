using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Beltaro.Erp.Receptor.Vendas.Infrastructure.Data
{
    public static class Util
    {
        // AES-256-CBC key and IV of the encrypted connection strings in the settings (hex).
        const string Key = "6B3F1C9A2E7D4B8056A1C3E9F2D47B8C0E5A6F1D3B9C7E2A4F8D6C1B5E3A9D70";
        const string IV = "1F4A7C2E9B3D6A8C5E0F2B4D7A9C1E3F";

        /// <summary>
        /// Reads a date written as dd/MM/yyyy or yyyy-MM-dd; returns false for anything else.
        /// </summary>
        public static bool StringToDateTime(string value_, out DateTime dateTime_)
        {
            return DateTime.TryParseExact(value_, new[] { "dd/MM/yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime_);
        }

        /// <summary>
        /// Decrypts a Base64 text encrypted with AES-256-CBC (PKCS7) under Key and IV.
        /// </summary>
        public static string DecryptString(string value_)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString(Key);
                aes.IV = Convert.FromHexString(IV);
                byte[] cipher = Convert.FromBase64String(value_);
                return Encoding.UTF8.GetString(aes.DecryptCbc(cipher, aes.IV));
            }
        }
    }
}
