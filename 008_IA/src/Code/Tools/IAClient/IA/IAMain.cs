/*
 * Turns command-line arguments into one primary command and runs it: a scan, a section snapshot, a
 * listing, collector registration or the driver service registry entry. GatherMachineInfo is the
 * entry point. GetParameters joins dash-led tokens, and the Trim/Parse helpers extract and blank
 * the modifier options. PackParameters then keeps only the validated primary command and what
 * follows it. Static start_dir, base_path and the cached ResourceManager are shared by the static
 * parsers and the instance actions. Scans and section snapshots register this object as snapshot
 * consumer so Report can print progress and signal abort.
 */
using System;
using System.Text;
using System.Configuration;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using System.Reflection;
using System.Resources;
using Source.Provider;
using Evritra.TELREVEX.IA.Pub;
using System.IO;
using Source.Util;
using Evritra.VantageService.Utilities;

namespace Evritra.TELREVEX.IA.IA
{
    /// <summary>
    /// The action class of IA console engine.
    /// </summary>
    public class IAMain : ISnapshotConsumer
    {
        /// <summary>
        /// Folder of the executing assembly with a trailing separator, set at the start of
        /// GatherMachineInfo; relative filename, register, unregister and delete paths are rooted
        /// against it.
        /// </summary>
        private static string start_dir;
        /// <summary>
        /// Set once Report receives status -2 and never reset, so all later Report calls on this
        /// instance return false.
        /// </summary>
        private bool bAbort = false;
        /// <summary>
        /// Inverse of the silent option, assigned in GatherMachineInfo; the instance PrintConsole
        /// suppresses output when it is false.
        /// </summary>
        private bool verbose = true;
        /// <summary>
        /// Holds the rooted -filename value, or null, for the current run;
        /// GetSectionsAndWriteOutputFile appends ".XML" to it to name its output.
        /// </summary>
        static string base_path;
        /// <summary>
        /// Created lazily by GetResource and then reused for every message lookup.
        /// </summary>
        static ResourceManager resManager;

        /// <summary>
        /// Constructor of IAMain.
        /// </summary>
        public IAMain()
        {
        }

        /// <summary>
        /// Makes the assembly folder the working directory, which the relative reads of level.xml,
        /// metadata.xml, Resource.dll and the configured metadata, level and custom paths depend
        /// on.
        /// </summary>
        private static void SetCurrentDir()
        {
            // GetDirectoryName turns the CodeBase URI into a form like "file:\C:\Tools\IA";
            // Substring(5) leaves "\C:\Tools\IA" and TrimStart drops the remaining backslash.
            string dir = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().GetName().CodeBase);

            //Trim off the leading "file:\" to change to Current
            Directory.SetCurrentDirectory(dir.Substring(5).TrimStart('\\'));
        }

        /// <summary>
        /// Regroups raw tokens into parameters: a token whose trimmed text starts with '-' opens a
        /// new parameter without its dash, and other tokens are appended after a space. For example
        /// {"-level", "3", "-listsections"} becomes {"level 3", "listsections"}, while tokens
        /// before the first dash form one parameter with a leading space.
        /// </summary>
        private static string[] GetParameters(string[] args)
        {
            string param = "";
            ArrayList aryParam = new ArrayList();

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Trim().StartsWith("-"))
                {
                    // An empty pending parameter, at the start or after a lone "-", is not stored.
                    if (param.Length > 0)
                    {
                        aryParam.Add(param);
                    }
                    param = args[i].Substring(1);
                }
                else
                {
                    param += " " + args[i].Trim();
                }
            }
            // Flush the last parameter, which no following dash token closed.
            if (param.Length > 0)
            {
                aryParam.Add(param);
            }

            string[] parameter = new string[aryParam.Count];
            for (int i = 0; i < parameter.Length; i++)
            {
                parameter[i] = aryParam[i].ToString();
            }
            return parameter;
        }



        /// <summary>
        /// Returns the index of the primary command, or -1 when there is none or two commands
        /// conflict. Exclusive commands (vpd, install, uninstall, level, query, section, probes,
        /// register) may not appear with any other command; listsections and listtables may follow
        /// an earlier level; unregister and delete may be mixed. Matching is case-insensitive, and
        /// by prefix except for vpd, install and uninstall.
        /// </summary>
        private static int VerifyParam(string[] args)
        {
            int intLastParamIndex = -1;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower() == "vpd"
                    || args[i].ToLower() == "install"
                    || args[i].ToLower().StartsWith("level")
                    || args[i].ToLower().StartsWith("query")
                    || args[i].ToLower().StartsWith("section")
                    || args[i].ToLower().StartsWith("probes")
                    || args[i].ToLower().StartsWith("register")
                    || args[i].ToLower() == "uninstall")
                {
                    if (intLastParamIndex == -1)
                    {
                        intLastParamIndex = i;
                    }
                    else
                    {
                        //Conflict parameter!
                        return -1;
                    }
                }
                // A listing command is allowed after an earlier primary only when that primary is
                // a level command, e.g. "level 2" then "listsections" keeps the index of "level
                // 2". In the reverse order the later level hits the exclusive check above and
                // returns -1.
                if (args[i].ToLower().StartsWith("listsections"))
                {
                    if (intLastParamIndex == -1)
                    {
                        intLastParamIndex = i;
                    }
                    else if (!args[intLastParamIndex].ToLower().StartsWith("level"))
                    {
                        // Support parameter "level 1 listsections". "-listsection probes" is still conflict parameter
                        return -1;
                    }
                }
                if (args[i].ToLower().StartsWith("listtables"))
                {
                    if (intLastParamIndex == -1)
                    {
                        intLastParamIndex = i;
                    }
                    else if (!args[intLastParamIndex].ToLower().StartsWith("level"))
                    {
                        // Support parameter "level 1 listtables". "-listtables probes" is still conflict parameter
                        return -1;
                    }
                }
                // An unregister may follow a delete or another unregister; the array is modified
                // in place.
                if (args[i].ToLower().StartsWith("unregister"))
                {
                    if (intLastParamIndex == -1)
                    {
                        intLastParamIndex = i;
                    }
                    else
                    {
                        if (!args[intLastParamIndex].ToLower().StartsWith("delete")
                            && !args[intLastParamIndex].ToLower().StartsWith("unregister"))
                        {
                             //Conflict parameter!
                            return -1;
                        }
                        // Swap so the unregister takes the primary slot: {"delete a", "unregister
                        // b"} becomes {"unregister b", "delete a"}, so the dispatch loop in
                        // GatherMachineInfo runs the unregister first. The delete now at i still
                        // passes the check below.
                        string param = args[intLastParamIndex];
                        args[intLastParamIndex] = args[i];
                        args[i] = param;
                    }
                }
                // Unlike unregister, a delete after an existing primary leaves the order
                // unchanged.
                if (args[i].ToLower().StartsWith("delete"))
                {
                    if (intLastParamIndex == -1)
                    {
                        intLastParamIndex = i;
                    }
                    else
                    {
                        if (!args[intLastParamIndex].ToLower().StartsWith("unregister")
                            && !args[intLastParamIndex].ToLower().StartsWith("delete"))
                        {
                            //Conflict parameter!
                            return -1;
                        }
                    }
                }
            }
            // Entries before this index are later discarded by PackParameters.
            return intLastParamIndex;
        }

        /// <summary>
        /// Blanks parameters that begin with "p " or equal "local" and reports whether any were
        /// seen. When no command remains, GatherMachineInfo can then run the default scan instead
        /// of printing help.
        /// </summary>
        private static bool TrimInvalidParam(string[] args)
        {
            bool found = false;
            for (int i = 0; i < args.Length; i++)
            {
                // IA10.5(Will never support 10.5) do not support silent and those parameters start with p directly.
                if (args[i].ToLower().StartsWith("p ") || args[i].ToLower() == "local")
                {
                    found = true;
                    args[i] = "";
                }
            }
            return found;
        }

        /// <summary>
        /// Extracts the -filename value and blanks each matching entry so it cannot reach
        /// PackParameters; with several, the last one wins. "filename out" gives "out", while a
        /// bare "filename" gives an empty string, not null.
        /// </summary>
        private static string ParseFileName(string[] param)
        {
            string fileName = null;
            for (int i = 0; i < param.Length; i++)
            {
                if (param[i].ToLower().StartsWith("filename"))
                {
                    fileName = param[i].Substring(8).Trim(); //skip "-filename "
                    param[i] = "";
                }
            }

            return fileName;
        }

        /// <summary>
        /// The first 11 characters are the option name plus its separating space, so "hardwareid
        /// ABC" gives "ABC". A bare "hardwareid" yields an empty string rather than null. The last
        /// match wins and every match is blanked.
        /// </summary>
        private static string ParseHardwareId(string[] param)
        {
            string hardwareId = null;
            for (int i = 0; i < param.Length; i++)
            {
                if (param[i].ToLower().StartsWith("hardwareid"))
                {
                    //IA5 doesn’t support -section probes -hardwareid with no following parameters
                    //if it's only hardwareId should not get error
                    hardwareId = string.Empty;
                    if (param[i].Length > 10)
                    {
                        hardwareId = param[i].Substring(11); //skip "-hardwareid "
                    }
                    param[i] = "";
                }
            }

            return hardwareId;
        }

        /// <summary>
        /// Only the first exact "silent" entry is blanked and reported; a repeated one stays in the
        /// array.
        /// </summary>
        private static bool ParseSilent(string[] param)
        {
            for (int i = 0; i < param.Length; i++)
            {
                if (param[i].ToLower() == "silent")
                {
                    param[i] = "";
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns null when VerifyParam finds no primary command or a conflict. Otherwise it
        /// returns the primary and every later non-empty entry, dropping the blanks left by the
        /// option parsers and anything before the primary. For example {"", "level 3", "",
        /// "listsections"} becomes {"level 3", "listsections"}.
        /// </summary>
        private static string[] PackParameters(string[] param)
        {
            int intLastParamIndex = VerifyParam(param);
            if (intLastParamIndex == -1)
            {
                return null;
            }
            else
            {
                //removed empty lines first
                int count = 0;
                // Count first so the result array can be sized exactly, then copy in a second
                // pass.
                for (int i = intLastParamIndex; i < param.Length; i++)
                {
                    if (param[i] != null && param[i].Length > 0)
                    {
                        count++;
                    }
                }
                string[] newParam = new string[count];
                int j = 0;
                for (int i = intLastParamIndex; i < param.Length; i++)
                {
                    if (param[i] != null && param[i].Length > 0)
                    {
                        newParam[j++] = param[i];
                    }
                }
                return newParam;
            }
        }

        /// <summary>
        /// Builds the default output name vendor_model_serial_timestamp from the global settings,
        /// without an extension; Scan appends ".xml".
        /// </summary>
        private static string GetResultXmlPath()
        {
            GlobalSetting gs = GlobalSetting.Instance();
            StringBuilder sb = new StringBuilder();
            sb.Append(gs.GetVendor()).
               Append("_").
               Append(gs.GetModel()).
               Append("_").
               Append(gs.GetSerial()).
               Append("_").
               Append(gs.GetTimestamp());
            return sb.ToString();
        }

        /// <summary>
        /// Returns the SECTION IDs under the first LEVEL element in level.xml whose ID equals the
        /// requested level, in document order. Any exception, such as a missing file or a LEVEL
        /// without a numeric ID, is swallowed, so the caller gets whatever was collected before it,
        /// possibly nothing.
        /// </summary>
        private static string[] GetSections(int level)
        {
            ArrayList aryList = new ArrayList();
            string strXMLFileName = "level.xml";
            XmlReader reader = new XmlTextReader(strXMLFileName);
            try
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.Name.ToUpper().Equals("LEVEL") &&
                        int.Parse(reader.GetAttribute("ID")) == level)
                    {
                        // Keep reading while the reader stays deeper than the LEVEL element, so
                        // only its descendants are scanned; the first node back at that depth ends
                        // the loop.
                        int depth = reader.Depth;
                        while (reader.Read() && reader.Depth > depth)
                        {
                            if (reader.Name.ToUpper().Equals("SECTION"))
                            {
                                aryList.Add(reader.GetAttribute("ID"));
                            }
                        }
                        // Later LEVEL elements with the same ID are ignored.
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                reader.Close();
            }
            string[] sections = new string[aryList.Count];
            for (int i = 0; i < sections.Length; i++)
            {
                sections[i] = aryList[i].ToString();
            }
            return sections;
        }

        /// <summary>
        /// Expects the reader to sit on a SECTION start tag; collects TABLE IDs beneath it and
        /// stops once the reader leaves that element's subtree.
        /// </summary>
        private static ArrayList LoadTables(XmlReader reader)
        {
            ArrayList aryList = new ArrayList();
            int depth = reader.Depth;
            while (reader.Read() && reader.Depth > depth)
            {
                if (reader.IsStartElement() && reader.Name.ToUpper().Equals("TABLE"))
                {
                    aryList.Add(reader.GetAttribute("ID"));
                }
            }
            return aryList;
        }

        /// <summary>
        /// Finds the section in metadata.xml case-insensitively and returns its TABLE IDs, or an
        /// empty array if no section matches. Unlike GetSections there is no catch, so read errors
        /// reach the catch in GatherMachineInfo, while finally still closes the reader.
        /// </summary>
        private static string[] GetTables(string section)
        {
            ArrayList aryList = new ArrayList();
            string strXMLFileName = "metadata.xml";
            XmlReader reader = new XmlTextReader(strXMLFileName);
            try
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.Name.ToUpper().Equals("SECTION") 
                        && reader.GetAttribute("ID").ToUpper().Equals(section.ToUpper()))
                    {
                        aryList = LoadTables(reader);
                        break;
                    }
                }
            }
            finally
            {
                reader.Close();
            }
            string[] tables = new string[aryList.Count];
            for (int i = 0; i < tables.Length; i++)
            {
                tables[i] = aryList[i].ToString();
            }
            return tables;
        }

        /// <summary>
        /// Uses the banner overload that ignores the silent option, so listings always print it;
        /// spaces in names are shown as underscores.
        /// </summary>
        private static void PrintSections(int level)
        {
            PrintCopyrightInfo();
            string[] sections = GetSections(level);
            foreach (string section in sections)
            {
                Console.WriteLine(section.Replace(' ', '_'));
            }
        }

        /// <summary>
        /// Prints each section of the level followed by its tables indented four spaces;
        /// metadata.xml is reopened once per section.
        /// </summary>
        private static void PrintTables(int level)
        {
            PrintCopyrightInfo();
            string[] sections = GetSections(level);
            for (int i = 0; i < sections.Length; i++)
            {
                Console.WriteLine(sections[i].Replace(' ', '_'));
                string[] tables = GetTables(sections[i]);
                for (int j = 0; j < tables.Length; j++)
                {
                    Console.WriteLine("    " + tables[j].Replace(' ', '_'));
                }
            }
        }

        /// <summary>
        /// Runs a level 5 scan to the generated vendor_model_serial_timestamp name, placed under
        /// start_dir unless that name is already rooted.
        /// </summary>
        private static void DefaultOperation(IAMain ia, string start_dir, bool silent)
        {
            string path = GetResultXmlPath();
            if (!Path.IsPathRooted(path))
            {
                path = start_dir + Path.DirectorySeparatorChar + path;
            }
            ia.Scan(5, ia, path, silent);
        }

        /// <summary>
        /// The main function of IA V5.0(beyond). It parses the parameters and does the corresponding actions.
        /// </summary>
        /// <param name="argsin">The parameters specified by the user.</param>
        public static void GatherMachineInfo(string[] argsin)
        {
            // Unhappy scenario: 1/ install IA 2/ user uninstalled IA using Appwiz.cpl 3/ then some background process kicked in unintentionally. Add hander to ensure those exception won't leak to upper Scheduled Task Layer
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Computed from Location, a plain file path, and kept with a trailing separator.
            start_dir = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            
            try
            {
                //Reset the current path, so that IA could be called from other path.
                SetCurrentDir();

                //Check if it is system scan
                //If so, skip all other params check and run default (level 5 snap with default name)
                //Check cmdline parameters
                IAMain ia = new IAMain();
                GlobalSetting gs = GlobalSetting.Instance();

                bool noParams = false;

                if (argsin.Length == 0)
                {
                    noParams = true;
                }

                // The unparsed arguments go to the global settings; later parsing works on the new
                // array from GetParameters, so argsin itself stays unchanged.
                gs.SetParameter(argsin);

                string[] args = GetParameters(argsin);

                // Order matters: each of these four calls blanks the entries it consumes, so
                // PackParameters sees only commands and their trailing parts. An unblanked option
                // after the primary would stay in param and, for example, send a level command
                // into its help branch.
                bool invalidParamFound = TrimInvalidParam(args);
                bool silent = ParseSilent(args);
                string filename = ParseFileName(args);
                string hardwareId = ParseHardwareId(args);
                string[] param = PackParameters(args);

                ia.verbose = !silent;
                ResourceManager rm = IAMain.GetResource();

                // No usable primary command, so pick a fallback. No arguments or only "-silent"
                // run the default level 5 scan; "-filename out" alone scans level 5 into out.xml
                // under start_dir; a conflict with none of these options prints help.
                if (param == null)
                {
                    if (noParams)
                    {
                        DefaultOperation(ia, start_dir, silent);
                        return; 
                    }

                    if (filename != null)
                    {
                        if (!Path.IsPathRooted(filename))
                        {
                            filename = start_dir + Path.DirectorySeparatorChar + filename;
                        }

                        ia.Scan(5, ia, filename, silent);
                        return;
                    }

                    if (silent)
                    {
                        DefaultOperation(ia, start_dir, silent);
                        return; 
                    }
                    if (invalidParamFound)
                    {
                        DefaultOperation(ia, start_dir, silent);
                        return;  
                    }
                    ia.PrintHelp();
                    return;
                }

                // Relative filenames are rooted at start_dir and stored in base_path, which only
                // the section and probes branches read; level scans take filename directly.
                if (filename != null && !Path.IsPathRooted(filename))
                {
                    filename = start_dir + Path.DirectorySeparatorChar + filename;
                }
                base_path = filename;
                // Dispatch on param[0], the primary chosen by VerifyParam: exact matches for bare
                // commands, prefix matches for commands that carry a value.
                if (param[0].ToLower() == "listsections")
                {
                    PrintSections(5);
                }
                else if (param[0].ToLower() == "listtables")
                {
                    PrintTables(5);
                }
                else if (param[0].ToLower().StartsWith("section"))
                {
                    // The 7-character prefix is removed but the separating space stays, e.g.
                    // "section CPU,OS" gives " CPU,OS"; the later split on spaces and commas
                    // discards it. Only this branch forwards the hardware ID.
                    string strSectionNames = param[0].Substring(7); //skip "-section "
                    if (strSectionNames.Length > 0)
                    {
                        ia.GetSectionsAndWriteOutputFile(strSectionNames, hardwareId);
                    }
                    else
                    {
                        ia.PrintHelp("-section");
                    }
                }
                else if (param[0].ToLower().StartsWith("probes")) //-section  is depricated
                {
                    // Same as the section branch but without a hardware ID: "probes OS" gives "
                    // OS".
                    string strSectionNames = param[0].Substring(6); //skip "-probes "
                    if (strSectionNames.Length > 0)
                    {
                        ia.GetSectionsAndWriteOutputFile(strSectionNames);
                    }
                    else
                    {
                        ia.PrintHelp("-probes");
                    }
                }
                else if (param[0].ToLower().StartsWith("level"))
                {
                    // The number follows the 5-character prefix, e.g. "level 3" parses to 3; a
                    // missing or non-numeric value prints MSG_005 and the level help unless
                    // silent.
                    int level = -1;
                    try
                    {
                        level = int.Parse(param[0].Substring(5).Trim());
                    }
                    catch
                    {
                        if (!silent)
                        {
                            Console.WriteLine(rm.GetString("MSG_005"));
                            ia.PrintHelp("-level");
                        }
                        return;
                    }
                    // Only levels 1 to 5 are accepted.
                    if (level < 1 || level > 5)
                    {
                        if (!silent)
                        {
                            ia.PrintHelp("-level");
                        }
                        return;
                    }
                    // A second parameter can only be a listing request, e.g. "level 2
                    // listsections"; anything else after the level prints help.
                    if (param.Length > 1)
                    {
                        if (param[1].ToLower() == "listsections")
                        {
                            PrintSections(level);
                        }
                        else if (param[1].ToLower() == "listtables")
                        {
                            PrintTables(level);
                        }
                        else
                        {
                            if (!silent)
                            {
                                ia.PrintHelp("-level");
                            }
                        }
                    }
                    else
                    {
                        // Without -filename, the scan writes to the generated default name under
                        // start_dir.
                        if (filename == null)
                        {
                            ia.Scan(level, ia,
                                start_dir + Path.DirectorySeparatorChar + GetResultXmlPath(), silent);
                        }
                        else
                        {
                            ia.Scan(level, ia, filename, silent);
                        }
                    }
                }
                else if (param[0].ToLower().StartsWith("register"))
                {
                    // The manifest path follows the 8-character prefix and is rooted at start_dir
                    // when relative; an empty value prints MSG_006 and the register help unless
                    // silent.
                    string strCCDFileName = param[0].Substring(8).Trim(); //skip "-register "
                    if (strCCDFileName.Length > 0)
                    {
                        if (!Path.IsPathRooted(strCCDFileName))
                        {
                            strCCDFileName = start_dir + Path.DirectorySeparatorChar + strCCDFileName;
                        }
                        ia.Register(strCCDFileName);
                    }
                    else if (!silent)
                    {
                        Console.WriteLine(rm.GetString("MSG_006"));
                        ia.PrintHelp("-register");
                    }
                }
                else if (param[0].ToLower().StartsWith("unregister") || param[0].ToLower().StartsWith("delete"))
                {
                    // Each unregister and delete entry is processed in order. Because of the swap
                    // in VerifyParam, "-delete a.xml -unregister b.xml" unregisters b.xml first
                    // and then deletes using a.xml. Other entries in param are ignored here.
                    for (int i = 0; i < param.Length; i++)
                    {
                        if (param[i].ToLower().StartsWith("unregister"))
                        {
                            // The prefix lengths 10 and 6 strip "unregister" and "delete", and
                            // Trim removes the separating space.
                            string strCCDFileName = param[i].Substring(10).Trim(); //skip "-unregister "
                            if (strCCDFileName.Length > 0)
                            {
                                if (!Path.IsPathRooted(strCCDFileName))
                                {
                                    strCCDFileName = start_dir + Path.DirectorySeparatorChar + strCCDFileName;
                                }
                                ia.Unregister(strCCDFileName);
                            }
                            else if (!silent)
                            {
                                Console.WriteLine(rm.GetString("MSG_006"));
                                ia.PrintHelp("-unregister");
                            }
                        }
                        if (param[i].ToLower().StartsWith("delete"))
                        {
                            string strDeleteCCDPath = param[i].Substring(6).Trim(); //skip "-delete "
                            if (strDeleteCCDPath.Length > 0)
                            {
                                if (!Path.IsPathRooted(strDeleteCCDPath))
                                {
                                    strDeleteCCDPath = start_dir + Path.DirectorySeparatorChar + strDeleteCCDPath;
                                }
                                ia.Delete(strDeleteCCDPath);
                            }
                            else if (!silent)
                            {
                                Console.WriteLine(rm.GetString("MSG_006"));
                                ia.PrintHelp("-delete");
                            }
                        }
                    }
                }
                else if (param[0].ToLower() == "install")
                {
                    ia.Install();
                }
                else if (param[0].ToLower() == "uninstall")
                {
                    ia.Uninstall();
                }
                else if (!silent)
                {
                    Console.WriteLine(rm.GetString("MSG_007"));
                    ia.PrintHelp();
                }
            }
            catch(Exception e)
            {
                // Exceptions escaping the branches are only logged, not printed, so the console
                // may show nothing for such a failure.
                LogUtil.Logger.Info($"Failed to {nameof(GatherMachineInfo)} " + e.Message);
            }
        }

        /// <summary>
        /// Ends the process with exit code 0 on any unhandled exception.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Creates the driver service registry entry.
        /// </summary>
        public void Install()
        {
            ResourceManager rm = IAMain.GetResource();
            

            RegistryKey key = null;
            try
            {
                // The banner and messages follow verbose, so a silent install prints nothing, not
                // even the exception message on failure.
                PrintCopyrightInfo(!verbose);

                // CreateSubKey opens the key if it already exists, so a repeated install
                // overwrites the same values.
                key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\tvthper");

                if (key != null)
                {
                    // Integer arguments are stored as DWORD values.
                    key.SetValue("Type", 1);
                    key.SetValue("Start", 1);
                    key.SetValue("ErrorControl", 1);
                    //Set value of key "ImagePath", relative to the system root.

                    string strDriverPath = "System32\\drivers\\tvtdrv.sys";
                    byte[] strBytes = Encoding.Unicode.GetBytes(strDriverPath);
                    strDriverPath = Encoding.Unicode.GetString(strBytes);

                    key.SetValue("ImagePath", strDriverPath);
                    key.Close();
                }
                PrintConsole(rm.GetString("MSG_050"));
                PrintConsole(rm.GetString("MSG_055"));
            }
            catch (Exception e)
            {
                // The key is closed here as well, because an exception can occur before the close
                // in the try block.
                if (key != null)
                {
                    key.Close();
                }
                PrintConsole(e.Message);
            }
        }

        /// <summary>
        /// Removes the driver service registry entry.
        /// </summary>
        public void Uninstall()
        {
            ResourceManager rm = IAMain.GetResource();

            try
            {
                PrintCopyrightInfo(!verbose);
                // DeleteSubKeyTree throws when the key is absent, so a second uninstall prints
                // that exception message instead of the completion message.
                Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\tvthper");
                PrintConsole(rm.GetString("MSG_055"));
            }
            catch (Exception e)
            {
                PrintConsole(e.Message);
            }
        }

        /// <summary>
        /// Snapshots the named sections into one output file, optionally for a hardware ID, with
        /// this object receiving progress through Report.
        /// </summary>
        private void GetSectionsAndWriteOutputFile(string strSectionNames, string strHardWareId = null)
        {
            ResourceManager rm = IAMain.GetResource();
            string PATH;
            // Output path precedence: the -filename value plus ".XML", then section_result.xml in
            // start_dir, then the same name in the current directory.
            if (base_path != null)
            {
                PATH = base_path + ".XML";
            }
            else if (start_dir != null)
            {
                PATH = start_dir + Path.DirectorySeparatorChar + "section_result.xml";
            }
            else
            {
                PATH = Environment.CurrentDirectory + "\\section_result.xml";
            }

            try
            {
                PrintCopyrightInfo(!verbose);
                SnapshotManager ssm = SnapshotManager.Instance();
                ssm.RegisterConsumer(this);

                // For " CPU,OS.BOOT cpu device_manager,OS" the result is {"CPU", "OS", "cpu",
                // "DEVICE_MANAGER_SETTINGS"}. Empty pieces are skipped and text from the first dot
                // is dropped. The device manager alias is matched case-insensitively, while
                // duplicates are removed case-sensitively in first-seen order.
                string[] strSections = strSectionNames.Split(new char[] { ',', ' ' });
                ArrayList aryList = new ArrayList(strSections.Length);

                for (int i = 0; i < strSections.Length; i++)
                {
                    if (strSections[i].Length > 0)
                    {
                        if (strSections[i].IndexOf('.') >= 0) //skip ".BOOT" part
                        {
                            strSections[i] = strSections[i].Substring(0, strSections[i].IndexOf('.'));
                        }
                        if (strSections[i].ToUpper() == "DEVICE_MANAGER")
                        {
                            strSections[i] = "DEVICE_MANAGER_SETTINGS"; //DEVICE_MANAGER and DEVICE_MANAGER_SETTINGS are the same in output file
                        }
                        if (!aryList.Contains(strSections[i]))
                        {
                            aryList.Add(strSections[i]);
                        }
                    }
                }
                string[] newSections = new string[aryList.Count];
                for (int i = 0; i < newSections.Length; i++)
                {
                    newSections[i] = aryList[i].ToString();
                }

                ssm.SnapSections(newSections, PATH, strHardWareId);
                ssm.UnregisterConsumer(this);
                PrintConsole("Close output file: " + PATH);
                PrintConsole(rm.GetString("MSG_055"));
            }
            catch (Exception e)
            {
                // Failures here are both logged as a warning and printed, unlike failures in
                // GatherMachineInfo, which are only logged.
                LogUtil.Logger.Warn("Failed to GetSectionsAndWriteOutputFile: " + e.Message);
                PrintConsole(rm.GetString("MSG_027") + e.Message);
            }
        }

        /// <summary>
        /// Installs a collector from a manifest. It checks for CCD_NAME and a single FILE with ID
        /// 0, copies each listed FILE from the working directory into the collector's custom
        /// folder, then adds the section to the metadata file and to level 5. Each failed check
        /// prints a message and returns before anything is copied.
        /// </summary>
        private void Register(string strCCDFileName)
        {
            ResourceManager rm = IAMain.GetResource();
            string strCCDName = "";
            string strCollectorName = "";
            string strFileName = "";
            bool bIsDotNetAssembly = false;
            try
            {
                PrintCopyrightInfo(!verbose);
                if (File.Exists(strCCDFileName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(strCCDFileName);

                    XmlNode node;

                    XmlNodeList nodes;

                    node = doc.SelectSingleNode("CCD_MANIFEST/CCD_NAME");
                    if (node != null)
                    {
                        strCCDName = node.InnerText;
                    }
                    else
                    {
                        PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_074"));
                        return;
                    }

                    // Exactly one FILE with ID 0 is required, and its name up to the first dot
                    // names the collector folder, e.g. "TeArcReader.dll" gives "TeArcReader". A
                    // name without a dot makes Substring throw, and the outer catch prints it.
                    nodes = doc.SelectNodes("CCD_MANIFEST/FILES/FILE[@ID='0']");
                    if (nodes.Count != 0)
                    {
                        if (nodes.Count == 1)
                        {
                            string newStr = nodes.Item(0).InnerText.Trim();
                            int indexOfDot = newStr.IndexOf(".");
                            strCollectorName = newStr.Substring(0, indexOfDot);
                        }
                        else if (nodes.Count > 1)
                        {
                            PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_073"));
                            return;
                        }
                    }
                    else
                    {
                        PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_072"));
                        return;
                    }

                    // Files are read from the working directory, not from the manifest's folder.
                    // Listed files missing there are skipped without a message, and existing
                    // copies in the destination are overwritten.
                    nodes = doc.SelectNodes("CCD_MANIFEST/FILES/FILE");
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        strFileName = nodes.Item(i).InnerText.Trim();
                        string currentCCDFileName =
                            Environment.CurrentDirectory + Path.DirectorySeparatorChar + strFileName;

                        if (File.Exists(currentCCDFileName))
                        {
                            FileInfo fi = new FileInfo(currentCCDFileName);
                            string destinationfilename =
                                GetFullDestinationFileName(strCollectorName, strFileName);
                            fi.CopyTo(destinationfilename, true);

                            // Any file whose name contains "dll" is test-loaded; a successful load
                            // sets the .NET assembly flag, and a load failure, such as for a
                            // native library, is ignored.
                            if (strFileName.IndexOf("dll") >= 0)
                            {
                                try
                                {
                                    Assembly asm = Assembly.LoadFile(currentCCDFileName);
                                    bIsDotNetAssembly = true;
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    // The metadata entry and the level 5 entry are written by separate calls, each
                    // loading and saving its own file.
                    if (strCCDName != "")
                    {
                        UpdateMetaDataFile("Register", strCCDName, strCollectorName, bIsDotNetAssembly);
                        UpdateLevelFile("Register", strCCDName);
                    }
                    else
                    {
                        PrintConsole(rm.GetString("MSG_014")); // "No CCD_NAME specified."
                    }
                }
                else
                {
                    PrintConsole(string.Format(rm.GetString("MSG_008"), strCCDFileName)); //"File not found : "
                }
            }
            catch (Exception e)
            {
                PrintConsole(rm.GetString("MSG_027") + e.Message);
            }
        }

        /// <summary>
        /// Validates the manifest the same way as Register, then removes the section from the
        /// metadata file and from level 5; files copied by Register are not touched.
        /// </summary>
        private void Unregister(string strCCDFileName)
        {
            ResourceManager rm = IAMain.GetResource();
            string strCCDName = "";
            string strCollectorName = "";
            try
            {
                PrintCopyrightInfo(!verbose);
                if (File.Exists(strCCDFileName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(strCCDFileName);

                    XmlNode node;

                    XmlNodeList nodes;

                    node = doc.SelectSingleNode("CCD_MANIFEST/CCD_NAME");
                    if (node != null)
                    {
                        strCCDName = node.InnerText;
                    }
                    else
                    {
                        PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_074"));
                        return;
                    }

                    nodes = doc.SelectNodes("CCD_MANIFEST/FILES/FILE[@ID='0']");
                    if (nodes.Count != 0)
                    {
                        if (nodes.Count == 1)
                        {
                            string newStr = nodes.Item(0).InnerText.Trim();
                            int indexOfDot = newStr.IndexOf(".");
                            strCollectorName = newStr.Substring(0, indexOfDot);
                        }
                        else if (nodes.Count > 1)
                        {
                            PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_073"));
                            return;
                        }
                    }
                    else
                    {

                        PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_072"));
                        return;
                    }

                    UpdateMetaDataFile("Unregister", strCCDName, strCollectorName, false);

                    UpdateLevelFile("Unregister", strCCDName);
                }
                else
                {
                    PrintConsole(string.Format(rm.GetString("MSG_008"), strCCDFileName)); //"File not found : "
                }
            }
            catch (Exception e)
            {
                PrintConsole(rm.GetString("MSG_027") + e.Message);
            }
        }

        /// <summary>
        /// Removes a collector's files: the manifest's FILE entries are deleted from the collector
        /// folder under the custom directory, then the folder itself is deleted recursively. Unlike
        /// Register and Unregister, a missing CCD_NAME does not stop it.
        /// </summary>
        private void Delete(string strCCDFileName)
        {
            ResourceManager rm = IAMain.GetResource();
            try
            {
                PrintCopyrightInfo(!verbose);
                string strCollectorName = "";
                string parentFolder = "";
                string strFileName = "";

                if (File.Exists(strCCDFileName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(strCCDFileName);

                    XmlNode node;

                    XmlNodeList nodes;

                    node = doc.SelectSingleNode("CCD_MANIFEST/CCD_NAME");

                    nodes = doc.SelectNodes("CCD_MANIFEST/FILES/FILE[@ID='0']");
                    if (nodes.Count != 0)
                    {
                        if (nodes.Count == 1)
                        {
                            string newStr = nodes.Item(0).InnerText.Trim();
                            int indexOfDot = newStr.IndexOf(".");

                            //returns "TeArcReader" which is the name of the parent folder.
                            strCollectorName = newStr.Substring(0, indexOfDot);
                        }
                        else if (nodes.Count > 1)
                        {
                            PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_073"));
                            return;
                        }
                    }
                    else
                    {

                        PrintConsole(rm.GetString("MSG_027") +
                            rm.GetString("MSG_072"));
                        return;
                    }

                    //First step - deleting all the files.
                    nodes = doc.SelectNodes("CCD_MANIFEST/FILES/FILE");
                    // A missing file is reported but does not stop the loop.
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        strFileName = nodes.Item(i).InnerText.Trim();//TeArcReader.xml

                        //Creating current CCD file name with path.
                        string currentCCDFileName =
                            Environment.CurrentDirectory + Path.DirectorySeparatorChar + ConfigurationManager.AppSettings["DirectoryCustom"]
                            + Path.DirectorySeparatorChar + strCollectorName + Path.DirectorySeparatorChar + strFileName;

                        if (File.Exists(currentCCDFileName))
                        {
                            FileInfo fi = new FileInfo(currentCCDFileName);
                            fi.Delete();
                        }
                        else
                        {
                            PrintConsole(string.Format(rm.GetString("MSG_008"), strFileName));
                        }
                    }

                    //Second step- deleting the folder.
                    parentFolder = Environment.CurrentDirectory + Path.DirectorySeparatorChar + ConfigurationManager.AppSettings["DirectoryCustom"]
                             + Path.DirectorySeparatorChar + strCollectorName + Path.DirectorySeparatorChar;

                    // The recursive delete also removes files the manifest does not name.
                    if (Directory.Exists(parentFolder))
                    {
                        DirectoryInfo di = new DirectoryInfo(parentFolder);
                        di.Delete(true); //delete recursively
                    }
                    else
                    {
                        PrintConsole(string.Format(rm.GetString("MSG_047"), parentFolder));
                    }
                }
                else
                {
                    PrintConsole(string.Format(rm.GetString("MSG_008"), strCCDFileName)); //"File not found : "
                }
            }
            catch (Exception e)
            {
                PrintConsole (rm.GetString("MSG_027") + e.Message);
            }
        }

        private void PrintConsole(string message)
        {
            IAMain.PrintConsole(message, !verbose);
        }

        /// <summary>
        /// Static form for callers without an instance; the instance overload passes !verbose as
        /// the silent flag.
        /// </summary>
        private static void PrintConsole(string message, bool silent)
        {
            if (!silent)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Creates a snapshot at the given level and prints its progress and result; the ia
        /// argument, not necessarily this instance, is registered to receive Report callbacks.
        /// </summary>
        private void Scan(int level, IAMain ia, string path, bool silent)
        {
            ResourceManager rm = IAMain.GetResource();
            try
            {
                // The banner follows the silent argument while the other messages follow verbose;
                // GatherMachineInfo sets verbose to !silent, so both agree there.
                PrintCopyrightInfo(silent);
                PrintConsole(rm.GetString("MSG_050"));
                PrintConsole(rm.GetString("MSG_051"));

                SnapshotManager ssm = SnapshotManager.Instance();
                ssm.RegisterConsumer(ia);
                int intSnapID = -1;

                // An empty path lets the snapshot manager choose the file, whose name is read back
                // through GetPath; otherwise ".xml" is appended, e.g. "C:\out\pc1" writes
                // "C:\out\pc1.xml".
                if (path.Length == 0)
                {
                    intSnapID = ssm.CreateSnapshot(level);
                }
                else
                {
                    intSnapID = ssm.CreateSnapshot(level, path + ".xml");
                }

                // Only IDs below -1 print the failure message; -1 itself takes the success branch.
                if (intSnapID < -1)
                {
                    PrintConsole(rm.GetString("MSG_065"));
                }
                else
                {
                    if (path.Length == 0)
                    {
                        //Print % INT - output_YYYYMMDD_HHMMSS.xml and then a % INT - Downloading driver(s) for %MODEL%.
                        PrintConsole(rm.GetString("MSG_053") +
                        Public.GetFileNameFromPath(ssm.GetPath(intSnapID)));
                    }
                    else
                    {
                        PrintConsole(rm.GetString("MSG_053") + path + ".xml");
                    }
                    PrintConsole(rm.GetString("MSG_054"));
                    PrintConsole(rm.GetString("MSG_055"));
                }

                ssm.UnregisterConsumer(ia);
            }
            catch (Exception e)
            {
                PrintConsole(rm.GetString("MSG_027") + e.Message);
            }
        }

        /// <summary>
        /// Returns the shared string table. Each call first sets the thread's UI and formatting
        /// culture to the Culture setting, or to en-US when that setting is absent. Resource.dll is
        /// loaded from the working directory only on the first call and then cached, and lookups
        /// resolve against the current UI culture.
        /// </summary>
        private static ResourceManager GetResource()
        {
            string strCultureName = ConfigurationSettings.AppSettings["Culture"];
            if (strCultureName == null)
            {
                strCultureName = "en-US";
            }
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCultureName);
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(strCultureName);

            if (resManager == null)
            {
                Assembly rm = Assembly.LoadFrom("Resource.dll");
                resManager = new ResourceManager("Resource.Strings", rm);
            }
            return resManager;
        }

        private void PrintHelp()
        {
            PrintCopyrightInfo(!verbose);
            PrintConsole(IAMain.GetResource().GetString("HELP"));
        }

        /// <summary>
        /// Prints the help text for one option, with no banner: "-level" becomes the key
        /// "HELP_LEVEL".
        /// </summary>
        private void PrintHelp(string strParameter)
        {
            PrintConsole(IAMain.GetResource().GetString("HELP_" + strParameter.Substring(1).ToUpper()));
        }

        /// <summary>
        /// Creates or opens the subkey under HKLM and writes a string value; a failure to set the
        /// value is ignored, while a failure to create the key reaches the caller.
        /// </summary>
        private void WriteRegistry(string strRegistryName, string strRegistryKeyValue, string strRegistryDir)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(strRegistryDir); 
            if (key != null)
            {
                try
                {
                    key.SetValue(strRegistryName, strRegistryKeyValue);
                }
                catch (Exception)
                {
                }
                key.Close();

            }
        }

        /// <summary>
        /// Always prints the banner, whatever the silent option.
        /// </summary>
        private static void PrintCopyrightInfo()
        {
            PrintCopyrightInfo(false);
        }

        private static void PrintCopyrightInfo(bool silent)
        {
            PrintConsole(IAMain.GetResource().GetString("MSG_001"), silent);
        }

        /// <summary>
        /// Adds or removes the SECTION entry for a collector in the file named by the
        /// MetaDataFileName setting, resolved against the working directory when relative. A
        /// missing file, including an absent setting, only prints MSG_013.
        /// </summary>
        private void UpdateMetaDataFile(string strOperationName, string strSectionName, string strCollectorName, bool bIsDotNetAssembly)
        {
            ResourceManager rm = IAMain.GetResource();
            string XmlDoc = ConfigurationSettings.AppSettings["MetaDataFileName"];
            XmlDocument doc = new XmlDocument();

            if (File.Exists(XmlDoc))
            {
                doc.Load(XmlDoc);
                if (strOperationName == "Register")
                {
                    // Register appends a SECTION with ID, CLTNAME and CLTTYPE "2" under META only
                    // when no SECTION has that ID, and saves only then; a duplicate prints MSG_062
                    // and leaves the file untouched.
                    XmlNode SecNewValue = doc.SelectSingleNode("META/SECTION[@ID='" + strSectionName + "']");
                    if (SecNewValue == null)
                    {
                        XmlNode metaNode = doc.SelectSingleNode("META");
                        XmlElement newElement = doc.CreateElement("SECTION");
                        newElement.SetAttribute("ID", strSectionName);
                        newElement.SetAttribute("CLTNAME", strCollectorName);
                        newElement.SetAttribute("CLTTYPE", "2");
                        metaNode.AppendChild(newElement);
                        doc.Save(XmlDoc);
                    }
                    else
                    {
                        PrintConsole(rm.GetString("MSG_062"));
                    }
                }
                else if (strOperationName == "Unregister")
                {
                    // Unregister saves even when no matching section exists, so the file is
                    // rewritten either way.
                    XmlNode metaNode = doc.SelectSingleNode("META");
                    XmlNode sectionNodeToBeRemove = metaNode.SelectSingleNode("SECTION[@ID='" + strSectionName + "']");
            
                    if(sectionNodeToBeRemove != null)
                    {
                        metaNode.RemoveChild(sectionNodeToBeRemove);
                    }
                    doc.Save(XmlDoc);
                }
            }
            else
            {
                PrintConsole(string.Format(rm.GetString("MSG_013"), XmlDoc));//Unable to find the metafile :
            }
        }

        /// <summary>
        /// Returns working directory, DirectoryCustom setting, collector folder and file name
        /// joined by separators, creating the folder chain first; CreateDirectory does nothing for
        /// folders that already exist. For "TeArcReader" and "TeArcReader.xml" the path ends in
        /// TeArcReader\TeArcReader.xml.
        /// </summary>
        private string GetFullDestinationFileName(string strDirectoryName, string strFileName)
        {
            string customDir = Environment.CurrentDirectory;
            customDir = customDir + Path.DirectorySeparatorChar + ConfigurationSettings.AppSettings["DirectoryCustom"]
                + Path.DirectorySeparatorChar + strDirectoryName + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(customDir);
            customDir += strFileName;
            return customDir;
        }

        /// <summary>
        /// Keeps the file named by the LevelFileName setting in step with registration; sections
        /// are added to and removed from level 5 only.
        /// </summary>
        private void UpdateLevelFile(string strOperationName, string strSectionName)
        {
            ResourceManager rm = IAMain.GetResource();
            string XmlDoc = ConfigurationSettings.AppSettings["LevelFileName"];
            if (File.Exists(XmlDoc))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(XmlDoc);
                
                if (strOperationName == "Register")
                {
                    // The duplicate check covers every LEVEL, so a section already listed at any
                    // level is not added again and MSG_064 is printed.
                    XmlNodeList nodes = doc.SelectNodes("DEFINE/LEVEL/SECTION[@ID='" + strSectionName + "']");

                    if (nodes.Count == 0)
                    {
                        nodes = doc.SelectNodes("DEFINE/LEVEL");

                        // Every LEVEL whose ID is "5" gets the new SECTION.
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            XmlNode newNode = nodes[i];
                            if (newNode.Attributes.GetNamedItem("ID").InnerText == "5")
                            {
                                XmlElement newChildElement = doc.CreateElement("SECTION");
                                newChildElement.SetAttribute("ID", strSectionName);
                                newNode.AppendChild(newChildElement);
                            }
                        }
                        doc.Save(XmlDoc);
                        PrintConsole(rm.GetString("MSG_063"));

                        PrintConsole(rm.GetString("MSG_055"));
                    }
                    else
                    {
                        PrintConsole(rm.GetString("MSG_064"));
                    }
                }
                else if (strOperationName == "Unregister")
                {
                    // Removal looks only at the first LEVEL with ID 5; the file is saved and the
                    // success messages printed even when the section was not found.
                    XmlNode rootNode = doc.SelectSingleNode("DEFINE/LEVEL[@ID='5']");
                    XmlNode sectionNodeToBeRemove = rootNode.SelectSingleNode("SECTION[@ID='" + strSectionName + "']");
                    if (sectionNodeToBeRemove != null)
                    {
                        rootNode.RemoveChild(sectionNodeToBeRemove);
                    }
                    doc.Save(XmlDoc);

                    PrintConsole(strOperationName + rm.GetString("MSG_057"));
                    PrintConsole(rm.GetString("MSG_055"));
                }
            }
            else
            {
                PrintConsole(string.Format(rm.GetString("MSG_013"), XmlDoc));//Unable to find the metafile :
            }
        }

        #region ISnapshotConsumer Members

        /// <summary>
        /// when Abort=-2, I broke the collect process when receiving unloadsection. ^_^
        /// </summary>
        /// <param name="strSection"></param>
        /// <param name="intStatus"></param>
        /// <param name="intPercentage"></param>
        /// <returns></returns>
        public bool Report(string strSection, int intStatus, int intPercentage)
        {
            ResourceManager rm = IAMain.GetResource();
            // Status 1 prints nothing, status 0 prints the loaded line, and any other status
            // prints the other line. For CUSTOM, fixed messages replace the dotted section line.
            if (intStatus == 0) //loaded
            {
                if (strSection != "CUSTOM")
                {
                    PrintConsole(strSection + " "
                        + Public.GetDots(strSection) + rm.GetString("MSG_059"));
                }
                else
                {
                    PrintConsole(rm.GetString("MSG_052"));
                }
            }
            else if (intStatus != 1)
            {
                if (strSection != "CUSTOM")
                {
                    PrintConsole(strSection + " "
                        + Public.GetDots(strSection) + rm.GetString("MSG_060"));
                }
                else
                {
                    PrintConsole(rm.GetString("MSG_056"));
                }
            }
            // Status -2 has already printed the line above before the abort flag is set.
            if (intStatus == -2)//abort
            {
                bAbort = true;
            }
            // The result depends on the sticky flag, not only this call's status: once -2 has been
            // seen, every later call returns false.
            return !bAbort;
        }

        #endregion
    }
}
