namespace TNet
{
/// <summary>
/// Option positions that can be combined: an option created with them sorts by their sum.
/// </summary>

[System.Flags]
public enum OptionField
{
	Speed = 1,
	EditorAdvanced = 2,
}
}
