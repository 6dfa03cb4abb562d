/*
 * Opens a logger file and uses its first byte to choose the type 8 or type 9 reader. That reader
 * then consumes the header, description and series. Each call to GetDataTypes or GetDataSamples
 * opens and parses the whole file again.
 */
using System.Collections.Generic;
using System.IO;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Sirenes.IJinus;

namespace FendaVia.Influx.Sirenes.Ijinus
{
    /// <summary>
    /// Reads a logger file whose first byte gives its type: 8 or 9.
    /// </summary>
    public static class IJinusParser
    {
        public static IEnumerable<IJinusDataTypes> GetDataTypes(string fileName)
        {
            return Read(fileName).GetDataTypes();
        }

        public static IEnumerable<DataSample<double>> GetDataSamples(string fileName, IJinusDataTypes dataId)
        {
            return Read(fileName).GetDataSamples(dataId);
        }

        private static IJinusFile Read(string fileName)
        {
            using var reader = new BinaryReader(File.OpenRead(fileName));
            byte fileType = reader.ReadByte();
            // Any other first byte throws an InvalidDataException that names the byte and the
            // file.
            IJinusFile file = fileType switch
            {
                8 => new IjinusFileType8(),
                9 => new IjinusFileType9(),
                _ => throw new InvalidDataException($"{SirenesResources.ItemNotSupported}: {fileType} ({fileName})"),
            };
            file.Read(reader);
            return file;
        }
    }
}
