/*
 * Pairs an array of IJinusData values with a Seconds value held as a double.
 */
namespace FendaVia.Influx.Sirenes.IJinus
{
    public class IJinusRecord
    {
        public IJinusData[] Values { get; set; }
        public double Seconds { get; set; }
    }
}
