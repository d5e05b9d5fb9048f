/*
 * Base class for the downloader-group processes. It turns the session's current updates, plus any
 * deferred ones, into a flat list of files to fetch. For some session states it also groups those
 * files per package. The session state decides which files are taken, so the session must be
 * assigned and its state set before GetUpdatesList is called. Subclasses supply the progress
 * event, process name and the start, cancel and pre/post steps required by AbstractProcess.
 */
namespace Tvsu.Engine.Process
{
    using Tvsu.Environment;
    using Tvsu.Util.Log;
    using Tvsu.Beans;
    using System;
    using System.Collections;
    using Tvsu.Util;
    using Telrevex.FileDownloader;
    using Telrevex.Util.Log;

    public abstract class AbstractDownloaderProcess : AbstractProcess
    {
        /// <summary>
        /// Static, so every subclass shares this one logger reference and one environment manager
        /// reference.
        /// </summary>
        protected static TvsuLogger logger = TvsuLogger.Instance;
        protected static EnvironmentManager em = EnvironmentManager.Instance;
        /// <summary>
        /// Holds the same text that GroupProcessName returns as a literal, so the two must be
        /// changed together.
        /// </summary>
        protected const string GROUP_PROCESS_NAME = "DownloaderGroup";

        protected AbstractDownloaderProcess()
        {
        }

        /// <summary>
        /// Fills both ref arrays from the session. If the session has no UpdateRequest, both come
        /// back as empty arrays. If anything throws, the exception is logged and both arguments
        /// keep the values the caller passed in, because they are only assigned at the end of the
        /// try block.
        /// </summary>
        protected void GetUpdatesList(ref FileToDownloadBean[] lstFileToDownloadBean, ref UpdateToDownloadBean[] lstUpdateToDownloadBean)
        {
            try
            {
                ArrayList updatesToDownload = new ArrayList();
                ArrayList packageToDownload = new ArrayList();
                if (base.session.UpdateRequest != null)
                {
                    // Copies the request list, so appending deferred updates does not add them to
                    // the session's own UpdateRequest.
                    ArrayList updates = new ArrayList(base.session.UpdateRequest);
                    if (base.session.DeferredUpdates != null)
                    {
                        updates.AddRange(base.session.DeferredUpdates);
                    }
                    logger.Logger.Log(Level.INFO, "The current session state is-> " + base.session.SessionState.ToString());
                    // Each state picks one file getter per update. Only the installation,
                    // downloading, license and readme states also build per-package entries.
                    switch (base.session.SessionState)
                    {
                        // Takes external files and app icons only. No per-package entries are
                        // added, so lstUpdateToDownloadBean ends up empty.
                        case global::Tvsu.Engine.Session.State.APPLICABILITY:
                        {
                            foreach (Tvsu.Beans.Update update in updates)
                            {
                                ArrayList files = new ArrayList();
                                files.AddRange(update.GetExternalFiles());
                                files.AddRange(update.GetAppIcon());
                                updatesToDownload.AddRange(files);
                            }
                            break;
                        }
                        // Takes only the XML descriptor files, again with no per-package entries.
                        case global::Tvsu.Engine.Session.State.CANDIDATE:
                        {
                            foreach (Tvsu.Beans.Update update in updates)
                            {
                                ArrayList files = new ArrayList();
                                files.AddRange(update.GetXmlDescriptorFile());
                                updatesToDownload.AddRange(files);
                            }
                            break;
                        }
                        // Takes installer files and adds one package entry per update. For
                        // example, two updates with 3 and 2 installer files give a flat list of 5
                        // files and two package entries.
                        case global::Tvsu.Engine.Session.State.INSTALLATION:
                        case global::Tvsu.Engine.Session.State.DOWNLOADING:
                        {
                            foreach (Tvsu.Beans.Update update in updates)
                            {
                                UpdateToDownloadBean item = new UpdateToDownloadBean();
                                ArrayList files = new ArrayList();
                                files.AddRange(update.GetInstallerFiles());
                                updatesToDownload.AddRange(files);
                                item.packageid = update.Package.Id;
                                item.lstFileToDownloadBean = files.ToArray(typeof(FileToDownloadBean)) as FileToDownloadBean[];
                                packageToDownload.Add(item);
                            }
                            break;
                        }
                        // Same pattern as installation, but with license files.
                        case global::Tvsu.Engine.Session.State.VIEW_LICENSE:
                        {
                            foreach (Tvsu.Beans.Update update in updates)
                            {
                                ArrayList files = new ArrayList();
                                files.AddRange(update.GetLicenseFiles());
                                updatesToDownload.AddRange(files);
                                packageToDownload.Add(new UpdateToDownloadBean { packageid = update.Package.Id, lstFileToDownloadBean = files.ToArray(typeof(FileToDownloadBean)) as FileToDownloadBean[] });
                            }
                            break;
                        }
                        // Same pattern as installation, but with readme files.
                        case global::Tvsu.Engine.Session.State.VIEW_README:
                        {
                            foreach (Tvsu.Beans.Update update in updates)
                            {
                                ArrayList files = new ArrayList();
                                files.AddRange(update.GetReadmeFiles());
                                updatesToDownload.AddRange(files);
                                packageToDownload.Add(new UpdateToDownloadBean { packageid = update.Package.Id, lstFileToDownloadBean = files.ToArray(typeof(FileToDownloadBean)) as FileToDownloadBean[] });
                            }
                            break;
                        }
                        // Any other state is logged as an error and leaves both lists empty, so
                        // the callers receive empty arrays.
                        default:
                        {
                            logger.Logger.Log(Level.ERROR, "Not a valid status was received");
                            break;
                        }
                    }
                }
                // ToArray(Type) throws InvalidCastException if any element is not a
                // FileToDownloadBean. That exception lands in the catch below, and the ref
                // arguments stay unchanged.
                lstFileToDownloadBean = updatesToDownload.ToArray(typeof(FileToDownloadBean)) as FileToDownloadBean[];
                lstUpdateToDownloadBean = packageToDownload.ToArray(typeof(UpdateToDownloadBean)) as UpdateToDownloadBean[];
            }
            catch (Exception exception)
            {
                logger.Logger.Log(Level.ERROR, "Exception : " + exception.ToString());
            }
        }

        /// <summary>
        /// Returns the same text as GROUP_PROCESS_NAME.
        /// </summary>
        public override string GroupProcessName
        {
            get
            {
                return "DownloaderGroup";
            }
        }
    }
}
