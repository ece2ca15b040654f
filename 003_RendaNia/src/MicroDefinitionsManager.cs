using System;
using System.Resources;

namespace RendaNia
{
    /// <summary>
    /// Gives the default names of parameter groups, shipped with the library in
    /// MicroDefinitions.resx under the key "M{module}T{table}".
    /// </summary>
    public static class MicroDefinitionsManager
    {
        private static ResourceManager m_texts = new ResourceManager("RendaNia.src.MicroDefinitions", typeof(MicroDefinitionsManager).Assembly);

        /// <summary>
        /// Returns an empty name when no text is defined for the group.
        /// </summary>
        public static String GetGroupText(String module, String table)
        {
            return m_texts.GetString("M" + module + "T" + table) ?? string.Empty;
        }
    }
}
