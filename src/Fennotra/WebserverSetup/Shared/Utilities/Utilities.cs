using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace Fennotra.WebserverSetup.Shared.Utilities
{
    public class Utilities
    {
        /// <summary>
        /// The round-trip check rejects input MailAddress accepts but rewrites, such as a display
        /// name with the address in angle brackets; null or malformed input returns false.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, two per hash byte, from the UTF-8 bytes of the
        /// message.
        /// </summary>
        public static string Md5GenerateHash(string message)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash.
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(message));

                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++)
                {
                    // "x2" pads each byte to two digits, so 0x0a becomes "0a" and the length stays
                    // fixed.
                    sBuilder.Append(data[i].ToString("x2"));
                }
                // Return the hexadecimal string.
                return sBuilder.ToString();
            }
        }

    }
}
