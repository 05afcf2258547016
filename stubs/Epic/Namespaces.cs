// Stands in for the EOS C# SDK namespaces that the code only names in a using. Across assemblies a namespace
// exists only if it holds a type, hence one internal marker type each.
namespace Epic.OnlineServices.Ecom { internal static class Marker { } }
namespace Epic.OnlineServices.Achievements { internal static class Marker { } }
namespace Epic.OnlineServices.Leaderboards { internal static class Marker { } }
namespace Epic.OnlineServices.Metrics { internal static class Marker { } }
