using System.Runtime.Serialization;

using GaltaVan.Profiler.Remote;

namespace GaltaVan.NetMemProfiler.Core.IO
{
	/// <summary>
	/// A drive, directory or file of the remote machine as the file browser service returns it.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class FileBrowserItem
	{
		public FileBrowserItem(FileBrowserItemType itemType, string path, string name)
		{
			this.ItemType = itemType;
			this.Path = path;
			this.Name = name;
		}

		[DataMember]
		public FileBrowserItemType ItemType { get; set; }

		[DataMember]
		public string Path { get; set; }

		[DataMember]
		public string Name { get; set; }
	}
}
