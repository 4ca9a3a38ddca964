/*
 * Holds two version-marker constants for the Fody weaving tools.
 */
using System.Diagnostics.CodeAnalysis;

internal class ProcessedByFody
{
    internal const string FodyVersion = "3.2.1.0";
    internal const string Costura = "3.1.0.0";
}
