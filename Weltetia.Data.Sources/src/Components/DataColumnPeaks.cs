/*
 * Holds a minimum and a maximum value, both zero until set.
 */
namespace Weltetia.Data.Sources.Components
{
    public class DataColumnPeaks
    {
        public double Min { get; set; }
        public double Max { get; set; }

        public DataColumnPeaks()
        {
        }
    }
}
