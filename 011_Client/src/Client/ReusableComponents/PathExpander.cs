/*
 * Expands %NAME% tokens inside path and command-line strings into real folder paths or variable
 * values. getExpandedPath records the index of every % sign and cuts the input into an optional
 * leading literal followed by alternating token and literal pieces. It sends each token to
 * substitute and joins the pieces again, collapsing doubled backslashes. substitute maps known
 * tokens to shell folders, the working directory, install settings or fixed values. Any other name
 * is looked up in the process environment, then in the machine environment in the registry. Folder
 * results go through ConvertToShortPath unless EnvironmentManager reports short names disabled,
 * and in that case the command-line mode quotes each expanded argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Tvsu.Environment;
using Telrevex.Util;

namespace Tvsu.Gur
{
    /// <summary>
    /// A stateless helper whose members are all static or const, so callers use it without creating
    /// an instance.
    /// </summary>
    public class PathExpander
    {
        #region variables declaration

        // CHANGE MADE PER CQ DT000000281215
        // ADDED A SET OF VARIABLES TO THE EXPANDER THAT INCLUDE >> IBMTOOLS, ALUSERS
        public const string DESKTOP = "%DESKTOP%";
        /// <summary>
        /// substitute compares these values with the upper-cased token, so a token matches in any
        /// letter case, such as %desktop%. Each value includes both percent signs.
        /// </summary>
        public const string MYDOCUMENTS = "%MYDOCUMENTS%";
        public const string PROGRAMS = "%PROGRAMS%";
        /// <summary>
        /// The match uses this string value and not the constant's name, so the token to write is
        /// %PROGRAMFILES%. %PROGRAM_FILES% falls to the default case and is looked up as an
        /// environment variable.
        /// </summary>
        public const string PROGRAM_FILES = "%PROGRAMFILES%";
        public const string STARTUP = "%STARTUP%";
        public const string TEMP = "%TEMP%";
        public const string WINDOWS = "%WINDOWS%";
        public const string SYSTEM = "%SYSTEM%";
        public const string ALLUSERS = "%ALLUSERS%";
        /// <summary>
        /// This token expands to a fixed drive path rather than a looked-up folder, and it gets no
        /// short-name conversion.
        /// </summary>
        public const string IBMTOOLS = "%IBMTOOLS%";
        /// <summary>
        /// This token resolves to the process's current directory at the moment of expansion, so
        /// the result follows any change of working directory.
        /// </summary>
        public const string PACKAGEPATH = "%PACKAGEPATH%";
        public const string SWDISTAPP = "%SWDISTAPP%";
        /// <summary>
        /// This token expands to EnvironmentManager.Instance.MTM exactly as stored, with no
        /// trailing backslash and no short-name conversion.
        /// </summary>
        public const string MTM = "%MTM%";

        /// <summary>
        /// This is the machine-wide environment key under HKEY_LOCAL_MACHINE, read only when a
        /// user-defined token has no value in the process environment.
        /// </summary>
        private const string SYSTEM_VARIABLES_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        #endregion

        //********************************************************
        //***** DllImports
        //********************************************************
        //============================================
        //==  Get the Short PathName of a NTFS System
        //============================================
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int GetShortPathName
            ([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath, int shortPathLength);

        //*********************************************************************************
        //**** getExpandedPath, this function receives a string with the variable we want to
        //**** expand and replaces the variable with it's real value if exists.
        //*********************************************************************************

        // Legacy method - Doesn't expand paths for cmd line args
        public static string getExpandedPath(string path)
        {
            // This overload passes false, so the command-line quoting branch of the two-argument
            // overload is never taken from here.
            return getExpandedPath(path, false);
        }

        // returns a string (path of movement) expanded
        public static string getExpandedPath(string path, bool bCMD)
        {
            // Any exception inside is swallowed and path is returned as it stood at that point.
            // Two examples are a null input failing at Trim, which returns null, and an odd number
            // of % signs, where the closing-index lookup runs past posPath and the trimmed input
            // is returned.
            try
            {
                // subPath holds the output pieces in order: slot 0 is the leading literal if there
                // is one, then token, literal, token and so on. posPath holds the index of every %
                // sign.
                string[] subPath;
                int[] posPath;
                int pos = 0;
                // primera stays true until the first token has passed through the CMD branch. Only
                // a token at index 0 seen while it is true is expanded without quotes.
                bool primera = true;

                // Trim the path to remove whitespace from the beginning and end
                path = path.Trim();
                Console.WriteLine("\nReceived Path: {0}", path);

                ///////searches for the postion of occurence for each "%"////////
                string[] split = path.Split('%');
                // The first pass counts % signs to size posPath, and the second records their
                // indexes. For example, "%TEMP%\x" gives posPath {0, 5}.
                for (int i = 0; i < path.Length; i++)
                {
                    if (path[i].Equals('%'))
                        pos++;
                }
                posPath = new int[pos];
                pos = 0;
                for (int i = 0; i < path.Length; i++)
                {
                    if (path[i] == '%')
                    {
                        posPath[pos] = i;
                        pos++;
                    }
                }


                /////////////////////////////
                //creates a new array of strings a size = pos;
                subPath = new string[pos + 1];
                // With no % at all, the single slot holds the whole input, the loop below never
                // runs, and the rejoin step is skipped.
                if (pos == 0)
                    subPath[0] = path;

                // pri stays true until a leading literal is stored in slot 0. It also stays true
                // when the first % is at index 0, which tells the rejoin step that the last slot
                // was never filled.
                bool pri = true;
                int arrayIndex = 0;
                // Each pass consumes one %...% pair. periodCount is advanced once inside the body
                // so it points at the closing %, and the for step then moves it on to the next
                // opening %.
                for (int periodCount = 0; periodCount < posPath.Length; periodCount++)
                {
                    // end counts the characters after the closing % that the CMD branch folds into
                    // a quoted token, so the following literal starts past them. It is reset for
                    // each pair.
                    int end = 0;

                    ////now checks if the first position has a path before the %
                    if ((posPath[0] > 0) & pri)
                    {
                        // This runs on the first pair only. The text before the first % becomes
                        // slot 0, so tokens start at slot 1.
                        subPath[0] = path.Substring(0, posPath[periodCount]);
                        arrayIndex++;
                        pri = false;
                    }

                    ///this is to get rid from a space after %variable%\
                    //this will give the variable
                    subPath[arrayIndex] = path.Substring(posPath[periodCount], posPath[1 + periodCount] - posPath[periodCount] + 1);

                    //for CMD Expander
                    if (EnvironmentManager.IsShortnameDisabled().GetValueOrDefault()
                        && bCMD
                        && !path.ToLower().Contains("rundll32.exe"))
                    {
                        // This is reached only when short names are disabled, the caller asked for
                        // command-line handling and the input doesn't contain rundll32.exe. The
                        // slot already holds the token with both % signs, for example "%TEMP%".
                        int indexNextToLast = posPath[1 + periodCount] + 1;
                        int fullPathNameLength = path.Length;
                        String nextCharacter = String.Empty;

                        // indexNextToLast is the first character after the closing %. When the
                        // token ends the input, nextCharacter stays empty.
                        if (indexNextToLast < fullPathNameLength)
                        {
                            nextCharacter = path.Substring(indexNextToLast, 1);
                        }

                        // This branch is taken whenever any character follows the closing %. An
                        // empty nextCharacter goes to the else branch, which quotes only the
                        // expanded token.
                        if ((nextCharacter == @"\") || (!String.IsNullOrEmpty(nextCharacter)))
                        {
                            // A token that opens the input and is the first one handled here is
                            // expanded unquoted, and the text after it stays in the next literal
                            // piece.
                            if (primera && posPath[periodCount] == 0)
                            {
                                subPath[arrayIndex] = substitute(subPath[arrayIndex]);
                            }
                            else
                            {
                                StringBuilder fileNameSB = new StringBuilder();

                                // Text after the token is gathered up to the next space so the
                                // quotes wrap the whole argument. For "run %PACKAGEPATH%\setup.exe
                                // -s" this collects "\setup.exe" and end becomes 10.
                                while (indexNextToLast < fullPathNameLength &&
                                    path[indexNextToLast] != ' ')
                                {
                                    fileNameSB.Append(path[indexNextToLast++]);
                                    end++;
                                }

                                // The last character of the expansion is cut, which for most
                                // tokens is the backslash that substitute appends. The collected
                                // text is then added and the whole wrapped in double quotes. In
                                // the example, the slot becomes a quoted "<current
                                // directory>\setup.exe" and the next literal is " -s".
                                int iLengthSubPath = substitute(subPath[arrayIndex]).Length;
                                subPath[arrayIndex] = "\"" + substitute(subPath[arrayIndex]).Substring(0, iLengthSubPath - 1) + fileNameSB.ToString() + "\"";
                            }
                        }
                        else
                        {
                            // Here the token ends the input, so only its expansion is quoted, with
                            // the last character cut. For example, "-f%PACKAGEPATH%" ends in a
                            // quoted current-directory path without the final backslash.
                            int iLengthSubPath = substitute(subPath[arrayIndex]).Length;
                            subPath[arrayIndex] = "\"" + substitute(subPath[arrayIndex]).Substring(0, iLengthSubPath - 1) + "\"";
                        }

                        primera = false;
                    }
                    else //do usual thing
                    {
                        // In normal mode the token is simply replaced by substitute's value, which
                        // for folder tokens ends in a backslash.
                        subPath[arrayIndex] = substitute(subPath[arrayIndex]);
                    }

                    // An expansion that is null, or the literal text "null", contributes nothing
                    // to the output.
                    if (subPath[arrayIndex] == null || subPath[arrayIndex].Equals("null"))
                    {
                        subPath[arrayIndex] = "";
                    }

                    arrayIndex++;

                    /////this will get the last value $$$$$$$$$$$$$ fix the out of boud exception when the past variable was just to complete the path.
                    periodCount++;

                    // periodCount now points at the closing %. If another % follows, the literal
                    // runs to the next opening %; otherwise it runs to the end. For
                    // "%WINDOWS%\TAPI.DLL" (posPath {0, 8}), slot 0 is "%WINDOWS%", slot 1 is
                    // "\TAPI.DLL" and slot 2 stays null.
                    if (arrayIndex < subPath.Length && (periodCount + 1) < posPath.Length)
                    {
                        subPath[arrayIndex] = path.Substring(posPath[periodCount] + 1 + end, posPath[1 + periodCount] - posPath[periodCount] - 1 - end);
                        arrayIndex++;
                    }
                    else
                    {
                        subPath[arrayIndex] = path.Substring(posPath[periodCount] + 1 + end);
                        arrayIndex++;
                    }
                }

                // The pieces are rejoined only when the input contained a %. Otherwise the trimmed
                // input is already the result.
                if (path.IndexOf('%') != -1)
                {
                    path = "";
                    // Expand the substrings.
                    int partCount = subPath.Length;

                    // Without a leading literal, the pieces fill one slot fewer than allocated, so
                    // the final null slot is left out. "%WINDOWS%\TAPI.DLL" joins slots 0 and 1
                    // only.
                    if (pri == true)
                        partCount--;

                    for (int intcount = 0; intcount < partCount; intcount++)
                    {
                        path += subPath[intcount];
                    }
                    // Expansions end in a backslash and the next literal often starts with one, so
                    // pairs are collapsed until none remain. For example, "<windir>\" +
                    // "\TAPI.DLL" becomes "<windir>\TAPI.DLL". A leading "\\" in the input is
                    // collapsed the same way.
                    do
                    {
                        path = path.Replace(@"\\", @"\");
                    }
                    while (path.IndexOf(@"\\") != -1);
                    // On Windows the separator already is a backslash, so this changes the output
                    // only on platforms with another separator.
                    path = path.Replace('\\', Path.DirectorySeparatorChar);
                }
                Console.WriteLine("Return Path: \"" + path + "\"");
            }
            catch (Exception e3)
            {
            }

            return path;
        }

        //*****************************************************************************
        //**** Here we recognise the subpath and replace it with the corresponding value
        //**** that's somewhere in the system
        //*****************************************************************************
        public static string substitute(string subPath)
        {
            // Maps one token, percent signs included, to its value, ignoring case in the match. If
            // a lookup step inside a try throws, subPath keeps the last value assigned to it: the
            // token text or the long path.
            switch (subPath.ToUpper())
            {
                case DESKTOP:
                    {
                        try
                        {
                            subPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e6)
                        {
                        }
                        break;
                    }

                case MYDOCUMENTS:
                    {
                        try
                        {
                            subPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e7)
                        {
                        }
                        break;
                    }

                case PROGRAMS:
                    {
                        try
                        {
                            subPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs) + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e8)
                        {
                        }
                        break;
                    }

                case PROGRAM_FILES:
                    {
                        try
                        {
                            subPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e9)
                        {
                        }
                        break;
                    }

                case STARTUP:
                    {
                        try
                        {
                            subPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup) + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e10)
                        {
                        }
                        break;
                    }

                case TEMP:
                    {
                        try
                        {
                            // GetTempPath already ends with a separator, so this yields a doubled
                            // backslash, which getExpandedPath later collapses.
                            subPath = Path.GetTempPath() + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e11)
                        {
                        }
                        break;
                    }

                case WINDOWS:
                    {
                        try
                        {
                            // If windir is unset, null plus the backslash leaves just "\", which
                            // is then passed to ConvertToShortPath.
                            subPath = System.Environment.GetEnvironmentVariable("windir") + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e12)
                        {
                        }
                        break;
                    }

                case SYSTEM:
                    {
                        try
                        {
                            subPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e13)
                        {
                        } 
                        break;
                    }

                case ALLUSERS:
                    {
                        // %ALLUSERS% resolves to the common application data folder.
                        const System.Environment.SpecialFolder specialFolder = System.Environment.SpecialFolder.CommonApplicationData;

                        try
                        {
                            subPath = System.Environment.GetFolderPath(specialFolder) + @"\";
                            subPath = ConvertToShortPath(subPath);
                        }
                        catch (Exception e5)
                        {
                        }
                        break;
                    }

                case IBMTOOLS:
                    {
                        subPath = @"C:\IBMTOOLS\";
                        break;
                    }

                case PACKAGEPATH:
                    {
                        // This case and the next have no catch, so a failure here propagates to
                        // getExpandedPath, which then returns the trimmed input unexpanded.
                        subPath = System.Environment.CurrentDirectory + @"\";
                        subPath = ConvertToShortPath(subPath);
                        break;
                    }

                case SWDISTAPP:
                    {
                        // The value comes from EnvironmentManager.InstallDirectory, with a
                        // backslash appended and then converted like the other folders.
                        subPath = EnvironmentManager.InstallDirectory + @"\";
                        subPath = ConvertToShortPath(subPath);
                        break;
                    }

                case MTM:
                    {
                        subPath = EnvironmentManager.Instance.MTM;
                        break;
                    }

                default:                           // User added
                    {
                        // Any other token is treated as a variable name by stripping its first and
                        // last characters, keeping the caller's case, so "%ComSpec%" becomes
                        // "ComSpec". An unset or empty variable leaves just "\", which the length
                        // test detects.
                        string varName = subPath.Substring(1, subPath.Length - 2);
                        subPath = System.Environment.GetEnvironmentVariable(varName) + @"\";
                        if (subPath.Length <= 1)
                        {
                            // This fallback returns the registry value as stored, with no trailing
                            // backslash or short-name conversion, and an empty string when the
                            // value is absent.
                            subPath = GetRegistryEnvironmentVariableValue(varName);
                        }
                        break;
                    }
            }
            return subPath;
        }

        static private string GetRegistryEnvironmentVariableValue(string variableName)
        {
            // Starts empty so that a missing value or a failed read returns an empty string rather
            // than null.
            string value = string.Empty;
            try
            {
                value = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.LocalMachine, SYSTEM_VARIABLES_REGISTRY_PATH, variableName);
                if (value == null)
                {
                    value = string.Empty;
                }
            }
            catch (Exception exp)
            {
            }

            return value;
        }

        //============================================
        //==  Get the Short PathName of a NTFS System
        //============================================
        public static string ConvertToShortPath(string path)
        {
            // With short names disabled, the path is returned exactly as given, trailing backslash
            // included.
            if (EnvironmentManager.IsShortnameDisabled().GetValueOrDefault())
            {
                return path;
            }

            // The buffer holds up to 255 characters. The call's return count is not read, so the
            // result is the text left in the buffer, and when the call fails, for example for a
            // path that doesn't exist, that text can be empty.
            int length = 255;
            string shortPath = String.Empty;
            StringBuilder shortPathSB = new StringBuilder(length);

            try
            {
                GetShortPathName(path, shortPathSB, length);
                shortPath = shortPathSB.ToString();
            }
            catch (Exception e3)
            {
                // A failure to make the platform call at all is turned into an empty string as
                // well.
                shortPath = "";
            }

            return shortPath;
        }

        /// <summary>
        /// Console harness that prints the temp folder and then expansions of many sample strings.
        /// The samples cover tokens at the start, in the middle, several per line, unknown names,
        /// tokens glued to following text and tokens glued to command switches. Every call uses the
        /// one-argument overload.
        /// </summary>
        public static void Main(string[] args)
        {
            Console.WriteLine(Path.GetTempPath());

            Console.WriteLine(Path.GetFullPath(Path.GetTempPath()));

            // Unknown tokens go to the environment and then the registry lookup. When neither has
            // a value, the token expands to nothing and the output is "\hola.txt".
            Console.WriteLine(getExpandedPath("%COCONUT%" + @"\hola.txt"));
            Console.WriteLine(getExpandedPath("%PEACH%" + @"\hola.txt"));
            Console.WriteLine(getExpandedPath("%grape%" + @"\hola.txt"));
            Console.WriteLine(getExpandedPath("%Orange%" + @"\hola.txt"));
            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-All Variables at the Begining-o-o-o-o-o-o-o-o-\n");
            Console.WriteLine(getExpandedPath(@"%WINDOWS%\TAPI.DLL"));
            Console.WriteLine(getExpandedPath(@"%MYDOCUMENTS%\desktop"));
            Console.WriteLine(getExpandedPath(@"%IBMTOOLS%\DRIVERS\UTILITY\W98UTILS"));
            Console.WriteLine(getExpandedPath(@"%ALLUSERS%\Just Do It!!!"));
            Console.WriteLine(getExpandedPath(@"%SYSTEM%\It's Working =)"));
            Console.WriteLine(getExpandedPath(@"%TEMP%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"%PACKAGEPATH%\Funciona!!! ;)"));
            Console.WriteLine(getExpandedPath(@"%DESKTOP%\Funciona!!! ;)"));
            // %PROGRAM_FILES% is not the %PROGRAMFILES% token, so this line exercises the
            // environment lookup instead.
            Console.WriteLine(getExpandedPath(@"%PROGRAM_FILES%\Funciona!!! ;)"));
            Console.WriteLine(getExpandedPath(@"%PROGRAMS%\Funciona!!! ;)"));
            Console.WriteLine(getExpandedPath(@"%SWDISTAPP%\Funciona!!! ;)"));
            Console.WriteLine(getExpandedPath(@"%STARTUP%\Funciona!!! ;)"));

            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-All Variables at the Begining-o-o-o-o-o-o-o-o-\n");
            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-Variables in the Middle-o-o-o-o-o-o-o-o-\n");
            Console.WriteLine(getExpandedPath(@"Hola checando la Funcion -> %WINDOWS%\TAPI.DLL"));
            Console.WriteLine(getExpandedPath(@"Hola checando la Funcion -> %MYDOCUMENTS%\desktop"));
            Console.WriteLine(getExpandedPath(@"Hola checando la Funcion -> %IBMTOOLS%\DRIVERS\UTILITY\W98UTILS"));
            Console.WriteLine(getExpandedPath(@"Hola checando la Funcion -> %ALLUSERS%\Just Do It!!!"));
            Console.WriteLine(getExpandedPath(@"Hola checando la Funcion -> %SYSTEM%\It's Working =)"));
            Console.WriteLine(getExpandedPath(@"Hola checando la Funcion -> %TEMP%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"Hola checando la Funcion -> %PACKAGEPATH%\Funciona!!! ;)"));
            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-Variables in the Middle-o-o-o-o-o-o-o-o-\n");

            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-2 Variables-o-o-o-o-o-o-o-o-\n");
            Console.WriteLine(getExpandedPath("%WINDOWS%\\TAPI.DLL  ->  %MYDOCUMENTS%\\desktop\n"));
            Console.WriteLine(getExpandedPath(@"%ALLUSERS%\Just Do It!!! -> %MYDOCUMENTS%\desktop"));
            Console.WriteLine(getExpandedPath(@"%IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %TEMP%\Si Jalo ;)"));
            // Misspelled tokens such as %IBMTOOLSx% and %TEMPe% exercise the default lookup case.
            Console.WriteLine(getExpandedPath(@"%IBMTOOLSx%\DRIVERS\UTILITY\W98UTILS <-> %TEMP%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"%IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %TEMPe%\Si Jalo ;)"));
            // For adjacent tokens such as "%TEMPe%%TEMP%", the literal between them is an empty
            // string, which keeps the pieces in order.
            Console.WriteLine(getExpandedPath(@"%IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %TEMPe%%TEMP%"));

            Console.WriteLine(getExpandedPath("Hola %WINDOWS%\\TAPI.DLL  ->  %MYDOCUMENTS%\\desktop\n"));
            Console.WriteLine(getExpandedPath(@"Hey %DC_HOME%\Just Do It!!! -> %MYDOCUMENTS%\desktop"));
            Console.WriteLine(getExpandedPath(@"Que onda %IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %TEMP%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"Que pacho %PATH%\DRIVERS\UTILITY\W98UTILS <-> %TEMP%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"Si o no? %IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %TEMPe%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"Por que?%IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %ComSpec%%TEMP%"));
            Console.WriteLine(getExpandedPath(@"Ahi esta %PACKAGEPATH% <=> %SWDISTAPP%"));
            Console.WriteLine(getExpandedPath(@"hola campeon -a %PACKAGEPATH%"));
            Console.WriteLine(getExpandedPath(@"no que no campeon -una"));
            // A token glued to a switch: everything before it, "-f" included, becomes the leading
            // literal.
            Console.WriteLine(getExpandedPath(@"1yf115us.exe -s -ex -f%PACKAGEPATH%"));
            Console.WriteLine(getExpandedPath(@"chuy.exe -w -f -ex -s%PACKAGEPATH%"));



            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-2 Variables-o-o-o-o-o-o-o-o-\n");

            Console.WriteLine(getExpandedPath(@"%SWDISTAPP%\si se quito???"));
            Console.WriteLine(getExpandedPath(@"%SWDISTAPP%\sisisisi..."));

            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-3 Variables-o-o-o-o-o-o-o-o-\n");

            Console.WriteLine(getExpandedPath("y ahora que? %SWDISTAPP%\\si se quito??? Hola %WINDOWS%\\TAPI.DLL  ->  %MYDOCUMENTS%\\desktop\n"));
            Console.WriteLine(getExpandedPath(@"Hey %DC_HOME%\Just Do It!!! -> %MYDOCUMENTS%\desktop"));
            Console.WriteLine(getExpandedPath(@"Que onda %IBMTOOLS%\DRIVERS\Que onda %IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %TEMP%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"Que onda %TEMP%\DRIVERS\Que pacho %PATH%\DRIVERS\UTILITY\W98UTILS <-> %TEMP%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"Si o %MYDOCUMENTS%\TAPI.DLL no? %IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %TEMPe%\Si Jalo ;)"));
            Console.WriteLine(getExpandedPath(@"%ALLUSERS%\TAPI.DLL Por que?%IBMTOOLS%\DRIVERS\UTILITY\W98UTILS <-> %ComSpec%%TEMP%"));
            Console.WriteLine(getExpandedPath(@"Si %WINDOWS%\TAPI.DLL Ahi esta %PACKAGEPATH% <=> %SWDISTAPP%"));
            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-3 Variables-o-o-o-o-o-o-o-o-\n");
            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-Per2 Changes Begin-o-o-o-o-o-o-o-o-\n");
            // Tokens directly followed by text with no backslash rely on the trailing backslash
            // that substitute appends to folder values.
            Console.WriteLine(getExpandedPath("y ahora que? %SWDISTAPP%si se quito??? Hola %WINDOWS%TAPI.DLL  ->  %MYDOCUMENTS%\\desktop\n")
                + getExpandedPath("Hey %DC_HOME%\\Just Do It!!! -> %MYDOCUMENTS%desktop\n")
                + getExpandedPath("Que onda %IBMTOOLS%DRIVERS\\Que onda %IBMTOOLS%\\DRIVERS\\UTILITY\\W98UTILS <-> %TEMP%\\Si Jalo ;)\n")
                + getExpandedPath("Que onda %TEMP%DRIVERS\\Que pacho %PATH%\\DRIVERS\\UTILITY\\W98UTILS <-> %TEMP%\\Si Jalo )\n")
                + getExpandedPath("Si o %MYDOCUMENTS%TAPI.DLL no? %IBMTOOLS%DRIVERS\\UTILITY\\W98UTILS <-> %TEMPe%\\Si Jalo ;)\n")
                + getExpandedPath("%ALLUSERS%TAPI.DLL Por que?%IBMTOOLS%DRIVERS\\UTILITY\\W98UTILS <-> %ComSpec%%TEMP%\n")
                + getExpandedPath(@"Si %WINDOWS%\TAPI.DLL Ahi esta %PACKAGEPATH% <=> %SWDISTAPP%"));
            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-Per2 Changes Begin 2nd Check-o-o-o-o-o-o-o-o-\n");
            Console.WriteLine(getExpandedPath("%WINDOWS%\\TAPI.DLL\n\r")
                + getExpandedPath("%WINDOWS%TAPI.DLL\n\r")
                + getExpandedPath("%MYDOCUMENTS%\\desktop\n\r")
                + getExpandedPath("%MYDOCUMENTS%desktop\n\r")
                + getExpandedPath("%IBMTOOLS%\\DRIVERS\\UTILITY\\W98UTILS\n\r")
                + getExpandedPath("%IBMTOOLS%DRIVERS\\UTILITY\\W98UTILS\n\r")
                + getExpandedPath("%ALLUSERS%\\Just Do It!!!\n\r")
                + getExpandedPath("%ALLUSERS%Just Do It!!!\n\r")
                + getExpandedPath("%SYSTEM%\\It's Working =)\n\r")
                + getExpandedPath("%SYSTEM%It's Working =)\n\r")
                + getExpandedPath("%TEMP%\\Si Jalo ;)\n\r")
                + getExpandedPath("%TEMP%Si Jalo ;)\n\r")
                + getExpandedPath("%PACKAGEPATH%\\Funciona!!! ;)\n\r")
                + getExpandedPath("%PACKAGEPATH%Funciona!!! ;)\n\r")
                + getExpandedPath("%DESKTOP%\\Funciona!!! ;)\n\r")
                + getExpandedPath("%DESKTOP%Funciona!!! ;)\n\r")
                + getExpandedPath("%PROGRAMFILES%\\Funciona!!! ;)\n\r")
                + getExpandedPath("%PROGRAMFILES%Funciona!!! ;)\n\r")
                + getExpandedPath("%PROGRAMS%\\Funciona!!! ;)\n\r")
                + getExpandedPath("%PROGRAMS%Funciona!!! ;)\n\r")
                + getExpandedPath("%SWDISTAPP%\\Funciona!!! ;)\n\r")
                + getExpandedPath("%SWDISTAPP%Funciona!!! ;)\n\r")
                + getExpandedPath("%STARTUP%\\Funciona!!! ;)\n\r")
                + getExpandedPath(@"%STARTUP%Funciona!!! ;)")
                );

            Console.WriteLine("\n-o-o-o-o-o-o-o-o-o-Per2 Changes End-o-o-o-o-o-o-o-o-\n");
            Console.WriteLine(
                getExpandedPath(@"Si %WINDOWS%\TAPI.DLL Ahi esta %PACKAGEPATH%\Doble <=> %SWDISTAPP%\Doble"));

            // Waits for Enter so the console output stays visible.
            Console.ReadLine();
        }
    }
}
