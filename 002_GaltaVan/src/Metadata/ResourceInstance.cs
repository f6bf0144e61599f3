namespace Metadata
{
	/// <summary>
	/// A resource instance id together with its kind.
	/// </summary>
	public struct ResourceInstance
	{
		/// <summary>
		/// The id of the resource instance, paired with the kind it has.
		/// </summary>
		private ResourceInstanceId instanceId;
		private ChildKind kind;

		internal ResourceInstance(ResourceInstanceId instanceId, ChildKind kind)
		{
			this.instanceId = instanceId;
			this.kind = kind;
		}

		/// <summary>
		/// Gets the kind.
		/// </summary>
		public ChildKind Kind
		{
			get { return kind; }
		}

		/// <summary>
		/// Gets the instance id.
		/// </summary>
		public ResourceInstanceId InstanceId
		{
			get { return instanceId; }
		}
	}
}
