using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines the session settings to be used with some configurations profiling types.
	/// </summary>
	[SuppressMessage( "Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings", Justification = "String is easier to serialize into XML." )]
	[DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[KnownType( typeof( AzureComputeEmulatorStartInfo ) )]
	[XmlInclude( typeof( AzureComputeEmulatorStartInfo ) )]
	public class ProfileProcessStartInfo
	{
		/// <summary>
		/// Gets and sets the program path to start or attach.
		/// </summary>
		[DefaultValue("")]
		[DataMember( EmitDefaultValue = false )]
		public string ProgramPath { get; set; } = "";

		/// <summary>
		/// Gets and sets the name of the tool used for starting the process,
		/// primarily for Azure Compute emulator.
		/// 
		/// </summary>
		[DefaultValue("")]
		[DataMember( EmitDefaultValue = false )]
		public string ToolPath { get; set; } = "";

		/// <summary>
		/// XmlSerializer needs this and leaves ProfilingType at its enum default. The data contract
		/// serializer runs no constructor or initializer, so ProgramPath and ToolPath stay null
		/// rather than empty when absent from the data.
		/// </summary>
		public ProfileProcessStartInfo()
		{ }

		/// <summary>
		/// The name is routed by profiling type. For types not listed in the first switch it is
		/// ignored. A null name is stored as an empty string.
		/// </summary>
		public ProfileProcessStartInfo( ProfilingType profilingType, string name )
		{
			// Assigned first because the second switch reads the property, not the parameter.
			this.ProfilingType = profilingType;

			switch ( profilingType )
			{
				// These types identify their target by a path, so the name becomes the program
				// path.
				case ProfilingType.Application:
				case ProfilingType.WebDevServer:
				case ProfilingType.WpfBrowserApplication:
				case ProfilingType.Silverlight:
				case ProfilingType.WinStoreApp:
				case ProfilingType.MemoryDumpImport:
				case ProfilingType.TestRunner:
					this.ProgramPath = name ?? string.Empty;
					break;
				// A service is identified by its name, not by a path.
				case ProfilingType.Service:
					this.ServiceName = name ?? string.Empty;
					break;
			}

			// Types that may host several processes allow all of them. Every other type leaves
			// AllowedProcesses at the field's zero-initialized value.
			switch ( this.ProfilingType )
			{
				case ProfilingType.IIS:
				case ProfilingType.IISExpress:
				case ProfilingType.AzureComputeEmulator:
					this.AllowedProcesses = AllowedProcess.All;
					break;
			}
		}

		/// <summary>
		/// It has no DefaultValue and no EmitDefaultValue = false, so both serializers always write
		/// it, even at the enum default.
		/// </summary>
		[DataMember]
		public ProfilingType ProfilingType
		{
			get;
			set;
		}

		/// <summary>
		/// Provided for backward serialization compatibility.
		/// </summary>
		public bool ShouldSerializeProgramPath()
		{
			// Stops XmlSerializer from ever writing ProgramPath, so XML output carries the path
			// only through Program. Reading is unaffected. The data contract serializer ignores
			// this method and still writes ProgramPath whenever it is not null.
			return false;
		}

		/// <summary>
		/// Gets and sets the program path to start or attach.
		/// 
		/// <para>
		/// This property is provided for backward serialization compatibility. It reads and writes
		/// <see cref="ProgramPath"/>, so the path XmlSerializer writes here reads back into it.
		/// </para>
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string Program
		{
			get { return this.ProgramPath; }
			set { this.ProgramPath = value; }
		}

		/// <summary>
		/// Gets and sets the program arguments.
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string ProgramArguments { get; set; }

		/// <summary>
		/// Gets and sets the working directory, which is only used if the program path is set.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string WorkingDirectory { get; set; }

		/// <summary>
		/// Gets and sets the name of the service to start.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string ServiceName { get; set; }

		/// <summary>
		/// Gets and sets the process ID of the process to attach.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( 0 )]
		public int ProcessId { get; set; }

		/// <summary>
		/// Gets and sets the web server port.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( 0 )]
		public int WebPort { get; set; }

		/// <summary>
		/// Gets and sets the IIS site to be profiled.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string Site;

		/// <summary>
		/// Gets and sets the version of the web development server for web development server profiling.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( null )]
		[XmlElement( IsNullable = true )]
		public WebDevVersion? WebDevVersion { get; set; }

		/// <summary>
		/// A value indicating whether the WebDevVersion value should be serialized into the session settings.
		/// </summary>
		/// <returns>True if the WebDevVersion value is set and should be serialized.</returns>
		public bool ShouldSerializeWebDevVersion()
		{
			// The element is nullable, so a null value would otherwise be written as an xsi:nil
			// element. Returning false omits it, and a missing element reads back as null.
			return this.WebDevVersion != null;
		}

		/// <summary>
		/// Gets and sets the virtual path to the web application to profile.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string VirtualPath { get; set; }

		/// <summary>
		/// Gets and sets the full URL to a web page to open after running web application clean-up.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string RequestUrl { get; set; }

		/// <summary>
		/// Gets and sets whether to start the profiler (suspended) or whether to attempt to continue an suspended profiled process.
		/// </summary>
		[DefaultValue( ProfilerConnectAction.None )]
		[DataMember( EmitDefaultValue = false )]
		public ProfilerConnectAction ConnectAction { get; set; }

		/// <summary>
		/// Gets and sets start info for starting a new profiler when using the ContinueSuspendedProfiledProcess connect action.
		/// </summary>
		[DefaultValue( null )]
		[XmlElement( IsNullable = false )]
		[DataMember( EmitDefaultValue = false )]
		public ConnectStartInfo ConnectStartInfo { get; set; }

		/// <summary>
		/// Gets and sets the Windows Store package ID for Windows Store profiling.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string WinStorePackageId { get; set; }

		/// <summary>
		/// Gets and sets the Windows Store application user model ID for Windows Store profiling. If left blank
		/// the first application ID of the package will be used.
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string WinStoreAppUserModelId { get; set; }

		/// <summary>
		/// Gets and sets the name of the process to attach to.
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string ProcessName { get; set; }

		/// <summary>
		/// Gets and sets the way the .NET profiler is attached to the external process.
		/// </summary>
		[DefaultValue( AttachType.UsingAPI )]
		[DataMember( EmitDefaultValue = false )]
		public AttachType AttachType { get; set; }

		/// <summary>
		/// Gets and sets whether a dump file is used instead of attaching directly using the API.
		/// 
		/// <para>
		/// Only useful if <see cref="AttachType"/> = <see cref="Serialization.AttachType.UsingAPI"/>.
		/// </para>
		/// </summary>
		[DefaultValue( false )]
		[DataMember( EmitDefaultValue = false )]
		public bool UseDumpFile { get; set; }

		/// <summary>
		/// Gets and sets the CLR version to use when attaching a .NET profiler.
		/// 
		/// <para>Only used when attaching using the profiling API to an unmanaged process.
		/// </para>
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string AttachRuntimeVersion { get; set; }

		/// <summary>
		/// Gets and sets optional filter information used for searching a process when running on Windows Store.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public ProcessFilter ProcessFilter { get; set; }

		/// <summary>
		/// A value indicating whether the RunAs64Bit value should be serialized into the session settings.
		/// </summary>
		/// <returns>True if the RunAs64Bit value is set and should be serialized.</returns>
		public bool ShouldSerializeRunAs64Bit()
		{
			// Omits the element while RunAs64Bit is null, so an unset value round-trips as absent
			// and reads back as null.
			return this.RunAs64Bit != null;
		}

		/// <summary>
		/// Gets and sets whether the process should be run assuming its 64 bits when true, and 32 bits when false.
		/// 
		/// <para>
		/// This setting is only need if the profiled process is not an actual .NET executable, but instead started by a native .NET port (such as running dnx.exe
		/// or when using ASP.NET 5 beta 8).
		/// </para>
		/// <para>The default value is determined by the bitness of the profiled executable.</para>
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( null )]
		public bool? RunAs64Bit;

		/// <summary>
		/// Gets and sets whether the process should be run assuming its .NET Core application when it is true, and .NET Framework
		/// when it is false.
		/// 
		/// <para>
		/// This setting is only need if the profiled process is not an actual .NET executable, but instead started by a native .NET port (such as running dnx.exe
		/// or when using ASP.NET 5 beta 8).
		/// </para>
		/// <para>The default value is determined by inspecting the profiled executable.</para>
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( null )]
		public bool? IsDotNetCore { get; set; }

		/// <summary>
		/// A value indicating whether the IsDotNetCore value should be serialized into the session settings.
		/// </summary>
		/// <returns>True if the IsDotNetCore value is set and should be serialized.</returns>
		public bool ShouldSerializeIsDotNetCore()
		{
			// Same rule as for RunAs64Bit: null is left out, and an absent element reads back as
			// null.
			return this.IsDotNetCore != null;
		}

		/// <summary>
		/// Gets and sets what processes are allowed to be profiled in applications that can start multiple processes.
		/// </summary>
		[DefaultValue( AllowedProcess.FirstManaged )]
		[DataMember( EmitDefaultValue = false )]
		public AllowedProcess AllowedProcesses;

		/// <summary>
		/// Gets or sets the allowed app pool names if the profiling is IIS based.
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string AllowedAppPoolNames;

		/// <summary>
		/// Gets and sets the name of the application pool to use when profiling using IIS Express.
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string IISExpressAppPool;

		/// <summary>
		/// Gets or sets the file path to the config file used when profiling using IIS Express.
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string IISExpressConfig;

		/// <summary>
		/// Gets and sets whether a Silverlight profiling session is profiling a Silverlight application or another type of application.
		/// </summary>
		[DefaultValue( SilverlightStartType.ApplicationPackage )]
		[DataMember( EmitDefaultValue = false )]
		public SilverlightStartType SilverlightStartType { get; set; }

		/// <summary>
		/// Gets and sets whether the profiled unit test process should be running in isolation, e.g. searching for testhost.exe instead of
		/// vstest.console.exe.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( false )]
		public bool RunInIsolation;

		/// <summary>
		/// Gets and sets the test framework referenced by the test process.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( UnitTestFramework.VsTest )]
		public UnitTestFramework TestFramework;

		/// <summary>
		/// Gets and sets whether process exit code should be preserved when profiling test process instead of corresponding to the success/failure of the test.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( false )]
		public bool PassThroughExitCode;
	}
}
