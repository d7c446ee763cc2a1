using System;
using System.IO;

namespace ValnoLio.Miscellaneous
{
    /// <summary>
    /// Platform and text helpers shared by all parts.
    /// </summary>
    public static class Misc
    {
        /// <summary>
        /// The text that stands for a record separator (0x1E) in XML, which may not carry the byte itself.
        /// </summary>
        public const string RecordSeparatorText = "[RS]";

        /// <summary>
        /// The text that stands for a unit separator (0x1F) in XML.
        /// </summary>
        public const string UnitSeparatorText = "[US]";

        public static bool IsRunningLinux()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
        }

        public static string GetDirectoryDelimiter()
        {
            return Path.DirectorySeparatorChar.ToString();
        }

        /// <summary>
        /// One byte a character (Latin-1), so that every byte value survives BytesToString and back.
        /// </summary>
        public static byte[] StringToBytes(string text)
        {
            if (text == null)
            {
                return new byte[0];
            }
            byte[] bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                bytes[i] = (byte)text[i];
            }
            return bytes;
        }

        public static string BytesToString(byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }
            char[] chars = new char[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                chars[i] = (char)bytes[i];
            }
            return new string(chars);
        }

        /// <summary>
        /// Turns the textual separators that XML carries into the real 0x1E and 0x1F characters.
        /// </summary>
        public static string StringToSeparators(string text)
        {
            if (text == null)
            {
                return null;
            }
            return text.Replace(RecordSeparatorText, "\x1E").Replace(UnitSeparatorText, "\x1F");
        }

        /// <summary>
        /// Turns 0x1E and 0x1F characters into their textual form, the inverse of StringToSeparators.
        /// </summary>
        public static string SeparatorsToString(string text)
        {
            if (text == null)
            {
                return null;
            }
            return text.Replace("\x1E", RecordSeparatorText).Replace("\x1F", UnitSeparatorText);
        }
    }
}
