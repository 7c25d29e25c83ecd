/// <summary>
/// Contract for reading named string values, optionally with a default, plus a Clear operation.
/// </summary>
interface IStringStore
{
    string GetValue(string name, string defaultValue);
    string GetValue(string name);
    void Clear();
}
