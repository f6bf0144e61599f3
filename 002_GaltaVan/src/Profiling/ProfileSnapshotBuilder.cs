/*
 * Builds a ProfileSnapshot from the session in b, keeping only the data that the filter in a
 * accepts. CreateSnapshot picks a report index and makes one FrameFilter per accepted object
 * record. It then fills type statistics and allocations through N and A, and, when the session has
 * a reference graph, collects type summaries and roots. The snapshot's level is the largest D()
 * among the filters' size analyzers and the reference context.
 */
using System;
using System.Collections.Generic;
namespace Profiling
{
	public partial class ProfileSnapshotBuilder : SnapshotSourceBase
	{
		public ProfileSnapshotBuilder(ProfileSession session, ProcessFilter filter)
		{
			b = session;
			a = filter;
		}

		public override bool IsSampling
		{
			get
			{
				return false;
			}
		}

		internal ProfileSnapshot CreateSnapshot(double? reportTime, int lastKnownReportCount, double filterValue, int filterCount, bool detailed, ProgressMonitor monitor)
		{
			Dictionary<TypeKey, TypeStatistics> typeStatistics = new Dictionary<TypeKey, TypeStatistics>();
			AllocationTable allocations = new AllocationTable();
			Dictionary<uint, TypeSummary> typeSummaries = new Dictionary<uint, TypeSummary>();
			RootSet roots = new RootSet();
			monitor.K();
			using (RecordingScope scope = b.r())
			{
				int reportIndex;
				// A report time is allowed only with lastKnownReportCount of zero. Without a
				// report time, the index is one below C of b.bv_.
				if (reportTime.HasValue)
				{
					if (lastKnownReportCount != 0)
					{
						throw new InvalidOperationException("lastKnownReportCount must be zero if a report time has been specified.");
					}

					reportIndex = b.bv_.H(reportTime.Value);
				}
				else
				{
					reportIndex = b.bv_.C - 1;
				}
				IList<FrameFilter> filters = CreateFrameFilters(reportIndex, filterValue, filterCount, lastKnownReportCount);
				monitor.K();
				N(filters, lastKnownReportCount, typeStatistics, monitor);
				A(filters, lastKnownReportCount, allocations, typeStatistics, monitor);
				// ReferenceContext stays null when there is no reference graph, and the level is
				// then taken from the filters alone; with no filters either, it is 0.
				ReferenceContext context = default(ReferenceContext);
				ReferenceGraph graph = b.bx_;
				if (graph != null)
				{
					context = new ReferenceContext(graph, filterValue, filterCount, reportIndex, detailed, lastKnownReportCount);
					CollectReferences(context, reportIndex, roots, typeSummaries, monitor);
				}
				int maxLevel = 0;
				foreach (FrameFilter filter in filters)
				{
					maxLevel = Math.Max(maxLevel, filter.b.D());
				}
				if (context != null)
				{
					maxLevel = Math.Max(maxLevel, context.D());
				}
				ProfileSnapshot snapshot = new ProfileSnapshot(b.bv_.bo_, maxLevel, allocations, typeStatistics.Values, roots, typeSummaries.Values);
				return snapshot;
			}
		}

		/// <summary>
		/// Works in two passes. The first registers a TypeSummary for each type id of an entry that
		/// passes both a.c and context.s. The second gives every entry that passes a.c to the
		/// summary for its type, if there is one. For example, type 7 (passes s), type 7 (fails s)
		/// and type 9 (fails s) yield a single summary for 7 holding both type-7 entries. Roots
		/// need only pass a.c.
		/// </summary>
		private void CollectReferences(ReferenceContext context, int reportIndex, RootSet roots, Dictionary<uint, TypeSummary> typeSummaries, ProgressMonitor monitor)
		{
			ReferenceGraph graph = context.n();
			context.D();
			foreach (ReferenceEntry entry in graph.v)
			{
				monitor.K();
				if (a.c(entry.q()) && context.s(entry))
				{
					uint id = entry.v.b();
					if (!typeSummaries.ContainsKey(id))
					{
						typeSummaries.Add(id, new TypeSummary(id));
					}
				}
			}
			foreach (ReferenceEntry reference in graph.v)
			{
				monitor.K();
				if (a.c(reference.q()))
				{
					uint typeId = reference.v.b();
					TypeSummary summary;
					if (typeSummaries.TryGetValue(typeId, out summary))
					{
						context.U(summary, reference);
					}
				}
			}
			foreach (RootReference root in graph.O)
			{
				if (a.c(root.q()))
				{
					context.U(roots, root);
				}
			}
		}

		private IList<FrameFilter> CreateFrameFilters(int reportIndex, double filterValue, int filterCount, int lastKnownReportCount)
		{
			List<FrameFilter> filters = new List<FrameFilter>();
			// Records keep the order in which b.Y() returns them, and records rejected by a.Y get
			// no filter.
			foreach (ObjectRecord record in b.Y())
			{
				if (a.Y(record.o))
				{
					filters.Add(new FrameFilter(record, filterValue, filterCount, reportIndex, lastKnownReportCount));
				}
			}
			return filters;
		}

		private sealed partial class FrameFilter
		{
			internal FrameFilter(ObjectRecord record, double filterValue, int filterCount, int reportIndex, int lastKnownReportCount)
			{
				M = record;
				b = new SizeAnalyzer(record, filterValue, filterCount, reportIndex, lastKnownReportCount);
				j = new CountAnalyzer(record, filterValue, filterCount, reportIndex, lastKnownReportCount);
				int firstCount = ObjectRecord.wU(record.bt_, lastKnownReportCount);
				int secondCount = ObjectRecord.wU(record.J, lastKnownReportCount);
				int reportCount = ((RecordBase) record).q.bv_.C;
				bool isLast = reportIndex == (reportCount - 1);
				int firstIndex;
				int secondIndex;
				// For the session's last report, the last entries of bt_ and J are used; otherwise
				// their positions are looked up from reportIndex.
				if (isLast)
				{
					firstIndex = record.bt_.C - 1;
					secondIndex = record.J.C - 1;
				}
				else
				{
					firstIndex = record.bt_.H(reportIndex);
					secondIndex = record.J.H(reportIndex);
				}
				y = new PathAnalyzer(firstIndex, secondIndex, isLast, firstCount, secondCount);
				ej = new RetentionAnalyzer(firstIndex, secondIndex, isLast, firstCount, secondCount);
				W = new GenerationAnalyzer(firstIndex, secondIndex, isLast, firstCount, secondCount);
			}

			internal bool MatchesFilter(ObjectInfo info)
			{
				// Only the size and path analyzers decide a match, and y.O is not evaluated once
				// b.s returns true.
				return b.s(info) || y.O(info);
			}
		}
	}
}
