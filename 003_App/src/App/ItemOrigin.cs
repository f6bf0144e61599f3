namespace App
{
	/// <summary>
	/// Where an item comes from; selectors match items by it.
	/// </summary>
	internal enum ItemOrigin
	{
	}
}
