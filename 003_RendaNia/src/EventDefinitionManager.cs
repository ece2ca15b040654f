using System;
using System.Resources;

namespace RendaNia
{
    /// <summary>
    /// Gives the texts of the event codes, shipped with the library in EventDefinitions.resx.
    /// </summary>
    public static class EventDefinitionManager
    {
        private static ResourceManager m_texts = new ResourceManager("RendaNia.src.EventDefinitions", typeof(EventDefinitionManager).Assembly);

        /// <summary>
        /// Returns the code itself when no text is defined for it.
        /// </summary>
        public static String GetDefinitionText(String code)
        {
            return m_texts.GetString(code) ?? code;
        }

        /// <summary>
        /// Formats an exception message to be appended to an event text.
        /// </summary>
        public static String FormatException(String message)
        {
            return ": " + message;
        }
    }
}
