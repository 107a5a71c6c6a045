using System;
using System.IO;
using Xunit;

// Tests capture standard error, where the library's warnings go, and share the certificate store: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valvivio.Cryptography.Tests
{
    internal static class Warnings
    {
        /// <summary>
        /// The EventLog stub writes "Source (Type): message", so this text marks an entry from the
        /// source "Application Error" of type Warning.
        /// </summary>
        internal const string Warning = "Application Error (Warning)";

        /// <summary>
        /// Runs the action and returns what it wrote to standard error
        /// </summary>
        internal static string Capture(Action action)
        {
            // Standard error is restored in finally, so a throwing action passes its exception on
            // without leaving later output captured.
            TextWriter error = Console.Error;
            StringWriter writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return writer.ToString();
        }
    }
}
