using System;
using System.IO;

namespace FendaVia.Influx.Sirenes.IJinus
{
    /// <summary>
    /// Decodes the values of a logger file. Bool and Char take one byte, Real a 4-byte float, and
    /// every other type a little-endian signed 32-bit integer divided by 10^decimals (a Date holds
    /// UNIX seconds).
    /// </summary>
    public static class IJinusDataReader
    {
        public static DateTime ConvertUNIXSeconds(double seconds)
        {
            return DateTime.UnixEpoch.AddSeconds(seconds);
        }

        public static double GetValue(BinaryReader reader, IJinusDataTypes dataType, int decimals)
        {
            switch (dataType)
            {
                case IJinusDataTypes.Bool:
                case IJinusDataTypes.Char:
                    return reader.ReadByte();
                case IJinusDataTypes.Real:
                    return reader.ReadSingle();
                default:
                    return reader.ReadInt32() / Math.Pow(10, decimals);
            }
        }
    }
}
