/// <summary>
/// Declares a start step with two inputs, a one-input continue step and a void finish step.
/// </summary>
internal interface IChallengeResponder
{
    string Start(string first, string second);
    string Continue(string input);
    void Finish();
}
