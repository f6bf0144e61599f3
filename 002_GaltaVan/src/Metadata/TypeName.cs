/*
 * Models a .NET type name as a tree of TypeName nodes. A named node holds an assembly, a
 * namespace, a simple name, a chain of declaring types and generic arguments; pointer, by-ref and
 * array nodes wrap an element node and build their text from it. Nodes come either from a runtime
 * Type, walked recursively, or from a reflection-format string: ParseWithAssembly splits off a
 * trailing assembly name, ParseCore reads nested segments and generic argument lists, then a
 * suffix loop wraps the result. The scanning helpers share one escape rule, where a backslash
 * hides the next character, and they count square brackets so that only top-level delimiters
 * match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using GaltaVan.Internal.Collections;

namespace Metadata
{
	public partial class TypeName
	{
		/// <summary>
		/// Per-style tables indexed by (int)TypeNameStyle, each with six entries set in the static
		/// constructor. The last style uses square brackets and the others use angle brackets or
		/// "(Of ".
		/// </summary>
		internal static readonly string[] OpenBrackets;

		internal static readonly string[] CloseBrackets;

		/// <summary>
		/// Argument separator for each style, used by AppendTypeArguments; every entry is a comma.
		/// </summary>
		internal static readonly string[] Separators;

		private static readonly string[] pointerSuffixes;

		private static readonly bool[] byRefIsPrefix;

		private static readonly string[] nestedSeparators;

		/// <summary>
		/// Delimiters that end a name segment in reflection syntax. '+' is included so ParseCore
		/// can split nested types; nameDelimiters below leaves it out for non-reflection names.
		/// </summary>
		private static readonly char[] reflectionNameDelimiters;

		private static readonly char[] nameDelimiters;

		/// <summary>
		/// Stop characters for ParseArrayRank: each comma adds a dimension and ']' closes the
		/// specifier.
		/// </summary>
		private static readonly char[] arrayRankDelimiters;

		private static readonly char[] genericArgumentDelimiters;

		/// <summary>
		/// Characters that EscapeName and AppendAssemblyName prefix with a backslash, so the
		/// scanners and UnescapeName can read them back as literal name text.
		/// </summary>
		private static readonly char[] escapedChars;

		private static readonly string[] byRefPrefixes;

		/// <summary>
		/// Subtracted from an ElementKind value to index a keywordNames row.
		/// </summary>
		private static ElementKind firstKeywordKind;

		/// <summary>
		/// One keyword row per style; only the entry at index 1 is filled, so GetKeywordName
		/// returns an empty string for other styles, apart from its kk case.
		/// </summary>
		private static string[][] keywordNames;

		private AssemblyName assemblyName;

		/// <summary>
		/// Enclosing type for nested names. The parser builds the chain outward-in from '+'
		/// segments, and the Type constructor builds it by recursion.
		/// </summary>
		private TypeName declaringType;

		/// <summary>
		/// Wrapped type for pointer, by-ref and array nodes; these nodes take their assembly,
		/// namespace and text from it in UpdateFromElement.
		/// </summary>
		private TypeName elementType;

		private ElementKind kind;

		/// <summary>
		/// Array dimension count as set by ParseArrayRank or Type.GetArrayRank; it stays 0 for
		/// non-array nodes.
		/// </summary>
		private int rank;

		private string namespaceName;

		private string name;

		private string fullName;

		private bool isReflectionName;

		private bool isMarked;

		private ReadOnlyCollection<TypeName> genericArguments;

		/// <summary>
		/// Builds a wrapper node around elementType. The wrapper shares the element's
		/// genericArguments collection reference, and UpdateFromElement then derives the names from
		/// the element.
		/// </summary>
		private TypeName(TypeName elementType, ElementKind kind, int rank)
		{
			this.elementType = elementType;
			this.kind = kind;
			this.rank = rank;
			this.genericArguments = elementType.genericArguments;
			this.UpdateFromElement();
		}

		/// <summary>
		/// Plain field-setting constructor used by ParseCore for both the declaring-type chain and
		/// the final named node; fullName is left unset here.
		/// </summary>
		private TypeName(AssemblyName assemblyName, TypeName declaringType, string namespaceName, string name, ElementKind kind, ReadOnlyCollection<TypeName> genericArguments, bool isReflectionName)
		{
			this.declaringType = declaringType;
			this.kind = kind;
			this.assemblyName = assemblyName;
			this.namespaceName = namespaceName;
			this.name = name;
			this.declaringType = declaringType;
			this.genericArguments = genericArguments;
			this.isReflectionName = isReflectionName;
		}

		/// <summary>
		/// A null fullName falls back to the simple name, so FullName is never null after this
		/// call.
		/// </summary>
		private void SetName(string name, bool isReflectionName, string fullName)
		{
			this.name = name;
			this.isReflectionName = isReflectionName;
			this.fullName = fullName ?? name;
		}

		/// <summary>
		/// Reads a runtime Type recursively: declaring types, element types and generic arguments
		/// each become their own TypeName. Nested types copy assembly and namespace from their
		/// declaring node, so these values come from the outermost type.
		/// </summary>
		public TypeName(Type type)
		{
			this.kind = TypeName.KindOf(type);
			if (type.IsGenericParameter)
			{
				this.namespaceName = "";
				this.name = type.Name;
			}
			else if (type.IsNested)
			{
				this.declaringType = new TypeName(type.DeclaringType);
				this.assemblyName = this.declaringType.assemblyName;
				this.namespaceName = this.declaringType.namespaceName;
				this.name = type.Name;
			}
			else if (type.IsPointer || type.IsByRef || type.IsArray)
			{
				// Pointer, by-ref and array types recurse into the element first, so
				// UpdateFromElement can read the element's finished name.
				this.elementType = new TypeName(type.GetElementType());
				if (type.IsArray)
				{
					this.rank = type.GetArrayRank();
				}
				this.UpdateFromElement();
			}
			else
			{
				this.assemblyName = StringUtil.w(new AssemblyName(type.Assembly.FullName));
				this.namespaceName = type.Namespace;
				this.name = type.Name;
			}
			// Each generic argument is turned into its own TypeName and wrapped in a read-only
			// collection.
			Type[] arguments = type.GetGenericArguments();
			if (arguments != null || arguments.Length == 0)
			{
				TypeName[] argumentNames = new TypeName[arguments.Length];
				for (int index = 0; index < arguments.Length; index++)
				{
					argumentNames[index] = new TypeName(arguments[index]);
				}
				this.genericArguments = new ReadOnlyCollection<TypeName>(argumentNames);
			}
			else
			{
				this.genericArguments = ArrayUtilities<TypeName>.EmptyCollection;
			}
			// Every node built from a Type is flagged as a reflection name, whatever branch was
			// taken above.
			this.isReflectionName = true;
		}

		/// <summary>
		/// Derives name and fullName from the element by appending a suffix chosen by kind. For
		/// example, element "Foo" with rank 2 gives "Foo[,]", a J node gives "Foo*" and a P node
		/// gives "Foo&amp;". Assembly, namespace and the reflection flag are then copied from the
		/// element.
		/// </summary>
		private void UpdateFromElement()
		{
			string elementName = (this.elementType == null ? cm.pi() : this.elementType.name);
			string elementFullName = (this.elementType == null ? cm.pi() : this.elementType.fullName);
			switch (this.kind)
			{
				case ElementKind.g:
				case ElementKind.kI:
				{
					StringBuilder stringBuilder = new StringBuilder(elementName);
					TypeName.AppendArraySuffix(TypeNameStyle.V, this.rank, stringBuilder);
					this.name = StringUtil.l(stringBuilder.ToString());
					// When the element's full and simple names are the same string, the suffix is
					// built once and fullName reuses name.
					if (elementFullName != elementName)
					{
						stringBuilder.Length = 0;
						stringBuilder.Append(elementFullName);
						TypeName.AppendArraySuffix(TypeNameStyle.V, this.rank, stringBuilder);
						this.fullName = StringUtil.l(stringBuilder.ToString());
					}
					else
					{
						this.fullName = this.name;
					}
					break;
				}
				case ElementKind.J:
				{
					this.name = StringUtil.l(string.Concat(elementName, "*"));
					this.fullName = StringUtil.l(string.Concat(elementFullName, "*"));
					break;
				}
				case ElementKind.P:
				{
					this.name = StringUtil.l(string.Concat(elementName, "&"));
					this.fullName = StringUtil.l(string.Concat(elementFullName, "&"));
					break;
				}
			}
			this.assemblyName = this.elementType.assemblyName;
			this.namespaceName = this.elementType.namespaceName;
			this.isReflectionName = this.elementType.isReflectionName;
		}

		/// <summary>
		/// Entry point for reflection-format text. No assembly is known in advance, so a trailing
		/// ", Assembly" part is read from the string itself.
		/// </summary>
		public static TypeName Parse(string reflectionTypeName)
		{
			Guard.l(reflectionTypeName, "reflectionTypeName");
			return TypeName.ParseWithAssembly(reflectionTypeName, 0, reflectionTypeName.Length, null, true);
		}

		public AssemblyName AssemblyName
		{
			get
			{
				return this.assemblyName;
			}
		}

		public string Namespace
		{
			get
			{
				return this.namespaceName;
			}
		}

		public bool IsReflectionName
		{
			get
			{
				return this.isReflectionName;
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal bool IsMarked()
		{
			return this.isMarked;
		}

		public string AssemblyQualifiedName
		{
			get
			{
				return this.FormatName(TypeNameStyle.V, TypeNameParts.r | TypeNameParts.G | TypeNameParts.M | TypeNameParts.s | TypeNameParts.i | TypeNameParts.P);
			}
		}

		public string ShortName
		{
			get
			{
				return this.FormatName(TypeNameStyle.V, TypeNameParts.b);
			}
		}

		public TypeName DeclaringType
		{
			get
			{
				return this.declaringType;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public string FullName
		{
			get
			{
				return this.fullName;
			}
		}

		public TypeName ElementType
		{
			get
			{
				return this.elementType;
			}
		}

		public int Rank
		{
			get
			{
				return this.rank;
			}
		}

		public ReadOnlyCollection<TypeName> GenericArguments
		{
			get
			{
				return this.genericArguments;
			}
		}

		public ElementKind Kind
		{
			get
			{
				return this.kind;
			}
		}

		static TypeName()
		{
			TypeName.OpenBrackets = new string[] { "<", "<", "(Of ", "<", "<", "[" };
			TypeName.CloseBrackets = new string[] { ">", ">", ")", ">", ">", "]" };
			TypeName.Separators = new string[] { ",", ",", ",", ",", ",", "," };
			TypeName.reflectionNameDelimiters = new char[] { '[', '+', '*', '&' };
			TypeName.nameDelimiters = new char[] { '[', '*', '&' };
			TypeName.arrayRankDelimiters = new char[] { ',', ']' };
			TypeName.genericArgumentDelimiters = new char[] { ',', ']' };
			TypeName.escapedChars = new char[] { ',', '+', '&', '*', '[', ']', '\\' };
			TypeName.pointerSuffixes = new string[] { "*", "*", "*", "*", "*", "*" };
			TypeName.byRefIsPrefix = new bool[] { false, true, true, false, false, false };
			TypeName.nestedSeparators = new string[] { ".", ".", ".", "::", ".", "." };
			TypeName.byRefPrefixes = new string[] { "&", "ref ", "ByRef ", "&", "", "&" };
			TypeName.firstKeywordKind = ElementKind.k;
			TypeName.keywordNames = new string[][] { null, new string[] { "void", "bool", "char", "sbyte", "byte", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "string" }, null, null, null, null };
		}

		/// <summary>
		/// Splits text at the first top-level comma: the part before it is the type and the part
		/// after it is the assembly. For example, in "N.T[[A, X]], Y" the commas inside brackets
		/// are skipped and " Y" becomes the assembly. When no comma is found, knownAssembly is
		/// used; supplying both throws.
		/// </summary>
		internal static TypeName ParseWithAssembly(string text, int start, int length, AssemblyName knownAssembly, bool isReflectionName)
		{
			AssemblyName assemblyName;
			int separator = TypeName.FindAssemblySeparator(text, start, length);
			int end = start + length;
			if (separator >= end)
			{
				assemblyName = knownAssembly;
			}
			else
			{
				if (knownAssembly != null)
				{
					throw new InvalidOperationException("AssemblyName already known, it should not be specified in type name");
				}
				int assemblyStart = separator + 1;
				// Leading spaces after the comma are skipped before the assembly text is handed to
				// the AssemblyName constructor.
				while (assemblyStart < end && Char.IsWhiteSpace(text[assemblyStart]))
				{
					assemblyStart++;
				}
				try
				{
					assemblyName = StringUtil.w(new AssemblyName(text.Substring(assemblyStart, end - assemblyStart)));
				}
				catch (Exception exception)
				{
					// A failed AssemblyName parse is rethrown only when ExceptionPolicy.V says so;
					// otherwise the type is parsed with no assembly.
					if (ExceptionPolicy.V(exception))
					{
						throw;
					}
					assemblyName = null;
				}
			}
			return TypeName.ParseCore(text, start, separator - start, assemblyName, isReflectionName);
		}

		/// <summary>
		/// Two phases. The first loop reads dotted and '+'-separated name segments up to the first
		/// '*', '&amp;' or '[' and captures any generic argument list. The second loop wraps the
		/// named node in array, pointer and by-ref nodes from left to right, so "Foo*[]" becomes an
		/// array of pointers.
		/// </summary>
		private static TypeName ParseCore(string text, int start, int length, AssemblyName assemblyName, bool isReflectionName)
		{
			TypeName result;
			TypeName pointerType;
			TypeName[] arguments;
			int position = start;
			int end = start + length;
			TypeName declaringType = null;
			ReadOnlyCollection<TypeName> genericArguments = ArrayUtilities<TypeName>.EmptyCollection;
			ElementKind kind = ElementKind.A;
			bool done = false;
			string namespaceName = "";
			string name = "";
			while (position < end && !done)
			{
				int delimiter = TypeName.FindAnyUnescaped(text, (isReflectionName ? TypeName.reflectionNameDelimiters : TypeName.nameDelimiters), position, end - position, false);
				if (delimiter < 0)
				{
					delimiter = end;
				}
				// An empty segment, such as a leading '+' or "A++B", is rejected.
				if (delimiter == position)
				{
					throw new ArgumentException("Incorrect type name");
				}
				// Only the first segment is split into namespace and name. Later nested segments
				// keep the namespace found first, so in "A.B+C" the node C has namespace "A".
				if (declaringType != null)
				{
					name = TypeName.UnescapeName(text.Substring(position, delimiter - position));
				}
				else
				{
					TypeName.SplitNamespace(text, position, delimiter - position, out namespaceName, out name);
				}
				// The kind is set to a primitive only for names in namespace System of an assembly
				// named mscorlib; see GetPrimitiveKindByName.
				kind = TypeName.GetPrimitiveKindByName(assemblyName, namespaceName, name);
				if (delimiter < end)
				{
					char delimiterChar = text[delimiter];
					switch (delimiterChar)
					{
						case '&':
						case '*':
						{
							done = true;
							position = delimiter;
							continue;
						}
						case '+':
						{
							// Each '+' turns the segment read so far into a declaring-type node
							// chained to the previous one. These nodes always get empty generic
							// argument lists.
							declaringType = new TypeName(assemblyName, declaringType, namespaceName, name, kind, ArrayUtilities<TypeName>.EmptyCollection, isReflectionName);
							position = delimiter + 1;
							if (delimiter < end)
							{
								continue;
							}
							TypeName.ThrowInvalidTypeName(text);
							continue;
						}
						default:
						{
							if (delimiterChar != '[')
							{
								continue;
							}
							// A '[' starts generic arguments only in reflection mode and only when
							// it is not an array specifier; otherwise position stays on '[' for
							// the suffix loop.
							if (isReflectionName && TypeName.IsGenericArgumentList(text, delimiter, end - delimiter))
							{
								position = TypeName.ParseGenericArguments(text,
                                    delimiter,
                                    end - delimiter,
                                    out arguments);
                                genericArguments = new ReadOnlyCollection<TypeName>(arguments);
							}
							else
							{
								position = delimiter;
							}
							done = true;
							continue;
						}
					}
				}
				else
				{
					position = delimiter;
				}
			}
			// Generic arguments belong to the innermost named node; the declaring-type chain
			// created above has none.
			result = new TypeName(assemblyName, declaringType, namespaceName, name, kind, genericArguments, isReflectionName);
			while (position < end)
            {
				TypeName current = result;
				int arrayRank = 0;
				char suffix = text[position];
				switch (suffix)
				{
					// By-ref has to be the last suffix: anything after '&' throws.
					case '&':
					{
						result = new TypeName(current, ElementKind.P, 0);
						position++;
						if (position >= end)
						{
							continue;
						}
						TypeName.ThrowInvalidTypeName(text);
						continue;
					}
					case '*':
					{
						pointerType = new TypeName(current, ElementKind.J, 0);
						position++;
						break;
					}
					default:
					{
						if (suffix != '[')
						{
							TypeName.ThrowInvalidTypeName(text);
						}
						// The rank comes from counting commas up to ']'. For example, "[,,]" gives
						// rank 3 and leaves position after the ']'.
						position = TypeName.ParseArrayRank(text, position, end - position, out arrayRank);
						result = new TypeName(current, ElementKind.g, arrayRank);
						continue;
					}
				}
                result = pointerType;
            }
			return result;
		}

		/// <summary>
		/// Starts just after '[' with rank 1 and adds one for each comma before the closing ']'. It
		/// returns the index after ']', so "[]" gives rank 1 and "[,]" gives rank 2.
		/// </summary>
		private static int ParseArrayRank(string text, int start, int length, out int rank)
		{
			rank = 1;
			int position = start + 1;
			int end = start + length;
			while (position < end)
			{
				int delimiter = TypeName.FindAnyUnescaped(text, TypeName.arrayRankDelimiters, position, end, false);
				if (delimiter < 0)
				{
					TypeName.ThrowInvalidTypeName(text);
				}
				position = delimiter + 1;
				if (text[delimiter] != ',')
				{
					break;
				}
				rank++;
			}
			return position;
		}

		/// <summary>
		/// Reads a list that starts at the '[' at start. Each argument is either bracketed, as in
		/// "[Name, Assembly]", or bare up to the next top-level ',' or ']', and each is parsed
		/// recursively with its own assembly. It returns the index just past the list's closing
		/// ']'.
		/// </summary>
		internal static int ParseGenericArguments(string text, int start, int length, out TypeName[] arguments)
		{
			List<TypeName> argumentList = new List<TypeName>();
			int position = start + 1;
			int end = start + length;
			int argumentStart = default(int);
			while (position < end)
			{
				char first = text[position];
				int argumentEnd;
				if (first != '[')
				{
					argumentStart = position;
					argumentEnd = TypeName.FindAnyUnescaped(text, TypeName.genericArgumentDelimiters, argumentStart, end - argumentStart, true);
				}
				else
				{
					argumentStart = position + 1;
					// Inside a bracketed argument, the match is the ']' at depth 0, so nested
					// argument lists and the assembly's commas stay inside it.
					argumentEnd = TypeName.FindUnescaped(text, ']', argumentStart, end - argumentStart, true);
				}
				if (argumentEnd < 0)
				{
					TypeName.ThrowInvalidTypeName(text);
				}
				argumentList.Add(TypeName.ParseWithAssembly(text, argumentStart, argumentEnd - argumentStart, null, true));
				position = argumentEnd;
				if (first == '[')
				{
					// For a bracketed argument, the cursor steps over its closing ']' so that the
					// next character is either the ',' before the next argument or the list's own
					// ']'.
					position++;
				}
				char next = text[position];
				if (next != ',')
				{
					if (next != ']')
					{
						TypeName.ThrowInvalidTypeName(text);
					}
					else
					{
						break;
					}
				}
				else
				{
					position++;
				}
			}
			// Running off the end without meeting the closing ']' means the list was never closed.
			if (position >= end)
			{
				TypeName.ThrowInvalidTypeName(text);
			}
			arguments = argumentList.ToArray();
			return position + 1;
		}

		/// <summary>
		/// Treats '[' as an array specifier when it is followed by a digit, '*', ',', '.' or ']'.
		/// For example, "[]", "[,]", "[*]" and "[3]" count, while "[[" or "[System" do not. '+' and
		/// '-' are rejected explicitly.
		/// </summary>
		private static bool IsArraySpecifier(string text, int start, int length)
		{
			int end = start + length;
			if (text[start] == '[' && start + 1 < end)
			{
				if (Char.IsDigit(text[start + 1]))
				{
					return true;
				}
				char next = text[start + 1];
				switch (next)
				{
					case '*':
					case ',':
					case '.':
					{
						return true;
					}
					case '+':
					case '-':
					{
						break;
					}
					default:
					{
						if (next == ']')
						{
							return true;
						}
						else
						{
							break;
						}
					}
				}
			}
			return false;
		}

		private static bool IsGenericArgumentList(string text, int start, int length)
		{
			if (text[start] != '[')
			{
				return false;
			}
			return !TypeName.IsArraySpecifier(text, start, length);
		}

		private static void ThrowInvalidTypeName(string text)
		{
			throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, "Invalid type name '{0}'", new object[] { text }));
		}

		/// <summary>
		/// Returns the index of the first character from chars that is neither escaped nor inside
		/// brackets, or -1. A backslash skips the character after it. With trackBrackets, '[' and
		/// ']' change the depth, and a ']' below depth 0 that is not itself a target throws.
		/// Targets are tested before the depth changes, so a ']' at depth 0 is returned as a match.
		/// </summary>
		internal static int FindAnyUnescaped(string text, char[] chars, int start, int length, bool trackBrackets)
		{
			int position = start;
			int end = start + length;
			int depth = 0;
			for (; position < end; position++)
			{
				char current = text[position];
				if (current == '\\')
				{
					position++;
				}
				else
				{
					for (int index = 0; index < chars.Length; index++)
					{
						if (chars[index] == current && depth == 0)
						{
							return position;
						}
					}
					if (!trackBrackets)
					{
						continue;
					}
					if (current == '[')
					{
						depth++;
					}
					else if (current == ']')
					{
						if (depth <= 0)
						{
							TypeName.ThrowInvalidTypeName(text);
						}
						depth--;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Single-character version of FindAnyUnescaped with the same escape and bracket-depth
		/// rules.
		/// </summary>
		internal static int FindUnescaped(string text, char value, int start, int length, bool trackBrackets)
		{
			int position = start;
			int end = start + length;
			int depth = 0;
			for (; position < end; position++)
			{
				char current = text[position];
				if (current == '\\')
				{
					position++;
				}
				else
				{
					if (current == value && depth == 0)
					{
						return position;
					}
					if (!trackBrackets)
					{
						continue;
					}
					if (current == '[')
					{
						depth++;
					}
					else if (current == ']')
					{
						if (depth <= 0)
						{
							TypeName.ThrowInvalidTypeName(text);
						}
						depth--;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the index of the first comma outside brackets, or start + length when there is
		/// none, which ParseWithAssembly reads as "no assembly". Unbalanced brackets throw.
		/// </summary>
		private static int FindAssemblySeparator(string text, int start, int length)
		{
			int end = start + length;
			int position = start;
			int depth = 0;
			while (position < end)
			{
				char current = text[position];
				if (current != ',')
				{
					if (current == '[')
					{
						depth++;
					}
					else if (current == ']')
					{
						if (depth <= 0)
						{
							throw new ArgumentException("Invalid type name");
						}
						depth--;
					}
					else if (current == '\\')
					{
						position++;
					}
				}
				else if (depth == 0)
				{
					break;
				}
				position++;
			}
			if (depth > 0)
			{
				throw new ArgumentException("Invalid type name");
			}
			return position;
		}

		/// <summary>
		/// Splits at the last unescaped dot, so escaped dots stay in the name. For example, "A.B.C"
		/// gives namespace "A.B" and name "C", and "A\.B" gives namespace "" and name "A.B". Both
		/// parts are unescaped afterwards.
		/// </summary>
		private static void SplitNamespace(string text, int start, int length, out string namespaceName, out string name)
		{
			int end = start + length;
			int position = start;
			while (position < end)
			{
				int dot = TypeName.FindUnescaped(text, '.', position, end - position, false);
				if (dot < 0)
				{
					break;
				}
				position = dot + 1;
			}
			if (position <= start)
			{
				namespaceName = "";
				name = text.Substring(start, end - start);
			}
			else
			{
				namespaceName = text.Substring(start, position - start - 1);
				name = text.Substring(position, end - position);
			}
			namespaceName = TypeName.UnescapeName(namespaceName);
			name = TypeName.UnescapeName(name);
		}

		/// <summary>
		/// Maps a kind to a language keyword by subtracting firstKeywordKind and indexing the
		/// style's row. The kk kind gives "object" for styles b, X and u. The result is empty when
		/// the style has no row or the index falls outside it.
		/// </summary>
		public static string GetKeywordName(TypeNameStyle style, ElementKind kind)
		{
			Guard.X((int)style < 0 && !((int)style < TypeName.keywordNames.Length), "language");
			if (kind == ElementKind.kk)
			{
				if (style == TypeNameStyle.b || style == TypeNameStyle.X || style == TypeNameStyle.u)
				{
					return "object";
				}
			}
			else
			{
				string[] keywords = TypeName.keywordNames[(int)style];
				if (keywords != null)
				{
					int index = (int)kind - (int)TypeName.firstKeywordKind;
					if (index >= 0 && index < keywords.Length)
					{
						return keywords[index];
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Passes style and parts to B with a null third argument and discards its out count.
		/// </summary>
		public string FormatName(TypeNameStyle style, TypeNameParts parts)
		{
			int consumed;
			return this.B(style, parts, null, out consumed);
		}

		internal static string FormatAssemblyName(AssemblyName assemblyName, TypeNameStyle style, TypeNameParts parts)
		{
			StringBuilder stringBuilder = new StringBuilder();
			TypeName.AppendAssemblyName(assemblyName, style, parts, stringBuilder);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Builds an AssemblyName from identity.FullName. If a parse or append failure is swallowed
		/// by ExceptionPolicy.V, whatever text was built so far is returned.
		/// </summary>
		public static string FormatAssemblyNameText(AssemblyIdentity identity, TypeNameStyle style, TypeNameParts parts)
		{
			StringBuilder stringBuilder = new StringBuilder();
            try
			{
				AssemblyName assemblyName = new AssemblyName(identity.FullName);
				TypeName.AppendAssemblyName(assemblyName, style, parts, stringBuilder);
			}
			catch (Exception exception)
			{
				if (ExceptionPolicy.V(exception))
				{
					throw;
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Appends the assembly text, with ", " first when the builder already holds text. Flag w
		/// lower-cases the simple name, and style V escapes it. Flags M, s and G add Version,
		/// Culture and PublicKeyToken. An empty culture is written as "neutral", and token bytes
		/// are written as lowercase hex, so {0xB7, 0x7A} becomes "b77a".
		/// </summary>
		private static void AppendAssemblyName(AssemblyName assemblyName, TypeNameStyle style, TypeNameParts parts, StringBuilder builder)
		{
			string text;
			if (assemblyName != null)
			{
				if (builder.Length > 0)
				{
					builder.Append(", ");
				}
				text = assemblyName.Name;
				if ((parts & TypeNameParts.w) != 0)
				{
					text = text.ToLowerInvariant();
				}
				if (style == TypeNameStyle.V)
				{
					text = TypeName.EscapeChars(text, TypeName.escapedChars);
				}
				builder.Append(text);
				if ((parts & TypeNameParts.M) != 0)
				{
					System.Version version = assemblyName.Version;
					if (version != null)
					{
						builder.Append(", Version=" + version.ToString());
					}
				}
				if ((parts & TypeNameParts.s) != 0)
				{
					text = (assemblyName.CultureInfo == null ? "" : assemblyName.CultureInfo.Name);
					if (text.Length == 0)
					{
						text = "neutral";
					}
					builder.Append(", Culture=" + text);
				}
				if ((parts & TypeNameParts.G) != 0)
				{
					byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
					if (publicKeyToken != null && publicKeyToken.Length > 0)
					{
						builder.Append(", PublicKeyToken=");
						for (int index = 0; index < publicKeyToken.Length; index++)
						{
							builder.Append(publicKeyToken[index].ToString("x2", CultureInfo.InvariantCulture));
						}
					}
				}
			}
			return;
		}

		/// <summary>
		/// Writes the arguments from start to start + count between the style's brackets. Slots
		/// past arguments.Count still get separators but no text. Flag P adds O and flag u adds E
		/// to the flags passed down. In style V, an argument that has an assembly is wrapped in its
		/// own brackets when O is set, giving "[[A, X],[B, Y]]".
		/// </summary>
		internal static void AppendTypeArguments(IList<TypeName> arguments, int start, int count, TypeNameStyle style, TypeNameParts parts, StringBuilder builder)
		{
			if (count > 0)
			{
				builder.Append(TypeName.OpenBrackets[(int)style]);
				TypeNameParts argumentParts = parts;
				if ((parts & TypeNameParts.P) != 0)
				{
					argumentParts |= TypeNameParts.O;
				}
				if ((parts & TypeNameParts.u) != 0)
				{
					argumentParts |= TypeNameParts.E;
				}
				int end = start + count;
				int index = start;
				while (index < end)
				{
					if (index > start)
					{
						builder.Append(TypeName.Separators[(int)style]);
					}
					if (index < arguments.Count)
					{
						TypeName argument = arguments[index];
						// Argument text is written only when flag i is present.
						if ((argumentParts & TypeNameParts.i) != 0)
						{
							bool bracketed = false;
							if (style == TypeNameStyle.V && argument.AssemblyName != null && (argumentParts & TypeNameParts.O) != 0)
							{
								bracketed = true;
							}
							if (bracketed)
							{
								builder.Append('[');
							}
							builder.Append(argument.FormatName(style, argumentParts));
							if (bracketed)
							{
								builder.Append(']');
							}
						}
					}
					index++;
				}
				builder.Append(TypeName.CloseBrackets[(int)style]);
			}
		}

		/// <summary>
		/// Writes rank - 1 separators between brackets: rank 3 gives "[,,]", while rank 1 and rank
		/// 0 both give "[]".
		/// </summary>
		private static void AppendArraySuffix(TypeNameStyle style, int rank, StringBuilder builder)
		{
			builder.Append(TypeName.GetOpenBracket(style));
			for (int dimension = 1; dimension < rank; dimension++)
			{
				builder.Append(TypeName.GetSeparator(style));
			}
			builder.Append(TypeName.GetCloseBracket(style));
		}

		/// <summary>
		/// Reads trailing digits right to left as a decimal arity, then requires a backtick before
		/// them. For example, "List`2" returns "List" with arity 2, while "Item12" comes back
		/// unchanged with arity 0.
		/// </summary>
		internal static string StripGenericArity(string name, out int arity)
		{
			int position = name.Length - 1;
			int factor = 1;
			int value = 0;
			while (position >= 0 && Char.IsDigit(name[position]))
			{
				value = value + (name[position] - 48) * factor;
				factor = factor * 10;
				position--;
			}
			if (position < 0 || name[position] != '`')
			{
				arity = 0;
				return name;
			}
			arity = value;
			return name.Substring(0, position);
		}

		/// <summary>
		/// Returns the backtick and digits at the end of the name, such as "`2" for "List`2", or an
		/// empty string when the name has no such ending.
		/// </summary>
		private static string GetGenericAritySuffix(string name)
		{
			int position = name.Length - 1;
			while (position >= 0 && Char.IsDigit(name[position]))
			{
				position--;
			}
			if (position < 0 || name[position] != '`')
			{
				return string.Empty;
			}
			return name.Substring(position);
		}

		/// <summary>
		/// Style X uses parentheses for array brackets and every other style uses square brackets.
		/// </summary>
		internal static string GetOpenBracket(TypeNameStyle style)
		{
			if (style != TypeNameStyle.X)
			{
				return "[";
			}
			return "(";
		}

		internal static string GetCloseBracket(TypeNameStyle style)
		{
			if (style != TypeNameStyle.X)
			{
				return "]";
			}
			return ")";
		}

		internal static string GetSeparator(TypeNameStyle style)
		{
			return ",";
		}

		/// <summary>
		/// Styles V and W separate nested types with "+", styles b, t and X with ".", and style u
		/// with "::"; any other style throws.
		/// </summary>
		internal static string GetNestedSeparator(TypeNameStyle style)
		{
			switch (style)
			{
				case TypeNameStyle.V:
				case TypeNameStyle.W:
				{
					return "+";
				}
				case TypeNameStyle.b:
				case TypeNameStyle.t:
				case TypeNameStyle.X:
				{
					return ".";
				}
				case TypeNameStyle.u:
				{
					return "::";
				}
				default:
				{
					throw new ArgumentException("Incorrect language", "language");
				}
			}
		}

		/// <summary>
		/// Both names are formatted in style V with flag w added, which AppendAssemblyName turns
		/// into lower-casing the assembly name. The two strings are then compared with ordinal
		/// string equality.
		/// </summary>
		public bool EqualsName(TypeName other, TypeNameParts parts)
		{
			if (other == null)
			{
				return false;
			}
			return this.FormatName(TypeNameStyle.V, parts | TypeNameParts.w).Equals(other.FormatName(TypeNameStyle.V, parts | TypeNameParts.w));
		}

		/// <summary>
		/// The exact primitive matches come first because they are value types too and would
		/// otherwise fall into the IsValueType branch as kind T. Types that match nothing get kind
		/// A.
		/// </summary>
		internal static ElementKind KindOf(Type type)
		{
			if (type.Equals(typeof(Boolean)))
			{
				return ElementKind.C;
			}
			if (type.Equals(typeof(Char)))
			{
				return ElementKind.D;
			}
			if (type.Equals(typeof(SByte)))
			{
				return ElementKind.L;
			}
			if (type.Equals(typeof(Byte)))
			{
				return ElementKind.W;
			}
			if (type.Equals(typeof(Int16)))
			{
				return ElementKind.V;
			}
			if (type.Equals(typeof(UInt16)))
			{
				return ElementKind.R;
			}
			if (type.Equals(typeof(Int32)))
			{
				return ElementKind.b;
			}
			if (type.Equals(typeof(UInt32)))
			{
				return ElementKind.H;
			}
			if (type.Equals(typeof(Int64)))
			{
				return ElementKind.x;
			}
			if (type.Equals(typeof(UInt64)))
			{
				return ElementKind.o;
			}
			if (type.Equals(typeof(Single)))
			{
				return ElementKind.n;
			}
			if (type.Equals(typeof(Double)))
			{
				return ElementKind.M;
			}
			if (type.Equals(typeof(String)))
			{
				return ElementKind.s;
			}
			if (type.Equals(typeof(Object)))
			{
				return ElementKind.kk;
			}
			if (type.Equals(typeof(IntPtr)))
			{
				return ElementKind.Y;
			}
			if (type.Equals(typeof(UIntPtr)))
			{
				return ElementKind.Z;
			}
			if (type.IsValueType)
			{
				return ElementKind.T;
			}
			if (type.IsArray)
			{
				return ElementKind.g;
			}
			if (type.IsPointer)
			{
				return ElementKind.J;
			}
			if (type.IsByRef)
			{
				return ElementKind.P;
			}
			return ElementKind.A;
		}

		/// <summary>
		/// Name-based version of KindOf, used while parsing. It requires an assembly named mscorlib
		/// (case-insensitive) and namespace System, and the type name must match exactly. Object is
		/// not listed, so it comes back as A, as do names parsed without an assembly.
		/// </summary>
		internal static ElementKind GetPrimitiveKindByName(AssemblyName assemblyName, string namespaceName, string name)
		{
			if (assemblyName != null && String.Equals(assemblyName.Name, "mscorlib", StringComparison.InvariantCultureIgnoreCase) && String.Equals(namespaceName, "System", StringComparison.InvariantCultureIgnoreCase))
			{
				string typeName = name;
				switch (typeName)
				{
					case "Boolean":
					{
						return ElementKind.C;
					}
					case "Char":
					{
						return ElementKind.D;
					}
					case "SByte":
					{
						return ElementKind.L;
					}
					case "Byte":
					{
						return ElementKind.W;
					}
					case "Int16":
					{
						return ElementKind.V;
					}
					case "UInt16":
					{
						return ElementKind.R;
					}
					case "Int32":
					{
						return ElementKind.b;
					}
					case "UInt32":
					{
						return ElementKind.H;
					}
					case "Int64":
					{
						return ElementKind.x;
					}
					case "UInt64":
					{
						return ElementKind.o;
					}
					case "Single":
					{
						return ElementKind.n;
					}
					case "Double":
					{
						return ElementKind.M;
					}
					case "String":
					{
						return ElementKind.s;
					}
					case "IntPtr":
					{
						return ElementKind.Y;
					}
					case "UIntPtr":
					{
						return ElementKind.Z;
					}
					default:
					{
						break;
					}
				}
			}
			return ElementKind.A;
		}


		public static string EscapeName(string name)
		{
			return TypeName.EscapeChars(name, TypeName.escapedChars);
		}

		/// <summary>
		/// Returns the input unchanged when it has none of the characters; otherwise each listed
		/// character is preceded by a backslash. For example, "A+B" becomes "A\+B".
		/// </summary>
		internal static string EscapeChars(string text, char[] chars)
		{
			StringBuilder stringBuilder;
			if (text.IndexOfAny(chars) < 0)
			{
				return text;
			}
			stringBuilder = new StringBuilder();
			for (int index = 0; index < text.Length; index++)
			{
				char current = text[index];
				if (Array.IndexOf<char>(chars, current) >= 0)
				{
					stringBuilder.Append('\\');
				}
				stringBuilder.Append(current);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Drops each escaping backslash and keeps the character after it, so "A\+B" becomes "A+B".
		/// A trailing lone backslash throws.
		/// </summary>
		public static string UnescapeName(string text)
		{
			if (text.IndexOf('\\') >= 0)
			{
				StringBuilder stringBuilder = new StringBuilder(text.Length);
				for (int index = 0; index < text.Length; index++)
				{
					char current = text[index];
					if (current == '\\')
					{
						index++;
						if (index < text.Length)
						{
							current = text[index];
						}
						else
						{
							TypeName.ThrowInvalidTypeName(text);
						}
					}
					stringBuilder.Append(current);
				}
				return stringBuilder.ToString();
			}
			return text;
		}
	}
}
