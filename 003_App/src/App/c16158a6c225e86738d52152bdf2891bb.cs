/*
 * Builds resource items of four shapes (integer, choice, counted and labeled) through static
 * factories that each pick one ItemKind and fill only the base fields that kind uses, such as
 * ValueIndex, Origin or a Minimum and Maximum pair. Factories for Default and Empty kinds set
 * nothing beyond name and kind. Object initializers run after the constructor, so the values they
 * assign are the ones the item ends up with.
 */
#pragma warning disable 1591

namespace App
{
    internal class IntegerItem : ResourceBase
	{
		internal IntegerItem() {}
		/// <summary>
		/// Being private, this constructor leaves the factories below as the only way outside this
		/// class to get an IntegerItem with a name and kind set.
		/// </summary>
		private IntegerItem(string name, ItemKind kind) : base(name, kind) {}
		internal static IntegerItem CreateWithIndex(string name, int index)  { return new IntegerItem(name, ItemKind.IntegerIndexed) { ValueIndex = index}; }
		internal static IntegerItem CreateWithKindAndIndex(string name, ItemOrigin origin, int index)  { return new IntegerItem(name, ItemKind.IntegerOriginIndexed) { ValueIndex = index, Origin = origin}; }
		internal static IntegerItem CreateDefault(string name)  { return new IntegerItem(name, ItemKind.IntegerDefault); }
		/// <summary>
		/// The bounds are stored as given, neither compared nor swapped, so CreateRanged("n", o, 5,
		/// 1) yields Minimum 5 and Maximum 1; callers must pass them in order.
		/// </summary>
		internal static IntegerItem CreateRanged(string name, ItemOrigin origin, long minimum, long maximum)  { return new IntegerItem(name, ItemKind.IntegerRanged) { Origin = origin, Minimum = minimum, Maximum = maximum}; }
		internal static IntegerItem CreateEmpty(string name)  { return new IntegerItem(name, ItemKind.IntegerEmpty); }
	}

    internal class ChoiceItem : ResourceBase
	{
		internal ChoiceItem() {}
		private ChoiceItem(string name, ItemKind kind) : base(name, kind) {}
		internal static ChoiceItem CreateChoiceWithIndex(string name, ItemOrigin origin, int index)  { return new ChoiceItem(name, ItemKind.ChoiceIndexed) { ValueIndex = index, Origin = origin}; }
		internal static ChoiceItem CreateChoiceDefault(string name)  { return new ChoiceItem(name, ItemKind.ChoiceDefault); }
		internal static ChoiceItem CreateChoiceEmpty(string name)  { return new ChoiceItem(name, ItemKind.ChoiceEmpty); }
	}

    internal class CountedItem : ResourceBase
	{
		private int total;
		
		internal CountedItem() {}
		/// <summary>
		/// Unlike the IntegerItem and ChoiceItem constructors, this one is internal, so other code
		/// in the assembly can create a CountedItem of any kind directly.
		/// </summary>
		internal CountedItem(string name, ItemKind kind) : base(name, kind) {}
		internal static CountedItem CreateRanged(string name, ItemOrigin origin, long minimum, long maximum)  { return new CountedItem(name, ItemKind.CountedRanged) { Name = name, Origin = origin, Minimum = minimum, Maximum = maximum}; }
		internal static CountedItem CreateDefault(string name)  { return new CountedItem(name, ItemKind.CountedDefault); }
		internal static CountedItem CreateEmpty(string name)  { return new CountedItem(name, ItemKind.CountedEmpty); }

        public int Total { get { return total; } }
    }

    internal class LabeledItem : ResourceBase
	{
		private int index;
		private string label;
		
		internal LabeledItem(string name, ItemKind kind) : base(name, kind) {}
		internal LabeledItem() {}
		/// <summary>
		/// These three factories differ only in the kind they assign; they use the parameterless
		/// constructor and set Name and Kind in the initializer rather than through the base
		/// constructor.
		/// </summary>
		internal static LabeledItem CreateWithLabel(string name, ItemOrigin origin, string label)  { return new LabeledItem() { Name = name, Kind = ItemKind.LabelWithOrigin, Origin = origin, label = label}; }
		internal static LabeledItem CreateLabeled(string name, ItemOrigin origin, string label)  { return new LabeledItem() { Name = name, Kind = ItemKind.LabeledWithOrigin, Origin = origin, label = label}; }
		internal static LabeledItem CreateWithLabelAndKind(string name, ItemOrigin origin, string label)  { return new LabeledItem() { Name = name, Kind = ItemKind.LabelAndKind, Origin = origin, label = label}; }
		internal static LabeledItem CreateFromLabel(string name, string label)  { return new LabeledItem(name, ItemKind.FromLabel) { label = label}; }
		internal static LabeledItem CreateNamedLabel(string name, string label)  { return new LabeledItem(name, ItemKind.NamedLabel) { label = label}; }
		internal static LabeledItem CreateRanged(string name, ItemOrigin origin, long minimum, long maximum)  { return new LabeledItem(name, ItemKind.LabeledRanged) { Name = name, Origin = origin, Minimum = minimum, Maximum = maximum}; }
		
        public int Index { get { return index; } }
        /// <summary>
        /// Holds the string given to a label factory; items from CreateRanged or the constructors
        /// get null.
        /// </summary>
        public string Label { get { return label; } }
    }
}
