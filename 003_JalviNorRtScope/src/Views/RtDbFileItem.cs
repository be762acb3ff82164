/*
 * Pairs a database file's full path with the name shown for it.
 */
namespace JalviNor.RtScope.Views {
    public sealed class RtDbFileItem {
        public string FullPath { get; set; }
        public string DisplayName { get; set; }
    }
}
