using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Monitor {
  /// <summary>
  /// Loads the renderer assembly named by the appSettings key "MonitorRenderer", or else
  /// Renderer.dll beside this assembly, and creates its ID3DImageSurface.
  /// </summary>
  internal static class RendererDLLLoader {

    /// <summary>Returns null when the renderer cannot be loaded.</summary>
    public static ID3DImageSurface LoadDll() {
      try {
        String path = ConfigurationManager.AppSettings["MonitorRenderer"];
        if (String.IsNullOrEmpty(path))
          path = Path.Combine(Path.GetDirectoryName(typeof(RendererDLLLoader).Assembly.Location), "Renderer.dll");
        foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes()) {
          if (typeof(ID3DImageSurface).IsAssignableFrom(type) && !type.IsAbstract)
            return (ID3DImageSurface)Activator.CreateInstance(type);
        }
      } catch (Exception) {
      }
      return null;
    }
  }
}
