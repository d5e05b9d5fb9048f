/*
 * Installs one update whose package runs a command-line installer. InstallUpdate first normalises
 * the install command, turning msiexec or bare .msi commands into an absolute msiexec path, and
 * splits it into the inherited cmd and args fields. It then checks the signature of the file that
 * will run, or of the extractor when there is one, extracts files unless the repository is a
 * preload, and runs the command through WindowsServiceInstaller. The exit code is kept in output,
 * returned through iReturnCode and judged against the cancel, success or failure-mask code lists
 * of the package's install commands.
 */
using System;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Gur;
using Tvsu.Util;
using Telrevex.Util;
using Telrevex.XmlPackageProcessor;

namespace Tvsu.GenericPackageInstaller
{
    public class CmdInstaller : Tvsu.GenericPackageInstaller.GenericPackageInstaller
    {
        public CmdInstaller(Update update)
            : base(update)
        {

        }

        /// <summary>
        /// Holds Int32.MinValue until ExecuteCommand returns; being a field, it keeps its value
        /// between calls on the same instance.
        /// </summary>
        private int output = Int32.MinValue;

        /// <summary>
        /// Returns false at once on a failed signature check, with iReturnCode 1000, or on any
        /// exception. Otherwise it sets iReturnCode to the exit code and returns the verdict of the
        /// return-code checks at the end. The finally block sets progress to 99 on every path,
        /// early returns included.
        /// </summary>
        public override bool InstallUpdate(ref int iReturnCode)
        {
            InstallCommands ics = null;
            bool success = false;
            int i = 0;
            long[] cancelReturnCodeArray = new long[0];
            bool found = false;

            try
            {
                ics = update.GetInstallCommands;

                // For a command such as "msiexec /i a.msi /qn" this yields the lower-cased Windows
                // folder plus "system32\msiexec.exe /i a.msi /qn"; other commands come back
                // unchanged.
                string tempMsiInstaller = CheckIsMsiOrMsu(ics.InstallCommand);
                // InstallerName is set on the shared environment for any non-empty command,
                // whether or not it was rewritten.
                if (!String.IsNullOrEmpty(tempMsiInstaller))
                    { Tvsu.Environment.EnvironmentManager.Instance.InstallerName = tempMsiInstaller; }

                // Without an extract command, the install command's own executable is the file
                // that runs, so it is the one signature-checked.
                if (ics.ExtractCommand == null || ics.ExtractCommand.Length == 0)
                {
                    // Fills the inherited cmd and args fields; cmd is the command text up to its
                    // first recognised extension.
                    GenericPackageInstaller.GetCmdArgs(PathExpander.getExpandedPath(tempMsiInstaller, true), ref cmd, ref args);

                    //只有cmd包存在时才验签
                    var ts = Evritra.CertificateValidation.FileValidator.GetTrustStatus(cmd);
                    if (ts != Evritra.CertificateValidation.TrustStatus.Valid)
                    {
                        // UpdatesSignatureFailed is shared; the Contains check keeps each update
                        // id in it once even when installation is retried.
                        if (!Tvsu.Environment.EnvironmentManager.UpdatesSignatureFailed.Contains(update.Id))
                        {
                            Tvsu.Environment.EnvironmentManager.UpdatesSignatureFailed.Add(update.Id);
                        }

                        iReturnCode = 1000; //验签失败，与安装顺序强相关，由于cmd作为总方法，有总权重，所以不影响整体系统更新状态，所以与其他定义保持区分
                        if (ts == Evritra.CertificateValidation.TrustStatus.FileNotFound)
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.ERROR, "Package Signature Verification Failed because file is not found, ID:" + this.update.Id);
                        }
                        else
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.ERROR, "Package Signature Verification Failed, ID:" + this.update.Id + "; TrustStatus:" + ts.ToString());

                            // Metrics are sent only when the file exists but fails the trust
                            // check, not when it is missing.
                            NewMetricCollection.Exception(new MetricEventFactory.ExceptionEventTaskParams {ExceptionInfo = "Package Signature Verification Failed, ID:" + this.update.Id}, "");
                        }

                        return false;
                    }
                }
                else
                {
                    //we owe the packages provider and package checker another chance by correcting the path in package.xml

                    if (!update.Package.ExtractCommand.Command.Contains("%PACKAGEPATH%"))
                    {
                        // When the extract command carries a literal target folder instead of
                        // %PACKAGEPATH%, that folder is cut out and replaced by the placeholder.
                        // Example: "x.exe /s /DIR=C:\pkg /y" gives the text five characters past
                        // "/DIR", "C:\pkg /y", cut at the first space to "C:\pkg".
                        String cmdToBeCorrected = update.Package.ExtractCommand.Command;
                        cmdToBeCorrected = cmdToBeCorrected.Substring(cmdToBeCorrected.IndexOf("/DIR") + 5);
                        if (cmdToBeCorrected.Contains(" "))
                        {
                            cmdToBeCorrected = cmdToBeCorrected.Substring(0, cmdToBeCorrected.IndexOf(" "));
                        }
                        update.Package.ExtractCommand.Command = update.Package.ExtractCommand.Command.Replace(cmdToBeCorrected, "%PACKAGEPATH%");
                        // Only the first Cmdline entry of the install and manual-install commands
                        // is rewritten, and Replace changes every occurrence of the folder text
                        // there.
                        if (tempMsiInstaller != null)
                        { update.Package.Install.Cmdline[0].Commad = update.Package.Install.Cmdline[0].Commad.Replace(cmdToBeCorrected, "%PACKAGEPATH%"); }
                        if (update.Package.ManualInstall != null)
                        { update.Package.ManualInstall.Cmdline[0].Commad = update.Package.ManualInstall.Cmdline[0].Commad.Replace(cmdToBeCorrected, "%PACKAGEPATH%"); }

                        // The package commands were edited, so the install commands and the
                        // rewritten installer are fetched again before use.
                        ics = update.GetInstallCommands;
                        tempMsiInstaller = CheckIsMsiOrMsu(ics.InstallCommand);
                    }

                    if (tempMsiInstaller != null)
                    {
                        GenericPackageInstaller.GetCmdArgs(PathExpander.getExpandedPath(tempMsiInstaller, true), ref cmd, ref args);
                    }

                    //验签
                    string packagePath = ics.ExtractCommand.Substring(0, ics.ExtractCommand.ToLower().IndexOf(".exe")+4);
                    // The checked file is the extract command up to and including its first
                    // ".exe", found case-insensitively, taken relative to the update's local
                    // folder; "x.exe /s /DIR=%PACKAGEPATH%" checks LocalPath\x.exe.
                    Evritra.CertificateValidation.TrustStatus ts = Evritra.CertificateValidation
                        .FileValidator.GetTrustStatus(System.IO.Path.Combine(update.LocalPath, packagePath));
                    if (ts != Evritra.CertificateValidation.TrustStatus.Valid)
                    {
                        if (!Tvsu.Environment.EnvironmentManager.UpdatesSignatureFailed.Contains(update.Id))
                        {
                            Tvsu.Environment.EnvironmentManager.UpdatesSignatureFailed.Add(update.Id);
                        }

                        iReturnCode = 1000; //验签失败，与安装顺序强相关，由于cmd作为总方法，有总权重，所以不影响整体系统更新状态，所以与其他定义保持区分
                        if (ts == Evritra.CertificateValidation.TrustStatus.FileNotFound)
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.ERROR, "Package Signature Verification Failed because file is not found, ID:"+this.update.Id);
                        }
                        else
                        {
                            logger.Logger.Log(Telrevex.Util.Log.Level.ERROR, "Package Signature Verification Failed, ID:" + this.update.Id + "; TrustStatus:" + ts.ToString());

                            NewMetricCollection.Exception(new MetricEventFactory.ExceptionEventTaskParams { ExceptionInfo = "Package Signature Verification Failed, ID:" + this.update.Id }, "");
                        }

                        return false;
                    }
                }

                //extract files
                                
                if (update.RepositoryType != Tvsu.Beans.RepositoryTypes.PRELOAD)
                {
                    // Extraction is skipped for preload repositories; ExtractFiles logs its own
                    // failures and does not throw, so installation goes on even if extraction
                    // failed.
                    ExtractFiles(ics.ExtractCommand);
                }

                progress = 75;

                // A missing command file does not stop the run: success takes FILE_NOT_FOUND and
                // the command still executes, and the return-code checks below may overwrite
                // success.
                if (!FileExist(cmd))
                {
                    success = FILE_NOT_FOUND;
                }
                
                logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Update {0} is being install using Windows Service", update.Title));

                string updatedPath = update.LocalPath;

                // Preload packages pass ServerURL instead of LocalPath as the path argument.
                if (update.RepositoryType == Tvsu.Beans.RepositoryTypes.PRELOAD)
                {
                    updatedPath = update.ServerURL;
                }


                if (update.Package.Reboot != null)
                {
                    output = WindowsServiceInstaller.ExecuteCommand(update.Package.Severity.Type, updatedPath,
                                                                    cmd, args, update.Package.Reboot.Type);
                }
                else
                {
                    output = WindowsServiceInstaller.ExecuteCommand(update.Package.Severity.Type, updatedPath,
                                                                    cmd, args);
                }
                iReturnCode = output;
            }
            catch (Exception)
            {
                // Any exception above ends with false and leaves iReturnCode as the caller passed
                // it.
                logger.Logger.Log(Telrevex.Util.Log.Level.WARN, String.Format("An error ocurred trying to install {0} update", update.Title));
                return false;
            }
            finally
            {
                progress = 99;
            }

            // RCcancel is parsed into longs and found becomes true when the exit code equals any
            // of them; an empty RCcancel skips the search.
            if (ics != null && ics.RCcancel != "")
            {
                cancelReturnCodeArray = StringUtilities.ExtractDataFromRCString(ics.RCcancel);

                for (i = 0; i < cancelReturnCodeArray.Length; i++)
                {
                    if (cancelReturnCodeArray[i] == output)
                    {
                        found = true;
                        break;
                    }
                }
            }

            // A cancel-code match takes priority over the success and failure-mask checks below.
            if (ics != null && found == true)
            {
                if (!StringUtilities.ValidateReturnCode(ics.RCcancel))
                {
                    success = false;
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Error format of return codes"));                    
                }
                else if (IsDpinstUpdate(update))
                {
                    // For dpinst packages any non-negative exit code counts as success; a negative
                    // one leaves success as it was.
                    if (output >= 0)
                    {
                        success = true;
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Is dpinst update, Installation return code: " + output.ToString()+", check result is: "+success.ToString()));
                }
                else
                {
                    // Since found is already true this loop always hits a match, so success ends
                    // false.
                    for (i = 0; i < cancelReturnCodeArray.Length; i++)
                    {
                        if (cancelReturnCodeArray[i] == output)
                        {
                            success = false;
                            break;
                        }
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Expected return cancel code: " + ics.RCcancel + ", Installation return code: " + output.ToString()));                    
                }
            }
            else if (ics != null && (ReturnCodeType)ics.ReturnType == ReturnCodeType.selection_sucess_rc)
            {
                // Success-list mode: the exit code must equal a code parsed from RC; if RC parses
                // to [0, 3010], exit code 3010 gives true and 1603 gives false.
                if (!StringUtilities.ValidateReturnCode(ics.RC))
                {
                    success = false;
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Error format of return codes"));
                }
                else if (IsDpinstUpdate(update))
                {
                    if (output >= 0)
                    {
                        success = true;
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Is dpinst update, Installation return code: " + output.ToString() + ", check result is: " + success.ToString()));
                }
                else
                {
                    long[] returncodeArray = new long[0];
                    returncodeArray = StringUtilities.ExtractDataFromRCString(ics.RC);

                    for (i = 0; i < returncodeArray.Length; i++)
                    {
                        if (returncodeArray[i] == output)
                        {
                            success = true;
                            break;
                        }
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Expected return code: " + ics.RC + ", Installation return code: " + output.ToString()));
                }
            }
            else if (ics != null && (ReturnCodeType)ics.ReturnType == ReturnCodeType.failure_sucess_rc)
            {
                // Failure-mask mode: each value parsed from RCfailure is a bit mask, and success
                // needs every mask to share no set bit with the exit code. With masks [6], exit
                // code 1 gives 1 & 6 = 0 and true, while 4 gives 4 & 6 = 4 and false. No masks
                // leaves success unchanged.
                if (!StringUtilities.ValidateRCfailure(ics.RCfailure))
                {
                    success = false;
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Error format of failure return codes"));
                }
                else
                {
                    long maxMask = 0;
                    long[] failureReturnCodeArray = new long[0];
                    failureReturnCodeArray = StringUtilities.ExtractDataFromRCFailureString(ics.RCfailure);
                    for (i = 0; i < failureReturnCodeArray.Length; i++)
                    {
                        maxMask = (failureReturnCodeArray[i] & output);
                        if (maxMask == 0)
                        {
                            success = true;
                        }
                        else
                        {
                            success = false;
                            // Lists 1-based positions of the set bits counted from the least
                            // significant end: maxMask 4 is "100", so position 3 is recorded. The
                            // loop reuses i, which holds only because the break below leaves the
                            // outer loop.
                            String tempreturnCodeBinaryString = Convert.ToString(maxMask, 2);
                            System.Collections.ArrayList numeric = new System.Collections.ArrayList();
                            i = tempreturnCodeBinaryString.Length;
                            for (; i > 0; i--)
                            {
                                if (tempreturnCodeBinaryString.Substring(i - 1, 1) == "1")
                                {
                                    numeric.Add(tempreturnCodeBinaryString.Length + 1 - i);
                                }
                            }
                            break;
                        }
                    }
                    logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Expected failure return code: " + ics.RCfailure + ", Installation return code: " + output.ToString()));                    
                }
            }
            // Return types other than the two handled above, with no cancel match, return success
            // as it stood before the checks.
            return success;
        }
        /// <summary>
        /// True when the first install command line names dpinst before its first ".exe",
        /// case-insensitively: "C:\Drv\DPInst.exe /s" is true, while "setup.exe /dpinst" is false
        /// because the match must precede ".exe".
        /// </summary>
        private bool IsDpinstUpdate(Update update)
        {
            bool result = false;
            if (update?.Package?.Install?.Cmdline != null && update.Package.Install.Cmdline.Length > 0)
            {
                String temp = update.Package.Install.Cmdline[0].Commad.ToLower();
                int executeLocation = temp.IndexOf(".exe");
                if (executeLocation!=-1 && temp.Substring(0, executeLocation).Contains("dpinst"))
                {
                    result = true;
                }
                
            }
            return result;
        }

        /// <summary>
        /// Rewrites msiexec and bare .msi commands to run msiexec.exe from the Windows system32
        /// folder, keeping the text after the matched token. The "msiexec.exe" test must come
        /// before the "msiexec" test, or "msiexec.exe /i" would become "...msiexec.exe.exe /i". A
        /// null command throws on ToLower.
        /// </summary>
        private static String CheckIsMsiOrMsu(String command)
        {
            String result = command;
            string lowercaseCommand = command.ToLower();

            if (lowercaseCommand.Contains("msiexec.exe"))
            {
                int index = lowercaseCommand.IndexOf("msiexec.exe");
                string msiCommandSubstring = command.Substring(index+ "msiexec.exe".Length);
                result = PathExpander.substitute("%WINDOWS%").ToLower() + "system32\\msiexec.exe" + msiCommandSubstring;
            }
            else if (lowercaseCommand.Contains("msiexec"))
            {
                int index = lowercaseCommand.IndexOf("msiexec");
                string msiCommandSubstring = command.Substring(index + "msiexec".Length);
                result = PathExpander.substitute("%WINDOWS%").ToLower() + "system32\\msiexec.exe" + msiCommandSubstring;
            }
            else if (lowercaseCommand.Contains(".msi"))
            {
                // A bare .msi command is wrapped only when it contains the expanded package path;
                // text before that path is dropped and "/i" is inserted, and without the path the
                // command is returned as is.
                int packagePathIndex = lowercaseCommand.IndexOf(PathExpander.substitute("%PACKAGEPATH%").ToLower());
                if (packagePathIndex >= 0)
                {
                    string msiCommandSubstring = command.Substring(packagePathIndex);
                    result = PathExpander.substitute("%WINDOWS%").ToLower() + "system32\\msiexec.exe /i " + msiCommandSubstring;
                }
            }

            return result;
        }
    }

}
