/*
 * Reads NKE text files whose lines are either tag declarations starting with "v:" or
 * space-separated readings. GetMeasureTags returns the declared tag names from a configuration
 * file. GetMeasureData turns a data file into one NkeMeasure per declared tag, each filled with
 * timestamped values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Influx.Sirenes.Execution;

namespace FendaVia.Influx.Sirenes
{
    internal static class NkeParser
    {
        internal static string[] GetMeasureTags(string directory)
        {
            // Picks the last file, in enumeration order, whose full path contains "mesures"; with
            // no such file an empty array is returned.
            string NkeConfigurationFile = Directory.EnumerateFiles(directory).LastOrDefault(f => f.Contains("mesures"));
            List<string> tags = new List<string>();
            if (!string.IsNullOrEmpty(NkeConfigurationFile))
            {
                using (StreamReader sr = new StreamReader(NkeConfigurationFile, Encoding.Default))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        if (line.StartsWith("v:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var data = line.Split(',');
                            // The tag is the second comma-separated field, trimmed: for "v:1,
                            // Level" the tag is "Level".
                            tags.Add(data[1].Trim());
                        }
                    }
                }
            }
            return tags.ToArray();
        }

        internal static List<NkeMeasure> GetMeasureData(string fileName, SystemTimeZone systemTimeZone)
        {
            try
            {
                using (StreamReader sr = new StreamReader(fileName, Encoding.Default))
                {
                    List<NkeMeasure> measures = new List<NkeMeasure>();

                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        if (line.StartsWith("v:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var data = line.Split(',');
                            NkeMeasure measure = new NkeMeasure
                            {
                                FileTagName = data[1].Trim()
                            };
                            measures.Add(measure);
                        }
                        else
                        {
                            string[] data = line.Split(' ');
                            // A reading holds a date, one value per declared tag and one more
                            // field, so it is used only when its field count equals tags + 2. With
                            // 3 tags a line needs 5 fields; other lines are skipped, and readings
                            // must come after their "v:" declarations.
                            if ((data.Length - 2) == measures.Count)
                            {
                                var datetime = DateTime.ParseExact(data[0], "ddMMyyHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                                if (systemTimeZone != null)
                                {
                                    // The parsed local time is converted to UTC through the given
                                    // time zone; when that conversion returns null the parsed time
                                    // is kept.
                                    var date = systemTimeZone.ConvertTimeToUtc(datetime);
                                    if (date != null)
                                        datetime = date.Value;
                                }
                                for (int i = 1; i <= measures.Count; i++)
                                {
                                    double value = double.Parse(data[i], System.Globalization.CultureInfo.InvariantCulture);
                                    measures[i - 1].AddValue(datetime.ToUniversalTime(), value);
                                }
                            }
                        }
                    }

                    return measures;
                }
            }
            catch (Exception exc)
            {
                // Any read or parse failure is rethrown as InvalidOperationException naming the
                // file, with the original exception inside.
                throw new InvalidOperationException(StringHelper.FormatCurrentCulture("{0} {1}", SirenesResources.ErrorProcessing, fileName), exc);
            }

        }
    }
}
