/// <summary>
/// Declares an empty internal class with no fields, methods or behavior.
/// </summary>
internal class zlyaxtlu
{
}
