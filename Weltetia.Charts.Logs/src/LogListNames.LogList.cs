/*
 * Holds string constants that name a log list, its description, its view and its columns, gathered
 * in a nested static class so callers reach them through the type name without creating any
 * instance.
 */
namespace Weltetia.Charts.Logs { 
public class LogListNames
{
public LogListNames() { }
public static class LogList {
    public const string ListTitle = "WeltetiaCharts_ErrorLog";
    public const string Description = "Log List";
    public const string ViewName = "All Items";
    public const string Date = "Date";
    public const string Type = "Type";
    public const string Exception = "Exception";
    public const string StackTrace = "Stack Trace";
    public const string InnerException = "Inner Exception";
    public const string InnerStackTrace = "Inner Stack Trace";
    public const string Request = "Request";
    public const string AdditionalInfo = "Additional Information";
    /// <summary>
    /// The trailing space is part of this value, so any column matched by this name must carry it
    /// too.
    /// </summary>
    public const string ChartConfiguration = "Chart Configuration ";
    public const string ProviderConfiguration = "Provider Configuration";
    public const string ProductVersion = "ProductVersion";
    public const string MethodOnException = "MethodOnException";
}}}
