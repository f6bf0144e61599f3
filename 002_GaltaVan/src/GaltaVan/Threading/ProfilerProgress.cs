/*
 * Holds a read-only snapshot of how far a unit of work has got: a work description, an optional
 * step description, overall and step percentages, a progress type and whether cancelling is
 * allowed. Only code in the same assembly can build one. Each constructor chooses which fields get
 * set, and the public getters only read them back.
 */
namespace GaltaVan.Threading
{
    using System;

    [Serializable]
    public sealed class ProfilerProgress
    {
        #region Private members

        private string m_workDescr;
        private string m_stepDescr;
        private int m_progressPercentage;
        private int m_stepPercentage;
        private ProgressType m_progressType;
        private bool m_allowCancel;

        #endregion

        internal ProfilerProgress(string workDescr, ProgressType progressType, bool allowCancel)
        {
            this.m_workDescr = workDescr;
            this.m_progressType = progressType;
            this.m_allowCancel = allowCancel;
        }

        /// <summary>
        /// Giving a percentage together with a step description marks the progress as Estimated
        /// rather than Known. StepPercentage stays 0.
        /// </summary>
        internal ProfilerProgress(string workDescr, string stepDescr, int progressPercentage, bool allowCancel)
        {
            this.m_workDescr = workDescr;
            this.m_stepDescr = stepDescr;
            this.m_progressPercentage = progressPercentage;
            this.m_progressType = ProgressType.Estimated;
            this.m_allowCancel = allowCancel;
        }

        /// <summary>
        /// No percentage is passed here, so ProgressPercentage and StepPercentage both read 0
        /// whatever progressType is given.
        /// </summary>
        internal ProfilerProgress(string workDescr, string stepDescr, ProgressType progressType, bool allowCancel)
        {
            this.m_workDescr = workDescr;
            this.m_stepDescr = stepDescr;
            this.m_progressType = progressType;
            this.m_allowCancel = allowCancel;
        }

        /// <summary>
        /// Only this overload fills StepPercentage. For example, ("Load", "Read", 40, 75, true)
        /// reports 40 overall and 75 for the step, typed Known.
        /// </summary>
        internal ProfilerProgress(string workDescr, string stepDescr, int progressPercentage, int stepPercentage, bool allowCancel)
        {
            this.m_workDescr = workDescr;
            this.m_stepDescr = stepDescr;
            this.m_progressPercentage = progressPercentage;
            this.m_stepPercentage = stepPercentage;
            this.m_progressType = ProgressType.Known;
            this.m_allowCancel = allowCancel;
        }

        /// <summary>
        /// Unlike the overload that also takes a step description, a bare percentage is typed
        /// Known.
        /// </summary>
        internal ProfilerProgress(string workDescr, int progressPercentage, bool allowCancel)
        {
            this.m_workDescr = workDescr;
            this.m_progressPercentage = progressPercentage;
            this.m_progressType = ProgressType.Known;
            this.m_allowCancel = allowCancel;
        }

        public string WorkDescription { get { return this.m_workDescr; } }
        /// <summary>
        /// A null step description comes back as an empty string. WorkDescription has no such guard
        /// and can return null.
        /// </summary>
        public string StepDescription { get { return this.m_stepDescr == null ? "" : this.m_stepDescr; } }
        public int ProgressPercentage { get { return this.m_progressPercentage; } }
        public int StepPercentage { get { return this.m_stepPercentage; } }
        public ProgressType ProgressType { get { return this.m_progressType; } }
        public bool AllowCancel { get { return this.m_allowCancel; } }


    }
}
