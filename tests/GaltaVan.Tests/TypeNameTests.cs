using System;
using System.Threading.Tasks;
using GaltaVan.Metadata;
using GaltaVan.Metadata.Managed;
using Xunit;
using TypeName = Metadata.TypeName;

namespace GaltaVan.Tests
{
	public class TypeNameTests
	{
		[Fact]
		public void ReflectionNameIsParsedAndWrittenInCSharpAndReflection()
		{
			const string text = "Sample.Outer`1+Inner[[System.Int32, mscorlib]][,], Sample.Lib, Version=1.2.0.0, Culture=neutral, PublicKeyToken=null";
			TypeName name = TypeName.Parse(text);

			// C#: arity removed, the outer type's argument written as a keyword, nested with ".".
			Assert.Equal("Sample.Outer<int>.Inner[,]", name.ToDisplayString(SyntaxLanguage.CSharp,
				TypeNameOptions.IncludeNamespaceAndName | TypeNameOptions.IncludeGenericArguments | TypeNameOptions.UseBuiltInInternalTypeNames));
			// Reflection: the same text back, the argument bracketed with its own assembly.
			Assert.Equal("Sample.Outer`1+Inner[[System.Int32, mscorlib]][,], Sample.Lib, Version=1.2.0.0", name.ToDisplayString(SyntaxLanguage.Reflection,
				TypeNameOptions.IncludeNamespaceAndName | TypeNameOptions.IncludeAssembly | TypeNameOptions.IncludeVersion |
				TypeNameOptions.IncludeGenericArguments | TypeNameOptions.IncludeInternalAssemblies));
		}

		[Fact]
		public void MalformedNamesAreRejected()
		{
			Assert.Throws<ArgumentNullException>(() => TypeName.Parse(null));
			// Nothing may follow a by-ref marker.
			var afterByRef = Assert.Throws<ArgumentException>(() => TypeName.Parse("System.Int32&[]"));
			Assert.Equal("Invalid type name 'System.Int32&[]'", afterByRef.Message);
			// Unbalanced brackets fail before anything else is parsed.
			Assert.Throws<ArgumentException>(() => TypeName.Parse("Sample.List`1[[System.Int32]"));
			Assert.Throws<ArgumentException>(() => TypeName.Parse("Sample.Widget]"));
			// Text after a suffix is refused rather than parsed forever.
			var afterArray = Assert.Throws<AggregateException>(() => Task.Run(() => TypeName.Parse("System.Int32[]x")).Wait(TimeSpan.FromSeconds(10)));
			Assert.IsType<ArgumentException>(afterArray.InnerException);
		}

		[Fact]
		public void ForComparisonIgnoresAssemblyNameCaseOnly()
		{
			TypeName upper = TypeName.Parse("Sample.Widget, Sample.LIB");
			TypeName lower = TypeName.Parse("Sample.Widget, sample.lib");
			const TypeNameOptions options = TypeNameOptions.IncludeNamespaceAndName | TypeNameOptions.IncludeAssembly;

			Assert.Equal("Sample.Widget, Sample.LIB", upper.ToDisplayString(SyntaxLanguage.Reflection, options));
			Assert.Equal("Sample.Widget, sample.lib", upper.ToDisplayString(SyntaxLanguage.Reflection, options | TypeNameOptions.ForComparison));
			Assert.True(upper.HasSameName(lower, options));
			Assert.False(upper.HasSameName(TypeName.Parse("Sample.widget, Sample.LIB"), options));
		}
	}
}
