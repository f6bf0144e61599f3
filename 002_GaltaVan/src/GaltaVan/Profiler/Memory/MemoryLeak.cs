namespace GaltaVan.Profiler.Memory {
	/// <summary>
	/// Instances of one type that the profiled process reported as suspected memory leaks (see
	/// <see cref="InstanceState.MemoryLeak"/>); the process waits until the session resumes
	/// it after the report.
	/// </summary>
	public class MemoryLeak {
		private readonly string typeName;
		private readonly int instanceCount;

		public MemoryLeak(string typeName, int instanceCount) {
			this.typeName = typeName;
			this.instanceCount = instanceCount;
		}

		public string TypeName {
			get { return this.typeName; }
		}

		public int InstanceCount {
			get { return this.instanceCount; }
		}
	}
}
