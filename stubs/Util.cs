// Stand-in for the host platform: its utilities (Kingdee.BOS.Util): string checks and request URLs,
// deep copies, the password cipher, digests, and the captcha image, drawn with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;

namespace Kingdee.BOS.Util
{
    public static class StringUtils
    {
        public static bool IsEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>False when the SQL holds a comment or chains a second statement.</summary>
        public static bool CheckSqlValidate(string sql)
        {
            string text = (sql ?? "").Trim().TrimEnd(';');
            return !(text.Contains("--") || text.Contains("/*") || text.Contains(";"));
        }

        /// <summary>The index-th piece (from 1) of the text split at the separator, or empty.</summary>
        public static string GetString(string text, int index, string separator)
        {
            string[] pieces = (text ?? "").Split(new[] { separator }, StringSplitOptions.None);
            return index >= 1 && index <= pieces.Length ? pieces[index - 1] : "";
        }

        /// <summary>The value of the key (any case) among the key=value pieces of the text, or empty.</summary>
        public static string GetStringEx(string text, string key, string separator)
        {
            return (text ?? "").Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(key.Length + 1)).FirstOrDefault() ?? "";
        }

        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsIn(this string text, bool ignoreCase, params string[] values)
        {
            return values.Contains(text, ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        /// <summary>A configured URL as the caller can request it: a relative one is taken from the current request's site.</summary>
        public static string ConvertToRequestUrl(this string url)
        {
            if (string.IsNullOrEmpty(url) || Uri.IsWellFormedUriString(url, UriKind.Absolute) || HttpContext.Current == null)
            {
                return url ?? "";
            }
            return new Uri(HttpContext.Current.Request.Url, url.TrimStart('~')).AbsoluteUri;
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty<T>(IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }
    }

    /// <summary>Passwords travel and are kept ciphered: the stand-in's cipher is the base-64 SHA-256 of the text.</summary>
    public static class ConfidentialDataSecurityUtil
    {
        public static string CipherText(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? "")));
            }
        }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || string.IsNullOrWhiteSpace(Convert.ToString(value));
        }

        /// <summary>A deep copy of a serialisable object.</summary>
        public static object CreateCopy(object source)
        {
            var formatter = new BinaryFormatter();
            using (var buffer = new MemoryStream())
            {
                formatter.Serialize(buffer, source);
                buffer.Position = 0;
                return formatter.Deserialize(buffer);
            }
        }
    }

    public static class ImageUtil
    {
        private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static readonly Random random = new Random();

        /// <summary>Draws a new code of the given length, which it hands back through code.</summary>
        public static byte[] CreateValidateCodeImage(int length, ref object code)
        {
            lock (random)
            {
                code = new string(Enumerable.Range(0, length).Select(i => Letters[random.Next(Letters.Length)]).ToArray());
            }
            return CreateValidateCodeImage(code);
        }

        /// <summary>A PNG image of the code, on noise lines.</summary>
        public static byte[] CreateValidateCodeImage(object code)
        {
            string text = Convert.ToString(code);
            using (var image = new Bitmap(text.Length * 16 + 12, 32))
            using (Graphics graphics = Graphics.FromImage(image))
            using (var font = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Bold))
            using (var buffer = new MemoryStream())
            {
                graphics.Clear(Color.White);
                lock (random)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        graphics.DrawLine(Pens.Silver, random.Next(image.Width), random.Next(image.Height), random.Next(image.Width), random.Next(image.Height));
                    }
                }
                graphics.DrawString(text, font, Brushes.DarkBlue, 4, 3);
                image.Save(buffer, ImageFormat.Png);
                return buffer.ToArray();
            }
        }
    }
}

namespace Kingdee.BOS.Core.Util
{
    public static class MD5Compute
    {
        /// <summary>The MD5 digest of the text's UTF-8 bytes, in upper-case hex.</summary>
        public static string GetMD5UPString(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }
    }
}
