/*
 * Selects how a feature report is handled: read, set or raw string.
 */
namespace SimpleMsrLib
{
    internal enum FeatureReportFormat
    {
        ReadFeature = 0,
        SetFeature = 1,
        RawString = 2,
    }
}
