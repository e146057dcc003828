/*
 * ObjectToInt and ObjectToBool parse the text that ObjectToString gives, so null and DBNull end at
 * their defaults rather than in an exception. Encrypt and Decrypt share CreateCipher, so text
 * round-trips only under the same key string. Each database method opens its own connection from
 * the string it is given. The first two turn any failure into null or -1, while GetNewIdInTable
 * lets exceptions through to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace VparLib
{
    /// <summary>
    /// Shared helpers: tolerant conversions of database values, the key-based encryption of stored
    /// passwords, and database access by connection string.
    /// </summary>
    public class VparFunction
    {
        public string ObjectToString(object obj)
        {
            if (obj == null || obj == DBNull.Value) return "";
            return obj.ToString();
        }

        public int ObjectToInt(object obj)
        {
            // Checked first because a bool's text, True or False, fails int.TryParse, so true
            // would otherwise give 0.
            if (obj is bool) return (bool)obj ? 1 : 0;
            int i;
            // The text is trimmed, then anything that is not a whole int gives 0: " 42 " gives 42,
            // while "4.2" and "3000000000" both give 0.
            return int.TryParse(ObjectToString(obj).Trim(), out i) ? i : 0;
        }

        public bool ObjectToBool(object obj)
        {
            return ObjectToBool(obj, false);
        }

        public bool ObjectToBool(object obj, bool defaultValue)
        {
            string s = ObjectToString(obj).Trim();
            bool b;
            int i;
            // Words are tried before numbers: "FALSE" in any case parses as a bool, any nonzero
            // int is true, and "yes" or an empty value gives defaultValue.
            if (bool.TryParse(s, out b)) return b;
            if (int.TryParse(s, out i)) return i != 0;
            return defaultValue;
        }

        public bool CheckLength(string s)
        {
            return s != null && s.Length > 0;
        }

        private static TripleDES CreateCipher(string key)
        {
            TripleDES des = TripleDES.Create();
            // MD5 turns any key string into 16 bytes, which is a two-key Triple DES key; ECB uses
            // no IV, so there is no IV to keep.
            using (MD5 md5 = MD5.Create()) des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;
            return des;
        }

        public string Encrypt(string text, string key)
        {
            using (TripleDES des = CreateCipher(key))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                // PKCS7 pads to whole 8-byte blocks: 5 UTF-8 bytes give 8 cipher bytes and 12
                // Base64 characters, while exactly 8 bytes give 16 cipher bytes.
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        public string Decrypt(string text, string key)
        {
            using (TripleDES des = CreateCipher(key))
            {
                // Text that is not Base64 throws FormatException, and a wrong key normally throws
                // CryptographicException at the padding check; neither is caught here.
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>The query's rows, or null when the query fails.</summary>
        public DataTable DT_DataTable(string sql, string connection)
        {
            try
            {
                DataTable dt = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(sql, connection)) da.Fill(dt);
                return dt;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The number of rows changed, or -1 when the statement fails.</summary>
        public int SQL_ExecuteNonQuery(string sql, string connection)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(connection))
                using (SqlCommand command = new SqlCommand(sql, cnn))
                {
                    cnn.Open();
                    // Statements other than INSERT, UPDATE and DELETE also report -1, so -1 alone
                    // does not prove that the statement failed.
                    return command.ExecuteNonQuery();
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A code that no row of the table holds yet in its code column: the prefix, a number and the
        /// suffix. The number starts past the table's row count plus iStart and goes up until free.
        /// </summary>
        public string GetNewIdInTable(string table, string keyColumn, string codeColumn, string prefix, string suffix, string connection, int iStart)
        {
            using (SqlConnection cnn = new SqlConnection(connection))
            {
                cnn.Open();
                // The table and column names go into the SQL text as given and must be valid
                // identifiers; only the candidate code is passed as a parameter.
                SqlCommand count = new SqlCommand("SELECT COUNT(" + keyColumn + ") FROM " + table, cnn);
                // Example: with 12 rows, iStart 1, prefix "KH" and an empty suffix, it tries
                // "KH13" first, then "KH14", and so on.
                int number = Convert.ToInt32(count.ExecuteScalar()) + iStart;
                SqlCommand find = new SqlCommand("SELECT COUNT(*) FROM " + table + " WHERE " + codeColumn + "=@code", cnn);
                SqlParameter code = find.Parameters.Add("@code", SqlDbType.NVarChar, 50);
                while (true)
                {
                    code.Value = prefix + number + suffix;
                    if (Convert.ToInt32(find.ExecuteScalar()) == 0) return (string)code.Value;
                    number++;
                }
            }
        }
    }
}
