/*
 * Console trace helpers that prefix each message with an ACQUISITION or SAMPLER tag, optionally in
 * colour. Every method is conditional, so calls to them, including evaluation of their arguments,
 * disappear from builds that do not define the LIVELOG symbol.
 */
using System;
using System.Diagnostics;

namespace PellaRen.Common.Utilities
{
    internal static class LiveLog
    {
        /// <summary>
        /// This must match a symbol defined in the build configuration for these methods to produce
        /// any output.
        /// </summary>
        private const string COMPILATION_SYMBOL = "LIVELOG";

        const string HEADER_ACQUISITION = "ACQUISITION";
        const string HEADER_SAMPLER = "SAMPLER";

        // ACQUISITION

        [Conditional(COMPILATION_SYMBOL)]
        public static void Acquisition(string message, ConsoleColor foreground, ConsoleColor background)
        {
            Console.ForegroundColor = foreground;
            Console.BackgroundColor = background;
            Console.WriteLine($"{HEADER_ACQUISITION}: {message}");
            // Restores both colours so that later console output is not tinted.
            Console.ResetColor();
        }

        [Conditional(COMPILATION_SYMBOL)]
        public static void Acquisition(string message, ConsoleColor foreground)
        {
            Console.ForegroundColor = foreground;
            Console.WriteLine($"{HEADER_ACQUISITION}: {message}");
            Console.ResetColor();
        }

        [Conditional(COMPILATION_SYMBOL)]
        public static void Acquisition(string message)
        {
            // Writes in whatever colours the console currently has.
            Console.WriteLine($"{HEADER_ACQUISITION}: {message}");
        }

        // SAMPLER

        [Conditional(COMPILATION_SYMBOL)]
        public static void Sampler(string message, ConsoleColor foreground, ConsoleColor background)
        {
            Console.ForegroundColor = foreground;
            Console.BackgroundColor = background;
            Console.WriteLine($"{HEADER_SAMPLER}: {message}");
            // Resets the colours after writing, the same way Acquisition does.
            Console.ResetColor();
        }

        [Conditional(COMPILATION_SYMBOL)]
        public static void Sampler(string message, ConsoleColor foreground)
        {
            Console.ForegroundColor = foreground;
            Console.WriteLine($"{HEADER_SAMPLER}: {message}");
            Console.ResetColor();
        }

        [Conditional(COMPILATION_SYMBOL)]
        public static void Sampler(string message)
        {
            Console.WriteLine($"{HEADER_SAMPLER}: {message}");
        }
    }
}
