/*
 * Holds a parameter/value string pair; the empty constructor leaves both null.
 */
namespace Weltetia.DataGrid
{
    public class QueryStringParameter
    {
        public string parameter { get; set; }
        public string value { get; set; }

        public QueryStringParameter()
        {
           
        }
    }
}
