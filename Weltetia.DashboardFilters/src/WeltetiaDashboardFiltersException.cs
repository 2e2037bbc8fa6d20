/*
 * Exception that carries only a caller-supplied message and adds no data of its own.
 */
using System;

namespace Weltetia.DashboardFilters
{
    public class WeltetiaDashboardFiltersException : Exception
    {
        public WeltetiaDashboardFiltersException(string message)
            : base(message)
        {
        }
    }
}
