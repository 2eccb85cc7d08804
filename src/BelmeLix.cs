/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace MycopunkShared
{
    public static class BelmeLix
    {
        public const string Guid = "renbelia.mycopunk.belmelix";
        public const string Name = "BelmeLix";
        public const string Version = "1.0.0";
    }
}
