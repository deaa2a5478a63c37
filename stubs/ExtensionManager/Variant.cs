// Stand-in for the managed package framework's Variant (Microsoft.VisualStudio.Package), which is not
// served on NuGet: an empty VARIANT argument for IOleCommandTarget.Exec.
namespace Microsoft.VisualStudio.Package
{
    public class Variant
    {
    }
}
