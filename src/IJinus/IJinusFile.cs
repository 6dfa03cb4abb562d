using System.Collections.Generic;
using System.IO;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Sirenes.IJinus
{
    /// <summary>
    /// Base of the logger file types: the reader is positioned after the file type byte, and the
    /// header, the description and the series are read in that order.
    /// </summary>
    public abstract class IJinusFile
    {
        public void Read(BinaryReader reader)
        {
            ReadHeader(reader);
            ReadDescription(reader);
            ReadSeries(reader);
        }

        public abstract IEnumerable<IJinusDataTypes> GetDataTypes();

        public abstract IEnumerable<DataSample<double>> GetDataSamples(IJinusDataTypes dataType);

        protected abstract void ReadHeader(BinaryReader reader);

        protected abstract void ReadDescription(BinaryReader reader);

        protected abstract void ReadSeries(BinaryReader reader);
    }
}
