/*
 * Reads a three-dimensional block of floats and turns it into time-stamped samples. ReadHeader
 * reads three Int16 sizes and allocates the array, and ReadSeries fills that array, so it depends
 * on ReadHeader running first. GetDataSamples then uses cell [i,0,0] of each outer slice as a
 * UNIX-seconds timestamp for the data cells of that slice.
 */
using System.IO;
using System.Collections.Generic;
using FendaVia.Influx.TimeSeries;
using FendaVia.Em2s.TimeSeries;
using System;

namespace FendaVia.Influx.Sirenes.IJinus
{
    public class IjinusFileType9 : IJinusFile
    {
        float[,,] series = null;
        public int Dimension1Size { get; set; }
        public int Dimension2Size { get; set; }
        public int Dimension3Size { get; set; }

        public override IEnumerable<DataSample<double>> GetDataSamples(IJinusDataTypes dataType)
        {
            List<DataSample<double>> samples = new List<DataSample<double>>();
            for (int i = 0; i < series.GetLength(0); i++)
            {
                DateTime dt = IJinusDataReader.ConvertUNIXSeconds(series[i, 0, 0]);
                // Row 0 and column 0 are not emitted as data. With sizes 2, 3 and 4, each slice
                // yields 2 times 3 = 6 samples, for 12 in all.
                for (int row = 1; row < series.GetLength(1); row++)
                {
                    for (int column = 1; column < series.GetLength(2); column++)
                    {
                        samples.Add(InfluxDataSampleHelper.CreateRaw(dt, (double)series[i, row, column]));
                    }
                }
            }
            return samples;
        }
        public override IEnumerable<IJinusDataTypes> GetDataTypes()
        {
            return new List<IJinusDataTypes>();
        }
        protected override void ReadHeader(BinaryReader reader)
        {
            Dimension1Size = reader.ReadInt16();
            Dimension2Size = reader.ReadInt16();
            // A zero here, or for the third size, becomes 1. That leaves no row or column past
            // index 0, so GetDataSamples then returns no samples.
            if (Dimension2Size == 0)
            {
                Dimension2Size = 1;
            }
            Dimension3Size = reader.ReadInt16();
            if (Dimension3Size == 0)
            {
                Dimension3Size = 1;
            }
            series = new float[Dimension1Size, Dimension2Size, Dimension3Size];
        }
        protected override void ReadDescription(BinaryReader reader)
        {
        }
        protected override void ReadSeries(BinaryReader reader)
        {
            for (int i = 0; i < Dimension1Size; i++)
            {
                for (int j = 0; j < Dimension2Size; j++)
                {
                    for (int k = 0; k < Dimension3Size; k++)
                    {
                        // Values are read with the last index changing fastest: [0,0,0], then
                        // [0,0,1], and so on.
                        series[i, j, k] = reader.ReadSingle();
                    }
                }
            }


        }

    }
}
