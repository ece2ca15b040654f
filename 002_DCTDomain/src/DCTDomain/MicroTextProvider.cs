/*
 * Looks up localized text for a table and row pair in two steps. The link file's ApplicationTexts
 * table maps T and R values to one-based row numbers in the TEXTS table of the current language
 * file. The constructor keeps the link file and then sets LanguageNumber, which picks that
 * language file. GetText reads the TEXTR column and GetUnitText reads the UNITTEXTR column, and
 * both return an empty string when no text is found.
 */
using System;
using FileHandler;
using System.Data;

namespace DCTDomain
{
    public class MicroTextProvider
    {
        private const string m_AppTexts = "ApplicationTexts";
        private const string m_Row = "R";
        private const string m_Table = "T";
        private const string m_Texts = "TEXTS";
        private const string m_Text = "Text";
        private const string m_TextRow = "TEXTR";
        private const string m_UnitTextRow = "UNITTEXTR";
        
        private VCXPackage m_vcxPackage;
        private VDBFile m_TextFile;
        private VDBFile m_LinkFile;

        private int m_languageNumber;

        public MicroTextProvider(VCXPackage package, int languageNumber)
        {
            m_vcxPackage = package;

            // The link file is kept only if ApplicationTexts has all four columns; otherwise
            // m_LinkFile stays null and every lookup returns an empty string.
            if (package.DCTLanguageLinkFile.FileContent.Tables.Contains(m_AppTexts) == true &&
                package.DCTLanguageLinkFile.FileContent.Tables[m_AppTexts].Columns.Contains(m_Table) == true &&
                package.DCTLanguageLinkFile.FileContent.Tables[m_AppTexts].Columns.Contains(m_Row) == true &&
                package.DCTLanguageLinkFile.FileContent.Tables[m_AppTexts].Columns.Contains(m_TextRow) == true &&
                package.DCTLanguageLinkFile.FileContent.Tables[m_AppTexts].Columns.Contains(m_UnitTextRow) == true)
            {
                m_LinkFile = package.DCTLanguageLinkFile;
            }

            // Assigning the property rather than the field runs SetLanguageFile, so the text file
            // is chosen before any lookup.
            LanguageNumber = languageNumber;
        }

        private void SetLanguageFile()
        {
            // The loop does not break, so if several languages match, the last one wins; if none
            // match, m_TextFile keeps its earlier value.
            foreach (DCTLanguage language in m_vcxPackage.DCTLanguages)
            {
                if (language.Number.Equals(m_languageNumber) == true &&
                    language.File.FileContent.Tables.Contains(m_Texts) == true &&
                    language.File.FileContent.Tables[m_Texts].Columns.Contains(m_Text) == true)
                {
                    m_TextFile = language.File;
                }
            }
        }

        public string GetText(int table, int row)
        {
            return GetText(table, row, m_TextRow);
        }

        public string GetUnitText(int table, int row)
        {
            return GetText(table, row, m_UnitTextRow);
        }

        private string GetText(int table, int row, string type)
        {
            if (m_LinkFile != null && m_TextFile != null)
            {
                foreach (DataRow linkRow in m_LinkFile.FileContent.Tables[m_AppTexts].Rows)
                {
                    // Values are compared as strings, so a cell holding "7" matches 7 but "07"
                    // does not.
                    if (linkRow[m_Table].ToString() == table.ToString() && 
                        linkRow[m_Row].ToString() == row.ToString())
                    {
                        int index = 0;
                        // Link values are one-based: a TEXTR of 3 becomes index 2, which is the
                        // third TEXTS row. A zero or non-numeric value gives no text, and the scan
                        // moves on to later matching link rows.
                        if (int.TryParse(linkRow[type].ToString(), out index) == true)
                        {
                            index--;
                            if (index >= 0 && m_TextFile.FileContent.Tables[m_Texts].Rows.Count > index)
                            {
                                return m_TextFile.FileContent.Tables[m_Texts].Rows[index][m_Text].ToString();
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }
    
        public int LanguageNumber
        {
            set
            {
                m_languageNumber = value;
                SetLanguageFile();
            }
        }
    }
}
