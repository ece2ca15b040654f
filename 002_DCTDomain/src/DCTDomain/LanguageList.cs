/*
 * Defines a private enumeration of language codes, with Unknown at zero and the named languages
 * numbered consecutively from 100 to 125.
 */
namespace DCTDomain
{
    //****************************************************
    // Languages implemented in the programming tool
    //****************************************************
    internal class LanguageList
    {
        private enum Languages
        {
            Unknown = 0,
            /// <summary>
            /// Codes start at 100, so a zero or default value maps to Unknown rather than to a
            /// language.
            /// </summary>
            English = 100,
            Deutsch = 101,
            Suomi = 102,
            Svenska = 103,
            Italiano = 104,
            Francais = 105,
            Espanol = 106,
            Polski = 107,
            Chinese = 108,
            US_English = 109,
            Dansk = 110,
            Portuques = 111,
            Nederlands = 112,
            Estonia = 113,
            Russia = 114,
            Greece = 115,
            Czech = 116,
            English2 = 117,
            Francais2 = 118,
            Espanol2 = 119,
            Portuques2 = 120,
            Latvian = 121,
            Magyar = 122,
            Romania = 123,
            Slovak = 124,
            Turkish = 125
        }
    }
}
