namespace FendaVia.Influx.Sirenes.IJinus
{
    /// <summary>
    /// One decoded reading: its data type and its value.
    /// </summary>
    public class IJinusData
    {
        public IJinusDataTypes DataId { get; set; }

        public double Value { get; set; }
    }
}
