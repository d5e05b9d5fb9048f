/*
 * Defines shared string constants for XML node names used in metadata, preview output, compare
 * reports, launch files and output roots, plus list view column titles, system type names and a
 * culture name. Three independent static helpers handle text: extracting a file name from a path,
 * making a name underscore-safe, and building dot padding. The helpers share no state and can be
 * called in any order.
 */
using System;
using System.Windows.Forms;

namespace Evritra.TELREVEX.IA.Pub
{
    public class Public
    {
        #region	public field
        #region	METADATA metadata.xml node name
        public const string METADATA_NODE_NAME_META = "META";
        public const string METADATA_NODE_NAME_SECTION = "SECTION";
        public const string METADATA_NODE_NAME_TABLE = "TABLE";
        public const string METADATA_NODE_NAME_ITEM = "ITEM";
        public const string METADATA_NODE_NAME_CHK = "CHK";
        public const string METADATA_NODE_NAME_ROW = "ROW";
        #endregion

        #region	OUTPUT preview.xml node name
        public const string PRINT_NODE_NAME_SECTION = "Section";
        public const string PRINT_NODE_NAME_TABLE = "Table";
        public const string PRINT_NODE_NAME_ITEM = "Item";
        public const string PRINT_NODE_NAME_ROW = "Row";
        #endregion

        #region	comparereport.xml node name
        public const string LEVEL_NODE_NAME_LEVEL = "LEVEL";
        public const string LEVEL_NODE_NAME_SECTION = "SECTION";
        #endregion

        #region	ccd.lnch node name
        public const string CCD_NODE_NAME_CCD_NAME = "CCD_NAME";
        public const string CCD_NODE_NAME_FILE = "FILE";
        #endregion

        #region	output file root node name
        public const string OUTPUT_FILE_ROOT_NODE_NAME = "GATHERED_DATA";
        #endregion

        #region	IAFTListButtomItemSelectedText
        public const string LISTVIEW_COLUMN_TITLE_FIRST_COLUMN = "";
        public const string LISTVIEW_COLUMN_TITLE_NAME = "Name";
        public const string LISTVIEW_COLUMN_TITLE_VALUE = "Value";
        public const string LISTVIEW_COLUMN_TITLE_BASELINE_VALUE = "Baseline Value";
        #endregion

        #region SystemType
        public const string SYSTEM_TYPE_THINK = "Think";
        public const string SYSTEM_TYPE_TURIN = "Turin";
        #endregion

        #region CultureName
        public const string CULTURE_NAME_ZH_CN = "zh-CN";
        #endregion
        #endregion

        #region constructors
        public Public()
        {
        }
        #endregion

        #region publicMethods
        public static string GetFileNameFromPath(string strPath)
        {
            // Backslashes become forward slashes so both separator styles split the same way.
            strPath = strPath.Replace("\\", "/");
            string[] strFileName = strPath.Split(new char[] { '/' });

            // Returns the last segment, e.g. "C:\\data\\a.xml" gives "a.xml"; a path ending in a
            // separator gives an empty string.
            return strFileName[strFileName.Length - 1];
        }
        public static string ReplaceName(string name)
        {
            // Each of space, hyphen, slash and both parentheses becomes an underscore, e.g. "CPU
            // (x-1)" gives "CPU__x_1_".
            return name.Replace(' ', '_').Replace('-', '_').Replace('/', '_').Replace('(', '_').Replace(')', '_');

        }

        public static string GetDots(string strName)
        {
            string strDots = "";

            // Pads a name out to 39 characters, e.g. a 10-character name gets 29 dots; names of 39
            // or more characters get an empty string.
            for (int i = 0; i < 39 - strName.Length; i++)
            {
                strDots = strDots + ".";
            }

            return strDots;
        }




        #endregion
    }
}
