/*
 * Installs an update by running its install command through WindowsServiceInstaller, with optional
 * extraction first, and then judges the exit code. The install executable, or the extractor when
 * there is an extract step, must pass a signature check before anything runs; otherwise the code
 * returns false with code 1000. After the run, the exit code is checked first against the cancel
 * codes. If none matches, it is checked against either a list of success codes or failure
 * bitmasks. CheckIsMsiOrMsu rewrites msiexec and .msi commands to a full system32 msiexec.exe
 * path. The inherited cmd, args, progress, logger and update fields carry state between steps.
 */
using System;
using System.IO;
using System.Collections;

using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Util;
using Telrevex.Util;

namespace Tvsu.GenericPackageInstaller
{
    public class ShellInstaller : GenericPackageInstaller
    {
        /// <summary>
        /// Holds the exit code from ExecuteShell; every path that reaches the return-code checks
        /// sets it first.
        /// </summary>
        int output = int.MinValue;
        public ShellInstaller( Tvsu.Beans.Update update ): base(update)
        {}

        public override bool InstallUpdate( ref int iReturnCode )
        {
            Tvsu.Beans.InstallCommands ic       = null;
            // Starts false, so the list mode fails unless a listed code matches, and the mask mode
            // fails when there are no masks.
            bool          rs       = false;
            int           i        = 0;
            long[]        returns  = new long[0];
            bool          foundOut = false;


            try
            {
                // Retrieve the install information
                ic = update.GetInstallCommands;
                // The normalized command also becomes InstallerName when it is not empty.
                string sNewInstallCommand = CheckIsMsiOrMsu(ic.InstallCommand);
                if (!String.IsNullOrEmpty(sNewInstallCommand))
                {
                    EnvironmentManager.Instance.InstallerName = sNewInstallCommand;
                }                      

                // Check to see if the install needs to perform an extract (another command was found)
                if( ( ic.ExtractCommand == null ) || ( ic.ExtractCommand.Length == 0 ) )            
                {
                    // There is no extraction step, just run the install
                    GenericPackageInstaller.GetCmdArgs( Tvsu.Gur.PathExpander.getExpandedPath(sNewInstallCommand, true), ref cmd, ref args );

                    // Get 'self update' file path                       
                    Evritra.CertificateValidation.TrustStatus isTrust = Evritra.CertificateValidation.FileValidator.GetTrustStatus(cmd);
                    // Any status other than Ok blocks the install: the update id is recorded once,
                    // 1000 goes back to the caller, and false is returned. A missing file is only
                    // logged, while other statuses also send a metric event.
                    if (isTrust != Evritra.CertificateValidation.TrustStatus.Ok)
                    {                  
                        if (!EnvironmentManager.UpdatesSignatureFailed.Contains(update.Id))
                            EnvironmentManager.UpdatesSignatureFailed.Add(update.Id);

                        iReturnCode = 1000;
                        if (isTrust == Evritra.CertificateValidation.TrustStatus.FileNotFound)
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.Exception, "Package Signature Verification Failed because file is not found, ID:" + update.Id);
                        }
                        else
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.Exception, "Package Signature Verification Failed, ID:" + update.Id + "; TrustStatus:" + isTrust.ToString());
                            NewMetricCollection.Exception(new MetricEventFactory.ExceptionEventTaskParams() { ExceptionInfo = "Package Signature Verification Failed, ID:" + update.Id }, "");
                        }
                        return false;
                    }
                }
                else
                {
                    // The extract step is present...
                    // replace PackagePath                
                    // UWP case:extractCommand is modified
                    if (!update.Package.ExtractCommand.Command.Contains("%PACKAGEPATH%"))
                    {
                        // The folder after "/DIR " is taken up to the next space, e.g. "x.exe /s
                        // /DIR C:\pkg\abc /q" gives "C:\pkg\abc"; it becomes %PACKAGEPATH% in the
                        // extract, install, INF and manual-install commands so they all expand to
                        // the same place.
                        string s = update.Package.ExtractCommand.Command;
                        s = s.Substring(s.IndexOf("/DIR") + 5);
                        if (s.Contains(" "))
                            s = s.Substring(0, s.IndexOf(" "));
                        update.Package.ExtractCommand.Command = update.Package.ExtractCommand.Command.Replace(s, "%PACKAGEPATH%");

                        if (sNewInstallCommand != null)
                        {
                            // Only the first command line of Install and ManualInstall and the
                            // first INF entry are rewritten.
                            update.Package.Install.Cmdline[0].Commad = update.Package.Install.Cmdline[0].Commad.Replace(s, "%PACKAGEPATH%");
                        }
                        
                        if  (ic.InfFile != null)
                        {
                            update.Package.Install.INFCmd[0].INFfile = update.Package.Install.INFCmd[0].INFfile.Replace(s, "%PACKAGEPATH%");
                        }

                        if (update.Package.ManualInstall != null)
                        {
                            update.Package.ManualInstall.Cmdline[0].Commad = update.Package.ManualInstall.Cmdline[0].Commad.Replace(s, "%PACKAGEPATH%");
                        }

                        // The commands are read again so cmd is built from the placeholder form,
                        // then normalized once more.
                        ic = update.GetInstallCommands;
                        sNewInstallCommand = CheckIsMsiOrMsu(ic.InstallCommand);

                    }


                    if (sNewInstallCommand != null)
                    {
                        // Splits the expanded command into the inherited cmd and args fields used
                        // by ExecuteShell.
                        GenericPackageInstaller.GetCmdArgs(Tvsu.Gur.PathExpander.getExpandedPath(sNewInstallCommand, true), ref cmd, ref args);
                    }

                    // extract Path e.g. utildll_urU1w3a051.exe            
                    string extractPath = ic.ExtractCommand.Substring(0, ic.ExtractCommand.ToLower().IndexOf(".exe") + 4);

                    // Get 'self extract' file path
                    Evritra.CertificateValidation.TrustStatus isTrustSelf = Evritra.CertificateValidation.FileValidator.GetTrustStatus(Path.Combine(update.LocalPath, extractPath));
                    // With an extract step, the signature check is on the extractor at LocalPath,
                    // with the same rejection as above.
                    if (isTrustSelf != Evritra.CertificateValidation.TrustStatus.Ok)
                    {
                        if (!EnvironmentManager.UpdatesSignatureFailed.Contains(update.Id))
                            EnvironmentManager.UpdatesSignatureFailed.Add(update.Id);

                        iReturnCode = 1000;
                        if (isTrustSelf == Evritra.CertificateValidation.TrustStatus.FileNotFound)
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.Exception, "Package Signature Verification Failed because file is not found, ID:" + update.Id);
                        }
                        else
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.Exception, "Package Signature Verification Failed, ID:" + update.Id + "; TrustStatus:" + isTrustSelf.ToString());
                            NewMetricCollection.Exception(new MetricEventFactory.ExceptionEventTaskParams() { ExceptionInfo = "Package Signature Verification Failed, ID:" + update.Id }, "");
                        }
                        return false;
                    }
                }

                // Trim the /say from the extract command
                if( update.RepositoryType != Tvsu.Beans.RepositoryTypes.PRELOAD)
                    this.ExtractFiles( ic.ExtractCommand );                               

                // Preload updates run from ServerURL, so they skip extraction; progress reaches 75
                // either way.
                progress = 75;

                // Double check that the install file exists
                if( GenericPackageInstaller.FileExist( cmd ) == false )
                {
                    rs = FILE_NOT_FOUND;
                }

                logger.Logger.Log(Telrevex.Util.Log.Level.Info, String.Format("Update {0} is being install using Windows Service", update.Title));
                // the install is going to happens using the broker 
                if( update.RepositoryType == Tvsu.Beans.RepositoryTypes.PRELOAD)
                {
                    // The command is run from server for preload update.
                    output = WindowsServiceInstaller.ExecuteShell( update.ServerURL, cmd, args );
                }
                else
                {
                    // The command is run from local cache.
                    output = WindowsServiceInstaller.ExecuteShell( update.LocalPath, cmd, args );
                }

                // The raw exit code goes back to the caller whatever the later checks decide.
                iReturnCode = output;
            }
            catch ( Exception )
            {
                // Any exception, from extraction, path expansion or the run, returns false;
                // iReturnCode keeps whatever was set before.
                logger.Logger.Log(Telrevex.Util.Log.Level.Error, String.Format("An error ocurred trying to install {0} update", update.Title));
                return false;
            }
            finally
            {
                // Set on every exit from the try, including the signature-failure returns.
                progress = 99;
            }

            // A match in the cancel list takes priority over the list and mask checks below.
            if ((ic != null) && (ic.RCcancel != ""))
            {
                returns = StringUtilities.ExtractDataFromRCString(ic.RCcancel);
                for (i = 0; i < returns.Length; i++)
                {
                    if (returns[i] == output)
                    {
                        foundOut = true;
                        break;
                    }
                }
            }
            if ((ic != null) && (foundOut))
            {
                // Because foundOut means the code is listed, this branch ends false whether or not
                // the format is valid.
                if (!StringUtilities.ValidateReturnCode(ic.RCcancel))
                {
                    rs = false;
                    logger.Logger.Log(Telrevex.Util.Log.Level.Info, String.Format("Error format of return codes"));
                }
                else
                {
                    returns = new long[0];
                    returns = StringUtilities.ExtractDataFromRCString(ic.RCcancel);
                    for (i = 0; i < returns.Length; i++)
                    {
                        if (returns[i] == output)
                        {
                            rs = false;
                            break;
                        }
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.Info, String.Format("Expected return cancel code: " + ic.RCcancel + ", Installation return code: " + output.ToString()));
                }
            }// if CACEL
            else if ((ic != null) && (ic.ReturnType == Telrevex.XmlPackageProcessor.ReturnCodeType.stringList))
            {
                // Success only if the exit code is one of the RC values, e.g. values {0, 3010}
                // with exit code 3010 gives true, while exit code 1 leaves rs false.
                if (!StringUtilities.ValidateReturnCode(ic.RC))
                {
                    rs = false;
                    logger.Logger.Log(Telrevex.Util.Log.Level.Info, String.Format("Error format of return codes"));
                }
                else
                {
                    returns = new long[0];
                    returns = StringUtilities.ExtractDataFromRCString(ic.RC);
                    for (i = 0; i < returns.Length; i++)
                    {
                        if (returns[i] == output)
                        {
                            rs = true;
                            break;
                        }
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.Info, String.Format("Expected return code: " + ic.RC + ", Installation return code: " + output.ToString()));
                }

            }//if LIST
            else if ((ic != null) && (ic.ReturnType == Telrevex.XmlPackageProcessor.ReturnCodeType.mask))
            {
                // Each failure mask is ANDed with the exit code; zero sets true, and the first
                // non-zero result sets false and stops. So the result is true only if every mask
                // gives zero, e.g. mask 6 with exit code 1 gives 0, true, but with 4 gives 4,
                // false.
                if (!StringUtilities.ValidateRCfailure(ic.RCfailure))
                {
                    rs = false;
                    logger.Logger.Log(Telrevex.Util.Log.Level.Info, String.Format("Error format of failure return codes"));
                }
                else
                {
                    long andresult = 0;
                    returns = new long[0];
                    returns = StringUtilities.ExtractDataFromRCFailureString(ic.RCfailure);
                    for (i = 0; i < returns.Length; i++)
                    {
                        andresult = returns[i] & output;
                        if (andresult == 0)
                        {
                            rs = true;
                        }
                        else
                        {
                            rs = false;
                            // Collects the 1-based positions of the set bits in the AND result,
                            // counted from the lowest bit, e.g. 4 → "100" → position 3.
                            string sout = Convert.ToString(andresult, 2);
                            ArrayList failedoutbits = new ArrayList();
                            for (i = sout.Length; i > 0; i--)
                            {
                                if (sout.Substring(i - 1, 1) == "1")
                                {
                                    failedoutbits.Add((int)((sout.Length + 1) - i));
                                }
                            }
                            break;
                        }
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.Info, String.Format("Expected failure return code: " + ic.RCfailure + ", Installation return code: " + output.ToString()));
                }
            }//if MASK
            return rs;

        }

        /// <summary>
        /// The search uses a lowercased copy while the substrings come from the original, so the
        /// arguments keep their casing. "msiexec.exe" is checked before "msiexec" so that 11 or 7
        /// characters are skipped correctly, e.g. "MsiExec.exe /i a.msi" becomes the lowercased
        /// %WINDOWS% expansion + "system32\msiexec.exe /i a.msi". A bare ".msi" command gets "/i"
        /// added only when the expanded %PACKAGEPATH% occurs in it; any text before that path is
        /// dropped. Otherwise the command is returned unchanged.
        /// </summary>
        private static string CheckIsMsiOrMsu(string command)
        {

            string newCommand = command;
            string Command2Lower = command.ToLower();

            if (Command2Lower.Contains("msiexec.exe"))
            {
                int pos = Command2Lower.IndexOf("msiexec.exe");
                string subCommand = command.Substring(pos + 11);
                newCommand = Tvsu.Gur.PathExpander.substitute("%WINDOWS%").ToLower() + "system32\\msiexec.exe" + subCommand;
            }
            else if (Command2Lower.Contains("msiexec"))
            {
                int pos = Command2Lower.IndexOf("msiexec");
                string subCommand = command.Substring(pos + 7);
                newCommand = Tvsu.Gur.PathExpander.substitute("%WINDOWS%").ToLower() + "system32\\msiexec.exe" + subCommand;
            }
            else if (Command2Lower.Contains(".msi"))    //UWP: InstallCommand is xxx.msi /XXX
            {
                int installerPathPos = Command2Lower.IndexOf(Tvsu.Gur.PathExpander.substitute("%PACKAGEPATH%").ToLower());
                if (installerPathPos >= 0)
                {
                    string subCommand = command.Substring(installerPathPos);
                    newCommand = Tvsu.Gur.PathExpander.substitute("%WINDOWS%").ToLower() + "system32\\msiexec.exe" + @" /i " + subCommand;
                }
            }

            return newCommand;
        }
    }

}
