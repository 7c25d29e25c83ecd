/// <summary>
/// Computes responses to challenge strings, optionally per target, and can be reset.
/// </summary>
internal interface IChallengeResponder
{   
    string ComputeResponse(string challenge, string target);

    string ComputeResponse(string challenge);

    void Reset();
}
