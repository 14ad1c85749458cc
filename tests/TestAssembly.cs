using System;
using System.Reflection;
using Xunit;
using Xunit.Sdk;

// Many jobs share process-wide state (the one wait window, the areas DB cache, static settings, the one R
// session): the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Tests.CloseWaitWindows]

namespace Tests
{
    /// <summary>
    /// After each test, closes the wait windows that a job left open: their threads pump X events and can
    /// take those that a later test's window waits for, which hangs that test.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class CloseWaitWindowsAttribute : BeforeAfterTestAttribute
    {
        public override void After(MethodInfo methodUnderTest)
        {
            ModestRLib.ActiveWaitForm.CloseWaitForm(null);
        }
    }
}
