namespace RoCaptain
{
    /// <summary>What the last check found of the AI's command-line app.</summary>
    enum LinkState { NotFound, Error, NotSignedIn, Connected }
}
