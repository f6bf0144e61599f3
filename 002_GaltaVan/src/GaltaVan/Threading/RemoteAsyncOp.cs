using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// An operation as passed over the remote async-operation contracts (RemoteAsyncOps.cs,
	/// GeneralServicesTypes.cs); those contracts name it only, so it carries nothing yet.
	/// </summary>
	[Serializable]
	public class RemoteAsyncOp
	{
	}

	/// <summary>
	/// A remote operation that ends with a result of type T.
	/// </summary>
	[Serializable]
	public class RemoteAsyncOp<T> : RemoteAsyncOp
	{
	}
}
