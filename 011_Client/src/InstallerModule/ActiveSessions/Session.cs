/*
 * Keeps the state of one update session and turns install requests into process launches. Session
 * only stores request, response and deferred-update lists, a current State, a set of source
 * strings and an exception, with no logic of its own. The public Execute methods of
 * UserProcessInstaller pick an InstallationType from the severity or install kind and go through
 * the CommonExecutor overloads. Those overloads fill in default hide and reboot values, reject an
 * empty directory, rewrite MSI or MSU restart switches when a forced reboot is requested, and
 * forward everything as strings to UserProcessExecutor.ExecuteCommand. Three exception types for
 * shutdown, unknown failure and user cancellation are declared with the standard constructors.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Telrevex.XmlPackageProcessor;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    public class Session
    {

        /// <summary>
        /// The list fields have no initializer, so each list property returns null until a caller
        /// assigns it.
        /// </summary>
        private IList updateRequest;
        private IList updateResponse;
        /// <summary>
        /// Starts at CANDIDATE, the enum's zero value, until SessionState is set.
        /// </summary>
        private Session.State state;
        private IList deferredUpdates;
        public enum State
        {
            CANDIDATE,
            APPLICABILITY,
            INSTALLATION,
            VIEW_README,
            VIEW_LICENSE,
            DOWNLOADING,
        }

        public IList UpdateRequest
        {
            get { return this.updateRequest; }
            set { this.updateRequest = value; }
        }

        public IList UpdateResponse
        {
            get { return this.updateResponse; }
            set { this.updateResponse = value; }
        }

        public Session.State SessionState
        {
            get { return this.state; }
            set { this.state = value; }
        }

        public IList DeferredUpdates
        {
            get { return this.deferredUpdates; }
            set { this.deferredUpdates = value; }
        }

        /// <summary>
        /// Created eagerly so callers can add without a null check; the HashSet keeps each source
        /// string once, so adding a duplicate has no effect.
        /// </summary>
        public System.Collections.Generic.HashSet<string> Sources = new System.Collections.Generic.HashSet<string>();
        public Exception Gex { get; set; }
    }

    public class ShutDownException : Exception
    {
        public ShutDownException() : base() { }
        public ShutDownException(string msg) : base(msg) { }
        public ShutDownException(string msg, Exception inner) : base(msg, inner) { }
    }

    public class UnknownException : Exception
    {
        public UnknownException() : base() { }
        public UnknownException(string msg) : base(msg) { }
        public UnknownException(string msg, Exception inner) : base(msg, inner) { }
    }

    public class UserCancelException : Exception
    {
        public UserCancelException() : base() { }
        public UserCancelException(string msg) : base(msg) { }
        public UserCancelException(string msg, Exception inner) : base(msg, inner) { }
    }


    /// <summary>
    /// Static-only launcher: every request ends in the six-argument CommonExecutor. The return
    /// value is the executor's result, or int.MinValue when the request was rejected or threw.
    /// </summary>
    public class UserProcessInstaller
    {
        /// <summary>
        /// Private so the class cannot be instantiated; all members are static.
        /// </summary>
        private UserProcessInstaller()
        {
        }
        // Command to execute.
        private const string windowsService = "TvsuCommandLauncher.exe";
        // Parameters.
        private const string ACTION_PARAM = " /execute ";
        private const string DIRECTORY_PARAM = " /directory ";
        private const string INSTALL_TYPE_PARAM = " /type ";
        private const string ARGS_PARAM = " /arguments ";
        private const string HIDE_WINDOW = " /hide";
        // Directory
        private static string tvsuDirectory = Tvsu.Environment.EnvironmentManager.InstallDirectory;
        // Valid installation types.
        private enum InstallationType { COMMAND, SHELL, INF, INF_BY_COMPATIBLE_ID, Offer };
        // TVSU logger
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// On a static method, Synchronized locks on the type, so calls entering here run one at a
        /// time. The five- and six-argument overloads carry no such attribute, so calls that start
        /// there (the reboot and hide variants) do not take the lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static int CommonExecutor(string directory, string command, string arguments, InstallationType type)
        {
            return CommonExecutor(directory, command, arguments, type, false);
        }

        private static int CommonExecutor(string directory, string command, string arguments, InstallationType type, bool hideWindow)
        {
            return CommonExecutor(directory, command, arguments, type, hideWindow, RebootType.NONE);
        }

        private static int CommonExecutor(string directory, string command, string arguments, InstallationType type, bool hideWindow, RebootType reboot)
        {
            // int.MinValue marks "not run": it is returned for a null or empty directory and for
            // any exception.
            int result = int.MinValue;
            try
            {
                // if no directory, return
                if (directory == null || directory == "")
                {
                    logger.Warning("The directory cannot be empty");
                    return result;
                }
                // A null arguments value only skips this log line; execution still continues.
                if (arguments != null)
                {
                    logger.Info("I received this info:\nDirectory: " + directory + "\nCommand: " + command + "\nArguments: " + arguments + "\nInstall type: " + type.ToString());
                }
                // Example: command "kb.msu" with arguments "/quiet /forcerestart" becomes "/quiet
                // /norestart". With null arguments the result is " /norestart ", since
                // concatenating null yields the empty string. In both cases
                // ExitWindows.BNeedReboot is set, while commands that are not MSI or MSU pass
                // through unchanged.
                if (reboot == RebootType.Forcereboot)
                {
                    // The extension test is case-insensitive and matches anywhere in the command
                    // text, not only at its end. A null command throws here and ends in the catch
                    // below with int.MinValue.
                    if (command.ToUpper().IndexOf(".MSU") > -1 || command.ToUpper().IndexOf(".MSI") > -1)
                    {
                        // This match is case-sensitive, so "ForceRestart" is not replaced and gets
                        // " /norestart " appended instead.
                        if (arguments != null && arguments.IndexOf("forcerestart") > -1)
                        {
                            arguments = arguments.Replace("forcerestart", "norestart");
                        }
                        else
                        {
                            arguments += " /norestart ";
                        }
                        Tvsu.Util.ExitWindows.BNeedReboot = true;
                    }
                }

                // The type travels as its enum name, for example "Offer" or
                // "INF_BY_COMPATIBLE_ID", and the executor compares those strings.
                result = UserProcessExecutor.ExecuteCommand(directory, command, arguments, type.ToString(), hideWindow);
            }
            catch (Exception e)
            {
                logger.Severe("Error executing command: " + command, e);
                return result;
            }
            return result;
        }

        /// <summary>
        /// Only SeverityType.Offer maps to the Offer type; every other severity runs as COMMAND.
        /// </summary>
        public static int ExecuteCommand(SeverityType severitytype, string directory, string command, string arguments)
        {
            if (SeverityType.Offer == severitytype)
            {
                return CommonExecutor(directory, command, arguments, InstallationType.Offer);
            }
            else
            {
                return CommonExecutor(directory, command, arguments, InstallationType.COMMAND);
            }
        }


        public static int ExecuteCommand(SeverityType severitytype, string directory, string command, string arguments, RebootType reboot)
        {
            if (SeverityType.Offer == severitytype)
            {
                return CommonExecutor(directory, command, arguments, InstallationType.Offer, false, reboot);
            }
            else
            {
                return CommonExecutor(directory, command, arguments, InstallationType.COMMAND, false, reboot);
            }
        }


        public static int ExecuteCommand(string directory, string command, string arguments)
        {
            return CommonExecutor(directory, command, arguments, InstallationType.COMMAND);
        }

        public static int ExecuteCommand(string directory, string command, string arguments, RebootType reboot)
        {
            return CommonExecutor(directory, command, arguments, InstallationType.COMMAND, false, reboot);
        }

        public static int ExecuteHideCommand(string directory, string command, string arguments)
        {
            return CommonExecutor(directory, command, arguments, InstallationType.COMMAND, true);
        }

        /// <summary>
        /// Returns int.MinValue if the call throws; the warning is logged and nothing propagates.
        /// </summary>
        public static int ExecuteShell(string directory, string command, string arguments)
        {
            int result = int.MinValue;
            try
            {
                result = CommonExecutor(directory, command, arguments, InstallationType.SHELL);
            }
            catch (Exception e)
            {
                logger.Warning("Error extracting the executable file name", e);
            }
            return result;
        }


        /// <summary>
        /// The hardware ID rides in the arguments slot, and the executor reads it back as the
        /// device ID for INF installs.
        /// </summary>
        public static int ExecuteInf(string directory, string infFile, string hardwareId)
        {
            return CommonExecutor(directory, infFile, hardwareId, InstallationType.INF);
        }

        public static int ExecuteInfByCompatibleID(string directory, string infFile, string hardwareId)
        {
            return CommonExecutor(directory, infFile, hardwareId, InstallationType.INF_BY_COMPATIBLE_ID);
        }

        /// <summary>
        /// Runs one shell request with the current directory and an empty argument string.
        /// </summary>
        public static void Main()
        {
            UserProcessInstaller.ExecuteShell(".", @"\calc.exe", "");
        }
    }
}
