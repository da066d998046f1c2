// Stand-in for the Content Manager .NET SDK (not the real one): its start-up, its version and
// its enums.
namespace HP.HPTRIM.SDK
{
    public static class TrimApplication
    {
        public static bool HasBeenInitialized { get; private set; }

        public static string SoftwareVersion => typeof(TrimApplication).Assembly.GetName().Version.ToString();

        public static void Initialize()
        {
            HasBeenInitialized = true;
        }
    }

    public enum BaseObjectTypes
    {
        Record,
        RecordType,
        FieldDefinition,
    }

    public enum RecordRelationshipType
    {
        IsRelatedTo,
        IsTempCopy,
        IsInSeries,
    }
}
