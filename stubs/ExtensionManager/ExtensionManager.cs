// Stand-in for Visual Studio's extension manager API (Microsoft.VisualStudio.ExtensionManager), which is
// not served on NuGet: only the members this program calls.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.ExtensionManager
{
    [Guid("316f6bc5-f4d3-41b8-a23e-8f26a4c0e1d2")]
    public interface SVsExtensionManager
    {
    }

    public interface IVsExtensionManager
    {
        IEnumerable<IInstalledExtension> GetEnabledExtensions();
    }

    public interface IInstalledExtension
    {
        IExtensionHeader Header { get; }
    }

    public interface IExtensionHeader
    {
        string Name { get; }
    }
}
