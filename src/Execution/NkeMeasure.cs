using System;
using System.Collections.Generic;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.Sirenes.Execution
{
    /// <summary>
    /// The values that an NKE file holds for one tag.
    /// </summary>
    public class NkeMeasure
    {
        public string FileTagName { get; set; }

        public List<DataSample<double>> DataSamples { get; } = new List<DataSample<double>>();

        public void AddValue(DateTime time, double value)
        {
            DataSamples.Add(InfluxDataSampleHelper.CreateRaw(time, value));
        }
    }
}
