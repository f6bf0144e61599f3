/*
 * Holds report data for one owner: managed nodes keyed by Ib, native nodes keyed by a uint id, an
 * aggregate node, and integer series whose values are compared against report indexes. WriteTo
 * serializes the series and nodes either fully or from a report index onward. FindIndex maps that
 * index to positions in the allocation and release series. RecalculateTotals and ApplyRange
 * rebuild the totals K and c from the nodes, splitting managed nodes by base.b.wM. S and nu pass
 * their constructor arguments to y<pT> unchanged and differ only in the node member SelectNode
 * returns.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.Diagnostics;

namespace Profiling
{
    public class S : y<pT>
    {
        internal S(gv owner, double scale, int first, int last, int count) : base(owner, scale, first, last, count)
        {
        }

        /// <summary>
        /// The cast means any pX that is not a gn throws InvalidCastException.
        /// </summary>
        internal override fn<pT> SelectNode(pX node) => ((gn)node).Y;
    }

    internal sealed class nu : S
    {
        internal nu(gv owner, double scale, int first, int last, int count) : base(owner, scale, first, last, count)
        {
        }

        /// <summary>
        /// The cast requires a gj.
        /// </summary>
        internal override fn<pT> SelectNode(pX node) => ((gj)node).H;
    }

    public class gv : gE
    {
        private cg config;
        private gd reports;
        private Dictionary<Ib, gn> managedNodes;
        private Dictionary<uint, gj> nativeNodes;
        private pd sizeCounts;
        private gl allocationSeries;
        private gu totals;
        private gl releaseSeries;
        private gX aggregate;

        /// <summary>
        /// managedNodes starts with capacity 1000. aggregate shares the same sizeCounts and totals
        /// instances that WriteTo serializes.
        /// </summary>
        internal gv(gp owner, cg settings) : base(owner)
        {
            config = settings;
            reports = new gd(0);
            managedNodes = new Dictionary<Ib, gn>(1000);
            nativeNodes = new Dictionary<uint, gj>();
            sizeCounts = new pd(0);
            allocationSeries = new gl(0);
            totals = new gu(0);
            releaseSeries = new gl(0);
            aggregate = new gX(settings, sizeCounts, totals);
        }

        /// <summary>
        /// Allowed only while reports.c is 0. For a count of 5, g_ becomes 4 and f(0d) is called
        /// once.
        /// </summary>
        internal void InitializeReportCount(int count)
        {
            if (reports.c != 0)
            {
                throw new ArgumentException("Cannot initialize initial report count when real-time data has been added.");
            }

            reports.g_ = count - 1;
            reports.f(0d);
        }
        /// <summary>
        /// Scans back from p - 1 to g_ and returns the position after the last value below
        /// reportIndex. Example: g_ 0, p 4, values [1, 3, 3, 7] and reportIndex 3 give 1. The
        /// values 7, 3 and 3 are skipped, then 1 &lt; 3 stops the scan at k 0. With no value below
        /// reportIndex, the result is g_.
        /// </summary>
        internal static int FindIndex(pQ<int> series, int reportIndex)
        {
            series.x(reportIndex);
            for (int first = series.g_, k = series.p - 1; k >= first; k--)
            {
                if (series[k] < reportIndex)
                {
                    return k + 1;
                }
            }
            return series.g_;
        }

        private pp CreateRange(int reportIndex)
        {
            int allocationIndex = gv.FindIndex(allocationSeries, reportIndex);
            int releaseIndex = gv.FindIndex(releaseSeries, reportIndex);
            return new pp(reportIndex, allocationIndex, releaseIndex);
        }

        /// <summary>
        /// The write order defines the stream: allocation series, release series, reports,
        /// sizeCounts, totals, the managed count and entries, then the native count and entries.
        /// Partial output starts each series at the positions found for reportIndex; full output
        /// starts at 0.
        /// </summary>
        internal void WriteTo(System.IO.BinaryWriter writer, bool partial, int reportIndex, IDictionary<IX, int> stackReports)
        {
            pp range = null;
            int allocationStart;
            int releaseStart;
            if (partial)
            {
                range = CreateRange(reportIndex);
                allocationStart = range.W;
                releaseStart = range.C;
            }
            else
            {
                allocationStart = 0;
                releaseStart = 0;
            }


            allocationSeries.d(writer, partial, allocationStart);
            releaseSeries.d(writer, partial, releaseStart);

            // Adjust end index to ensure full report is output.
            int endIndex = reportIndex;
            // With reports.g_ of 9, a reportIndex of 10 becomes 9; other values pass unchanged.
            if (endIndex == (reports.g_ + 1))
            {
                endIndex--;
            }

            reports.d(writer, partial, endIndex);

            sizeCounts.d(writer, partial, allocationStart);
            totals.d(writer, partial, releaseStart);

            Dictionary<IX, pp> stackRanges = null;
            int stacktraceCount;
            // The partial count covers only the managed nodes that the loop below writes, so the
            // written count matches the entries that follow.
            if (partial)
            {
                stackRanges = new Dictionary<IX, pp>();
                stacktraceCount = CountMatchingStacks(stackReports, stackRanges);
            }
            else
            {
                stacktraceCount = managedNodes.Count;
            }

            writer.Write(stacktraceCount);
            if (stacktraceCount > 0)
            {
                pp stackRange;
                foreach (KeyValuePair<Ib, gn> entry in managedNodes)
                {
                    stackRange = null;
                    // In partial mode a node is written only if its key's l has a range, and D
                    // receives that stack's own range. In full mode stackRange stays null.
                    if ((!partial || stackRanges.TryGetValue(entry.Key.l, out stackRange)))
                    {
                        writer.Write(entry.Key.l.C());
                        writer.Write(entry.Key.L);
                        entry.Value.D(writer, stackRange);
                    }
                }


            }
            int nativeCount = nativeNodes.Count;
            writer.Write(nativeCount);
            // Native nodes are always written in full, with the range for reportIndex, or null
            // when the output is not partial.
            foreach (KeyValuePair<uint, gj> entry in nativeNodes)
            {
                writer.Write(entry.Key);
                entry.Value.L(writer, range);
            }
        }

        /// <summary>
        /// One range is built per stack report, keyed the same way as the IDictionary, so Add meets
        /// no duplicates. A null or empty stackReports returns 0 and leaves stackRanges empty, so
        /// partial output writes no managed nodes.
        /// </summary>
        private int CountMatchingStacks(IDictionary<IX, int> stackReports, Dictionary<IX, pp> stackRanges)
        {
            int count = 0;
            if ((stackReports != null) && stackReports.Count > 0)
            {
                pp range;
                foreach (KeyValuePair<IX, int> report in stackReports)
                {
                    range = CreateRange(report.Value);
                    stackRanges.Add(report.Key, range);
                }


                pp match;
                foreach (KeyValuePair<Ib, gn> entry in managedNodes)
                {
                    if (stackRanges.TryGetValue(entry.Key.l, out match))
                    {
                        count++;
                    }
                }


            }
            return count;
        }

        public cg Config
        {
            get
            {
                return this.config;
            }
        }

        public override gd ReportCount
        {
            get
            {
                return this.reports;
            }
        }

        public pQ<int> AllocationSeries
        {
            get
            {
                return this.allocationSeries;
            }
        }

        public pQ<int> ReleaseSeries
        {
            get
            {
                return this.releaseSeries;
            }
        }

        public gX Aggregate
        {
            get
            {
                return this.aggregate;
            }
        }

        public pd SizeCounts
        {
            get
            {
                return this.sizeCounts;
            }
        }

        public gu Totals
        {
            get
            {
                return this.totals;
            }
        }

        /// <summary>
        /// The key is the node's Q.l with b().k(). A later node with the same key replaces the
        /// earlier one in managedNodes, although base.b.x still receives both.
        /// </summary>
        private void AddStack(gn node)
        {
            base.b.x(node);
            this.managedNodes[new Ib(node.Q.l, node.b().k())] = node;
        }

        /// <summary>
        /// Each series gets its first entry only when it is empty. With reports.p of 3,
        /// allocationSeries gets 2, and releaseSeries also gets 2 when includeTotals is true.
        /// </summary>
        private void EnsureSeries(bool includeTotals)
        {
            int reportCount = this.reports.p;
            if (this.sizeCounts.j_ == 0 && !((nz<pl>)this.sizeCounts).p)
            {
                this.sizeCounts.p(new pk());
                this.allocationSeries.f(reportCount - 1);
            }

            if ((includeTotals && this.totals.j_ == 0) && (!this.totals.p))
            {
                this.totals.I(0);
                this.releaseSeries.f(reportCount - 1);
            }
        }

        /// <summary>
        /// Only a new node is registered with base.b.y. For an existing id, the reportIndex
        /// argument is ignored.
        /// </summary>
        private gj GetOrAddNode(int reportIndex, kn key)
        {
            uint id = key.k();
            gj node;
            if (!this.nativeNodes.TryGetValue(id, out node))
            {
                node = new gj(reportIndex, key);
                this.nativeNodes.Add(id, node);
                base.b.y(node);
            }

            return node;
        }

        internal int CurrentIndex => this.y;

        internal override int PeakValue => K;

        internal int ReportIndex => this.j;

        internal override int CurrentValue => this.c;


        /// <summary>
        /// When peak is true, K is rebuilt from every native node, the aggregate, and the managed
        /// nodes for which wM is true. When peak is false, only c is rebuilt, from the managed
        /// nodes for which wM is false, and K is left as is.
        /// </summary>
        internal override void RecalculateTotals(bool peak)
        {
            if (peak)
            {
                this.K = 0;
            }
            else
            {
                this.c = 0;
            }
            if (peak)
            {
                foreach (gj native in this.nativeNodes.Values)
                {
                    native.ld();
                    this.K += native.ll();
                }

                this.aggregate.ld();
                this.K += this.aggregate.ll();
            }
            foreach (gn managed in this.managedNodes.Values)
            {
                if (base.b.wM(managed) == peak)
                {
                    managed.ld();
                    if (peak)
                    {
                        this.K += managed.ll();
                    }
                    else
                    {
                        this.c += managed.ll();
                    }
                }
            }
        }
        /// <summary>
        /// Start positions move past values below start, and g_ moves with them. End positions stop
        /// at the first value not below end. Example: values [2, 5, 8], start 4 and end 8 move g_
        /// from 0 to 1, and allocationEnd stops at 2.
        /// </summary>
        internal override void ApplyRange(int start, int end)
        {
            this.K = 0;
            this.c = 0;
            if (start > this.reports.g_)
            {
                this.reports.g_ = start;
            }

            int allocationStart = this.allocationSeries.g_;
            while (((this.allocationSeries.c > 0) && (this.allocationSeries[allocationStart] < start)))
            {
                allocationStart++;
                this.allocationSeries.g_ = allocationStart;
            }

            int allocationEnd = this.allocationSeries.g_;
            while (((allocationEnd < this.allocationSeries.p) && (this.allocationSeries[allocationEnd] < end)))
            {
                allocationEnd++;
            }

            int releaseStart = this.releaseSeries.g_;
            while (((this.releaseSeries.c > 0) && (this.releaseSeries[releaseStart] < start)))
            {
                releaseStart++;
                this.releaseSeries.g_ = releaseStart;
            }

            int releaseEnd = this.releaseSeries.g_;
            while (((releaseEnd < this.releaseSeries.p) && (this.releaseSeries[releaseEnd] < end)))
            {
                releaseEnd++;
            }

            // The aggregate, the native nodes and managed nodes with wM true use the start
            // positions and add to K. The other managed nodes use the end positions and add to c.
            this.aggregate.h(start, allocationStart, releaseStart);
            this.K += this.aggregate.ll();
            foreach (gj native in this.nativeNodes.Values)
            {
                native.h(start, allocationStart, releaseStart);
                this.K += native.ll();
            }

            foreach (gn managed in this.managedNodes.Values)
            {
                if (base.b.wM(managed))
                {
                    managed.h(start, allocationStart, releaseStart);
                    this.K += managed.ll();
                }
                else
                {
                    managed.h(end, allocationEnd, releaseEnd);
                    this.c += managed.ll();
                }
            }

        }
        public ICollection<gn> ManagedNodes => managedNodes.Values;

        public ICollection<gj> NativeNodes => nativeNodes.Values;
    }
}
