/*
 * Collects the update requests of several consecutive runs of one instance and hands them over
 * together. Each run calls PreProcess to count itself and Start to add the session's UpdateRequest
 * to a shared list. Runs before the nSes-th mark the session CANDIDATE, and the nSes-th run sets
 * the session's UpdateResponse to everything gathered. Example: with nSes 3, runs one and two set
 * CANDIDATE, and run three publishes the requests of all three runs.
 */
using System.Collections.Generic;
using System.Collections;
using Telrevex.Util.Log;
using Tvsu.Beans;
using Tvsu.Sdk.Event;
using Tvsu.Util;

namespace Tvsu.Engine.Process
{
    public class SessionStorageProcess : AbstractProcess
    {
        private const string PROCESS_NAME = "SessionStorageProcess";
        /// <summary>
        /// Number of runs expected; with zero or less the count never matches, so nothing is
        /// merged.
        /// </summary>
        private int nSession = -1;
        ArrayList aryUpdateResponse;
        private int nIndex = 0;
        private string GROUPPROCESSNAME = "HelpCenterGroup";

        public SessionStorageProcess(int nSes)
        {
            this.nSession = nSes;
            aryUpdateResponse = new ArrayList();
        }

        #region implements of AbstractProcess
        public override IEvent progress
        {
            get
            {
                return new CommonProcessEvent() { ProcessName = this.processName, GroupProcessName = this.GROUPPROCESSNAME };
            }
        }

        public override void PreProcess()
        {
            // Must run once before each Start, since Start compares this count with nSession.
            this.nIndex++;
        }

        public override void PostProcess()
        {
        }

        #region implements of Process
        public override void Start()
        {
            // ArrayList.AddRange throws if UpdateRequest is null.
            aryUpdateResponse.AddRange(this.session.UpdateRequest);
            if (this.nIndex != this.nSession)
            {
                this.session.SessionState = Session.State.CANDIDATE;
            }
            else
            {
                MergeSessions();

            }
        }

        public override void Cancel() { }
        #endregion
        #region properties
        public override string processName { get { return PROCESS_NAME; } }
        public override string GroupProcessName { get { return GROUPPROCESSNAME; } }
        #endregion

        #endregion

        /// <summary>
        /// Publishes the accumulated list object itself rather than a copy, and always returns
        /// true.
        /// </summary>
        public bool MergeSessions()
        {
            session.UpdateResponse = aryUpdateResponse;
            return true;
        }
    }
}
