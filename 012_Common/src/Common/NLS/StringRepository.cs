using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Telrevex.Nls
{
    /// <summary>
    /// Holds key/value strings read from a UTF-8 file of key=value lines. An optional second
    /// repository resolves named placeholders.
    /// </summary>
    public class StringRepository
    {
        #region Member
        /// <summary>
        /// This dictionary has as key the variable and as value the translated string
        /// </summary>
        private IDictionary translatedStrings;

        /// <summary>
        /// The resource file name
        /// </summary>
        private string file;

        /// <summary>
        /// We will have a StringRepository for the key translatedStrings and another StringRepository for the wildcard translated strings
        /// </summary>
        private StringRepository wcRepository;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the repository giving a RPO file name
        /// </summary>
        /// <param name="file"></param>
        public StringRepository(string file)
        {
            // Checking if there is null values
            if (file == null) throw new NullReferenceException("The file name is null");

            this.file = file;
            this.translatedStrings = new Hashtable();
            // The file is read immediately; any failure surfaces as ResourceNotLoadedException
            // from the constructor.
            this.loadStringsFromFile();
        }

        /// <summary>
        /// DONT USE THIS CONSTRUCTOR with the wildcard StringRepositoryy
        /// </summary>
        /// <param name="file"></param>
        /// <param name="wcRepository"></param>
        public StringRepository(string file, StringRepository wcRepository)
        {
            // Checking if there is null values
            if (file == null) throw new NullReferenceException("The file name is null");

            this.file = file;
            this.wcRepository = wcRepository;
            this.translatedStrings = new Hashtable();
            this.loadStringsFromFile();
        }

        #endregion

        #region Indexers

        /// <summary>
        /// Returns the requested translated string by the key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string this[string key]
        {
            get
            {
                // Checking for null values
                if (key == null) throw new NullReferenceException("The key is null");

                // A missing key returns "?????" instead of null or an exception.
                string result = "?????";
                if (translatedStrings.Contains(key))
                {
                    // Without a wildcard repository the raw value is returned with its
                    // placeholders intact. With one, the value goes through GetString with no
                    // arguments, so numeric placeholders become "?????".
                    if (wcRepository == null)
                    {
                        result = (string)this.translatedStrings[key];
                    }
                    else
                    {
                        result = GetString(key);
                    }
                }

                return result;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Loads the translated strings from the file specified in the constructor
        /// </summary>
        private void loadStringsFromFile()
        {
            FileStream fstream = null;
            StreamReader reader = null;
            try
            {
                fstream = new FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                reader = new StreamReader(fstream, Encoding.UTF8);

                string line = "";

                this.translatedStrings = new Hashtable();

                while ((line = reader.ReadLine()) != null)
                {
                    // strip the comment part of the line, then parse the rest
                    int commentIndex = line.IndexOf("#");
                    // A "#" anywhere starts a comment, so values cannot contain "#".
                    if (commentIndex >= 0)
                    {
                        line = line.Substring(0, commentIndex);
                    }

                    // Lines with no "=" or with more than one "=" are skipped entirely. The key is
                    // trimmed but the value is not: "Title = Help" stores " Help" under "Title".
                    string[] aux = line.Split(new char[] {'='});
                    // The first occurrence of a key wins, and later duplicates are ignored.
                    if (aux != null && aux.Length == 2 && !this.translatedStrings.Contains(aux[0].Trim()))
                    {
                        this.translatedStrings.Add(aux[0].Trim(), aux[1]);
                    }
                }

                fstream.Flush();
                fstream.Close();
                reader.Close();
            }
            catch (Exception e)
            {
                if (fstream != null) fstream.Close();
                if (reader != null) reader.Close();
                throw new ResourceNotLoadedException("The strings could not be loaded from file " + file, e);
            }
        }

        /// <summary>
        /// Returns the requested translated string by the key, only if the string exits
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Boolean TryGetString(string key, out string value)
        {
            // A null key makes Hashtable.Contains throw ArgumentNullException. A found value goes
            // through the indexer, so placeholder expansion applies.
            value = null;

            if (translatedStrings.Contains(key))
            {
                value = this[key];
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Function to get the translated string given a start key and the wildcards to replace
        /// </summary>
        /// <param name="key">Start key for the translated string</param>
        /// <param name="wildcards">String list for replacing the wildcards</param>
        /// <returns>The translated string</returns>
        public string GetString(string key, params string[] wildcards)
        {
            // Checking for null values
            if (key == null) throw new NullReferenceException("The key is null");

            // Numeric placeholders, or any placeholder when there is no wildcard repository, take
            // the next argument in order of appearance, not by their number. For example, "{1} of
            // {0}" with ("a", "b") gives "a of b". Arguments that run out produce "?????".
            string result = "?????";
            if (translatedStrings.Contains(key))
            {
                string buffer = (string)translatedStrings[key];
                string str = "";

                // Setting the regular expression to find wildcards
                Regex re = new Regex("{[a-zA-Z0-9_]*}");

                // Getting the wildcards from the translated string if they exist
                MatchCollection matches = re.Matches(buffer);

                int iStr = 0;
                int lastStr = 0;

                // Iterating over the wildcards to replace if needed the wildcards
                foreach(Match match in matches)
                {
                    // Getting the wildcard value to replace
                    string val = match.Value;
                    // "{}" has length 2 and is kept as "{}". It is not numeric, so without a
                    // wildcard repository it consumes the next argument.
                    if(val.Length - 2 > 0)
                    {
                        val = val.Substring(1, val.Length - 2);
                    }
                    
                    // Assigning the translated string to the result string
                    str = str + buffer.Substring(lastStr, match.Index - lastStr);
                    lastStr = match.Index + match.Length;

                    // Analyzing the wildcards
                    if (IsNumeric(val) || this.wcRepository == null) // If the wildcard is a number
                    {
                        if (wildcards != null && iStr < wildcards.Length)
                        {
                            str = str + wildcards[iStr];
                            iStr++;
                        }
                        else
                        {
                            str = str + "?????";
                        }
                    }
                    else  // If the wildcard is a translated string which has another wildcard id
                    {
                        // Named placeholders are looked up first in this repository and then in
                        // the wildcard repository. Nested expansion receives no arguments, so
                        // numeric placeholders inside it become "?????".
                        if (translatedStrings.Contains(val))
                        {
                            str = str + GetString(val);
                        }
                        else
                        {
                            str = str + wcRepository.GetString(val);
                        }
                    }
                }

                if (lastStr < buffer.Length)
                {
                    str = str + buffer.Substring(lastStr);
                }

                result = str;
            }

            return result;
        }

        /// <summary>
        /// Numbers outside the Int32 range count as non-numeric, so with a wildcard repository
        /// "{99999999999}" is looked up as a key.
        /// </summary>
        public bool IsNumeric(string s)
        {
            int n;
            try
            {
                n = int.Parse(s);
            }
            catch 
            { 
                return false;
            }

            return true;
        }
    }
}
