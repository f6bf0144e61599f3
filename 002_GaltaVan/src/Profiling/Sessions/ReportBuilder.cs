/*
 * Builds report data from a snapshot session. Under the session's data lock it picks a snapshot
 * index and builds instance reports. It then gathers types and modules, and, when static field
 * data exists, the static roots and the stack traces of static fields, filtered by the module
 * filter. The resulting ReportData carries the largest stack trace count found among the instance
 * reports and the static field report.
 */
using System;
using System.Collections.Generic;

namespace Profiling.Sessions
{
    public partial class ReportBuilder : ReportBuilderBase
    {
        public ReportBuilder(SnapshotSessionData session, ReportTypeFilter filter)
        {
            this.session = session;
            this.filter = filter;
        }

        public override bool IsComplete
        {
            get { return false;  }
        }

        internal ReportData BuildReport(double? reportTime, int lastKnownReportCount, double expectedResidency, int pingInterval, bool includeStackTraces, ProgressContext progress)
        {
            Dictionary<TypeKey, TypeEntry> typeMap = new Dictionary<TypeKey, TypeEntry>();
            ModuleCollection modules = new ModuleCollection();
            Dictionary<uint, StackTraceEntry> stackMap = new Dictionary<uint, StackTraceEntry>();
            StaticRootCollection staticRoots = new StaticRootCollection();
            progress.Checkpoint();

            using (session.LockData())
            {
                int reportIndex;
                // A report time picks the snapshot by time and requires lastKnownReportCount to be
                // zero, otherwise InvalidOperationException is thrown.
                if (reportTime.HasValue)
                {
                    if (lastKnownReportCount != 0)
                    {
                        throw new InvalidOperationException("lastKnownReportCount must be zero if a report time has been specified.");
                    }
                    reportIndex = this.session.Reader.GetSnapshotIndex(reportTime.Value);
                }
                else
                {
                    // Without a time, the latest snapshot is used: with 5 snapshots the index is
                    // 4, and with none it is -1.
                    reportIndex = this.session.Reader.SnapshotCount - 1;
                }
                IList<ReportFilter> instances = CreateInstanceReports(reportIndex, expectedResidency, pingInterval, lastKnownReportCount);
                progress.Checkpoint();
                CollectTypes(instances, lastKnownReportCount, typeMap, progress);
                CollectModules(instances, lastKnownReportCount, modules, typeMap, progress);
                StaticFieldReport staticFieldReport = null;
                StaticFieldData staticFields = this.session.StaticFields;
                if (staticFields != null)
                {
                    staticFieldReport = new StaticFieldReport(staticFields, expectedResidency, pingInterval, reportIndex, includeStackTraces, lastKnownReportCount);
                    CollectStaticFieldStacks(staticFieldReport, reportIndex, staticRoots, stackMap, progress);
                }

                // The maximum is taken, not the sum: reports with 3 and 7 stack traces give 7.
                int stackTraceCount = 0;
                foreach (ReportFilter instance in instances)
                {
                    stackTraceCount = Math.Max(stackTraceCount, instance.Items.GetStackTraceCount());
                }
                if (staticFieldReport != null)
                {
                    stackTraceCount = Math.Max(stackTraceCount, staticFieldReport.GetStackTraceCount());
                }
                return new ReportData(this.session.Reader.ProcessInfo, stackTraceCount, modules, typeMap.Values, staticRoots, stackMap.Values);
            }
        }

        /// <summary>
        /// The first pass registers one StackTraceEntry for each distinct stack among fields that
        /// are selected and included. The second pass adds every selected field whose stack was
        /// registered, so a field that is not itself included is still added when it shares a stack
        /// with one that is. Roots are added only for selected modules.
        /// </summary>
        private void CollectStaticFieldStacks(StaticFieldReport report, int reportIndex, StaticRootCollection staticRoots, Dictionary<uint, StackTraceEntry> stackMap, ProgressContext progress)
        {
            StaticFieldData data = report.GetData();
            report.GetStackTraceCount();
            foreach (StaticFieldEntry field in data.Fields)
            {
                progress.Checkpoint();
                if (this.filter.IsSelected(field.GetModule()) && report.IsIncluded(field))
                {
                    uint stackId = field.Stack.GetId();
                    if (!stackMap.ContainsKey(stackId))
                    {
                        stackMap.Add(stackId, new StackTraceEntry(stackId));
                    }
                }
            }

            foreach (StaticFieldEntry field in data.Fields)
            {
                progress.Checkpoint();
                if (this.filter.IsSelected(field.GetModule()))
                {
                    uint stackId = field.Stack.GetId();
                    StackTraceEntry entry;
                    if (stackMap.TryGetValue(stackId, out entry))
                    {
                        report.Add(entry, field);
                    }
                }
            }
            foreach (StaticRootEntry root in data.Roots)
            {
                if (this.filter.IsSelected(root.GetModule()))
                {
                    report.Add(staticRoots, root);
                }
            }
        }

        private sealed partial class ReportFilter
        {
            internal bool Matches(InstanceKey key)
            {
                // A key matches if it is in this filter's own items or if the child filters match
                // it.
                return this.Items.Contains(key) || this.Children.Matches(key);
            }
        }
    }
}
