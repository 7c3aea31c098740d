// ReSharper disable InconsistentNaming
internal class MediaInfoViewer_ProcessedByFody
{
    /// <summary>
    /// Version strings kept as compile-time constants on an internal class.
    /// </summary>
    internal const string FodyVersion = "6.9.3.0";
    internal const string Costura = "6.2.0";
}
