/*
 * Immutable value pairing a source instance id and a target instance id with a field; all three
 * are set only through the constructor.
 */
using GaltaVan.Metadata.Managed;

namespace GaltaVan.Profiler.Memory
{
	public struct TypeInstanceAndField
	{
		private TypeInstanceId fromInstanceId;
		/// <summary>
		/// Exposed as ToInstanceId, the target end of the pair.
		/// </summary>
		private TypeInstanceId instanceId;
		private StructuredField field;

		public TypeInstanceAndField(TypeInstanceId fromInstanceId, TypeInstanceId instanceId, StructuredField field)
		{
			this.fromInstanceId = fromInstanceId;
			this.instanceId = instanceId;
			this.field = field;
		}

		public StructuredField Field
		{
			get { return field; }
		}

		public TypeInstanceId FromInstanceId
		{
			get { return fromInstanceId; }
		}

		public TypeInstanceId ToInstanceId
		{
			get { return instanceId; }
		}
	}
}
