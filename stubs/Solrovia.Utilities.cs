// Stand-in for the maker's Solrovia.Utilities library: tells whether a unit-test framework runs.
using System;
using System.Linq;

namespace Solrovia.Utilities
{
    public static class Utilities
    {
        private static readonly string[] testFrameworks =
            { "xunit.core", "nunit.framework", "Microsoft.VisualStudio.TestPlatform.TestFramework" };

        public static bool IsUnitTestRunning()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => testFrameworks.Contains(a.GetName().Name, StringComparer.OrdinalIgnoreCase));
        }
    }
}
