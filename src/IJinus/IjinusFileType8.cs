/*
 * Parses a binary file made of a 4-byte UNIX-seconds header followed by records until the stream
 * ends, each record being an id byte, a flags byte and a value. ReadHeader must run before
 * ReadSeries, because it creates the list and sets SerieDate, which ReadSeries may then replace
 * with a Date record. GetDataSamples stamps every matching value with that one SerieDate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.Sirenes.IJinus
{
    public class IjinusFileType8 : IJinusFile
    {
        private List<IJinusData> series;

        public DateTime FileDate { get; set; }
        public DateTime SerieDate { get; set; }

        public override IEnumerable<DataSample<double>> GetDataSamples(IJinusDataTypes dataType)
        {
            // Every sample gets the same SerieDate, so a type with several records yields several
            // samples sharing one timestamp.
            return series.Where(v => v.DataId == dataType).Select(v =>
            {
                return InfluxDataSampleHelper.CreateRaw<double>(SerieDate, v.Value);
            });
        }

        public override IEnumerable<IJinusDataTypes> GetDataTypes()
        {
            return series.Select(s => s.DataId).Distinct();
        }

        protected override void ReadHeader(BinaryReader reader)
        {
            var bTime = reader.ReadInt32(); // timestamp UTC

            // Convert the timestamp to DateTime UTC
            FileDate = IJinusDataReader.ConvertUNIXSeconds(bTime);
            // SerieDate keeps the header time unless ReadSeries finds a Date record.
            SerieDate = FileDate;
            series = new List<IJinusData>();
        }

        protected override void ReadDescription(BinaryReader reader)
        {
        }

        protected override void ReadSeries(BinaryReader reader)
        {
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                var id = reader.ReadByte(); // Puntero de direcciones

                var flags = reader.ReadByte();

                // The low five bits of flags give the decimal count, e.g. flags 0xE3 gives 3.
                var numDecimals = ReadLastNBits(5, flags);

                var value = IJinusDataReader.GetValue(reader, (IJinusDataTypes)id, numDecimals);

                // Añadimos el nuevo dato

                var data = new IJinusData
                {
                    DataId = (IJinusDataTypes)id,
                    Value = value
                };
                series.Add(data);
            }

            // Comprobamos si exite el dato de fecha y actualizo
            var dateData = series.SingleOrDefault(d => d.DataId == IJinusDataTypes.Date);
            if (dateData != null)
            {
                SerieDate = IJinusDataReader.ConvertUNIXSeconds(dateData.Value);
            }
        }


        public int ReadFirstNBits(int n, byte val)
        {
            System.Diagnostics.Contracts.Contract.Requires(n >= 0 && n <= 8);

            // Shifting right by 8 - n keeps the top n bits, e.g. n = 3 on 0xE3 gives 7.
            return val >> (8 - n);
        }

        public int ReadLastNBits(int n, byte val)
        {
            System.Diagnostics.Contracts.Contract.Requires(n >= 0 && n <= 8);

            // For n = 5 the mask is 31 (binary 11111), and n = 8 gives 255.
            byte mask = (byte)((1 << n) - 1);

            return val & mask;
        }

    }
}
