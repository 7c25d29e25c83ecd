/// <summary>
/// Formats text with an argument, looks up strings by key, and clears state.
/// </summary>
internal interface ITextResolver
{
	string Format(string text, string argument);

	string Lookup(string key);

	void Clear();
}
