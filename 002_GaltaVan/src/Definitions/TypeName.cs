/*
 * Models a .NET type name as a tree of nodes and converts between three forms: runtime System.Type
 * objects, reflection-syntax strings, and display text for several syntax languages. Parse splits
 * off a top-level assembly part, then ParseTypeNameCore reads namespace, nested and
 * generic-argument segments into one named node and wraps it in an extra node for each '&', '*' or
 * array suffix, whose names InitializeFromElementType derives from the element. ToDisplayString
 * drives FormatName, which recurses through element types, declaring types and generic arguments,
 * passing a nested type's argument list down its declaring chain and counting how many arguments
 * each level uses. Per-language strings come from static tables indexed by the SyntaxLanguage
 * value, and backslash escaping keeps the parsed and formatted reflection forms in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using GaltaVan.Metadata;
using CorElementType = GaltaVan.Metadata.Managed.CorElementType;
using TypeNameOptions = GaltaVan.Metadata.Managed.TypeNameOptions;

namespace Metadata
{
    /// <summary>
    /// Each instance is either a named node, with namespace, simple name, an optional declaring
    /// type and generic arguments, or a wrapper whose elementType points at the target of an array,
    /// pointer or byref; a wrapper takes its assembly, namespace and resolved state from that
    /// element.
    /// </summary>
    public class TypeName
    {
        /// <summary>
        /// Builds a named node from parts the parser has already split out; elementType and rank
        /// stay unset, so FormatName takes the namespace-and-name path for it, and declaring, when
        /// not null, is the enclosing type of a nested name.
        /// </summary>
        private TypeName(AssemblyName assembly, TypeName declaring, String namespaceText, String typeName, CorElementType typeKind, ReadOnlyCollection<TypeName> arguments,
            Boolean resolved)
        {
            declaringType = declaring;
            kind = typeKind;
            assemblyName = assembly;
            namespaceName = namespaceText;
            name = typeName;
            declaringType = declaring;
            genericArguments = arguments;
            isResolved = resolved;
        }


        /// <summary>
        /// Builds an array, pointer or byref wrapper around element, with rank set to the array
        /// rank or 0 for the other kinds; the element must already be complete because every name
        /// and state field is then derived from it.
        /// </summary>
        private TypeName(TypeName element, CorElementType typeKind, int arrayRank)
        {
            elementType = element;
            kind = typeKind;
            rank = arrayRank;
            // The element's argument list is shared rather than replaced by an empty one, so an
            // array of a generic type reports the same GenericArguments as its element.
            genericArguments = element.genericArguments;
            InitializeFromElementType();
        }

        /// <summary>
        /// When no escaped form is given the plain name serves as the escaped one, so EscapedName
        /// ends up non-null on this path as long as typeName is.
        /// </summary>
        private void SetName(String typeName, Boolean resolved, String escaped)
        {
            name = typeName;
            isResolved = resolved;
            escapedName = escaped ?? typeName;
        }

        /// <summary>
        /// Builds a resolved name from a runtime Type, recursing into declaring types, element
        /// types and generic arguments so the tree mirrors the Type. GetTypeKind runs first, so
        /// primitive types get their specific kind and other types get VALUETYPE, ARRAY, PTR, BYREF
        /// or CLASS.
        /// </summary>
        public TypeName(Type type)
        {
            kind = GetTypeKind(type);
            // Generic parameters get an empty namespace and no assembly, so formatting shows only
            // the parameter's own name, such as T.
            if (type.IsGenericParameter)
            {
                namespaceName = "";
                name = type.Name;
            }
            else if (type.IsNested)
            {
                // The declaring type is built recursively, so a type nested two levels deep yields
                // a chain of two declaring names; the nested node copies assembly and namespace
                // from that chain and keeps only its own simple name.
                declaringType = new TypeName(type.DeclaringType);
                assemblyName = declaringType.assemblyName;
                namespaceName = declaringType.namespaceName;
                name = type.Name;
            }
            else if (type.IsPointer || type.IsByRef || type.IsArray)
            {
                // Only arrays take a rank from GetArrayRank; pointers and byrefs keep 0.
                // GetTypeKind has already labelled every array as ARRAY, so a single-dimension
                // array is not recorded as SZARRAY on this path.
                elementType = new TypeName(type.GetElementType());
                if (type.IsArray)
                {
                    rank = type.GetArrayRank();
                }
                InitializeFromElementType();
            }
            else
            {
                // Only top-level, non-parameter, non-element types take an assembly directly from
                // the Type; nested types copy it from their declaring chain and element kinds from
                // their element.
                assemblyName = NameHelper.InternAssemblyName(new AssemblyName(type.Assembly.FullName));
                namespaceName = type.Namespace;
                name = type.Name;
            }

            Type[] arguments = type.GetGenericArguments();
            if (arguments != null || arguments.Length == 0)
            {
                // Each generic argument goes through this same constructor, so arguments that are
                // themselves generic, nested or arrays are expanded recursively;
                // Dictionary<String, List<Int32>> yields two argument nodes, the second holding
                // one more.
                TypeName[] argumentNames = new TypeName[arguments.Length];
                for (int index = 0; index < arguments.Length; index++)
                {
                    argumentNames[index] = new TypeName(arguments[index]);
                }
                genericArguments = new ReadOnlyCollection<TypeName>(argumentNames);
            }
            else
            {
                genericArguments = GaltaVan.Collections.ArrayUtilities<TypeName>.EmptyCollection;
            }
            // Names built from a Type are marked resolved, which later enables arity stripping and
            // generic-argument output in FormatName.
            isResolved = true;
        }

        /// <summary>
        /// Derives a wrapper's name by appending the suffix for its kind, always in Reflection
        /// syntax: element name Int32 gives Int32[,] for a rank-2 array, Int32* for PTR and
        /// Int32&amp; for BYREF. Plain and escaped forms are built separately.
        /// </summary>
        private void InitializeFromElementType()
        {
            String elementName = elementType != null ? elementType.name : StringHelper.UnknownText();
            String elementEscapedName = elementType != null ? elementType.escapedName : StringHelper.UnknownText();

            switch (kind)
            {
                case CorElementType.ARRAY:
                case CorElementType.SZARRAY:
                    var builder = new StringBuilder(elementName);
                    AppendArraySuffix(SyntaxLanguage.Reflection, rank, builder);
                    name = NameHelper.InternName(builder.ToString());
                    // The escaped array name is rebuilt only when the element's escaped form
                    // differs from its plain form; otherwise both fields hold the same string.
                    if (elementEscapedName != elementName)
                    {
                        builder.Length = 0;
                        builder.Append(elementEscapedName);
                        AppendArraySuffix(SyntaxLanguage.Reflection, rank, builder);
                        escapedName = NameHelper.InternName(builder.ToString());
                    }
                    else
                    {
                        escapedName = name;
                    }
                    break;
                case CorElementType.PTR:
                    name = NameHelper.InternName(elementName + "*");
                    escapedName = NameHelper.InternName(elementEscapedName + "*");
                    break;
                case CorElementType.BYREF:
                    name = NameHelper.InternName(elementName + "&");
                    escapedName = NameHelper.InternName(elementEscapedName + "&");
                    break;
            }
            // Because wrappers copy the element's assembly and namespace, an array or pointer of a
            // type formats with that type's namespace and assembly.
            assemblyName = elementType.assemblyName;
            namespaceName = elementType.namespaceName;
            isResolved = elementType.isResolved;
        }


        /// <summary>
        /// Parses a reflection-syntax name such as
        /// System.Collections.Generic.List`1[System.Int32][], mscorlib. The text is treated as
        /// resolved, so '+' separates nested types and a bracket after a name may open a generic
        /// argument list; malformed input throws ArgumentException.
        /// </summary>
        public static TypeName Parse(String reflectionTypeName)
        {
            Guard.NotNull(reflectionTypeName, "reflectionTypeName");
            return ParseTypeName(reflectionTypeName, 0, reflectionTypeName.Length, null, true);
        }

        public AssemblyName AssemblyName
        {
            get
            {
                return assemblyName;
            }
        }

        public String Namespace
        {
            get
            {
                return namespaceName;
            }
        }

        public String Name
        {
            get
            {
                return name;
            }
        }

        public String EscapedName
        {
            get
            {
                return escapedName;
            }
        }

        public bool IsResolved
        {
            get
            {
                return isResolved;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal bool IsMarked()
        {
            return isMarked;
        }

        /// <summary>
        /// Formats in Reflection syntax; IncludeInternalAssemblies makes each generic argument
        /// carry its own assembly, which AppendGenericArguments then wraps in brackets.
        /// </summary>
        public String AssemblyQualifiedName
        {
            get
            {
                return ToDisplayString(SyntaxLanguage.Reflection, TypeNameOptions.IncludeNamespaceAndName | TypeNameOptions.IncludePublicKey | TypeNameOptions.IncludeVersion | TypeNameOptions.IncludeCulture | TypeNameOptions.IncludeGenericArguments | TypeNameOptions.IncludeInternalAssemblies);
            }
        }

        /// <summary>
        /// Formats in Reflection syntax with every bit combined in TypeNameOptions.All.
        /// </summary>
        public String FullName
        {
            get
            {
                return ToDisplayString(SyntaxLanguage.Reflection, TypeNameOptions.All);
            }
        }

        public TypeName DeclaringType
        {
            get
            {
                return declaringType;
            }
        }

        public TypeName ElementType
        {
            get
            {
                return elementType;
            }
        }

        public int Rank
        {
            get
            {
                return rank;
            }
        }

        public ReadOnlyCollection<TypeName> GenericArguments
        {
            get
            {
                return genericArguments;
            }
        }

        public CorElementType CorElementType
        {
            get
            {
                return kind;
            }
        }

        /// <summary>
        /// Splits text at the first comma outside brackets: the part before it is the type, the
        /// part after it the assembly. For "System.Int32, mscorlib" the separator is index 12, the
        /// type part is System.Int32 and the assembly part is mscorlib; without a top-level comma
        /// the assembly passed in is used.
        /// </summary>
        internal static TypeName ParseTypeName(String text, int start, int length, AssemblyName assembly, Boolean resolved)
        {
            int separator = FindAssemblySeparator(text, start, length);
            AssemblyName parsedAssembly = null;
            int end = start + length;
            if (separator < end)
            {
                // A caller that already supplies an assembly must pass type text without one;
                // finding an assembly part in that case throws InvalidOperationException.
                if (assembly != null)
                {
                    throw new InvalidOperationException("AssemblyName already known, it should not be specified in type name");
                }
                int assemblyStart = separator + 1;
                // Whitespace after the comma is skipped, so ", mscorlib" and ",mscorlib" give the
                // same assembly text.
                for (; assemblyStart < end && Char.IsWhiteSpace(text[assemblyStart]); assemblyStart++)
                {
                }
                try
                {
                    String assemblyText = text.Substring(assemblyStart, end - assemblyStart);
                    parsedAssembly = NameHelper.InternAssemblyName(new AssemblyName(assemblyText));
                }
                catch (Exception exception)
                {
                    // Non-critical failures to build the AssemblyName are swallowed and leave
                    // parsedAssembly null, so a malformed assembly part is dropped and the type
                    // part still parses without an assembly.
                    if (ExceptionHelper.IsCritical(exception))
                    {
                        throw;
                    }
                }
            }
            else
            {
                parsedAssembly = assembly;
            }
            // Only the text before the separator is passed on, so the core parser never sees the
            // assembly part.
            return ParseTypeNameCore(text, start, separator - start, parsedAssembly, resolved);
        }

        /// <summary>
        /// Reads the type part in two phases: the first loop reads name segments up to the first
        /// '&amp;', '*' or a bracket, building the declaring chain along the way; the second loop
        /// reads the remaining suffixes, each wrapping the node built so far.
        /// </summary>
        private static TypeName ParseTypeNameCore(String text, int start, int length, AssemblyName assembly, Boolean resolved)
        {
            int end = start + length;
            TypeName declaring = null;
            ReadOnlyCollection<TypeName> arguments = GaltaVan.Collections.ArrayUtilities<TypeName>.EmptyCollection;
            CorElementType typeKind = CorElementType.CLASS;
            Boolean done = false;
            String namespaceText = "";
            String typeName = "";

            int position = start;
            while (position < end && !done)
            {
                // For resolved names '+' also ends a segment and marks nesting; for unresolved
                // names '+' is left as part of the name.
                int stop = FindUnescapedChar(text, resolved ? NestedNameTerminators : NameTerminators, position, end - position, false);
                if (stop < 0)
                {
                    stop = end;
                }
                // An empty segment, as in a name that begins with '[' or contains "++", is
                // rejected.
                if (stop == position)
                {
                    throw new ArgumentException("Incorrect type name");
                }
                // Only the first segment is split into namespace and name; later nested segments
                // are whole simple names, and namespaceText keeps the outer type's value so nested
                // nodes share that namespace.
                if (declaring == null)
                {
                    SplitNamespace(text, position, stop - position, out namespaceText, out typeName);
                }
                else
                {
                    typeName = Unescape(text.Substring(position, stop - position));
                }
                // The kind is recomputed for each segment, so only the last segment's kind reaches
                // the final node; nested names are looked up with the outer namespace.
                typeKind = GetPrimitiveKind(assembly, namespaceText, typeName);
                if (stop < end)
                {
                    switch (text[stop])
                    {
                        case '+':
                            // The segment just read becomes a declaring node chained onto the
                            // previous one, with no generic arguments of its own. For
                            // "N.Outer+Inner" this builds Outer in namespace N, and Inner later
                            // gets Outer as its declaring type.
                            declaring = new TypeName(assembly, declaring, namespaceText, typeName, typeKind, GaltaVan.Collections.ArrayUtilities<TypeName>.EmptyCollection, resolved);
                            position = stop + 1;
                            if (stop < end)
                            {
                                break;
                            }
                            ThrowInvalidTypeName(text);
                            break;
                        case '&':
                        case '*':
                            // A pointer or byref marker ends the name; position stays on the
                            // marker so the suffix loop handles it.
                            done = true;
                            position = stop;
                            break;
                        case '[':
                            TypeName[] parsedArguments;
                            // Only resolved names may carry a generic argument list; otherwise the
                            // bracket is left for the suffix loop, where it is read as an array
                            // specifier.
                            if (resolved && IsGenericArgumentList(text, stop, end - stop))
                            {
                                position = ParseGenericArguments(text, stop, end - stop, out parsedArguments);
                                arguments = new ReadOnlyCollection<TypeName>(parsedArguments);
                            }
                            else
                            {
                                position = stop;
                            }
                            done = true;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    position = stop;
                }
            }
            // The node for the last segment carries the whole declaring chain and any parsed
            // generic arguments.
            var result = new TypeName(assembly, declaring, namespaceText, typeName, typeKind, arguments, resolved);
            // Each suffix wraps the previous result reading left to right, so "Int32[]*" becomes a
            // pointer whose element is an array of Int32.
            while (position < end)
            {
                var current = result;
                int arrayRank = 0;
                switch (text[position])
                {
                    case '&':
                        result = new TypeName(current, CorElementType.BYREF, 0);
                        position++;
                        // A byref must be the last suffix: if any text follows '&' the name is
                        // rejected, so "Int32&*" throws.
                        if (position >= end)
                        {
                            break;
                        }
                        ThrowInvalidTypeName(text);
                        break;
                    case '*':
                        result = new TypeName(current, CorElementType.PTR, 0);
                        position++;
                        break;
                    case '[':
                        // Suffix arrays are always built as CorElementType.ARRAY, even for rank 1, so
                        // parsed "[]" and "[*]" give Array rather than SzArray.
                        position = ParseArrayRank(text, position, end - position, out arrayRank);
                        result = new TypeName(current, CorElementType.ARRAY, arrayRank);
                        break;
                    default:
                        // Any other character after the name, such as a stray space, makes the
                        // name invalid.
                        ThrowInvalidTypeName(text);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Starts just after the '[' with rank 1 and adds one for each comma before the closing
        /// ']', returning the index just past it; "[]" and "[*]" give rank 1 and "[,,]" gives rank
        /// 3.
        /// </summary>
        private static int ParseArrayRank(String text, int start, int length, out int arrayRank)
        {
            arrayRank = 1;
            int position = start + 1;
            int end = start + length;
            while (position < end)
            {
                int found = FindUnescapedChar(text, ArrayRankTerminators, position, end, false);
                if (found < 0)
                {
                    ThrowInvalidTypeName(text);
                }
                position = found + 1;
                if (text[found] != ',')
                {
                    break;
                }
                arrayRank++;
            }
            return position;
        }

        /// <summary>
        /// Reads a generic argument list starting at its '[' and returns the index just past the
        /// matching ']'. "[[System.Int32, mscorlib],System.String]" gives two arguments, the first
        /// with its own assembly and the second without one.
        /// </summary>
        internal static int ParseGenericArguments(String text, int start, int length, out TypeName[] arguments)
        {
            var list = new List<TypeName>();
            int position = start + 1;
            int end = start + length;
            while (position < end)
            {
                char first = text[position];
                int argumentStart, argumentEnd;
                // A bracketed argument runs to its matching ']' and may contain its own assembly
                // part; a bare argument ends at the first comma or ']' outside nested brackets, so
                // an assembly-qualified argument must be bracketed.
                if (first == '[')
                {
                    argumentStart = position + 1;
                    argumentEnd = FindUnescapedCharInBrackets(text, ']', argumentStart, end - argumentStart, true);
                }
                else
                {
                    argumentStart = position;
                    argumentEnd = FindUnescapedChar(text, GenericArgumentTerminators, argumentStart, end - argumentStart, true);
                }
                if (argumentEnd < 0)
                {
                    ThrowInvalidTypeName(text);
                }
                // Each argument is parsed as a full resolved type name with no assembly supplied,
                // so only a bracketed argument can end up with its own assembly.
                list.Add(ParseTypeName(text, argumentStart, argumentEnd - argumentStart, null, true));
                position = argumentEnd;
                if (first == '[')
                {
                    position++;
                }
                char next = text[position];
                // After each argument only ',' (another argument follows) or ']' (the list ends)
                // is accepted.
                if (next == ',')
                {
                    position++;
                }
                else
                {
                    if (next == ']')
                    {
                        break;
                    }
                    ThrowInvalidTypeName(text);
                }
            }
            // Running out of text before the closing ']' makes the list invalid.
            if (position >= end)
            {
                ThrowInvalidTypeName(text);
            }
            arguments = list.ToArray();
            return position + 1;
        }

        /// <summary>
        /// Decides whether a bracket opens array bounds: '[' followed by a digit, '*', ',', '.' or
        /// ']' counts as an array, so "[]", "[,]" and "[*]" are arrays while "[System.Int32]" and
        /// "[[" are not.
        /// </summary>
        private static Boolean IsArraySpecifier(String text, int start, int length)
        {
            int end = start + length;
            if (text[start] == '[' && start + 1 < end)
            {
                if (Char.IsDigit(text[start + 1]))
                {
                    return true;
                }
                switch (text[start + 1])
                {
                    case '*':
                    case ',':
                    case '.':
                    case ']':
                        return true;
                    default:
                        return false;
                }
            }
            return false;
        }

        private static Boolean IsGenericArgumentList(String text, int start, int length)
        {
            // A bracket that is not an array specifier is treated as the start of a generic
            // argument list.
            return text[start] == '[' && !IsArraySpecifier(text, start, length);
        }

        private static void ThrowInvalidTypeName(String text)
        {
            throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, "Invalid type name '{0}'", text));
        }


        /// <summary>
        /// Returns the index of the first character from chars that is not escaped and, when
        /// trackBrackets is set, not inside nested brackets, or -1 if none is found. A backslash
        /// skips the character after it.
        /// </summary>
        internal static int FindUnescapedChar(String text, Char[] chars, int start, int length, Boolean trackBrackets)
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
                    // The match test runs before the depth update, so a ']' in chars is found at
                    // depth zero; that is how a bare generic argument finds the bracket closing
                    // its own list.
                    if (depth == 0)
                    {
                        for (int index = 0; index < chars.Length; index++)
                        {
                            if (chars[index] == current)
                            {
                                return position;
                            }
                        }
                    }
                    if (trackBrackets)
                    {
                        if (current == '[')
                        {
                            depth++;
                        }
                        else if (current == ']')
                        {
                            if (depth <= 0)
                            {
                                // With bracket tracking on, a ']' that closes nothing opened in
                                // the scanned range makes the name invalid.
                                ThrowInvalidTypeName(text);
                            }
                            depth--;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Same scan as FindUnescapedChar for a single character; SplitNamespace passes
        /// trackBrackets false, so brackets there do not hide dots.
        /// </summary>
        internal static int FindUnescapedCharInBrackets(String text, Char value, int start, int length, Boolean trackBrackets)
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
                    if (depth == 0 && current == value)
                    {
                        return position;
                    }
                    if (trackBrackets)
                    {
                        if (current == '[')
                        {
                            depth++;
                        }
                        else if (current == ']')
                        {
                            if (depth <= 0)
                            {
                                ThrowInvalidTypeName(text);
                            }
                            depth--;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first comma outside brackets, or the end index when there is none, so
        /// callers test the result against the end. In "List`1[[A, asm]], lib" the comma inside the
        /// brackets is skipped and the one before lib is returned.
        /// </summary>
        private static int FindAssemblySeparator(String text, int start, int length)
        {
            int end = start + length;
            int position = start;
            int depth = 0;
            for (; position < end; position++)
            {
                switch (text[position])
                {
                    case '\\':
                        position++;
                        break;
                    case ',':
                        if (depth != 0)
                        {
                            break;
                        }
                        return position;
                    case '[':
                        depth++;
                        break;
                    case ']':
                        if (depth <= 0)
                        {
                            throw new ArgumentException("Invalid type name");
                        }
                        depth--;
                        break;
                }
            }
            // Brackets left open at the end of the text also make the name invalid.
            if (depth > 0)
            {
                throw new ArgumentException("Invalid type name");
            }
            return position;
        }

        /// <summary>
        /// Splits a segment at its last unescaped dot: "System.Collections.ArrayList" gives
        /// namespace System.Collections and name ArrayList, and a segment with no dot gives an
        /// empty namespace. An escaped dot does not split and becomes a plain dot after Unescape.
        /// </summary>
        private static void SplitNamespace(String text, int start, int length, out String namespaceText, out String typeName)
        {
            int end = start + length;
            int position = start;
            while (position < end)
            {
                int dot = FindUnescapedCharInBrackets(text, '.', position, end - position, false);
                if (dot < 0)
                {
                    break;
                }
                position = dot + 1;
            }
            if (position > start)
            {
                namespaceText = text.Substring(start, position - start - 1);
                typeName = text.Substring(position, end - position);
            }
            else
            {
                namespaceText = "";
                typeName = text.Substring(start, end - start);
            }
            namespaceText = Unescape(namespaceText);
            typeName = Unescape(typeName);
        }

        /// <summary>
        /// Returns the keyword for a built-in kind, or an empty string when the language has none,
        /// which FormatName treats as a signal to write the type's own name.
        /// </summary>
        public static String GetKeywordName(SyntaxLanguage language, CorElementType typeKind)
        {
            Guard.OutOfRange((int)language < 0 && !((int)language < KeywordNames.Length), "language");
            if (typeKind == CorElementType.OBJECT)
            {
                // Object has a keyword only for C#, VB and C++; other languages get an empty
                // string for it.
                switch (language)
                {
                    case SyntaxLanguage.CSharp:
                    case SyntaxLanguage.VB:
                    case SyntaxLanguage.Cpp:
                        return "object";
                    default:
                        return String.Empty;
                }
            }
            // The row for the language is looked up by the enum value; a null row means that
            // language has no keywords in this table.
            String[] keywords = KeywordNames[(int)language];
            if (keywords != null)
            {
                // Keywords are indexed from FirstKeywordKind, so this assumes the CorElementType values
                // from Void to String run in the same order as the table entries. A kind outside
                // that range, or a language whose row is null, yields an empty string.
                int index = (int)typeKind - (int)FirstKeywordKind;
                if (index >= 0 && index < keywords.Length)
                {
                    return keywords[index];
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Formats from the top of the tree, with no argument list inherited from a nested type;
        /// the count of consumed arguments is not needed at this level.
        /// </summary>
        public String ToDisplayString(SyntaxLanguage language, TypeNameOptions flags)
        {
            int consumed;
            return FormatName(language, flags, null, out consumed);
        }

        /// <summary>
        /// Builds the text in one of three ways: a wrapper formats its element and adds a suffix or
        /// marker, a kind with a keyword writes the keyword, and any other node writes namespace,
        /// declaring chain, name and generic arguments. parentArguments is the argument list of a
        /// nested type being passed down its declaring chain, and consumed reports how many of
        /// those arguments this level and its declaring types wrote.
        /// </summary>
        private String FormatName(SyntaxLanguage language, TypeNameOptions flags, IList<TypeName> parentArguments, out int consumed)
        {
            var builder = new StringBuilder();
            consumed = 0;
            Boolean written = false, isArray;
            if (elementType != null)
            {
                isArray = kind == CorElementType.ARRAY || kind == CorElementType.SZARRAY;
                // Outside Reflection syntax an array chain is walked from the outermost array
                // inward, collecting suffixes in that order before writing the innermost element:
                // a rank-1 array of a rank-2 array of Int32 gives Int32[][,], as C# writes jagged
                // arrays, while the Reflection path gives Int32[,][].
                if (isArray && language != 0 && language != SyntaxLanguage.Reflection)
                {
                    var suffix = new StringBuilder();
                    TypeName current = this;
                    for (; current != null && (current.kind == CorElementType.ARRAY || current.CorElementType == CorElementType.SZARRAY); current = current.ElementType)
                    {
                        TypeName.AppendArraySuffix(language, current.Rank, suffix);
                    }
                    if (current != null)
                    {
                        // Element text is formatted without IncludeAssembly, so the assembly is
                        // written only once, after the outermost wrapper.
                        builder.Append(current.ToDisplayString(language, flags & ~TypeNameOptions.IncludeAssembly));
                    }
                    else
                    {
                        builder.Append(StringHelper.UnknownText());
                    }
                    builder.Append(suffix);
                }
                else
                {
                    // All other wrapper cases format the element first and then add the suffix or
                    // marker for this node's kind.
                    String elementText = elementType.ToDisplayString(language, flags & ~TypeNameOptions.IncludeAssembly);
                    switch (kind)
                    {
                        case CorElementType.ARRAY:
                        case CorElementType.SZARRAY:
                            builder.Append(elementText);
                            AppendArraySuffix(language, rank, builder);
                            break;
                        case CorElementType.PTR:
                            builder.Append(elementText);
                            builder.Append(PointerSuffixes[(int)language]);
                            break;
                        case CorElementType.BYREF:
                            // Per-language tables are indexed by the enum value, so the order of
                            // SyntaxLanguage must match the order of the arrays' entries.
                            if (ByRefIsPrefix[(int)language])
                            {
                                builder.Append(ByRefMarkers[(int)language]);
                                builder.Append(elementText);
                            }
                            else
                            {
                                builder.Append(elementText);
                                builder.Append(ByRefMarkers[(int)language]);
                            }
                            break;
                    }
                }
                written = true;
            }
            if (!written)
            {
                String text = "";
                // Keywords are used only when UseBuiltInTypeNames is set and the language has one
                // for this kind; otherwise the name path below is taken.
                if ((flags & TypeNameOptions.UseBuiltInTypeNames) != 0)
                {
                    var keyword = GetKeywordName(language, kind);
                    if (!String.IsNullOrEmpty(keyword))
                    {
                        builder.Append(keyword);
                        written = true;
                    }
                }
                if (!written)
                {
                    // The namespace is written only for non-nested types; a nested type's
                    // namespace comes out through its declaring chain instead.
                    if ((flags & TypeNameOptions.IncludeNamespaceAndName) == TypeNameOptions.IncludeNamespaceAndName && (!String.IsNullOrEmpty(namespaceName) && declaringType == null))
                    {
                        var separator = NamespaceSeparators[(int)language];
                        // Languages whose separator is not a dot get every dot replaced: namespace
                        // System.Collections with "::" becomes "System::Collections::".
                        if (separator != ".")
                        {
                            text = namespaceName.Replace(".", separator) + separator;
                        }
                        else
                        {
                            text = namespaceName + separator;
                        }
                    }
                    // UseFriendlyNames picks the escaped form when there is one; a null or empty
                    // escaped name falls back to the plain name.
                    if ((flags & TypeNameOptions.UseFriendlyNames) != 0 && !String.IsNullOrEmpty(escapedName))
                    {
                        text += escapedName;
                    }
                    else
                    {
                        text += name;
                    }
                    IList<TypeName> arguments;
                    int argumentCount;
                    if (language != SyntaxLanguage.Reflection)
                    {
                        // For resolved names the arity suffix is removed and its value becomes the
                        // number of arguments to write: List`1 gives List and a count of 1.
                        // Unresolved names keep the suffix and write no arguments.
                        if (isResolved)
                        {
                            text = TypeName.StripArity(text, out argumentCount);
                        }
                        else
                        {
                            argumentCount = 0;
                        }
                        // A declaring type with no arguments of its own uses the nested type's
                        // list, taking its share from the position given by consumed.
                        if (genericArguments.Count == 0 && parentArguments != null)
                        {
                            arguments = parentArguments;
                        }
                        else
                        {
                            arguments = genericArguments;
                        }
                    }
                    else
                    {
                        // In Reflection syntax only the level called without parentArguments
                        // writes arguments, and it writes its whole list, so
                        // "N.Outer`1+Inner`1[A,B]" keeps every argument after the innermost name.
                        if (parentArguments == null)
                        {
                            argumentCount = genericArguments.Count;
                        }
                        else
                        {
                            argumentCount = 0;
                        }
                        arguments = genericArguments;
                        // Reflection output escapes the parser's special characters in the name,
                        // so a name containing ',' is written with '\,' and Parse reads it back as
                        // the same name.
                        if (isResolved)
                        {
                            if (kind != CorElementType.PTR && kind != CorElementType.BYREF && kind != CorElementType.ARRAY && kind != CorElementType.SZARRAY)
                            {
                                text = EscapeChars(text, SpecialChars);
                            }
                        }
                        else
                        {
                            text = EscapeChars(text, SpecialChars);
                        }
                    }
                    // The declaring chain is formatted first with the same argument list, and its
                    // consumed count is added here so this level continues where it stopped. For
                    // parsed Outer`1+Inner`1 with arguments A and B in C#, Outer writes <A> and
                    // consumes 1, then Inner writes <B> from index 1, giving Outer<A>.Inner<B>.
                    if (declaringType != null)
                    {
                        int declaringConsumed;
                        String declaringText = declaringType.FormatName(language, flags & ~TypeNameOptions.IncludeAssembly, arguments, out declaringConsumed);
                        if (isResolved)
                        {
                            // The declaring chain and its separator are written only when
                            // IncludeNestedName is fully set; otherwise a resolved nested type
                            // shows only its own name.
                            if ((flags & TypeNameOptions.IncludeNestedName) == TypeNameOptions.IncludeNestedName)
                            {
                                builder.Append(declaringText);
                                builder.Append(NestedSeparator(language));
                            }
                        }
                        else if ((flags & TypeNameOptions.IncludeNamespaceAndName) == TypeNameOptions.IncludeNamespaceAndName)
                        {
                            // For an unresolved nested name only the declaring type's namespace is
                            // written, not its name; the declaring text built above goes unused in
                            // this branch.
                            String namespaceSeparator = NamespaceSeparators[(int)language];
                            if (!String.IsNullOrEmpty(declaringType.Namespace))
                            {
                                builder.Append(declaringType.Namespace);
                                builder.Append(namespaceSeparator);
                            }
                        }
                        consumed += declaringConsumed;
                    }
                    builder.Append(text);
                    if (isResolved)
                    {
                        // Reflection syntax writes argument lists only with
                        // IncludeGenericArguments; other languages always call
                        // AppendGenericArguments, which then decides whether the argument text
                        // itself appears.
                        if ((flags & TypeNameOptions.IncludeGenericArguments) != 0 || language != SyntaxLanguage.Reflection)
                        {
                            AppendGenericArguments(arguments, consumed, argumentCount, language, flags, builder);
                            consumed += argumentCount;
                        }
                    }
                }
            }
            // The assembly is appended only at the level where the IncludeAssembly flag is still set,
            // because nested calls clear it.
            if ((flags & TypeNameOptions.IncludeAssembly) != 0)
            {
                TypeName.AppendAssemblyName(assemblyName, language, flags, builder);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Formats an assembly name on its own; because the builder starts empty, the text begins
        /// directly with the simple name and has no leading comma.
        /// </summary>
        internal static String FormatAssemblyName(AssemblyName assembly, SyntaxLanguage language, TypeNameOptions flags)
        {
            var builder = new StringBuilder();
            TypeName.AppendAssemblyName(assembly, language, flags, builder);
            return builder.ToString();
        }

        /// <summary>
        /// Rebuilds the AssemblyName from source's full name before formatting; non-critical
        /// failures are swallowed and yield whatever text was written before the failure, possibly
        /// an empty string.
        /// </summary>
        public static String FormatAssemblyNameText(AssemblyName source, SyntaxLanguage language, TypeNameOptions flags)
        {
            var builder = new StringBuilder();
            try
            {
                var assembly = new AssemblyName(source.FullName);
                TypeName.AppendAssemblyName(assembly, language, flags, builder);
            }
            catch (Exception exception)
            {
                if (ExceptionHelper.IsCritical(exception))
                {
                    throw;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Appends the assembly in the order name, Version, Culture, PublicKeyToken, each part
        /// gated by its own flag, and writes nothing for a null assembly. ", " is added only when
        /// text already precedes it.
        /// </summary>
        private static void AppendAssemblyName(AssemblyName assembly, SyntaxLanguage language, TypeNameOptions flags, StringBuilder builder)
        {
            if (assembly != null)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }
                String assemblyText = assembly.Name;
                // ForComparison lowercases the assembly name. HasSameName relies on this so that
                // assembly case does not affect the comparison.
                if ((flags & TypeNameOptions.ForComparison) != 0)
                {
                    assemblyText = assemblyText.ToLowerInvariant();
                }
                if (language == SyntaxLanguage.Reflection)
                {
                    // In Reflection syntax the simple name is escaped with the same special
                    // characters as type names, so a comma in it cannot be taken for the start of
                    // the version part.
                    assemblyText = EscapeChars(assemblyText, SpecialChars);
                }
                builder.Append(assemblyText);
                if ((flags & TypeNameOptions.IncludeVersion) != 0)
                {
                    Version version = assembly.Version;
                    if (version != null)
                    {
                        builder.Append(", Version=" + version);
                    }
                }
                if ((flags & TypeNameOptions.IncludeCulture) != 0)
                {
                    String culture = ((assembly.CultureInfo != null) ? assembly.CultureInfo.Name : "");
                    // An assembly without a culture name is written as Culture=neutral rather than
                    // with an empty value.
                    if (culture.Length == 0)
                    {
                        culture = "neutral";
                    }
                    builder.Append(", Culture=" + culture);
                }
                if ((flags & TypeNameOptions.IncludePublicKey) != 0)
                {
                    // The token is written as two lowercase hex digits per byte, so bytes 0x0A and
                    // 0xFF give 0aff; a missing or empty token writes no PublicKeyToken part at
                    // all.
                    Byte[] token = assembly.GetPublicKeyToken();
                    if (token != null && token.Length > 0)
                    {
                        builder.Append(", PublicKeyToken=");
                        for (int index = 0; index < token.Length; index++)
                        {
                            builder.Append(token[index].ToString("x2", CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes count arguments from the shared list starting at index start, between the
        /// language's open and close markers; start is how many arguments declaring types have
        /// already used. A count of 0 writes nothing, not even markers.
        /// </summary>
        internal static void AppendGenericArguments(IList<TypeName> arguments, int start, int count, SyntaxLanguage language, TypeNameOptions flags, StringBuilder builder)
        {
            if (count > 0)
            {
                builder.Append(OpenGenericMarkers[(int)language]);
                TypeNameOptions argumentFlags = flags;
                // IncludeInternalAssemblies makes each argument carry its assembly, and UseBuiltInInternalTypeNames makes arguments use
                // keywords. Both bits are set only on the flags passed to the arguments.
                if ((flags & TypeNameOptions.IncludeInternalAssemblies) != 0)
                {
                    argumentFlags |= TypeNameOptions.IncludeAssembly;
                }
                if ((flags & TypeNameOptions.UseBuiltInInternalTypeNames) != 0)
                {
                    argumentFlags |= TypeNameOptions.UseBuiltInTypeNames;
                }
                // Separators are written between positions, not after each written argument, so
                // the number of separators is always count minus one.
                for (int end = start + count, index = start; index < end; index++)
                {
                    if (index > start)
                    {
                        builder.Append(ArgumentSeparators[(int)language]);
                    }
                    // Indexes past the end of the list leave an empty slot between separators
                    // instead of throwing. Arguments are written only when the IncludeGenericArguments flag is set,
                    // otherwise only the separators and markers appear.
                    if (index < arguments.Count)
                    {
                        TypeName argument = arguments[index];
                        if ((argumentFlags & TypeNameOptions.IncludeGenericArguments) != 0)
                        {
                            Boolean bracketed = false;
                            // In Reflection syntax an argument that will carry its own assembly is
                            // wrapped in brackets, as in List`1[[System.Int32, mscorlib]], because
                            // a bare argument would end at the assembly's comma when parsed back.
                            if (language == SyntaxLanguage.Reflection && argument.AssemblyName != null && (argumentFlags & TypeNameOptions.IncludeAssembly) != 0)
                            {
                                bracketed = true;
                            }
                            if (bracketed)
                            {
                                builder.Append('[');
                            }
                            builder.Append(argument.ToDisplayString(language, argumentFlags));
                            if (bracketed)
                            {
                                builder.Append(']');
                            }
                        }
                    }
                }
                builder.Append(CloseGenericMarkers[(int)language]);
            }
        }

        /// <summary>
        /// Writes rank-1 commas between the brackets: rank 3 gives "[,,]", and rank 0 or 1 gives
        /// "[]"; VB uses parentheses instead of square brackets.
        /// </summary>
        private static void AppendArraySuffix(SyntaxLanguage language, int arrayRank, StringBuilder builder)
        {
            builder.Append(OpenBracket(language));
            for (int index = 1; index < arrayRank; index++)
            {
                builder.Append(Separator(language));
            }
            builder.Append(CloseBracket(language));
        }

        /// <summary>
        /// Reads trailing decimal digits from the right and keeps them only if a backtick precedes
        /// them: "Dictionary`2" gives Dictionary with arity 2, while "Int32" reads 32 but finds 't'
        /// before it and is returned unchanged with arity 0.
        /// </summary>
        internal static String StripArity(String text, out int arity)
        {
            int position = text.Length - 1;
            int factor = 1;
            int value = 0;
            for (; position >= 0 && Char.IsDigit(text[position]); position--)
            {
                value += (text[position] - '0') * factor;
                factor *= 10;
            }
            if (position >= 0 && text[position] == '`')
            {
                arity = value;
                return text.Substring(0, position);
            }
            arity = 0;
            return text;
        }

        /// <summary>
        /// Returns the backtick and trailing digits, such as "`2" from "Dictionary`2", or an empty
        /// string when the name has no backtick before its trailing digits.
        /// </summary>
        private static String GetAritySuffix(String text)
        {
            int position = text.Length - 1;
            for (; position >= 0 && Char.IsDigit(text[position]); position--)
            {
            }
            if (position >= 0 && text[position] == '`')
            {
                return text.Substring(position);
            }
            return String.Empty;
        }

        internal static String OpenBracket(SyntaxLanguage language)
        {
            if (language == SyntaxLanguage.VB)
            {
                return "(";
            }
            return "[";
        }

        internal static String CloseBracket(SyntaxLanguage language)
        {
            if (language == SyntaxLanguage.VB)
            {
                return ")";
            }
            return "]";
        }

        internal static String Separator(SyntaxLanguage language)
        {
            // Every language separates array dimensions with a comma.
            return ",";
        }

        /// <summary>
        /// Returns the text placed between a declaring type and its nested type; a language not
        /// listed throws ArgumentException instead of falling back to a default.
        /// </summary>
        internal static String NestedSeparator(SyntaxLanguage language)
        {
            switch (language)
            {
                case SyntaxLanguage.Cpp:
                    return "::";
                case SyntaxLanguage.IL:
                case SyntaxLanguage.Reflection:
                    return "+";
                case SyntaxLanguage.CSharp:
                case SyntaxLanguage.VB:
                case SyntaxLanguage.JScript:
                    return ".";
                default:
                    throw new ArgumentException("Incorrect language", "language");
            }
        }

        /// <summary>
        /// Compares two names by their Reflection text under the same flags, so only the parts the
        /// flags include can make them differ; a null other is never equal.
        /// </summary>
        public Boolean HasSameName(TypeName other, TypeNameOptions flags)
        {
            if (other == null)
            {
                return false;
            }
            // Both names are written with ForComparison so a difference in assembly-name case does
            // not count. The comparison itself is ordinal.
            String text = ToDisplayString(SyntaxLanguage.Reflection, flags | TypeNameOptions.ForComparison);
            String otherText = other.ToDisplayString(SyntaxLanguage.Reflection, flags | TypeNameOptions.ForComparison);
            return text.Equals(otherText);
        }

        /// <summary>
        /// Maps a runtime Type to its kind. The primitive checks run before IsValueType, so Int32
        /// gets I4 rather than VALUETYPE, and enums and other structs fall through to VALUETYPE.
        /// </summary>
        internal static CorElementType GetTypeKind(Type type)
        {
            if (type.Equals(typeof(Boolean)))
            {
                return CorElementType.BOOLEAN;
            }
            if (type.Equals(typeof(Char)))
            {
                return CorElementType.CHAR;
            }
            if (type.Equals(typeof(SByte)))
            {
                return CorElementType.I1;
            }
            if (type.Equals(typeof(Byte)))
            {
                return CorElementType.U1;
            }
            if (type.Equals(typeof(Int16)))
            {
                return CorElementType.I2;
            }
            if (type.Equals(typeof(UInt16)))
            {
                return CorElementType.U2;
            }
            if (type.Equals(typeof(Int32)))
            {
                return CorElementType.I4;
            }
            if (type.Equals(typeof(UInt32)))
            {
                return CorElementType.U4;
            }
            if (type.Equals(typeof(Int64)))
            {
                return CorElementType.I8;
            }
            if (type.Equals(typeof(UInt64)))
            {
                return CorElementType.U8;
            }
            if (type.Equals(typeof(Single)))
            {
                return CorElementType.R4;
            }
            if (type.Equals(typeof(Double)))
            {
                return CorElementType.R8;
            }
            if (type.Equals(typeof(String)))
            {
                return CorElementType.STRING;
            }
            if (type.Equals(typeof(Object)))
            {
                return CorElementType.OBJECT;
            }
            if (type.Equals(typeof(IntPtr)))
            {
                return CorElementType.I;
            }
            if (type.Equals(typeof(UIntPtr)))
            {
                return CorElementType.U;
            }
            if (type.IsValueType)
            {
                return CorElementType.VALUETYPE;
            }
            // Every array, whatever its rank, is reported as ARRAY by this method.
            if (type.IsArray)
            {
                return CorElementType.ARRAY;
            }
            if (type.IsPointer)
            {
                return CorElementType.PTR;
            }
            if (type.IsByRef)
            {
                return CorElementType.BYREF;
            }
            return CorElementType.CLASS;
        }

        /// <summary>
        /// Gives a primitive kind only when the assembly is named mscorlib and the namespace is
        /// System, both compared ignoring case, while the type name must match exactly. Object is
        /// not listed, so a parsed System.Object is CLASS, whereas a name built from typeof(Object)
        /// is OBJECT; without an assembly every parsed name is CLASS.
        /// </summary>
        internal static CorElementType GetPrimitiveKind(AssemblyName assembly, String namespaceText, String typeName)
        {
            if (assembly != null && String.Equals(assembly.Name, "mscorlib", StringComparison.InvariantCultureIgnoreCase) &&
                String.Equals(namespaceText, "System", StringComparison.InvariantCultureIgnoreCase))
            {
                switch (typeName)
                {
                    case "Boolean":
                        return CorElementType.BOOLEAN;
                    case "Char":
                        return CorElementType.CHAR;
                    case "SByte":
                        return CorElementType.I1;
                    case "Byte":
                        return CorElementType.U1;
                    case "Int16":
                        return CorElementType.I2;
                    case "UInt16":
                        return CorElementType.U2;
                    case "Int32":
                        return CorElementType.I4;
                    case "UInt32":
                        return CorElementType.U4;
                    case "Int64":
                        return CorElementType.I8;
                    case "UInt64":
                        return CorElementType.U8;
                    case "Single":
                        return CorElementType.R4;
                    case "Double":
                        return CorElementType.R8;
                    case "String":
                        return CorElementType.STRING;
                    case "IntPtr":
                        return CorElementType.I;
                    case "UIntPtr":
                        return CorElementType.U;
                }
            }
            return CorElementType.CLASS;
        }

        /// <summary>
        /// Escapes the same characters that Reflection formatting escapes, so the result parses
        /// back to the original name.
        /// </summary>
        public static String EscapeName(String text)
        {
            return EscapeChars(text, SpecialChars);
        }

        /// <summary>
        /// Puts a backslash before each character found in chars, so "A+B" becomes "A\+B"; text
        /// with no such character is returned as the same instance.
        /// </summary>
        internal static String EscapeChars(String text, Char[] chars)
        {
            if (text.IndexOfAny(chars) >= 0)
            {
                var builder = new StringBuilder();
                foreach (Char current in text)
                {
                    if (Array.IndexOf(chars, current) >= 0)
                    {
                        builder.Append('\\');
                    }
                    builder.Append(current);
                }
                return builder.ToString();
            }
            return text;
        }

        /// <summary>
        /// Drops each backslash and keeps the character after it literally, so "A\+B" becomes "A+B"
        /// and "\\" becomes one backslash; a backslash at the very end has nothing to escape and
        /// throws.
        /// </summary>
        public static String Unescape(String text)
        {
            if (text.IndexOf('\\') >= 0)
            {
                var builder = new StringBuilder(text.Length);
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
                            ThrowInvalidTypeName(text);
                        }
                    }
                    builder.Append(current);
                }
                return builder.ToString();
            }
            return text;
        }

        /// <summary>
        /// Segment terminators for resolved names, where '+' also marks a nested type.
        /// </summary>
        private static readonly char[] NestedNameTerminators = { '[', '+', '*', '&' };
        /// <summary>
        /// Segment terminators for unresolved names, where '+' stays part of the name.
        /// </summary>
        private static readonly char[] NameTerminators = { '[', '*', '&' };
        /// <summary>
        /// An array specifier ends a dimension at ',' and the whole specifier at ']'.
        /// </summary>
        private static readonly char[] ArrayRankTerminators = { ',', ']' };
        /// <summary>
        /// A bare generic argument ends at ',' before the next argument or at the ']' closing the
        /// list.
        /// </summary>
        private static readonly char[] GenericArgumentTerminators = { ',', ']' };
        /// <summary>
        /// Every character the parser treats as syntax, plus the backslash itself, so escaping and
        /// Unescape round-trip any name.
        /// </summary>
        private static readonly char[] SpecialChars = { ',', '+', '&', '*', '[', ']', '\\' };

        /// <summary>
        /// The entries follow the order of SyntaxLanguage; index 3 gives "::" for namespaces.
        /// </summary>
        private static readonly String[] NamespaceSeparators = { ".", ".", ".", "::", ".", "." };
        /// <summary>
        /// Like the other per-language tables, these arrays hold one entry per SyntaxLanguage value
        /// in enum order, so all of them must keep the same length and order.
        /// </summary>
        internal static readonly String[] OpenGenericMarkers = { "<", "<", "(Of ", "<", "<", "[" };
        internal static readonly String[] CloseGenericMarkers = { ">", ">", ")", ">", ">", "]" };
        internal static readonly String[] ArgumentSeparators = { ",", ",", ",", ",", ",", "," };
        private static readonly String[] PointerSuffixes = { "*", "*", "*", "*", "*", "*" };
        /// <summary>
        /// Pairs with ByRefMarkers at the same index: a prefix language writes the marker before
        /// the element, giving "ref Int32", and the others write it after, giving "Int32&amp;".
        /// </summary>
        private static readonly Boolean[] ByRefIsPrefix = { false, true, true, false, false, false };
        private static readonly String[] ByRefMarkers = { "&", "ref ", "ByRef ", "&", "", "&" };
        /// <summary>
        /// The keyword rows follow CorElementType from Void to String in order. Only row 1 has a table;
        /// other languages get no keywords except Object, which is handled separately.
        /// </summary>
        private static CorElementType FirstKeywordKind = CorElementType.VOID;
        private static String[][] KeywordNames = { null, new String[]
        {
            "void",
            "bool",
            "char",
            "sbyte",
            "byte",
            "short",
            "ushort",
            "int",
            "uint",
            "long",
            "ulong",
            "float",
            "double",
            "string"
        }, null, null, null, null };
        /// <summary>
        /// Null for generic parameters, for parsed names without an assembly part, and when the
        /// assembly part failed to parse.
        /// </summary>
        private AssemblyName assemblyName;
        /// <summary>
        /// Set only for nested types; its chain is what FormatName walks to write the enclosing
        /// names.
        /// </summary>
        private TypeName declaringType;
        /// <summary>
        /// Set only for array, pointer and byref wrappers; when it is not null, FormatName ignores
        /// the name fields and formats from the element.
        /// </summary>
        private TypeName elementType;
        private CorElementType kind;
        /// <summary>
        /// Array rank for ARRAY and SZARRAY wrappers, 0 for every other node.
        /// </summary>
        private int rank;
        private String namespaceName;
        private String name;
        /// <summary>
        /// Filled for wrappers by InitializeFromElementType; named nodes built by the constructors
        /// leave it null, and FormatName then writes name instead.
        /// </summary>
        private String escapedName;
        /// <summary>
        /// Controls whether '+' and brackets were read as nesting and generic syntax, and whether
        /// FormatName strips arity suffixes and writes argument lists.
        /// </summary>
        private Boolean isResolved;
        private Boolean isMarked;
        /// <summary>
        /// Shared by a wrapper with its element; for a nested type's parsed name it holds the
        /// arguments of the whole declaring chain, which FormatName hands out level by level.
        /// </summary>
        private ReadOnlyCollection<TypeName> genericArguments;
    }
}
