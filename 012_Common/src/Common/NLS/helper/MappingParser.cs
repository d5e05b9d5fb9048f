using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;

namespace Telrevex.Mapping
{
    /// <summary>
    /// This parser will read a xml file which is a mapping between the updating processor, QUEST developers and PC-DESK programmers
    /// </summary>
    public class MappingParser
    {
        #region Properties
        private string file; // The file which the parser will read
        private OSs oss;
        private Languages languages;
        #endregion

        #region Constructors
        /// <summary>
        /// Create the paser giving a file name
        /// </summary>
        /// <param name="file"></param>
        public MappingParser(string file)
        {
            // Checking if there is a null value
            if (file == null)
                throw new NullReferenceException("The mapping interface path file is null");
            
            this.file = file;
            // Parsing runs in the constructor, so XML and file errors propagate out of it.
            this.parse();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Returns the mapping for OS
        /// </summary>
        public OSs OSs
        {
            get { return this.oss; }
        }

        public Languages Languages
        {
            get { return languages; }
        }
        #endregion

        #region Parse methods
        /// <summary>
        /// Parses the file and create the structure
        /// </summary>
        private void parse()
        {
            using (XmlTextReader reader = new XmlTextReader(file)){
                XmlDataDocument document = new XmlDataDocument();
                document.Load(this.file);
                
                // OS and Language elements are collected by tag name at any depth in the document.
                this.loadOSs(document.GetElementsByTagName("OS"));

                this.loadLanguages(document.GetElementsByTagName("Language"));
            }

        }

        /// <summary>
        /// Loads the OSS in the structures
        /// </summary>
        /// <param name="list"></param>
        private void loadOSs(XmlNodeList list)
        {
            if (list != null)
            {
                Hashtable aux = new Hashtable();
                foreach (XmlNode currentNode in list)
                {
                    OS os = new OS();
                    XPathNavigator nav = currentNode.CreateNavigator();
                    
                    string OSTVIA = getChildValue(nav, "OSTVIA");
                    OSeGatherer osGatherer = new OSeGatherer(OSTVIA);

                    os.OSeGatherer = osGatherer;
                    os.OSPCDPackSpec = getChildValue(nav, "OSPCDPackSpec");
                    os.OSQuest = this.getChildValue(nav, "OSQuest");

                    // OSeGatherer is a struct holding one string, so keys compare by that string.
                    // The first OS with a given OSTVIA wins, and a missing OSTVIA child gives a
                    // null string inside the key.
                    if (!aux.ContainsKey(os.OSeGatherer)) // It checks the key didnt exist before
                    {
                        aux.Add(os.OSeGatherer, os);
                    }
                }
                oss = new OSs(aux);
            }
        }

        /// <summary>
        /// Loads the languages in the structures
        /// </summary>
        /// <param name="list"></param>
        private void loadLanguages(XmlNodeList list)
        {
            if (list != null)
            {
                Hashtable aux = new Hashtable();
                foreach (XmlNode currentNode in list)
                {
                    Language language = new Language();
                    XPathNavigator nav = currentNode.CreateNavigator();

                    // A Language without a TLA child gives a null key. Hashtable rejects null keys
                    // with ArgumentNullException, which aborts parsing.
                    language.TLA = getChildValue(nav, "TLA");
                    language.StrippedTLa = getChildValue(nav, "StrippedTLA");
                    language.ModTLA = getChildValue(nav, "ModTLA");
                    language.Quest = getChildValue(nav, "QuestLang");
                    language.NLS = getChildValue(nav, "NLS");
                    language.LPS = getChildValue(nav, "LPS");

                    // Check if the key has not been already added
                    if (!aux.ContainsKey(language.TLA))
                    {
                        // The first Language with a given TLA wins. Lookup is case-sensitive, and
                        // LanguageLoader uppercases before looking up, so TLAs in the file have to
                        // be uppercase to be found from there.
                        aux.Add(language.TLA, language);
                    }
                }

                languages = new Languages(aux);
            }
        }
        #endregion

        #region Xml parse methods
        /// <summary>
        /// Returns the XPathNavigator given the navigator and the tag
        /// </summary>
        /// <param name="nav"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        private XPathNavigator getChild(XPathNavigator nav, string tag)
        {
            XPathNavigator r = null;

            if (nav != null && tag != null)
            {
                // The empty namespace URI matches only children without a namespace, and only the
                // first match is used.
                XPathNodeIterator iterator = nav.SelectChildren(tag, "");
                if (iterator.MoveNext())
                    r = iterator.Current;
            }

            return r;
        }

        /// <summary>
        /// Returns the value of the node with the tag in the structure
        /// </summary>
        /// <param name="nav"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        private string getChildValue(XPathNavigator nav, string tag)
        {
            XPathNavigator child = getChild(nav, tag);
            string r = null;

            if (child != null)
            {
                // Value is the concatenated text of the element and all its descendants. A missing
                // child gives null, not an empty string.
                r = child.Value;
            }

            return r;
        }
        #endregion
    }

    /// <summary>
    /// Structure which has the mapping between OSs
    /// </summary>
    public class OSs
    {
        /// <summary>
        /// Array of pairs. OS_Gatherer and OS
        /// </summary>
        private System.Collections.IDictionary table;

        /// <summary>
        /// Create the struct giving a hashtable
        /// </summary>
        /// <param name="table"></param>
        public OSs(System.Collections.IDictionary table)
        {
            this.table = table;
        }

        /// <summary>
        /// Returns the OS given the key OS_Gatherer
        /// </summary>
        public OS this[OSeGatherer k]
        {
            get
            {
                if (table.Contains(k))
                {
                    return (OS)table[k];
                }
                else
                {
                    // A missing key throws NullReferenceException instead of returning a default
                    // value.
                    throw new NullReferenceException("There is not entry for key " + k.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Structure which has the mapping between Languages
    /// </summary>
    public class Languages
    {
        /// <summary>
        /// Array of pairs. The key is the TLA (Three Letter Abbrebiation) of the language and the value is the language
        /// </summary>
        private System.Collections.IDictionary table;

        public Languages(System.Collections.IDictionary table)
        {
            this.table = table;
        }

        /// <summary>
        /// Returns a language given a TLA
        /// </summary>
        /// <param name="tla"></param>
        /// <returns></returns>
        public Language this[String tla]
        {
            get
            {
                if (table.Contains(tla))
                {
                    return (Language)table[tla];
                }
                else
                {
                    // LanguageLoader.toNLsLanguage relies on this exception to fall back to the
                    // uppercased input.
                    throw new NullReferenceException("There is not entry for the key " + tla);
                }
            }
        }
    }

    /// <summary>
    /// Structure for store a row of the OS table mapping
    /// </summary>
    public struct OS
    {
        /// <summary>
        /// As a struct, an unset OS has null strings and an OSeGatherer wrapping null.
        /// </summary>
        private OSeGatherer oseg;

        public string OSPCDPackSpec
        {
            get { return ospcds; }
            set { ospcds = value; }
        }
        private string ospcds;

        public string OSQuest
        {
            get { return osq; }
            set { osq = value; }
        }
        private string osq;

        public OSeGatherer OSeGatherer
        {
            get { return oseg; }
            set { oseg = value; }
        }
    }

    /// <summary>
    /// Structure for OSeGatherer
    /// </summary>
    public struct OSeGatherer
    {
        private string osTvtia;

        public OSeGatherer(string osTvtia)
        {
            this.osTvtia = osTvtia;
        }

        public string OSTvtia
        {
            get { return osTvtia; }
            set { osTvtia = value; }
        }
    }

    /// <summary>
    /// Structure for storing a language
    /// </summary>
    public struct Language
    {
        /// <summary>
        /// Language tri-letter abbreviation
        /// </summary>
        private string tla;

        /// <summary>
        /// Stripped three-letter abbreviation (language)
        /// </summary>
        private string stla;
        
        /// <summary>
        /// Modified three letter abbreviation (language) for LPS parse
        /// </summary>
        private string mtla;

        /// <summary>
        /// Quest language abbreviation
        /// </summary>
        private string quest;
        
        /// <summary>
        /// NLS (National Language Support) folder where keep the language files
        /// </summary>
        private string nls;

        /// <summary>
        /// LPS codes (4 digits)
        /// </summary>
        private string lps;

        public string TLA
        {
            get { return tla; }
            set { tla = value; }
        }

        public string StrippedTLa
        {
            get { return stla; }
            set { stla = value; } 
        }

        public string ModTLA
        {
            get { return mtla; }
            set { mtla = value; }
        }

        public string Quest
        {
            get { return quest; }
            set { quest = value; }
        }

        public string NLS
        {
            get { return nls; }
            set { nls = value; }
        }

        public string LPS
        {
            get { return lps; }
            set { lps = value; }
        }
        
    }
}
