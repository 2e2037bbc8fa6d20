/*
 * Wraps a single type string that only the constructor can set.
 */
namespace Weltetia.DataGrid.Components
{
    public class ColumnTypeResponse
    {
        public string type { get; private set; }
        public ColumnTypeResponse(string type)
        {
            this.type = type;
        }
    }
}
