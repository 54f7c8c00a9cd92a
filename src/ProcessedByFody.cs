// ReSharper disable once CheckNamespace
internal class ProcessedByFody
{
    /// <summary>
    /// Holds the Fody and Costura version strings as constants.
    /// </summary>
    internal const string FodyVersion = "2.2.0";
    internal const string Costura = "1.6.2.0";
}
