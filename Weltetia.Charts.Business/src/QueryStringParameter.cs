/*
 * Holds one query string parameter name and its value, both settable strings.
 */
namespace Weltetia.Charts.Business {
    public class QueryStringParameter {
        public string parameter { get; set; }
        public string value { get; set; }
    }
}
