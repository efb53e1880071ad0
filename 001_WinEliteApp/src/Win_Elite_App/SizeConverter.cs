using System;

namespace Win_Elite_App
{
    public static class SizeConverter
    {
        public static string GetBytesReadable(long i)
        {
            // Get absolute value
            long absolute_i = (i < 0 ? -i : i);

            // Determine the suffix and readable value
            string suffix;
            double readable;

            if (absolute_i >= 0x1000000000000000) // Exabyte
            {
                suffix = "EB";
                readable = (i >> 50);
            }
            else if (absolute_i >= 0x4000000000000) // Petabyte
            {
                suffix = "PB";
                readable = (i >> 40);
            }
            else if (absolute_i >= 0x10000000000) // Terabyte
            {
                suffix = "TB";
                readable = (i >> 30);
            }
            else if (absolute_i >= 0x40000000) // Gigabyte
            {
                suffix = "GB";
                readable = (i >> 20);
            }
            else if (absolute_i >= 0x100000) // Megabyte
            {
                suffix = "MB";
                readable = (i >> 10);
            }
            else if (absolute_i >= 0x400) // Kilobyte
            {
                suffix = "KB";
                readable = i;
            }
            else
            {
                return i.ToString("0 B"); // Byte
            }
            // Divide by 1024 to get fractional value
            readable = (readable / 1024);

            // Return formatted number with suffix
            return readable.ToString("0.### ") + suffix;
        }

        /// <summary>
        /// The byte count of a size written as GetBytesReadable writes it ("1.5 MB", "512 B"),
        /// in units of 1024; 0 when the text is not such a size.
        /// </summary>
        public static long GetBytes(string readable)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            string[] parts = (readable ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double number;
            if (parts.Length != 2 || !double.TryParse(parts[0], out number))
                return 0;
            int power = Array.IndexOf(units, parts[1].ToUpperInvariant());
            if (power < 0)
                return 0;
            return (long)Math.Round(number * Math.Pow(1024, power));
        }
    }
}
