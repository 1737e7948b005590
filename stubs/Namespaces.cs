// Stand-in: empty namespace anchors so the project's using directives resolve.
namespace BepInEx.Configuration { internal static class NamespaceAnchor { } }
namespace UnityEngine.UI { internal static class NamespaceAnchor { } }
