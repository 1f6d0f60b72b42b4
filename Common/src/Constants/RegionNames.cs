/*
 * Five string constants for region names, so every place that refers to a region uses the same
 * text.
 */
namespace Common.Constants
{
    public class RegionNames
    {
        public const string Dates = "DatesRegion";
        public const string Header = "HeaderRegion";
        public const string Sessions = "SessionsRegion";
        public const string Player = "PlayerRegion";
        public const string Tabs = "TabsRegion";
    }
}
