namespace App
{
	/// <summary>
	/// The kind an item's factory gives it.
	/// </summary>
	internal enum ItemKind
	{
		IntegerIndexed,
		IntegerOriginIndexed,
		IntegerDefault,
		IntegerRanged,
		IntegerEmpty,
		ChoiceIndexed,
		ChoiceDefault,
		ChoiceEmpty,
		CountedRanged,
		CountedDefault,
		CountedEmpty,
		LabelWithOrigin,
		LabeledWithOrigin,
		LabelAndKind,
		FromLabel,
		NamedLabel,
		LabeledRanged
	}
}
