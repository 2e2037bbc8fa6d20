using System;
using System.Runtime.CompilerServices;
using Dev.Core.Logs;
using Xunit;

// The tests share the SharePoint stand-in's one in-memory farm, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weltetia.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Once a test sets HttpContext.Current, Mono reads configuration from the web application
        /// alone; the log providers read this assembly's configuration before that.
        /// </summary>
        [ModuleInitializer]
        internal static void ReadLogProvidersFirst()
        {
            RuntimeHelpers.RunClassConstructor(typeof(LogProviderManager).TypeHandle);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
